using System;

namespace DalleRex.DataBaseLibrary
{
    /// <summary>
    /// Raised when the database cannot go on with an operation (for example a setup with no site).
    /// </summary>
    public class FatalDataBaseException : Exception
    {
        public FatalDataBaseException(string a_strMessage)
            : base(a_strMessage)
        {
        }
    }
}
