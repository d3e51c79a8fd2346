namespace DalleRex.CommonData
{
    /// <summary>
    /// The units a logging function's readings are recorded in (the "Units" attribute of a
    /// .log.xml file). It is written and read in the same text as DataUnitsType.ToString(true, true),
    /// so a file whose Units were rewritten from its data units still reads back.
    /// </summary>
    public class ReadingsType
    {
        private DataUnitsEnum m_enuUnits;

        /// <summary>
        /// Creates readings recorded in a_enuUnits.
        /// </summary>
        public ReadingsType(DataUnitsEnum a_enuUnits)
        {
            m_enuUnits = a_enuUnits;
        }

        /// <summary>Units of the readings.</summary>
        public DataUnitsEnum Units
        {
            get { return m_enuUnits; }
        }

        /// <summary>
        /// Reads the units from any text DataUnitsType.Parse accepts.
        /// </summary>
        public static ReadingsType Parse(string a_strText)
        {
            return new ReadingsType(DataUnitsType.Parse(a_strText).DataUnitsEnum);
        }

        /// <summary>
        /// The stored text: DataUnitsType.ToString(true, true) of the units.
        /// </summary>
        public override string ToString()
        {
            return new DataUnitsType(m_enuUnits).ToString(true, true);
        }
    }
}
