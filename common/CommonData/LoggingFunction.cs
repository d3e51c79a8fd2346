using System;
using System.Collections.Generic;
using System.Xml;

namespace DalleRex.CommonData
{
    /// <summary>
    /// The data one logging function of a logger recorded at a site: name, type, units, interval
    /// and readings in blocks. Kept as &lt;site&gt;/&lt;FullDescription&gt;.log.xml (see GetXMLData),
    /// which the database also reads line by line.
    /// </summary>
    public class LoggingFunction
    {
        #region Variables

        /// <summary>Reading that stands for a gap (no value recorded).</summary>
        public const double NO_VALUE = -999999.0;

        /// <summary>Types of the functions whose default units the program keeps.</summary>
        public static readonly LoggingFunctionEnum FlowRate = LoggingFunctionEnum.Flow,
            Pressure = LoggingFunctionEnum.Depth,
            Totaliser = LoggingFunctionEnum.InstantaneousFlowTotalizer;

        private string m_strName = "";
        private string m_strSiteName = "";
        private LoggingFunctionType m_objType = new LoggingFunctionType(LoggingFunctionEnum.Undefined);
        private ReadingsType m_objReadingsType;
        private DataUnitsType m_objDataUnits = new DataUnitsType(DataUnitsEnum.None);
        private TimeSpan m_tsDataInterval = TimeSpan.Zero;
        private DateTime m_dtFileDate = DateTime.MinValue;
        private bool m_blnIsRainGauge;
        private bool m_blnIsDerived;
        private List<string> m_lstDataLabels = new List<string>();
        private DateRange m_objUpdateDates;
        private List<LoggedDataBlock> m_lstDataBlocks = new List<LoggedDataBlock>();

        #endregion

        /// <summary>
        /// Creates an empty logging function.
        /// </summary>
        public LoggingFunction()
        {
        }

        #region Properties

        /// <summary>Name of the function; when none is set, the text of its type.</summary>
        public string Name
        {
            get { return m_strName.Length > 0 ? m_strName : m_objType.ToString(); }
            set { m_strName = value ?? ""; }
        }

        /// <summary>Site (ID) the data was logged at.</summary>
        public string SiteName
        {
            get { return m_strSiteName; }
            set { m_strSiteName = value ?? ""; }
        }

        /// <summary>What the function measures.</summary>
        public LoggingFunctionType Type
        {
            get { return m_objType; }
            set { m_objType = value; }
        }

        /// <summary>Units the readings are recorded in; the data units unless set.</summary>
        public ReadingsType ReadingsType
        {
            get { return m_objReadingsType ?? new ReadingsType(m_objDataUnits.DataUnitsEnum); }
            set { m_objReadingsType = value; }
        }

        /// <summary>Time between two readings.</summary>
        public TimeSpan DataInterval
        {
            get { return m_tsDataInterval; }
            set { m_tsDataInterval = value; }
        }

        /// <summary>Units the data is shown in.</summary>
        public DataUnitsType DataUnits
        {
            get { return m_objDataUnits; }
            set { m_objDataUnits = value; }
        }

        /// <summary>True when the data comes from a rain gauge.</summary>
        public bool IsRainGauge
        {
            get { return m_blnIsRainGauge; }
            set { m_blnIsRainGauge = value; }
        }

        /// <summary>True when the data was worked out from other data (stored as Derived="True").</summary>
        public bool IsDerived
        {
            get { return m_blnIsDerived; }
            set { m_blnIsDerived = value; }
        }

        /// <summary>Last write time of the file the function was read from or saved to.</summary>
        public DateTime FileDate
        {
            get { return m_dtFileDate; }
            set { m_dtFileDate = value; }
        }

        /// <summary>Labels of the data, as the logger gave them (not stored in the file).</summary>
        public List<string> DataLabels
        {
            get { return m_lstDataLabels; }
            set { m_lstDataLabels = value; }
        }

        /// <summary>
        /// Node and file name of the function. It is the name alone: the database looks the node
        /// up by it after the type or units were changed and before the name is (re)made from them.
        /// </summary>
        public string FullDescription
        {
            get { return Name; }
        }

        /// <summary>Blocks of readings, each starting at its own date.</summary>
        public List<LoggedDataBlock> DataBlocks
        {
            get { return m_lstDataBlocks; }
        }

        /// <summary>Start of the earliest block (GetMinDateTime when there is none).</summary>
        public DateTime DataStart
        {
            get { return GetDataLimit(true); }
        }

        /// <summary>End of the latest block (GetMinDateTime when there is none).</summary>
        public DateTime DataFinish
        {
            get { return GetDataLimit(false); }
        }

        /// <summary>Period of the data last added to the function (see SetUpdateDates).</summary>
        public DateRange UpdateDates
        {
            get { return m_objUpdateDates; }
        }

        #endregion

        #region Data

