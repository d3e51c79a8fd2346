using System.Globalization;

namespace DalleRex.CommonData
{
    /// <summary>
    /// The one fixed culture (the invariant culture) in which the numbers and dates of the
    /// .log.xml files are written and read, whatever the user's regional settings.
    /// </summary>
    public class LanguageConversion : CultureInfo
    {
        /// <summary>Format of the dates written to data files (sortable, e.g. 2024-03-01T10:15:00).</summary>
        public const string DATE_FORMAT = "s";

        /// <summary>Format of the numbers written to data files (round trip).</summary>
        public const string NUMBER_FORMAT = "R";

        /// <summary>
        /// Creates the data-file culture.
        /// </summary>
        public LanguageConversion()
            : base(CultureInfo.InvariantCulture.Name)
        {
        }
    }
}
