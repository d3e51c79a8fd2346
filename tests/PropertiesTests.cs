using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.Host;
using DalleRex.PlugIn;
using Microsoft.Win32;
using Xunit;

namespace DalleRex.Tests
{
    public class PropertiesTests
    {
        [Fact]
        public void ApplyPropertiesMovesTheDatabaseAndStoresUnitsAndMask()
        {
            // PropertyPages and ApplyProperties ask whether the entry assembly is DalleRex; under
            // the test runner there is none. Mono makes the first assembly executed in a domain
            // that domain's entry assembly, so a child domain first executes DalleRex.exe on a
            // scratch folder (its main window is closed as soon as it is idle), then runs the test
            // body. A failure there comes back as text: xunit's exceptions cannot cross domains.
            AppDomain objDomain = AppDomain.CreateDomain("DalleRex", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                objDomain.DoCallBack(delegate
                {
                    try
                    {
                        ApplyOptionsAsDalleRex();
                    }
                    catch (Exception objException)
                    {
                        AppDomain.CurrentDomain.SetData("Failure", objException.ToString());
                    }
                });
                string strFailure = (string)objDomain.GetData("Failure");
                Assert.True(strFailure == null, strFailure);
            }
            finally
            {
                AppDomain.Unload(objDomain);
            }
        }

        private static void ApplyOptionsAsDalleRex()
        {
            string strStart = Path.Combine(Path.GetTempPath(), "dbstart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strStart);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", strStart);
            Application.Idle += CloseWhenIdle;
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalleRex.exe"), new string[] { strStart });
            Directory.Delete(strStart, true);
            Assert.Equal("DalleRex", System.Reflection.Assembly.GetEntryAssembly().GetName().Name);

            using (TestHost objHost = new TestHost())
            {
                // A registry key of the test's own: the user's database location is not touched.
                string strKey = @"SOFTWARE\DataBaseTest-" + Guid.NewGuid().ToString("N");
                string strMoved = Path.Combine(objHost.Root, "Moved");
                try
                {
                    // "setregistrypath" on a missing key creates it holding the default folder.
                    ArrayList arrResults;
                    objHost.Host.ExecuteReturn(new PlugCmd(null, "DataBase", "setregistrypath", new ArrayList { strKey }), out arrResults);
                    Assert.Equal(@"C:\DalleRex\DataBase", objHost.DataBase.DataBaseLocation);
                    Assert.Equal(@"C:\DalleRex\DataBase", Registry.CurrentUser.OpenSubKey(strKey).GetValue("Location"));

                    int iMaskEvents = 0, iEnabledEvents = 0;
                    objHost.DataBase.OnSiteIDMaskChanged += delegate { iMaskEvents++; };
                    objHost.DataBase.OnSiteIDEnabledChanged += delegate { iEnabledEvents++; };

                    // The user opens Options, changes the General page and presses OK.
                    using (Form frmOptions = objHost.MainForm.CreateOptionsForm())
                    {
                        frmOptions.Shown += delegate
                        {
                            Find(frmOptions, "txtPath").Text = strMoved;
                            ((ComboBox)Find(frmOptions, "cmbDefaultFlowUnits")).SelectedValue = DataUnitsEnum.CFS;
                            ((ComboBox)Find(frmOptions, "cmbDefaultPressureUnits")).SelectedValue = DataUnitsEnum.Inches;
                            ((ComboBox)Find(frmOptions, "cmbDefaultTotalUnits")).SelectedValue = DataUnitsEnum.CFM;
                            Find(frmOptions, "textBox_Mask").Text = "LL-000";
                            ((CheckBox)Find(frmOptions, "checkBox_UseMasking")).Checked = true;
                            ((Button)Find(frmOptions, "btnOK")).PerformClick();
                        };
                        frmOptions.ShowDialog();
                    }

                    // The new folder was made, written to the key and opened as the database.
                    Assert.Equal(strMoved, objHost.DataBase.DataBaseLocation);
                    Assert.Equal(strMoved, Registry.CurrentUser.OpenSubKey(strKey).GetValue("Location"));
                    Assert.True(File.Exists(Path.Combine(strMoved, "FileStructure.xml")));
                    Assert.Equal(DataUnitsEnum.CFS, DataUnitsType.GetDefaultUnits(LoggingFunctionEnum.Flow, DataUnitsEnum.LS));
                    Assert.Equal(DataUnitsEnum.Inches, DataUnitsType.GetDefaultUnits(LoggingFunctionEnum.Depth, DataUnitsEnum.mbar));
                    Assert.Equal(DataUnitsEnum.CFM, DataUnitsType.GetDefaultUnits(LoggingFunctionEnum.InstantaneousFlowTotalizer, DataUnitsEnum.m3));
                    Assert.Equal(1, iMaskEvents);
                    Assert.Equal(1, iEnabledEvents);

                    // A database later pointed at the key opens the folder it holds and reads the
                    // mask back from that folder's settings.
                    DataBase objReopened = new DataBase(objHost.Folder);
                    ((IPlugBI)objReopened).Exec(new PlugCmd(null, "DataBase", "setregistrypath", new ArrayList { strKey }));
                    using (MainForm frmMain = new MainForm(objReopened))
                    {
                        Assert.Equal(strMoved, objReopened.DataBaseLocation);
                        Assert.Equal("LL-000", objReopened.SiteIDMask);
                        Assert.True(objReopened.IsSiteIDMaskEnabled);
                    }
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(strKey, false);
                }
            }
        }

        private static void CloseWhenIdle(object a_objSender, EventArgs a_objArgs)
        {
            Application.Idle -= CloseWhenIdle;
            Application.OpenForms[0].Close();
        }

        private static Control Find(Control a_ctlParent, string a_strName)
        {
            return a_ctlParent.Controls.Find(a_strName, true)[0];
        }

        [Fact]
        public void MaskTestPanelIsGreenForACompleteTextAndRedOtherwise()
        {
            using (DatabasePropertiesControl ctlPage = new DatabasePropertiesControl())
            {
                ctlPage.SiteIDMask = "LL-000";
                Control txtTest = Find(ctlPage, "maskedTextBox_TestMask");
                Control pnlResult = Find(ctlPage, "panel_MaskTestResult");
                txtTest.Text = "AB12";
                Assert.Equal(Color.Red, pnlResult.BackColor);
                txtTest.Text = "AB123";
                Assert.Equal(Color.Green, pnlResult.BackColor);
            }
        }
    }
}
