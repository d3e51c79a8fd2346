using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace DalleRex.CommonData
{
    /// <summary>
    /// The events of a site (the content of "&lt;site&gt;.event.xml"), as blocks keyed by type and channel.
    /// </summary>
    public class EventData
    {
        private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ss.FFFFFFF";

        private string m_strSiteName = "";
        private List<EventDataBlock> m_objEventDataBlocks = new List<EventDataBlock>();

        public EventData()
        {
        }

        #region Properties

        public string SiteName
        {
            get { return m_strSiteName; }
            set { m_strSiteName = value; }
        }

        public List<EventDataBlock> EventDataBlocks
        {
            get { return m_objEventDataBlocks; }
        }

        /// <summary>True when no block holds an entry.</summary>
        public bool IsEmpty
        {
            get
            {
                foreach (EventDataBlock objBlock in m_objEventDataBlocks)
                {
                    if (objBlock.EventDataEntries.Count > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>The name of the site's events node.</summary>
        public string FullDescription
        {
            get { return EventDataBlock.m_objResourceManager.GetString("srEvents"); }
        }

        /// <summary>Time of the earliest entry of all blocks (DateTime.MaxValue when there is none).</summary>
        public DateTime StartDate
        {
            get
            {
                DateTime dtStart = DateTime.MaxValue;
                foreach (EventDataBlock objBlock in m_objEventDataBlocks)
                {
                    if (objBlock.EventDataEntries.Count > 0 && objBlock.EventDataEntries[0].EventTime < dtStart)
                    {
                        dtStart = objBlock.EventDataEntries[0].EventTime;
                    }
                }
                return dtStart;
            }
        }

        /// <summary>Time of the latest entry of all blocks (DateTime.MinValue when there is none).</summary>
        public DateTime EndDate
        {
            get
            {
                DateTime dtEnd = DateTime.MinValue;
                foreach (EventDataBlock objBlock in m_objEventDataBlocks)
                {
                    int iCount = objBlock.EventDataEntries.Count;
                    if (iCount > 0 && objBlock.EventDataEntries[iCount - 1].EventTime > dtEnd)
                    {
                        dtEnd = objBlock.EventDataEntries[iCount - 1].EventTime;
                    }
                }
                return dtEnd;
            }
        }

        #endregion

        #region Blocks

        /// <summary>The block of that type and channel, or null.</summary>
        public EventDataBlock GetEventDataBlock(EventDataBlockTypes a_eType, string a_strChannel)
        {
            int iIndex = IndexOf(a_eType, a_strChannel);
            return iIndex >= 0 ? m_objEventDataBlocks[iIndex] : null;
        }

        /// <summary>Adds the block, replacing the one of the same type and channel.</summary>
        public void SetEventDataBlock(EventDataBlock a_objBlock)
        {
            int iIndex = IndexOf(a_objBlock.Type, a_objBlock.Channel);
            if (iIndex >= 0)
            {
                m_objEventDataBlocks[iIndex] = a_objBlock;
            }
            else
            {
                m_objEventDataBlocks.Add(a_objBlock);
            }
        }

        /// <summary>Removes the block of that type and channel; false when there is none.</summary>
        public bool RemoveEventDataBlock(EventDataBlockTypes a_eType, string a_strChannel)
        {
            int iIndex = IndexOf(a_eType, a_strChannel);
            if (iIndex < 0)
            {
                return false;
            }
            m_objEventDataBlocks.RemoveAt(iIndex);
            return true;
        }

        private int IndexOf(EventDataBlockTypes a_eType, string a_strChannel)
        {
            string strChannel = a_strChannel ?? "";
            return m_objEventDataBlocks.FindIndex(delegate(EventDataBlock objBlock)
            {
                return objBlock.Type == a_eType && objBlock.Channel == strChannel;
            });
        }

        #endregion

        #region XML

        /// <summary>
        /// The XML text of the blocks that hold entries; "" when no block holds one.
        /// </summary>
        public string GetXMLData()
        {
            if (IsEmpty)
            {
                return "";
            }
            XmlDocument objDocument = new XmlDocument();
            // The blocks sit in a Site element whose ID names the site, as in the other site files,
            // so that a rename of the site rewrites it.
            XmlElement objSite = objDocument.CreateElement("Site");
            objSite.SetAttribute("ID", m_strSiteName);
            objDocument.AppendChild(objDocument.CreateElement("EventData")).AppendChild(objSite);
            foreach (EventDataBlock objBlock in m_objEventDataBlocks)
            {
                if (objBlock.EventDataEntries.Count == 0)
                {
                    continue;
                }
                XmlElement objBlockNode = objDocument.CreateElement("Block");
                objBlockNode.SetAttribute("Type", objBlock.Type.ToString());
                objSite.AppendChild(objBlockNode);
                foreach (KeyValuePair<string, string> objPair in objBlock.ExtraParameters)
                {
                    XmlElement objParameter = objDocument.CreateElement("Parameter");
                    objParameter.SetAttribute("Name", objPair.Key);
                    objParameter.SetAttribute("Value", objPair.Value);
                    objBlockNode.AppendChild(objParameter);
                }
                foreach (EventEntry objEntry in objBlock.EventDataEntries)
                {
                    XmlElement objEntryNode = objDocument.CreateElement(objEntry is SystemEventEntry ? "SystemEntry" : "Entry");
                    objEntryNode.SetAttribute("Time", objEntry.EventTime.ToString(TIME_FORMAT, CultureInfo.InvariantCulture));
                    objEntryNode.SetAttribute("Value", objEntry.Value.ToString("R", CultureInfo.InvariantCulture));
                    if (objEntry.Description.Length > 0)
                    {
                        objEntryNode.SetAttribute("Description", objEntry.Description);
                    }
                    objBlockNode.AppendChild(objEntryNode);
                }
            }
            return objDocument.OuterXml;
        }

        /// <summary>
        /// Loads the XML text written by GetXMLData. a_eFilter Unknown or Events loads every block;
        /// any other type loads only the blocks of that type.
        /// </summary>
        public void LoadXMLData(string a_strXmlText, EventDataBlockTypes a_eFilter)
        {
            XmlDocument objDocument = new XmlDocument();
            objDocument.LoadXml(a_strXmlText);
            XmlElement objSite = (XmlElement)objDocument.DocumentElement.SelectSingleNode("Site");
            m_strSiteName = objSite.GetAttribute("ID");
            m_objEventDataBlocks.Clear();
            foreach (XmlElement objBlockNode in objSite.SelectNodes("Block"))
            {
                EventDataBlockTypes eType = (EventDataBlockTypes)Enum.Parse(typeof(EventDataBlockTypes), objBlockNode.GetAttribute("Type"), true);
                if (a_eFilter != EventDataBlockTypes.Unknown && a_eFilter != EventDataBlockTypes.Events && eType != a_eFilter)
                {
                    continue;
                }
                EventDataBlock objBlock = new EventDataBlock(eType, "");
                foreach (XmlElement objNode in objBlockNode.SelectNodes("*"))
                {
                    if (objNode.Name == "Parameter")
                    {
                        objBlock.ExtraParameters[objNode.GetAttribute("Name")] = objNode.GetAttribute("Value");
                        continue;
                    }
                    DateTime dtTime = DateTime.ParseExact(objNode.GetAttribute("Time"), TIME_FORMAT, CultureInfo.InvariantCulture);
                    double dValue = double.Parse(objNode.GetAttribute("Value"), CultureInfo.InvariantCulture);
                    string strDescription = objNode.GetAttribute("Description");
                    if (objNode.Name == "SystemEntry")
                    {
                        objBlock.AddEvent(new SystemEventEntry(dtTime, dValue, strDescription));
                    }
                    else if (objNode.Name == "Entry")
                    {
                        objBlock.AddEvent(new EventEntry(dtTime, dValue, strDescription));
                    }
                }
                SetEventDataBlock(objBlock);
            }
        }

        #endregion

        #region Logging functions

        /// <summary>
        /// The block's entries as they are: one data block of one reading per entry
        /// (read-backs left out), 1 s interval. Null when there is no such block or no entry.
        /// </summary>
        public LoggingFunction CreateNonDerivedLoggingFunction(EventDataBlockTypes a_eType, string a_strChannel)
        {
            EventDataBlock objBlock = GetEventDataBlock(a_eType, a_strChannel);
            if (objBlock == null)
            {
                return null;
            }
            LoggingFunction objFunction = NewLoggingFunction(objBlock, Describe(objBlock), new TimeSpan(0, 0, 1));
            bool blnHasData = false;
            foreach (EventEntry objEntry in objBlock.EventDataEntries)
            {
                if (!(objEntry is SystemEventEntry))
                {
                    AddReadings(objFunction, objEntry.EventTime, new double[] { objEntry.Value });
                    blnHasData = true;
                }
            }
            return blnHasData ? objFunction : null;
        }

        /// <summary>
        /// A function of fixed intervals (aligned on multiples of a_tsInterval) from the interval of the
        /// block's first entry to that of its last. Each reading is, for a rain gauge, the sum of the values
        /// (tip sizes) of the entries in the interval; for other types (overflow), the number of entries.
        /// Read-backs add nothing but do extend the range. Null when there is no such block or no entry.
        /// </summary>
        public LoggingFunction CreateDerivedLoggingFunction(TimeSpan a_tsInterval, EventDataBlockTypes a_eType, string a_strChannel)
        {
            EventDataBlock objBlock = GetEventDataBlock(a_eType, a_strChannel);
            if (objBlock == null || objBlock.EventDataEntries.Count == 0)
            {
                return null;
            }
            long lInterval = a_tsInterval.Ticks;
            DateTime dtFirst = objBlock.EventDataEntries[0].EventTime;
            DateTime dtLast = objBlock.EventDataEntries[objBlock.EventDataEntries.Count - 1].EventTime;
            DateTime dtStart = new DateTime(dtFirst.Ticks - dtFirst.Ticks % lInterval, dtFirst.Kind);
            double[] arrReadings = new double[(dtLast.Ticks - dtStart.Ticks) / lInterval + 1];
            foreach (EventEntry objEntry in objBlock.EventDataEntries)
            {
                if (!(objEntry is SystemEventEntry))
                {
                    arrReadings[(objEntry.EventTime.Ticks - dtStart.Ticks) / lInterval] +=
                        a_eType == EventDataBlockTypes.RainGauge ? objEntry.Value : 1;
                }
            }
            string strName = String.Format(CultureInfo.InvariantCulture, "{0} ({1} min)", Describe(objBlock), a_tsInterval.TotalMinutes);
            LoggingFunction objFunction = NewLoggingFunction(objBlock, strName, a_tsInterval);
            AddReadings(objFunction, dtStart, arrReadings);
            return objFunction;
        }

        private static string Describe(EventDataBlock a_objBlock)
        {
            return (a_objBlock.TypeDescription + " " + a_objBlock.Channel).Trim();
        }

        private LoggingFunction NewLoggingFunction(EventDataBlock a_objBlock, string a_strName, TimeSpan a_tsInterval)
        {
            LoggingFunctionEnum eType = LoggingFunctionEnum.Event;
            DataUnitsEnum eUnits = DataUnitsEnum.None;
            switch (a_objBlock.Type)
            {
                case EventDataBlockTypes.RainGauge:
                    eType = LoggingFunctionEnum.Rainfall;
                    eUnits = DataUnitsEnum.mm;
                    break;
                case EventDataBlockTypes.Overflow:
                    eType = LoggingFunctionEnum.Overflow;
                    break;
                case EventDataBlockTypes.Pump:
                    eType = LoggingFunctionEnum.Pump;
                    break;
            }
            LoggingFunction objFunction = new LoggingFunction();
            objFunction.Name = a_strName;
            objFunction.SiteName = m_strSiteName;
            objFunction.Type = new LoggingFunctionType(eType);
            objFunction.DataInterval = a_tsInterval;
            objFunction.DataUnits = new DataUnitsType(eUnits);
            return objFunction;
        }

        private static void AddReadings(LoggingFunction a_objFunction, DateTime a_dtStart, double[] a_arrReadings)
        {
            LoggedDataBlock objDataBlock = new LoggedDataBlock(a_objFunction);
            objDataBlock.DataStart = a_dtStart;
            foreach (double dValue in a_arrReadings)
            {
                objDataBlock.DataReadings.Add(dValue);
                objDataBlock.m_bHasGaps = objDataBlock.m_bHasGaps || dValue == LoggingFunction.NO_VALUE;
                objDataBlock.m_bHasValues = objDataBlock.m_bHasValues || dValue != LoggingFunction.NO_VALUE;
            }
            objDataBlock.m_bFilled = new bool[a_arrReadings.Length];
            a_objFunction.AddDataBlock(objDataBlock);
        }

        #endregion
    }
}
