using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using Xunit;

namespace DalleRex.Tests
{
    public class SetupPickerTests : IDisposable
    {
        private readonly string m_strRoot = Path.Combine(Path.GetTempPath(), "setuptest-" + Guid.NewGuid().ToString("N"));
        private readonly string m_strSetups;

        /// <summary>
        /// A start folder whose only subfolder "Setups" holds three setup files (one with a site
        /// element without an ID) and a log file.
        /// </summary>
        public SetupPickerTests()
        {
            m_strSetups = Path.Combine(m_strRoot, "Setups");
            Directory.CreateDirectory(m_strSetups);
            WriteSetup("North", "RadCom");
            WriteSetup("South", "Other");
            File.WriteAllText(PathOf("NoId.setup.xml"), "<PWLCML><Site><LoggerConfig LoggerFamily=\"radcom\"/></Site></PWLCML>");
            File.WriteAllText(PathOf("North.log.xml"), "<Site ID=\"North\"/>");
        }

        public void Dispose()
        {
            Directory.Delete(m_strRoot, true);
        }

        private string PathOf(string a_strName)
        {
            return Path.Combine(m_strSetups, a_strName);
        }

        private void WriteSetup(string a_strSite, string a_strFamily)
        {
            LoggerConfig objConfig = new LoggerConfig();
            objConfig.SiteName = a_strSite;
            objConfig.LoggerFamily = a_strFamily;
            File.WriteAllText(PathOf(a_strSite + ".setup.xml"), objConfig.GetXMLData());
        }

        /// <summary>
        /// Calls GetSite as a plug-in does. The folder browser is answered as a user would: OK is
        /// pressed on the folder it opens in. (Mono's browser, a window with a folder tree and an
        /// unnamed OK button, shows no selection for a folder outside the home folder, but its OK
        /// returns the folder it was opened in.) a_fnNext answers the window that follows.
        /// </summary>
        private bool GetSite(string a_strFamily, ref string a_strFile, Func<Form, bool> a_fnNext)
        {
            When(delegate (Form frmForm)
            {
                return Find<TreeView>(frmForm, delegate (TreeView objFound) { return true; }) != null && PressOK(frmForm);
            });
            if (a_fnNext != null)
            {
                When(a_fnNext);
            }
            using (LoadSiteFrm frmPicker = new LoadSiteFrm(a_strFamily))
            {
                return frmPicker.GetSite(ref a_strFile, m_strRoot);
            }
        }

        /// <summary>
        /// Answers the next window a_fnAnswer accepts (it returns true once it has answered it).
        /// A timer of the calling thread runs it inside the dialog's message loop.
        /// </summary>
        private static void When(Func<Form, bool> a_fnAnswer)
        {
            Timer objTimer = new Timer();
            objTimer.Interval = 100;
            objTimer.Tick += delegate
            {
                foreach (Form frmForm in Application.OpenForms)
                {
                    if (frmForm.Visible && a_fnAnswer(frmForm))
                    {
                        objTimer.Dispose();
                        return;
                    }
                }
            };
            objTimer.Start();
        }

        private static bool PressOK(Form a_frmForm)
        {
            Button btnOK = Find<Button>(a_frmForm, delegate (Button btnFound) { return btnFound.Text == "OK"; });
            if (btnOK != null)
            {
                btnOK.PerformClick();
            }
            return btnOK != null;
        }

        private static T Find<T>(Control a_ctlParent, Predicate<T> a_fnMatch) where T : Control
        {
            foreach (Control ctlChild in a_ctlParent.Controls)
            {
                T objFound = ctlChild as T;
                if (objFound == null || !a_fnMatch(objFound))
                {
                    objFound = Find<T>(ctlChild, a_fnMatch);
                }
                if (objFound != null)
                {
                    return objFound;
                }
            }
            return null;
        }

        [Fact]
        public void FamilyFilterKeepsTheOneMatchingSetupOrWarns()
        {
            // The browser opens in the start folder's only subfolder. The family is compared
            // ignoring case; the site without an ID is rejected though its family matches; the
            // log file is not read. One match is returned at once.
            string strFile = "";
            Assert.True(GetSite("RADCOM", ref strFile, null));
            Assert.Equal(PathOf("North.setup.xml"), strFile);

            // No match: the warning box is answered and the file is left as it was.
            bool blnWarned = false;
            Assert.False(GetSite("Missing", ref strFile, delegate (Form frmForm)
            {
                blnWarned = frmForm.GetType().Name == "MessageBoxForm" && PressOK(frmForm);
                return blnWarned;
            }));
            Assert.True(blnWarned);
            Assert.Equal(PathOf("North.setup.xml"), strFile);
        }

        [Fact]
        public void SeveralMatchesAreListedAndTheChosenOneReturned()
        {
            // A setup file without a site element counts too, named from its path.
            File.WriteAllText(PathOf("Old.setup.xml"), "<PWLCML/>");
            List<string> lstListed = new List<string>();
            string strFile = "";
            Assert.True(GetSite("", ref strFile, delegate (Form frmForm)
            {
                if (!(frmForm is LoadSiteFrm))
                {
                    return false;
                }
                ListView lvSites = (ListView)frmForm.Controls.Find("m_lvSites", true)[0];
                foreach (ListViewItem objItem in lvSites.Items)
                {
                    lstListed.Add(objItem.Text + "|" + Path.GetFileName(objItem.SubItems[1].Text));
                    objItem.Selected = objItem.Text == "South";
                }
                ((Button)frmForm.Controls.Find("m_btnOK", true)[0]).PerformClick();
                return true;
            }));
            lstListed.Sort();
            Assert.Equal(new string[] { PathOf("Old") + "|Old.setup.xml", "North|North.setup.xml", "South|South.setup.xml" }, lstListed);
            Assert.Equal(PathOf("South.setup.xml"), strFile);
        }
    }
}
