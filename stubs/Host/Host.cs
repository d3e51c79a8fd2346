/*
 * Stand-in for the DalleRex host program, which is not part of this library. It does the host's
 * part and no more: it creates the plug-ins, hands them this IHostBI, calls Init, carries PlugCmd
 * commands between the plug-ins and shows their forms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using DalleRex.DataBaseLibrary;
using DalleRex.PlugIn;

namespace DalleRex.Host
{
    public class Host : IHostBI
    {
        private List<IPlugBI> m_objPlugIns = new List<IPlugBI>();
        private Dictionary<string, IPlugInForm> m_objForms = new Dictionary<string, IPlugInForm>();
        private DataBase m_objDataBase;
        private Form m_objMainForm;

        /// <summary>
        /// Creates the plug-ins on a_objDataBase, sets their Host and calls Init. The main window
        /// opens the database once it has read the plug-ins' menu items.
        /// </summary>
        public Host(DataBase a_objDataBase, Form a_objMainForm)
        {
            m_objDataBase = a_objDataBase;
            m_objMainForm = a_objMainForm;
            m_objPlugIns.Add(a_objDataBase);
            m_objPlugIns.Add(new Backup());
            m_objPlugIns.Add(new MobileDevicePlugIn());

            foreach (IPlugBI objPlugIn in m_objPlugIns)
            {
                objPlugIn.Host = this;
                objPlugIn.Init();
            }
        }

        public IList<IPlugBI> PlugIns { get { return m_objPlugIns; } }

        public void Term()
        {
            foreach (IPlugBI objPlugIn in m_objPlugIns)
            {
                objPlugIn.Term();
            }
        }

        #region IHostBI Members

        public Form MainForm { get { return m_objMainForm; } }

        public AppInfo GetAppInfo()
        {
            return new AppInfo(m_objDataBase);
        }

        public bool Execute(PlugCmd a_objCmd)
        {
            ArrayList arrResults;
            return ExecuteReturn(a_objCmd, out arrResults);
        }

        public bool ExecuteReturn(PlugCmd a_objCmd, out ArrayList a_arrResults)
        {
            a_arrResults = new ArrayList();
            foreach (IPlugBI objPlugIn in m_objPlugIns.ToArray())
            {
                if (a_objCmd.PlugID.Length == 0 || string.Equals(a_objCmd.PlugID, objPlugIn.PlugID, StringComparison.OrdinalIgnoreCase))
                {
                    PlugCmd objCmd = new PlugCmd(a_objCmd.Source, objPlugIn.PlugID, a_objCmd.Cmd, a_objCmd.ArgIn);
                    if (objPlugIn.Exec(objCmd))
                    {
                        a_arrResults.Add(objCmd);
                    }
                }
            }
            return a_arrResults.Count > 0;
        }

        public IPlugInForm CreatePlugInForm(IPlugBI a_objPlugIn, int a_iFormIndex, object a_objData, PlugInFormFlags a_eFlags)
        {
            IPlugInForm objForm = a_objPlugIn.CreateForm(a_iFormIndex, a_objData);
            if (objForm != null)
            {
                Form frmForm = (Form)objForm;
                string strKey = a_objPlugIn.PlugID + "#" + a_iFormIndex;
                m_objForms[strKey] = objForm;
                frmForm.FormClosed += delegate { m_objForms.Remove(strKey); };
                frmForm.Show();
            }
            return objForm;
        }

        public IPlugInForm GetPlugInForm(IPlugBI a_objPlugIn, int a_iFormIndex)
        {
            IPlugInForm objForm;
            m_objForms.TryGetValue(a_objPlugIn.PlugID + "#" + a_iFormIndex, out objForm);
            return objForm;
        }

        #endregion
    }
}
