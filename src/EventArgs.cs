/*
 * Declares the delegate signatures for events about PWObject changes, database builds, log file
 * information and views. Most follow the (sender, EventArgs) pattern, and the System.IO import
 * supplies RenamedEventArgs for view renames.
 */
using System.IO;

namespace DalleRex.DataBaseLibrary
{
    #region event delegates
    public delegate void AddPWObjectEventHandler(object sender, PWObjectEventArgs e);
    public delegate void BuildDatabaseStartEventHandler(object sender, DataBaseBuildEventArgs e);
    public delegate void BuildDatabaseFinishEventHandler(object sender, DataBaseBuildEventArgs e);
    public delegate void ExportDataPostPWObjectCreationEventHandler(object sender, UpdatePWObjectEventArgs e);
    public delegate void LogFileInformationEventHandler(object sender, LogFileInformationEventArgs e);
    public delegate void OnDataUpdatedEventHandler(object sender, PWObjectEventArgs e);
    public delegate void OnSetConfigEventHandler(object sender, PWObjectEventArgs e);
    /// <summary>
    /// Unlike the others, this passes the moved object and its new parent as direct arguments
    /// instead of wrapping them in an event-args class.
    /// </summary>
    public delegate void OnMoveDelegate(object sender, DalleRex.CommonData.PWObject objPWObject, DalleRex.CommonData.PWObject objNewParent);
    public delegate void RemovePWObjectEventHandler(object sender, PWObjectEventArgs e);
    public delegate void RemovingPWObjectEventHandler(object sender, PWObjectEventArgs e);
    public delegate void RenamePWObjectEventHandler(object sender, RenamePWObjectEventArgs e);
    public delegate void ViewAddedHandler(object sender, ViewEventArgs e);
    public delegate void ViewMatchUpdateHandler(object sender, PWObjectEventArgs e);
    /// <summary>
    /// RenamedEventArgs is the System.IO type, so handlers receive both the old and the new name.
    /// </summary>
    public delegate void ViewNameChangedHandler(object sender, RenamedEventArgs e);
    public delegate void ViewRemovedHandler(object sender, ViewEventArgs e);
    #endregion
}
