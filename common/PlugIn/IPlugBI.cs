using DalleRex.CommonData;

namespace DalleRex.PlugIn
{
    /// <summary>
    /// A plug-in of the host program. The host sets Host, calls Init, reads the menu items and
    /// property pages, carries commands to Exec and calls Term on exit.
    /// </summary>
    public interface IPlugBI
    {
        string PlugID { get; }
        string Name { get; }
        string Version { get; }
        IHostBI Host { get; set; }

        /// <summary>Runs a command sent to this plug-in; true when it was handled.</summary>
        bool Exec(PlugCmd a_objCmd);
        /// <summary>Whether the plug-in supports an action, such as "$database".</summary>
        bool Support(string a_strAction);
        void Init();
        void Term();

        /// <summary>Builds the plug-in's form with the given index for the host to show.</summary>
        IPlugInForm CreateForm(int a_iFormIndex, object a_objData);
        /// <summary>Applies the property page that the host got from PropertyPages.</summary>
        void ApplyProperties(object sender, PlugInPropertiesEventArgs e);

        PWStatusBarPanel[] StatusBarPanels { get; }
        PWToolBar[] ToolBars { get; }
        PWMenuItem[] MenuItems { get; }
        PWContextMenuItem[] ContextMenuItems(string a_strLoggerFamily, PWObject a_objPWObject);
        PWTabPage[] PropertyPages { get; }
    }
}
