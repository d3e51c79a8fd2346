using System;
using System.Collections.Generic;
using Valmebex.Utilities;

namespace DalleRex.CommonData
{
    /// <summary>
    /// Units of logged data. The tables of DataUnitsType follow this order.
    /// </summary>
    public enum DataUnitsEnum
    {
        None,
        LS,
        CFS,
        mbar,
        Inches,
        m3,
        CFM,
        mm
    }

    /// <summary>
    /// The units of a logging function's data: their texts, the units they convert to,
    /// and the default units of each logging function type kept in the program's settings.
    /// </summary>
    public class DataUnitsType
    {
        #region Variables

        /// <summary>Metric default units of flow rate, pressure (depth) and totaliser functions.</summary>
        public static readonly DataUnitsEnum FlowRateMetricLS = DataUnitsEnum.LS,
            PressureMetricmbar = DataUnitsEnum.mbar,
            TotaliserMetricm3 = DataUnitsEnum.m3;

        private const string DEFAULT_UNITS_SECTION = "DefaultUnits";

        private static readonly string[] m_arrDescriptions = { "None", "Litres per second", "Cubic feet per second",
            "Millibars", "Inches", "Cubic metres", "Cubic feet", "Millimetres" };
        private static readonly string[] m_arrShortDescriptions = { "none", "l/s", "ft\u00B3/s",
            "mbar", "in", "m\u00B3", "ft\u00B3", "mm" };
        // Quantity measured (0 none, 1 flow rate, 2 depth or water column, 3 volume) and the size
        // of each unit in its quantity's base unit (l/s, mm of water, m3).
        private static readonly int[] m_arrQuantities = { 0, 1, 1, 2, 2, 3, 3, 2 };
        private static readonly double[] m_arrFactors = { 1.0, 1.0, 28.316846592,
            10.197162129779, 25.4, 1.0, 0.028316846592, 1.0 };

        private DataUnitsEnum m_enuUnits;

        #endregion

        /// <summary>
        /// Creates the units a_enuUnits.
        /// </summary>
        public DataUnitsType(DataUnitsEnum a_enuUnits)
        {
            m_enuUnits = a_enuUnits;
        }

        #region Properties

        /// <summary>The units as an enum value (a list's ValueMember).</summary>
        public DataUnitsEnum DataUnitsEnum
        {
            get { return m_enuUnits; }
        }

        /// <summary>Name of the units, e.g. "Litres per second".</summary>
        public string Description
        {
            get { return m_arrDescriptions[(int)m_enuUnits]; }
        }

        /// <summary>Symbol of the units, e.g. "l/s" (a list's DisplayMember).</summary>
        public string ShortDescription
        {
            get { return m_arrShortDescriptions[(int)m_enuUnits]; }
        }

        #endregion

        #region Texts

        /// <summary>
        /// The symbol of the units.
        /// </summary>
        public override string ToString()
        {
            return ToString(true, false);
        }

        /// <summary>
        /// The symbol (a_blnShort) or the name of the units; a_blnPlain gives plain ASCII text
        /// ("m3" for "m³"), the form stored in .log.xml files.
        /// </summary>
        public string ToString(bool a_blnShort, bool a_blnPlain)
        {
            string strText = a_blnShort ? ShortDescription : Description;
            return a_blnPlain ? strText.Replace('\u00B3', '3') : strText;
        }

