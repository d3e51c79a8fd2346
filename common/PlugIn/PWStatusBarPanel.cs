namespace DalleRex.PlugIn
{
    /// <summary>
    /// A status-bar panel of a plug-in or plug-in form. The plug-ins here offer none.
    /// </summary>
    public class PWStatusBarPanel
    {
    }
}
