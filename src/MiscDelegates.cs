using System;
using System.Windows.Forms;
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary
{
    #region delegate declarations
    /// <summary>
    /// Event Handler
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="pw">Object the logging function belongs to</param>
    /// <param name="loggingFunction">Logging function that was added</param>
    public delegate void OnAddLoggingFunctionDelegate(object sender, PWObject pw, LoggingFunction loggingFunction);
    public delegate void OnPreUpdateLoggingFunctionDelegate(object sender, PWObject loggingFunction, bool isFTPDownload);
    public delegate PWObject RecurseObjectsHandler(PWObject a_objPWObject, object a_objData, bool bPWObjectStart);
    #endregion
}
