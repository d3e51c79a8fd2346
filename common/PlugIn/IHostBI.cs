using System.Collections;
using System.Windows.Forms;

namespace DalleRex.PlugIn
{
    /// <summary>
    /// The host program as its plug-ins see it.
    /// </summary>
    public interface IHostBI
    {
        /// <summary>The host's main window.</summary>
        Form MainForm { get; }

        /// <summary>Information about the running program, such as its database.</summary>
        AppInfo GetAppInfo();

        /// <summary>
        /// Delivers a command to the plug-in named by its PlugID, or to every plug-in when that is
        /// empty; true when a plug-in handled it.
        /// </summary>
        bool Execute(PlugCmd a_objCmd);

        /// <summary>
        /// As Execute; a_arrResults holds one PlugCmd, with its ArgOut, for each plug-in that
        /// handled the command. Every plug-in receives the same ArgIn object.
        /// </summary>
        bool ExecuteReturn(PlugCmd a_objCmd, out ArrayList a_arrResults);

        /// <summary>Asks the plug-in's CreateForm for a form and shows it.</summary>
        IPlugInForm CreatePlugInForm(IPlugBI a_objPlugIn, int a_iFormIndex, object a_objData, PlugInFormFlags a_eFlags);

        /// <summary>The form with the given index that the host shows for the plug-in, or null.</summary>
        IPlugInForm GetPlugInForm(IPlugBI a_objPlugIn, int a_iFormIndex);
    }
}
