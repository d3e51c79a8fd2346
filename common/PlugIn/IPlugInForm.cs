namespace DalleRex.PlugIn
{
    /// <summary>
    /// A form that a plug-in builds through CreateForm and the host shows.
    /// </summary>
    public interface IPlugInForm
    {
        void ApplyProperties(object sender, PlugInPropertiesEventArgs e);
        IPlugBI SourcePlugIn { get; }
        /// <summary>Whether the host closes the form once it has been created.</summary>
        bool CloseAfterCreate { get; }
        PWStatusBarPanel[] StatusBarPanels { get; }
        PWToolBar[] ToolBars { get; }
        PWTabPage[] PropertyPages { get; }
    }
}
