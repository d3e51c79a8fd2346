namespace DalleRex.PlugIn
{
    /// <summary>
    /// A context-menu item of a plug-in for a tree node. The plug-ins here offer none.
    /// </summary>
    public class PWContextMenuItem
    {
    }
}
