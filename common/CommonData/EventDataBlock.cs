using System;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;

namespace DalleRex.CommonData
{
    /// <summary>
    /// Kinds of event block. Unknown is the system (general) block of a logger.
    /// </summary>
    public enum EventDataBlockTypes
    {
        Unknown,
        Events,
        RainGauge,
        Overflow,
        Pump
    }

    /// <summary>
    /// The events of one type and channel, in time order, with the block's parameters.
    /// </summary>
    public class EventDataBlock
    {
        internal const string CHANNEL = "Channel";

        internal static ResourceManager m_objResourceManager =
            new ResourceManager("DalleRex.CommonData.language", Assembly.GetAssembly(typeof(EventDataBlock)));

        private EventDataBlockTypes m_eType;
        private Dictionary<string, string> m_objExtraParameters = new Dictionary<string, string>();
        private List<EventEntry> m_objEventDataEntries = new List<EventEntry>();

        public EventDataBlock(EventDataBlockTypes a_eType, string a_strChannel)
        {
            m_eType = a_eType;
            m_objExtraParameters[CHANNEL] = a_strChannel ?? "";
        }

        public EventDataBlockTypes Type
        {
            get { return m_eType; }
        }

        /// <summary>
        /// The type as shown to the user; it starts node names, so it comes from the
        /// same resources the database compares node names with.
        /// </summary>
        public string TypeDescription
        {
            get
            {
                switch (m_eType)
                {
                    case EventDataBlockTypes.RainGauge:
                        return m_objResourceManager.GetString("srRainGauge");
                    case EventDataBlockTypes.Overflow:
                        return m_objResourceManager.GetString("srOverflow");
                    case EventDataBlockTypes.Pump:
                        return m_objResourceManager.GetString("srPump");
                    default:
                        return m_objResourceManager.GetString("srEvents");
                }
            }
        }

        /// <summary>Parameters of the block; "Channel" is always present.</summary>
        public Dictionary<string, string> ExtraParameters
        {
            get { return m_objExtraParameters; }
        }

        /// <summary>The channel of the block ("" when none).</summary>
        internal string Channel
        {
            get { return m_objExtraParameters.ContainsKey(CHANNEL) ? m_objExtraParameters[CHANNEL] : ""; }
        }

        /// <summary>The entries, earliest first.</summary>
        public List<EventEntry> EventDataEntries
        {
            get { return m_objEventDataEntries; }
        }

        /// <summary>Adds the parameters, replacing those of the same name.</summary>
        public void AddParameters(Dictionary<string, string> a_objParameters)
        {
            foreach (KeyValuePair<string, string> objPair in a_objParameters)
            {
                m_objExtraParameters[objPair.Key] = objPair.Value;
            }
        }

        /// <summary>True when an entry of the same kind, time, value and description is in the block.</summary>
        public bool DoesEntryAlreadyExists(EventEntry a_objEntry)
        {
            for (int i = FirstIndexAfter(a_objEntry.EventTime, false);
                i < m_objEventDataEntries.Count && m_objEventDataEntries[i].EventTime == a_objEntry.EventTime; i++)
            {
                if (m_objEventDataEntries[i].IsSameAs(a_objEntry))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Adds the entry in time order (after the entries of the same time).</summary>
        public void AddEvent(EventEntry a_objEntry)
        {
            m_objEventDataEntries.Insert(FirstIndexAfter(a_objEntry.EventTime, true), a_objEntry);
        }

        /// <summary>The last system entry (read-back) of the block, or null.</summary>
        public SystemEventEntry GetLastReadBack()
        {
            for (int i = m_objEventDataEntries.Count - 1; i >= 0; i--)
            {
                SystemEventEntry objEntry = m_objEventDataEntries[i] as SystemEventEntry;
                if (objEntry != null)
                {
                    return objEntry;
                }
            }
            return null;
        }

        /// <summary>
        /// Index of the first entry later than the time (a_blnAfterEqual) or not earlier than it.
        /// </summary>
        private int FirstIndexAfter(DateTime a_dtTime, bool a_blnAfterEqual)
        {
            int iLow = 0;
            int iHigh = m_objEventDataEntries.Count;
            while (iLow < iHigh)
            {
                int iMid = (iLow + iHigh) / 2;
                DateTime dtMid = m_objEventDataEntries[iMid].EventTime;
                if (dtMid < a_dtTime || (a_blnAfterEqual && dtMid == a_dtTime))
                {
                    iLow = iMid + 1;
                }
                else
                {
                    iHigh = iMid;
                }
            }
            return iLow;
        }
    }
}
