namespace DalleRex.PlugIn
{
    /// <summary>
    /// How the host shows a plug-in form.
    /// </summary>
    public enum PlugInFormFlags
    {
        Default = 0
    }
}
