using System;

namespace DalleRex.CommonData
{
    /// <summary>
    /// A period from a start to an end date.
    /// </summary>
    public class DateRange
    {
        private DateTime m_dtStart;
        private DateTime m_dtEnd;

        /// <summary>
        /// Creates the range from a_dtStart to a_dtEnd.
        /// </summary>
        public DateRange(DateTime a_dtStart, DateTime a_dtEnd)
        {
            m_dtStart = a_dtStart;
            m_dtEnd = a_dtEnd;
        }

        /// <summary>Start of the range.</summary>
        public DateTime StartDate
        {
            get { return m_dtStart; }
        }

        /// <summary>End of the range.</summary>
        public DateTime EndDate
        {
            get { return m_dtEnd; }
        }

        /// <summary>
        /// The date that stands for "no date".
        /// </summary>
        public static DateTime GetMinDateTime()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// Null part of an equality operator: clears a_blnOk when either object is null (the
        /// caller must then not compare their members), and returns whether both are null.
        /// Compares references only, so it never calls the caller's operator ==.
        /// </summary>
        public static bool NullEquality(object a_objX, object a_objY, ref bool a_blnOk)
        {
            bool blnXNull = ReferenceEquals(a_objX, null);
            bool blnYNull = ReferenceEquals(a_objY, null);
            if (blnXNull || blnYNull)
            {
                a_blnOk = false;
            }
            return blnXNull && blnYNull;
        }
    }

    /// <summary>
    /// The earliest start and latest end found over the objects of one type under a node
    /// (the argument of the "getdaterange" command, filled in by reference).
    /// </summary>
    public class DateRangeInfo
    {
        /// <summary>Earliest start found.</summary>
        public DateTime StartTime;

        /// <summary>Latest end found.</summary>
        public DateTime EndTime;

        /// <summary>Type of the objects looked at (LoggingFunction or Event).</summary>
        public ObjectType ObjectType;

        /// <summary>True once at least one object gave a date.</summary>
        public bool Valid;

        /// <summary>
        /// Creates an empty, not yet valid range.
        /// </summary>
        public DateRangeInfo()
        {
        }
    }
}
