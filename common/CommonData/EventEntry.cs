using System;

namespace DalleRex.CommonData
{
    /// <summary>
    /// One logged event: its time, its value (e.g. the tip size of a rain gauge,
    /// or a state) and an optional description.
    /// </summary>
    public class EventEntry
    {
        private DateTime m_dtEventTime;
        private double m_dValue;
        private string m_strDescription;

        public EventEntry(DateTime a_dtEventTime, double a_dValue)
            : this(a_dtEventTime, a_dValue, "")
        {
        }

        public EventEntry(DateTime a_dtEventTime, double a_dValue, string a_strDescription)
        {
            m_dtEventTime = a_dtEventTime;
            m_dValue = a_dValue;
            m_strDescription = a_strDescription ?? "";
        }

        /// <summary>Time of the event.</summary>
        public DateTime EventTime
        {
            get { return m_dtEventTime; }
        }

        /// <summary>Value of the event.</summary>
        public double Value
        {
            get { return m_dValue; }
        }

        /// <summary>Description of the event ("" when none).</summary>
        public string Description
        {
            get { return m_strDescription; }
        }

        /// <summary>
        /// True when the other entry is of the same kind and has the same time, value and description.
        /// </summary>
        internal bool IsSameAs(EventEntry a_objEntry)
        {
            return a_objEntry != null && a_objEntry.GetType() == GetType() &&
                a_objEntry.m_dtEventTime == m_dtEventTime && a_objEntry.m_dValue.Equals(m_dValue) &&
                a_objEntry.m_strDescription == m_strDescription;
        }
    }

    /// <summary>
    /// An entry made by the logger itself rather than by a sensor, such as a read-back.
    /// </summary>
    public class SystemEventEntry : EventEntry
    {
        public SystemEventEntry(DateTime a_dtEventTime, double a_dValue, string a_strDescription)
            : base(a_dtEventTime, a_dValue, a_strDescription)
        {
        }
    }
}
