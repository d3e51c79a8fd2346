/*
 * Checks that the DataBase plug-in's "setregularnodechecktimer" command, sent through the host,
 * repeatedly walks the node tree on a timer and reports each finished pass. The command takes an
 * ArrayList holding the interval in milliseconds, a visit handler, a finished handler and a data
 * value that is passed to each visit. A later command with interval -1 replaces those settings and
 * stops the walk. The visit list is shared by both handlers: the finished handler keeps a copy of
 * the first pass and then clears the list, so the list only ever holds the pass in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.PlugIn;
using Xunit;

namespace DalleRex.Tests
{
    public class NodeCheckTests
    {
        [Fact]
        public void HandlerGivenThroughExecVisitsEveryNodeThenFinishedHandlerIsCalled()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDataBase = objHost.DataBase;
                objDataBase.AddPWObject("North", ObjectType.Site, objDataBase.RootPWObject);
                objDataBase.AddPWObject("South", ObjectType.Site, objDataBase.RootPWObject);
                List<string> lstVisited = new List<string>();
                List<string> lstFirstPass = null;
                object objSender = null;
                ManualResetEvent evtFinished = new ManualResetEvent(false);
                // Each visit records the node name and the data argument together, so the
                // assertions check the tree order and that the fourth command argument reaches
                // every visit.
                PWObject.RecurseObjectsHandler objVisit = delegate (PWObject a_objNode, object a_objData)
                {
                    lstVisited.Add(a_objNode.Name + "/" + a_objData);
                    return null;
                };
                EventHandler objFinished = delegate (object sender, EventArgs e)
                {
                    // Passes keep coming every 50 ms, so only the first completed pass is kept and
                    // signalled.
                    if (lstFirstPass == null)
                    {
                        lstFirstPass = new List<string>(lstVisited);
                        objSender = sender;
                        evtFinished.Set();
                    }
                    // Clearing after every pass, including later ones, keeps the next pass from
                    // mixing with this one.
                    lstVisited.Clear();
                };

                // the interval is in milliseconds
                Exec(objHost, new ArrayList { 50, objVisit, objFinished, "data" });
                Assert.True(evtFinished.WaitOne(5000));
                // The expected order is the root first, then its sites in the order they were
                // added.
                Assert.Equal(new[] { objDataBase.RootPWObject.Name + "/data", "North/data", "South/data" }, lstFirstPass);
                Assert.Same(objDataBase, objSender);

                // a new command replaces the settings: -1 stops the check
                Exec(objHost, new ArrayList { -1, objVisit, objFinished });
                // This wait lets a pass that was already running finish before the list is
                // cleared.
                Thread.Sleep(200);
                lstVisited.Clear();
                // 300 ms covers six 50 ms intervals, so any walk still scheduled would have added
                // names by now.
                Thread.Sleep(300);
                Assert.Empty(lstVisited);
            }
        }

        /// <summary>
        /// Sends the command with a null sender to the plug-in named "DataBase".
        /// </summary>
        private static void Exec(TestHost a_objHost, ArrayList a_arrArgs)
        {
            a_objHost.Host.Execute(new PlugCmd(null, "DataBase", "setregularnodechecktimer", a_arrArgs));
        }
    }
}