        /// <summary>
        /// Reads units from their enum name, name, symbol or plain symbol (any case).
        /// Throws FormatException when the text names no units.
        /// </summary>
        public static DataUnitsType Parse(string a_strText)
        {
            string strText = a_strText.Trim();
            foreach (DataUnitsEnum enuUnits in Enum.GetValues(typeof(DataUnitsEnum)))
            {
                DataUnitsType objUnits = new DataUnitsType(enuUnits);
                if (string.Equals(strText, enuUnits.ToString(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(strText, objUnits.ToString(false, false), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(strText, objUnits.ToString(true, false), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(strText, objUnits.ToString(true, true), StringComparison.OrdinalIgnoreCase))
                {
                    return objUnits;
                }
            }
            throw new FormatException("Unknown data units: " + a_strText);
        }

        #endregion

        #region Conversion

        /// <summary>
        /// The units a logging function of type a_enuType can show data recorded in a_enuUnits in:
        /// the units of that type which measure the same quantity, or a_enuUnits alone.
        /// </summary>
        public static DataUnitsType[] GetConvertableUnits(LoggingFunctionEnum a_enuType, DataUnitsEnum a_enuUnits)
        {
            List<DataUnitsType> lstUnits = new List<DataUnitsType>();
            foreach (DataUnitsEnum enuUnits in GetTypeUnits(a_enuType))
            {
                if (m_arrQuantities[(int)enuUnits] == m_arrQuantities[(int)a_enuUnits])
                {
                    lstUnits.Add(new DataUnitsType(enuUnits));
                }
            }
            if (lstUnits.Count == 0)
            {
                lstUnits.Add(new DataUnitsType(a_enuUnits));
            }
            return lstUnits.ToArray();
        }

        /// <summary>
        /// Converts a value from a_enuFrom to a_enuTo; a value whose units measure another
        /// quantity is returned unchanged.
        /// </summary>
        internal static double Convert(double a_dValue, DataUnitsEnum a_enuFrom, DataUnitsEnum a_enuTo)
        {
            int iQuantity = m_arrQuantities[(int)a_enuFrom];
            if (iQuantity == 0 || iQuantity != m_arrQuantities[(int)a_enuTo])
            {
                return a_dValue;
            }
            return a_dValue * m_arrFactors[(int)a_enuFrom] / m_arrFactors[(int)a_enuTo];
        }

        /// <summary>
        /// The units used for each type of logging function.
        /// </summary>
        private static DataUnitsEnum[] GetTypeUnits(LoggingFunctionEnum a_enuType)
        {
            switch (a_enuType)
            {
                case LoggingFunctionEnum.Flow:
                    return new DataUnitsEnum[] { DataUnitsEnum.LS, DataUnitsEnum.CFS };
                case LoggingFunctionEnum.Depth:
                    return new DataUnitsEnum[] { DataUnitsEnum.mbar, DataUnitsEnum.Inches, DataUnitsEnum.mm };
                case LoggingFunctionEnum.Rainfall:
                    return new DataUnitsEnum[] { DataUnitsEnum.mm, DataUnitsEnum.Inches };
                case LoggingFunctionEnum.InstantaneousFlowTotalizer:
                    return new DataUnitsEnum[] { DataUnitsEnum.m3, DataUnitsEnum.CFM };
                default:
                    return new DataUnitsEnum[0];
            }
        }

        #endregion

        #region Default units

        /// <summary>
        /// The default units of a type of logging function, from the program's settings
        /// (section DefaultUnits, key the type's enum name), or a_enuDefault when none are kept.
        /// </summary>
        public static DataUnitsEnum GetDefaultUnits(LoggingFunctionEnum a_enuType, DataUnitsEnum a_enuDefault)
        {
            string strUnits = new ConfigFile().GetString(DEFAULT_UNITS_SECTION, a_enuType.ToString(), a_enuDefault.ToString());
            if (Enum.IsDefined(typeof(DataUnitsEnum), strUnits))
            {
                return (DataUnitsEnum)Enum.Parse(typeof(DataUnitsEnum), strUnits);
            }
            return a_enuDefault;
        }

        /// <summary>
        /// Keeps the default units of a type of logging function in the program's settings.
        /// </summary>
        public static void SetDefaultUnits(LoggingFunctionEnum a_enuType, DataUnitsEnum a_enuUnits)
        {
            new ConfigFile().SetString(DEFAULT_UNITS_SECTION, a_enuType.ToString(), a_enuUnits.ToString());
        }

        #endregion
    }
}
