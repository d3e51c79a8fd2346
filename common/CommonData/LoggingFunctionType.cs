using System;

namespace DalleRex.CommonData
{
    /// <summary>
    /// What a logging function measures. The text tables of LoggingFunctionType follow this order.
    /// </summary>
    public enum LoggingFunctionEnum
    {
        Undefined,
        Flow,
        Depth,
        Velocity,
        InstantaneousFlowTotalizer,
        Rainfall,
        Overflow,
        Pump,
        Event
    }

    /// <summary>
    /// The type of a logging function, with the texts it is named and stored by.
    /// </summary>
    public class LoggingFunctionType
    {
        #region Variables

        // Short texts: the name prefix and the value of the Type attribute of .log.xml files.
        private static readonly string[] m_arrShortTexts = { "Undefined", "Flow", "Depth", "Velocity",
            "Totaliser", "Rainfall", "Overflow", "Pump", "Event" };
        // Long texts, for display.
        private static readonly string[] m_arrLongTexts = { "Undefined", "Flow rate", "Depth", "Velocity",
            "Instantaneous flow totaliser", "Rainfall", "Overflow", "Pump", "Event" };

        private LoggingFunctionEnum m_enuType;

        #endregion

        /// <summary>
        /// Creates the type a_enuType.
        /// </summary>
        public LoggingFunctionType(LoggingFunctionEnum a_enuType)
        {
            m_enuType = a_enuType;
        }

        /// <summary>The type as an enum value.</summary>
        public LoggingFunctionEnum Type
        {
            get { return m_enuType; }
        }

        /// <summary>
        /// The short text (e.g. "Flow"), used to name logging functions.
        /// </summary>
        public override string ToString()
        {
            return ToString(true);
        }

        /// <summary>
        /// The short text (stored in files and used in names) or the long, descriptive one.
        /// </summary>
        public string ToString(bool a_blnShort)
        {
            return a_blnShort ? m_arrShortTexts[(int)m_enuType] : m_arrLongTexts[(int)m_enuType];
        }

        /// <summary>
        /// Reads a type from its enum name, short or long text (any case).
        /// Throws FormatException when the text names no type.
        /// </summary>
        public static LoggingFunctionType Parse(string a_strText)
        {
            string strText = a_strText.Trim();
            foreach (LoggingFunctionEnum enuType in Enum.GetValues(typeof(LoggingFunctionEnum)))
            {
                LoggingFunctionType objType = new LoggingFunctionType(enuType);
                if (string.Equals(strText, enuType.ToString(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(strText, objType.ToString(true), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(strText, objType.ToString(false), StringComparison.OrdinalIgnoreCase))
                {
                    return objType;
                }
            }
            throw new FormatException("Unknown logging function type: " + a_strText);
        }
    }
}
