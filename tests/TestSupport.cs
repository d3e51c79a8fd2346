using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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

        public void Dispose()
        {
            MainForm.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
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
        public static Thread Press(string a_strButtonName)
        {
            Thread objThread = new Thread(delegate ()
            {
                DateTime dtGiveUp = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < dtGiveUp)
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