        /// <summary>
        /// The earliest block start (a_blnStart) or the latest block end.
        /// </summary>
        private DateTime GetDataLimit(bool a_blnStart)
        {
            DateTime dtLimit = DateRange.GetMinDateTime();
            for (int i = 0; i < m_lstDataBlocks.Count; i++)
            {
                DateTime dtBlock = a_blnStart ? m_lstDataBlocks[i].DataStart : m_lstDataBlocks[i].DataFinish;
                if (i == 0 || (a_blnStart ? dtBlock < dtLimit : dtBlock > dtLimit))
                {
                    dtLimit = dtBlock;
                }
            }
            return dtLimit;
        }

        /// <summary>
        /// Adds a block of readings.
        /// </summary>
        public void AddDataBlock(LoggedDataBlock a_objBlock)
        {
            m_lstDataBlocks.Add(a_objBlock);
        }

        /// <summary>
        /// Appends copies of the blocks of another function (new data for the same function).
        /// </summary>
        public void AddLoggedDataBlock(LoggingFunction a_objOther)
        {
            foreach (LoggedDataBlock objBlock in a_objOther.DataBlocks)
            {
                LoggedDataBlock objCopy = new LoggedDataBlock(this);
                objCopy.DataStart = objBlock.DataStart;
                objCopy.DataReadings.AddRange(objBlock.DataReadings);
                objCopy.m_bHasGaps = objBlock.m_bHasGaps;
                objCopy.m_bHasValues = objBlock.m_bHasValues;
                objCopy.m_bFilled = (bool[])objBlock.m_bFilled.Clone();
                m_lstDataBlocks.Add(objCopy);
            }
        }

        /// <summary>
        /// Records the period of the data being added to the function.
        /// </summary>
        public void SetUpdateDates(DateRange a_objDates)
        {
            m_objUpdateDates = a_objDates;
        }

        /// <summary>
        /// A derived function holding the running total of this function's readings, one value
        /// each a_tsInterval, in a_enuUnits. A period with gaps only stays a gap.
        /// </summary>
        public LoggingFunction CreateDerivedCumulativeTotalLoggingFunction(TimeSpan a_tsInterval, DataUnitsEnum a_enuUnits)
        {
            LoggingFunction objTotal = new LoggingFunction();
            objTotal.Name = "Cumulative " + Name;
            objTotal.SiteName = m_strSiteName;
            objTotal.Type = m_objType;
            objTotal.DataUnits = new DataUnitsType(a_enuUnits);
            objTotal.DataInterval = a_tsInterval;
            objTotal.IsRainGauge = m_blnIsRainGauge;
            objTotal.IsDerived = true;

            DataUnitsEnum enuFrom = ReadingsType.Units;
            double dTotal = 0.0;
            foreach (LoggedDataBlock objBlock in m_lstDataBlocks)
            {
                LoggedDataBlock objTotalBlock = new LoggedDataBlock(objTotal);
                objTotalBlock.DataStart = objBlock.DataStart;
                List<double> lstTotals = objTotalBlock.DataReadings;
                for (int i = 0; i < objBlock.DataReadings.Count; i++)
                {
                    int iSlot = a_tsInterval.Ticks > 0 ? (int)(m_tsDataInterval.Ticks * i / a_tsInterval.Ticks) : i;
                    while (lstTotals.Count <= iSlot)
                    {
                        lstTotals.Add(NO_VALUE);
                    }
                    if (objBlock.DataReadings[i] != NO_VALUE)
                    {
                        dTotal += DataUnitsType.Convert(objBlock.DataReadings[i], enuFrom, a_enuUnits);
                        lstTotals[iSlot] = dTotal;
                    }
                }
                objTotalBlock.m_bHasGaps = lstTotals.Contains(NO_VALUE);
                objTotalBlock.m_bHasValues = lstTotals.Exists(delegate(double d) { return d != NO_VALUE; });
                objTotal.AddDataBlock(objTotalBlock);
            }
            return objTotal;
        }

        #endregion

        #region XML

        /// <summary>
        /// Reads the function from a .log.xml document.
        /// </summary>
        public void LoadXMLData(XmlDocument a_objDocument)
        {
            LanguageConversion objCulture = new LanguageConversion();
            XmlElement objSite = (XmlElement)a_objDocument.DocumentElement.SelectSingleNode("Site");
            SiteName = objSite.GetAttribute("ID").Trim();

            XmlElement objFunction = (XmlElement)objSite.SelectSingleNode("LoggingFunction");
            Name = objFunction.GetAttribute("Name");
            try
            {
                Type = LoggingFunctionType.Parse(objFunction.GetAttribute("Type"));
            }
            catch (FormatException)
            {
                Type = new LoggingFunctionType(LoggingFunctionEnum.Undefined);
            }
            ReadingsType = ReadingsType.Parse(objFunction.GetAttribute("Units"));
            DataInterval = new TimeSpan(0, 0, int.Parse(objFunction.GetAttribute("Interval"), objCulture.NumberFormat));
            DataUnits = DataUnitsType.Parse(objFunction.GetAttribute("daUnits"));
            IsDerived = objFunction.GetAttribute("Derived") == "True";

            m_lstDataBlocks.Clear();
            foreach (XmlElement objData in objFunction.SelectNodes("LoggedData"))
            {
                LoggedDataBlock objBlock = new LoggedDataBlock(this);
                objBlock.DataStart = DateTime.Parse(objData.GetAttribute("Start"), objCulture.DateTimeFormat);
                List<bool> lstFilled = new List<bool>();
                foreach (XmlElement objValue in objData.SelectNodes("d"))
                {
                    double dValue = double.Parse(objValue.InnerText, objCulture.NumberFormat);
                    objBlock.m_bHasGaps = objBlock.m_bHasGaps || dValue == NO_VALUE;
                    objBlock.m_bHasValues = objBlock.m_bHasValues || dValue != NO_VALUE;
                    objBlock.DataReadings.Add(dValue);
                    if (objValue.HasAttribute("F"))
                    {
                        lstFilled.Add(objValue.GetAttribute("F") == "True");
                    }
                }
                objBlock.m_bFilled = lstFilled.ToArray();
                m_lstDataBlocks.Add(objBlock);
            }
        }

