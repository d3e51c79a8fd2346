using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.Host;
using DalleRex.PlugIn;
using Xunit;

// The settings folder and the open windows are shared by the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DalleRex.Tests
{
    /// <summary>
    /// A database in a temporary folder, opened through the host stand-in as the program opens it,
    /// with the user's settings folder pointed at a temporary folder too.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public readonly string Root;
        public readonly string Folder;
        public readonly DataBase DataBase;
        public readonly MainForm MainForm;

        public TestHost() : this(null)
        {
        }

        /// <summary>a_actPrepare runs on the empty database folder before it is opened.</summary>
        public TestHost(Action<string> a_actPrepare)
        {
            Root = Path.Combine(Path.GetTempPath(), "dbtest-" + Guid.NewGuid().ToString("N"));
            Folder = Path.Combine(Root, "DataBase");
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "settings"));
            if (a_actPrepare != null)
            {
                a_actPrepare(Folder);
            }
            DataBase = new DataBase(Folder);
            MainForm = new MainForm(DataBase);
        }

        public Host.Host Host { get { return MainForm.Host; } }

        public string PathOf(params string[] a_strParts)
        {
            return Path.Combine(Folder, Path.Combine(a_strParts));
        }

        /// <summary>
        /// Sends a command to the DataBase plug-in through the host, as a plug-in does, and gives its answer.
        /// </summary>
        public object Send(string a_strCmd, object a_objArg)
        {
            ArrayList arrResults;
            Assert.True(Host.ExecuteReturn(new PlugCmd(null, "DataBase", a_strCmd, a_objArg), out arrResults), a_strCmd);
            return ((PlugCmd)arrResults[0]).ArgOut;
        }

        /// <summary>
        /// Ends what the test started, as the program does on close. A backup copy still running
        /// ends first: the window thread is pumped for it, a box left open is closed and the backup
        /// timer is kept off. Then the window closes, and the host ends its plug-ins.
        /// </summary>
        public void Dispose()
        {
            Answer.EndAll();
            Backup objBackup = Host.PlugIns.OfType<Backup>().Single();
            if (objBackup.Enabled)
            {
                System.Windows.Forms.Timer objCloser = new System.Windows.Forms.Timer();
                objCloser.Interval = 50;
                objCloser.Tick += delegate { CloseOtherForms(); };
                objCloser.Start();
                // done when for 300 ms no copy has held the plug-in and no box has been open
                DateTime dtGiveUp = DateTime.Now.AddSeconds(20);
                for (DateTime dtQuiet = DateTime.Now.AddMilliseconds(300); DateTime.Now < dtQuiet && DateTime.Now < dtGiveUp; Thread.Sleep(20))
                {
                    Application.DoEvents();
                    objBackup.AutoBackUpTimer.Stop();
                    if (CloseOtherForms() || !Monitor.TryEnter(objBackup))
                    {
                        dtQuiet = DateTime.Now.AddMilliseconds(300);
                    }
                    else
                    {
                        Monitor.Exit(objBackup);
                    }
                }
                objCloser.Dispose();
            }
            objBackup.AutoBackUpTimer.Stop();
            MainForm.Close();
            MainForm.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>Closes the windows open beside the main one, each on its own thread; false when there are none.</summary>
        private bool CloseOtherForms()
        {
            Form[] arrForms;
            try
            {
                arrForms = Application.OpenForms.Cast<Form>().Where(frmOpen => frmOpen != MainForm).ToArray();
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            foreach (Form frmForm in arrForms)
            {
                try { frmForm.BeginInvoke((MethodInvoker)frmForm.Close); } catch (InvalidOperationException) { }
            }
            return arrForms.Length > 0;
        }
    }

    /// <summary>
    /// A plug-in of the tests: it keeps what is sent to it with "sentloggeddata" (the logging
    /// function and its node). The host stand-in's plug-in gives it the members it does not use.
    /// </summary>
    public class Recorder : MobileDevicePlugIn, IPlugBI
    {
        public readonly List<ArrayList> Received = new List<ArrayList>();
        public new string PlugID { get { return "Recorder"; } }

        public new bool Exec(PlugCmd a_objCmd)
        {
            if (a_objCmd.Cmd == "sentloggeddata")
            {
                Received.Add((ArrayList)a_objCmd.ArgIn);
            }
            return true;
        }

        public List<LoggingFunction> Functions
        {
            get { return Received.ConvertAll(delegate (ArrayList a_arrArgs) { return (LoggingFunction)a_arrArgs[0]; }); }
        }
    }

    /// <summary>
    /// Answers the next window that shows a button of the given name, as a user would: it finds
    /// the open window and presses the button.
    /// </summary>
    public static class Answer
    {
        private static int s_iRound;

        /// <summary>An answer still waiting when its test ends is dropped.</summary>
        public static void EndAll()
        {
            Interlocked.Increment(ref s_iRound);
        }

        public static Thread Press(string a_strButtonName)
        {
            int iRound = s_iRound;
            Thread objThread = new Thread(delegate ()
            {
                DateTime dtGiveUp = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < dtGiveUp && iRound == Volatile.Read(ref s_iRound))
                {
                    Thread.Sleep(50);
                    try
                    {
                        foreach (Form frmForm in Application.OpenForms)
                        {
                            Control[] objFound = frmForm.Controls.Find(a_strButtonName, true);
                            if (objFound.Length > 0 && frmForm.Visible)
                            {
                                frmForm.Invoke((MethodInvoker)delegate { ((Button)objFound[0]).PerformClick(); });
                                return;
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            });
            objThread.IsBackground = true;
            objThread.Start();
            return objThread;
        }
    }
}
