/*
 * Drives the automatic backup plug-in of a running test host through its timer, its settings page,
 * its command and its log window, and checks the files, log entries and settings it leaves behind.
 * Each test builds a TestHost, sometimes with a delegate that seeds settings or a log before the
 * host starts. It then reads the outcome back through ConfigFile, through the log XML under
 * XDG_CONFIG_HOME, and through the log menu item. The copy hands its results to the window thread,
 * so results are awaited with PumpUntil. Message boxes are answered by Answer.Press, called before
 * the step that shows them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DalleRex.DataBaseLibrary;
using DalleRex.PlugIn;
using Valmebex.Utilities;
using Xunit;

namespace DalleRex.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Day-first format of the stored LastBackup stamp; HH:mm:ss is appended when the stamp is
        /// written, and only the date part is checked after a copy.
        /// </summary>
        private const string DATE = "dd/MM/yyyy";

        /// <summary>
        /// Settings as the program keeps them: enabled, copy at 01:00, last backup two days ago
        /// (so a copy is due), into Root/Backup, or into a folder under a file when blocked.
        /// </summary>
        private static Action<string> DueSettings(bool a_blnBlocked)
        {
            // The parent directory of the folder passed in is taken as the root in which the
            // backup folder is placed.
            return delegate (string a_strFolder)
            {
                string strRoot = Path.GetDirectoryName(a_strFolder);
                if (a_blnBlocked)
                {
                    // An empty file named Blocked sits where the backup path needs a directory, so
                    // Root/Blocked/Backup can't be created.
                    File.WriteAllText(Path.Combine(strRoot, "Blocked"), "");
                }
                ConfigFile objConfig = new ConfigFile();
                objConfig.SetString("AutoBackUp", "Enabled", "True");
                objConfig.SetString("AutoBackUp", "Directory", BackupFolder(strRoot, a_blnBlocked));
                objConfig.SetString("AutoBackUp", "TimeOfCopy", "01:00:00");
                // DateTime.Today minus two days is midnight, so the stamp reads dd/MM/yyyy
                // 00:00:00 in invariant form, and the 01:00 copy of that day has already passed.
                objConfig.SetString("AutoBackUp", "LastBackup", DateTime.Today.AddDays(-2).ToString(DATE + " HH:mm:ss", CultureInfo.InvariantCulture));
            };
        }

        private static string BackupFolder(string a_strRoot, bool a_blnBlocked)
        {
            return a_blnBlocked ? Path.Combine(a_strRoot, "Blocked", "Backup") : Path.Combine(a_strRoot, "Backup");
        }

        private static Backup BackupOf(TestHost a_objHost)
        {
            // Single throws unless the host holds exactly one Backup plug-in.
            return a_objHost.Host.PlugIns.OfType<Backup>().Single();
        }

        private static ToolStripMenuItem LogMenuItem(TestHost a_objHost)
        {
            // Looks one level down, among the drop-down items of each top menu; Single fails the
            // test if the item is missing or appears twice.
            return a_objHost.MainForm.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                .SelectMany(objMenu => objMenu.DropDownItems.OfType<ToolStripMenuItem>())
                .Single(objItem => objItem.Text == "Back up log...");
        }

        private static string LogFile()
        {
            // Path.Combine rejects a null part, so this throws when XDG_CONFIG_HOME is unset.
            return Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "Valmebex", "DalleRex", "DataBaseLibrary.AutoBackup.xml");
        }

        private static string[] LogEntries()
        {
            XmlDocument objLog = new XmlDocument();
            objLog.Load(LogFile());
            // Each Object element under the inner AutoBackup element is one entry, and its
            // description attribute holds the text the tests match, such as the Succeeded or
            // Failed prefix.
            return objLog.SelectNodes("/AutoBackup/AutoBackup/Object/@description").Cast<XmlNode>().Select(objNode => objNode.Value).ToArray();
        }

        private static string LastBackup()
        {
            // Read through a new ConfigFile rather than the plug-in's own fields; the default
            // gives an empty string when no stamp is stored.
            return new ConfigFile().GetString("AutoBackUp", "LastBackup", "");
        }

        private static T Find<T>(Control a_objParent, string a_strName) where T : Control
        {
            // Searches all nested controls by Name; Single and the cast fail the test on a
            // missing, repeated or wrongly typed control.
            return (T)a_objParent.Controls.Find(a_strName, true).Single();
        }

        /// <summary>The copy thread hands results to the window thread: pump it until a_fnDone.</summary>
        private static void PumpUntil(Func<bool> a_fnDone)
        {
            // Twenty seconds of wall clock bound the wait, and the final assert turns a timeout
            // into a test failure rather than a hang.
            DateTime dtGiveUp = DateTime.Now.AddSeconds(20);
            while (!a_fnDone() && DateTime.Now < dtGiveUp)
            {
                // DoEvents runs the queued window messages, which is how the copy thread's results
                // reach this thread; without it the condition could not change here.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(a_fnDone());
        }

        private static string[] Files(string a_strFolder)
        {
            // Each path is cut to the part after the folder, keeping a leading separator, and the
            // list is sorted, so two trees holding the same relative files compare equal whatever
            // their roots or listing order.
            return Directory.GetFiles(a_strFolder, "*", SearchOption.AllDirectories)
                .Select(strFile => strFile.Substring(a_strFolder.Length)).OrderBy(strFile => strFile).ToArray();
        }

        [Fact]
        public void DueCopyIsLoggedAndStampedAndTheTimerWaitsForTheNextDay()
        {
            using (TestHost objHost = new TestHost(DueSettings(false)))
            {
                Backup objBackup = BackupOf(objHost);
                ToolStripMenuItem objLogItem = LogMenuItem(objHost);
                // LoadSettings found the copy due and started it. The copy switched the timer off,
                // and its log entry enables the menu item; it ends by storing LastBackup and
                // switching the timer on again.
                PumpUntil(() => objLogItem.Enabled);
                // The timer coming back on marks the end of the copy, so the backup folder and
                // LastBackup are read only after this.
                PumpUntil(() => objBackup.AutoBackUpTimer.Enabled);
                // Two empty trees would also compare equal, so this makes the comparison below
                // meaningful.
                Assert.NotEmpty(Files(objHost.Folder));
                Assert.Equal(Files(objHost.Folder), Files(BackupFolder(objHost.Root, false)));
                Assert.StartsWith("Automatic backup Succeeded ", LogEntries().Single());
                // The time part of the new stamp varies, so only today's dd/MM/yyyy prefix is
                // checked.
                Assert.StartsWith(DateTime.Today.ToString(DATE, CultureInfo.InvariantCulture) + " ", LastBackup());

                // The timer runs again after the copy, and its ticks copy no more that day
                int iTicks = 0;
                objBackup.AutoBackUpTimer.Tick += delegate { iTicks++; };
                // At 100 ms three ticks come well within the pump's 20 seconds; each tick is a
                // chance to copy again, which a stamp of today must prevent.
                objBackup.AutoBackUpTimer.Interval = 100;
                PumpUntil(() => iTicks >= 3);
                // Stopped before the log is read, so no further tick can add an entry during the
                // check.
                objBackup.AutoBackUpTimer.Stop();
                Assert.Single(LogEntries());
            }
        }

        [Fact]
        public void FailedCopyShowsItsMessageMovesTheTimeAndIsTriedAgainByTheTimer()
        {
            using (TestHost objHost = new TestHost(DueSettings(true)))
            {
                Backup objBackup = BackupOf(objHost);
                // Captured before the failing copy runs, so the stamp can be shown to be unchanged
                // afterwards.
                string strStamp = LastBackup();
                // the copy started by LoadSettings fails: its message waits for an answer
                Answer.Press("btnOK");
                PumpUntil(() => LogMenuItem(objHost).Enabled);
                // A failure moves the copy time on by ten minutes: 01:00 from the settings becomes
                // 01:10.
                Assert.Equal(new TimeSpan(1, 10, 0), objBackup.TimeOfCopy.TimeOfDay);
                string strEntry = LogEntries().Single();
                Assert.StartsWith("Automatic backup Failed. ", strEntry);
                // The entry names the target folder, here Root/Blocked/Backup.
                Assert.Contains(BackupFolder(objHost.Root, true), strEntry);
                // A failed copy leaves LastBackup as it was, which keeps the copy due.
                Assert.Equal(strStamp, LastBackup());
                // The folder was never made, because its parent Blocked is a file.
                Assert.False(Directory.Exists(BackupFolder(objHost.Root, true)));

                // Still due: the timer's next tick tries again, ten more minutes on
                Answer.Press("btnOK");
                // Half-second ticks make the retry come quickly; the copy time moving from 01:10
                // to 01:20 shows that a second failure ran.
                objBackup.AutoBackUpTimer.Interval = 500;
                PumpUntil(() => objBackup.TimeOfCopy.TimeOfDay == new TimeSpan(1, 20, 0));
                // the copy switched the timer off before its message; it ends by switching it on again
                Application.DoEvents();
                PumpUntil(() => objBackup.AutoBackUpTimer.Enabled);
                objBackup.AutoBackUpTimer.Stop();
                // One entry for each failed attempt: the copy started by loading and the copy
                // started by the timer.
                Assert.Equal(2, LogEntries().Length);
            }
        }

        [Fact]
        public void AppliedSettingsAreReadBackAndArmOrStopTheTimer()
        {
            using (TestHost objHost = new TestHost())
            {
                Backup objBackup = BackupOf(objHost);
                // No log was seeded, so the item starts disabled.
                Assert.False(LogMenuItem(objHost).Enabled);
                PWTabPage objPage = objBackup.PropertyPages[0];
                CheckBox chkEnabled = Find<CheckBox>(objPage.PropertyPageControl, "m_chkEnabled");
                chkEnabled.Checked = true;
                // 465 minutes after midnight is 07:45, the time checked after reloading.
                Find<DateTimePicker>(objPage.PropertyPageControl, "m_objDateTimePicker").Value = DateTime.Today.AddMinutes(465);
                string strFolder = Path.Combine(objHost.Root, "Copies");
                // as the "Change..." button does with the folder chosen
                objBackup.BackUpDirectory = strFolder;
                objBackup.ApplyProperties(objHost.MainForm, new PlugInPropertiesEventArgs(objPage));
                Assert.True(objBackup.AutoBackUpTimer.Enabled);

                // The in-memory values are overwritten, so only LoadSettings reading the stored
                // values can give what the asserts below expect.
                objBackup.Enabled = false;
                objBackup.BackUpDirectory = "elsewhere";
                objBackup.TimeOfCopy = DateTime.Today;
                Assert.True(objBackup.LoadSettings());
                Assert.True(objBackup.Enabled);
                Assert.Equal(strFolder, objBackup.BackUpDirectory);
                Assert.Equal(new TimeSpan(7, 45, 0), objBackup.TimeOfCopy.TimeOfDay);
                System.Collections.ArrayList arrResults;
                PlugCmd objCmd = new PlugCmd(null, "AutomaticBackup", "getbackuppath", null);
                // The getbackuppath command answers through the result list, and the first
                // PlugCmd's ArgOut carries the folder.
                Assert.True(objHost.Host.ExecuteReturn(objCmd, out arrResults));
                Assert.Equal(strFolder, ((PlugCmd)arrResults[0]).ArgOut);
                // LastBackup was saved as today, so nothing was due
                Assert.False(Directory.Exists(strFolder));

                chkEnabled.Checked = false;
                objBackup.ApplyProperties(objHost.MainForm, new PlugInPropertiesEventArgs(objPage));
                Assert.False(objBackup.AutoBackUpTimer.Enabled);
                // The default passed is true, so false here can only come from a stored False.
                Assert.False(new ConfigFile().GetBoolean("AutoBackUp", "Enabled", true));
            }
        }

        [Fact]
        public void LogWindowListsTheEntriesAndClearEmptiesTheLogAndDisablesTheMenuItem()
        {
            // The log is written before the host starts, with two entries, so the menu item is
            // enabled once the host has loaded.
            using (TestHost objHost = new TestHost(delegate
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile()));
                File.WriteAllText(LogFile(), "<AutoBackup><AutoBackup><Object description=\"first\" /><Object description=\"second\" /></AutoBackup></AutoBackup>");
            }))
            {
                Backup objBackup = BackupOf(objHost);
                ToolStripMenuItem objLogItem = LogMenuItem(objHost);
                Assert.True(objLogItem.Enabled);
                // Clicking the item opens the log window, which the plug-in keeps in frmBackUpLog.
                objLogItem.PerformClick();
                BackUpLogForm frmLog = objBackup.frmBackUpLog;
                Assert.Equal("Back up log", frmLog.Text);
                RichTextBox objText = Find<RichTextBox>(frmLog, "m_objRichTextBox");
                // Each entry's description appears on its own line, and each line ends in a
                // newline.
                Assert.Equal("first\nsecond\n", objText.Text);

                // Clear empties both the window and the file's entries, and the menu item goes off
                // with them.
                Find<Button>(frmLog, "m_btnClear").PerformClick();
                Assert.Equal("", objText.Text);
                Assert.Empty(LogEntries());
                Assert.False(objLogItem.Enabled);

                Find<Button>(frmLog, "m_btnClose").PerformClick();
                // Closing the window clears the plug-in's reference to it.
                Assert.Null(objBackup.frmBackUpLog);
            }
        }
    }
}