        /// <summary>
        /// Writes the function as a .log.xml document; XmlDocument.Save puts each element on its own line:
        /// &lt;PWLDML&gt; &lt;Site ID=""&gt; &lt;LoggingFunction Name="" Type="" Units="" Interval="seconds" daUnits=""&gt;
        /// then blocks &lt;LoggedData Start=""&gt; of &lt;d&gt;value&lt;/d&gt; or &lt;d F="True|False"&gt;value&lt;/d&gt;
        /// (F: filled in). Attributes keep this order and no value is empty (a blank site ID is one space).
        /// </summary>
        public XmlDocument GetXMLData()
        {
            LanguageConversion objCulture = new LanguageConversion();
            XmlDocument objDocument = new XmlDocument();
            objDocument.AppendChild(objDocument.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement objRoot = (XmlElement)objDocument.AppendChild(objDocument.CreateElement("PWLDML"));

            XmlElement objSite = (XmlElement)objRoot.AppendChild(objDocument.CreateElement("Site"));
            objSite.SetAttribute("ID", m_strSiteName.Length > 0 ? m_strSiteName : " ");

            XmlElement objFunction = (XmlElement)objSite.AppendChild(objDocument.CreateElement("LoggingFunction"));
            objFunction.SetAttribute("Name", Name);
            objFunction.SetAttribute("Type", m_objType.ToString(true));
            objFunction.SetAttribute("Units", ReadingsType.ToString());
            objFunction.SetAttribute("Interval", ((int)m_tsDataInterval.TotalSeconds).ToString(objCulture));
            objFunction.SetAttribute("daUnits", m_objDataUnits.ToString(true, true));
            if (m_blnIsDerived)
            {
                objFunction.SetAttribute("Derived", "True");
            }

            foreach (LoggedDataBlock objBlock in m_lstDataBlocks)
            {
                XmlElement objData = (XmlElement)objFunction.AppendChild(objDocument.CreateElement("LoggedData"));
                objData.SetAttribute("Start", objBlock.DataStart.ToString(LanguageConversion.DATE_FORMAT, objCulture));
                bool blnFlags = objBlock.m_bFilled != null && objBlock.m_bFilled.Length > 0;
                for (int i = 0; i < objBlock.DataReadings.Count; i++)
                {
                    XmlElement objValue = (XmlElement)objData.AppendChild(objDocument.CreateElement("d"));
                    if (blnFlags)
                    {
                        objValue.SetAttribute("F", (i < objBlock.m_bFilled.Length && objBlock.m_bFilled[i]).ToString());
                    }
                    objValue.InnerText = objBlock.DataReadings[i].ToString(LanguageConversion.NUMBER_FORMAT, objCulture);
                }
            }
            return objDocument;
        }

        #endregion
    }

    /// <summary>
    /// A run of readings of a logging function, one each DataInterval from DataStart.
    /// </summary>
    public class LoggedDataBlock
    {
        /// <summary>True when a reading is NO_VALUE.</summary>
        public bool m_bHasGaps;
        /// <summary>True when a reading is not NO_VALUE.</summary>
        public bool m_bHasValues;
        /// <summary>For each reading, whether it was filled in (empty when not known).</summary>
        public bool[] m_bFilled = new bool[0];

        private LoggingFunction m_objOwner;
        private DateTime m_dtDataStart;
        private List<double> m_lstDataReadings = new List<double>();

        /// <summary>
        /// Creates an empty block of a_objOwner's readings.
        /// </summary>
        public LoggedDataBlock(LoggingFunction a_objOwner)
        {
            m_objOwner = a_objOwner;
        }

        /// <summary>Date of the first reading.</summary>
        public DateTime DataStart
        {
            get { return m_dtDataStart; }
            set { m_dtDataStart = value; }
        }

        /// <summary>End of the block: the start plus one owner's interval a reading.</summary>
        public DateTime DataFinish
        {
            get { return m_dtDataStart + new TimeSpan(m_objOwner.DataInterval.Ticks * m_lstDataReadings.Count); }
        }

        /// <summary>The readings.</summary>
        public List<double> DataReadings
        {
            get { return m_lstDataReadings; }
        }
    }
}
