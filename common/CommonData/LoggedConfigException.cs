using System;

namespace DalleRex.CommonData
{
    /// <summary>
    /// Raised when a logger setup file cannot be read.
    /// </summary>
    public class LoggedConfigException : Exception
    {
        public LoggedConfigException(string a_strMessage, Exception a_objInner)
            : base(a_strMessage, a_objInner)
        {
        }
    }
}
