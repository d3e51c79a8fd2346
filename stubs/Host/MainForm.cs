/*
 * Stand-in for the DalleRex host program's main window: a menu built from every plug-in's
 * MenuItems, and Tools > Options, which shows every plug-in's PropertyPages as tabs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DalleRex.DataBaseLibrary;
using DalleRex.PlugIn;

namespace DalleRex.Host
{
    public class MainForm : Form
    {
        private Host m_objHost;
        private MenuStrip m_objMenu = new MenuStrip();

        public MainForm(DataBase a_objDataBase)
        {
            Text = "DalleRex";
            Size = new Size(640, 480);
            MainMenuStrip = m_objMenu;
            Controls.Add(m_objMenu);
            CreateHandle();
            m_objHost = new Host(a_objDataBase, this);

            foreach (IPlugBI objPlugIn in m_objHost.PlugIns)
            {
                if (objPlugIn.MenuItems == null)
                {
                    continue;
                }
                foreach (PWMenuItem objItem in objPlugIn.MenuItems)
                {
                    AddMenuItem(objItem);
                }
            }
            ToolStripMenuItem objTools = FindMenu("Tools");
            objTools.DropDownItems.Add("Options...", null, delegate { ShowOptions(); });
            FormClosed += delegate { m_objHost.Term(); };
            // the plug-ins' menu items are there before the database is opened (the backup log
            // of a copy started at the opening enables its item)
            a_objDataBase.PopulateData(false);
        }

        public Host Host { get { return m_objHost; } }

        private ToolStripMenuItem FindMenu(string a_strText)
        {
            foreach (ToolStripMenuItem objMenu in m_objMenu.Items)
            {
                if (objMenu.Text == a_strText)
                {
                    return objMenu;
                }
            }
            ToolStripMenuItem objNew = new ToolStripMenuItem(a_strText);
            m_objMenu.Items.Add(objNew);
            return objNew;
        }

        private void AddMenuItem(PWMenuItem a_objItem)
        {
            ToolStripMenuItem objMenuItem = new ToolStripMenuItem(a_objItem.Text);
            objMenuItem.Enabled = a_objItem.Enabled;
            objMenuItem.Click += delegate { a_objItem.PerformClick(); };
            a_objItem.EnabledChanged += delegate
            {
                if (InvokeRequired)
                {
                    BeginInvoke((MethodInvoker)delegate { objMenuItem.Enabled = a_objItem.Enabled; });
                }
                else
                {
                    objMenuItem.Enabled = a_objItem.Enabled;
                }
            };
            FindMenu(a_objItem.ParentMenuText).DropDownItems.Add(objMenuItem);
        }

        /// <summary>
        /// The Options window: a tab for every property page; OK applies each page to its plug-in.
        /// </summary>
        public Form CreateOptionsForm()
        {
            Form frmOptions = new Form();
            frmOptions.Text = "Options";
            frmOptions.Size = new Size(560, 480);
            TabControl objTabs = new TabControl();
            objTabs.Dock = DockStyle.Fill;
            foreach (IPlugBI objPlugIn in m_objHost.PlugIns)
            {
                if (objPlugIn.PropertyPages == null)
                {
                    continue;
                }
                foreach (PWTabPage objPage in objPlugIn.PropertyPages)
                {
                    TabPage objTab = new TabPage(objPage.Label);
                    objTab.Tag = objPage;
                    objPage.PropertyPageControl.Dock = DockStyle.Fill;
                    objTab.Controls.Add(objPage.PropertyPageControl);
                    objTabs.TabPages.Add(objTab);
                }
            }
            Panel objButtons = new Panel();
            objButtons.Dock = DockStyle.Bottom;
            objButtons.Height = 36;
            Button btnOK = new Button();
            btnOK.Name = "btnOK";
            btnOK.Text = "OK";
            btnOK.Location = new Point(372, 6);
            btnOK.DialogResult = DialogResult.OK;
            Button btnCancel = new Button();
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(456, 6);
            btnCancel.DialogResult = DialogResult.Cancel;
            objButtons.Controls.Add(btnOK);
            objButtons.Controls.Add(btnCancel);
            frmOptions.Controls.Add(objTabs);
            frmOptions.Controls.Add(objButtons);
            frmOptions.AcceptButton = btnOK;
            frmOptions.CancelButton = btnCancel;
            btnOK.Click += delegate
            {
                foreach (TabPage objTab in objTabs.TabPages)
                {
                    PWTabPage objPage = (PWTabPage)objTab.Tag;
                    objPage.PlugIn.ApplyProperties(this, new PlugInPropertiesEventArgs(objPage));
                }
            };
            return frmOptions;
        }

        private void ShowOptions()
        {
            using (Form frmOptions = CreateOptionsForm())
            {
                frmOptions.ShowDialog(this);
            }
        }
    }
}
