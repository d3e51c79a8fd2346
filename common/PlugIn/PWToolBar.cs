namespace DalleRex.PlugIn
{
    /// <summary>
    /// A tool bar of a plug-in or plug-in form. The plug-ins here offer none.
    /// </summary>
    public class PWToolBar
    {
    }
}
