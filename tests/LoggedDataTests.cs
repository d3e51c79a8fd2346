/*
 * Drives the DataBase plug-in's logged-data commands through a TestHost and checks the tree nodes,
 * files, events and read-back values they produce. Make builds a Flow function in DataUnitsEnum.LS
 * at 15-minute intervals with one data block, Node finds a site or a function under it, and Saved
 * collects the export event arguments in the order the saves happen. Many tests read back both
 * with the "getloggeddata" command and with GetLoggingFunction, so that both readers are checked.
 * Where a message box is expected, Answer.Press is called first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.DataBaseLibrary.FileFormat;
using DalleRex.Host;
using DalleRex.PlugIn;
using Xunit;

namespace DalleRex.Tests
{
    public class LoggedDataTests
    {
        /// <summary>
        /// The base time for all data; other starts are offsets from it.
        /// </summary>
        private static readonly DateTime m_dtStart = new DateTime(2024, 3, 1, 10, 0, 0);
        private const string EXT = DataBase.DATA_FILE_EXT;

        private static LoggingFunction Make(string a_strSite, string a_strName, DateTime a_dtStart, params double[] a_arrValues)
        {
            LoggingFunction objFunction = new LoggingFunction();
            objFunction.SiteName = a_strSite;
            objFunction.Name = a_strName;
            objFunction.Type = new LoggingFunctionType(LoggingFunctionEnum.Flow);
            objFunction.DataUnits = new DataUnitsType(DataUnitsEnum.LS);
            objFunction.DataInterval = TimeSpan.FromMinutes(15);
            // Readings follow at the 15-minute interval, so two readings from 10:00 cover up to
            // 10:30 in the date range test.
            LoggedDataBlock objBlock = new LoggedDataBlock(objFunction);
            objBlock.DataStart = a_dtStart;
            objBlock.DataReadings.AddRange(a_arrValues);
            objFunction.AddDataBlock(objBlock);
            return objFunction;
        }


        private static PWObject Node(TestHost a_objHost, string a_strSite, string a_strName)
        {
            PWObject objSite = a_objHost.DataBase.Manager.FindObject(a_strSite, ObjectType.Site, null, false);
            Assert.NotNull(objSite);
            // A null name returns the site itself rather than one of its functions.
            return a_strName == null ? objSite : a_objHost.DataBase.Manager.FindObject(a_strName, ObjectType.LoggingFunction, objSite, false);
        }

        private static List<UpdatePWObjectEventArgs> Saved(TestHost a_objHost)
        {
            List<UpdatePWObjectEventArgs> lstSaved = new List<UpdatePWObjectEventArgs>();
            // Subscribed before any save, so entry i holds the arguments of the i-th save.
            a_objHost.DataBase.OnExportDataPostPWObjectCreationEventHandler += delegate(object sender, UpdatePWObjectEventArgs e) { lstSaved.Add(e); };
            return lstSaved;
        }

        [Fact]
        public void SaveLoggedDataAddsSiteNodeAndFileAndRaisesEvents()
        {
            using (TestHost objHost = new TestHost())
            {
                List<UpdatePWObjectEventArgs> lstSaved = Saved(objHost);
                LoggingFunction objIncoming = Make("North", "Flow1", m_dtStart, 1.5, 2.5);

                objHost.Send("saveloggeddata", objIncoming);

                PWObject objNode = Node(objHost, "North", "Flow1");
                // A new site is created directly under the manager's root, and the function file
                // goes in the site's folder.
                Assert.True(objHost.DataBase.Manager.Root.Children.Contains(objNode.Parent));
                Assert.True(File.Exists(objHost.PathOf("North", "Flow1" + EXT)));
                Assert.Same(objNode, lstSaved[0].LoggingFunctionNode);
                Assert.Same(objIncoming, lstSaved[0].IncomingData);
                // On a first save, the incoming and saved data are the same object and nothing was
                // appended.
                Assert.Same(objIncoming, lstSaved[0].SavedData);
                Assert.False(lstSaved[0].AppendedToExisting);
            }
        }

        [Fact]
        public void SaveLoggedDataAppendsASecondBlockThatBothReadersReadBack()
        {
            using (TestHost objHost = new TestHost())
            {
                List<UpdatePWObjectEventArgs> lstSaved = Saved(objHost);
                objHost.Send("saveloggeddata", Make("North", "Flow1", m_dtStart, 1.5, 2.5));
                LoggingFunction objSecond = Make("North", "Flow1", m_dtStart.AddDays(1), 3.0);

                objHost.Send("saveloggeddata", objSecond);

                // The second save for the same function appends: SavedData's update range starts
                // with the new block, and the site still has one child.
                Assert.True(lstSaved[1].AppendedToExisting);
                Assert.Same(objSecond, lstSaved[1].IncomingData);
                Assert.Equal(m_dtStart.AddDays(1), lstSaved[1].SavedData.UpdateDates.StartDate);
                PWObject objNode = Node(objHost, "North", "Flow1");
                Assert.Single(objNode.Parent.Children);
                foreach (LoggingFunction objRead in new LoggingFunction[] { (LoggingFunction)objHost.Send("getloggeddata", objNode),
                    objHost.DataBase.GetLoggingFunction(objNode, true) })
                {
                    Assert.Equal(2, objRead.DataBlocks.Count);
                    Assert.Equal(new double[] { 1.5, 2.5 }, objRead.DataBlocks[0].DataReadings);
                    Assert.Equal(new double[] { 3.0 }, objRead.DataBlocks[1].DataReadings);
                }

                // a file that cannot be read is kept, not replaced by the new block alone
                File.WriteAllText(objHost.PathOf("North", "Flow1" + EXT), "<Logging");
                Thread objAnswer = Answer.Press("btnOK");
                ArrayList arrResults;
                // Sent through ExecuteReturn so that the false result can be checked; the broken
                // file must keep its exact content.
                Assert.False(objHost.Host.ExecuteReturn(new PlugCmd(null, "DataBase", "saveloggeddata", objSecond), out arrResults));
                Assert.True(objAnswer.Join(5000));
                Assert.Equal("<Logging", File.ReadAllText(objHost.PathOf("North", "Flow1" + EXT)));
            }
        }

        [Fact]
        public void SaveLoggedDataWithBlankSiteMakesNewSiteN()
        {
            using (TestHost objHost = new TestHost())
            {
                // Each save with a blank site name creates a new site, "New site 0" then "New site
                // 1", even for the same function name.
                objHost.Send("saveloggeddata", Make("", "Flow1", m_dtStart, 1.0));
                objHost.Send("saveloggeddata", Make("", "Flow1", m_dtStart, 2.0));

                Assert.NotNull(Node(objHost, "New site 0", "Flow1"));
                Assert.NotNull(Node(objHost, "New site 1", "Flow1"));
                Assert.True(File.Exists(objHost.PathOf("New site 1", "Flow1" + EXT)));
                Assert.Equal(2, Directory.GetDirectories(objHost.Folder).Length);
                // The two new site folders are under Folder, and none with that name appears
                // directly under Root.
                Assert.Empty(Directory.GetDirectories(objHost.Root, "*New site*"));
            }
        }

        [Fact]
        public void SaveVirtualLoggedDataStoresInTheNamedSiteUnderItsOwnSiteID()
        {
            using (TestHost objHost = new TestHost())
            {
                // The arguments are the function and the target site name; the data is stored
                // under "Main" but keeps "Virtual" as its SiteName.
                objHost.Send("savevirtualloggeddata", new ArrayList { Make("Virtual", "Flow1", m_dtStart, 1.0), "Main" });

                Assert.True(File.Exists(objHost.PathOf("Main", "Flow1" + EXT)));
                Assert.Equal("Virtual", objHost.DataBase.GetLoggingFunction(Node(objHost, "Main", "Flow1"), false).SiteName);
            }
        }

        [Fact]
        public void GetLoggedDataReadsTheFunctionOfALoggingFunctionNodeOnly()
        {
            using (TestHost objHost = new TestHost())
            {
                LoggingFunction objSaved = Make("North", "Depth2", m_dtStart, 4.25);
                objSaved.Type = new LoggingFunctionType(LoggingFunctionEnum.Depth);
                objHost.Send("saveloggeddata", objSaved);

                LoggingFunction objRead = (LoggingFunction)objHost.Send("getloggeddata", Node(objHost, "North", "Depth2"));

                Assert.Equal("North", objRead.SiteName);
                Assert.Equal(LoggingFunctionEnum.Depth, objRead.Type.Type);
                Assert.Equal(TimeSpan.FromMinutes(15), objRead.DataInterval);
                Assert.Equal(new double[] { 4.25 }, objRead.DataBlocks[0].DataReadings);

                Answer.Press("btnOK");
                // Asked for a site node instead of a function node, the command returns null and
                // shows a box, answered by the Press above.
                Assert.Null(objHost.Send("getloggeddata", Node(objHost, "North", null)));
            }
        }

        [Fact]
        public void GetLoggingFunctionReadsWhatGetXMLDataWroteWithAndWithoutValues()
        {
            CultureInfo objCulture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so reading back 1.5 and -0.125 exactly shows the
            // file format does not depend on the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            using (TestHost objHost = new TestHost())
            {
                LoggingFunction objSaved = Make("North", "Flow1", m_dtStart, 1.5, LoggingFunction.NO_VALUE, -0.125);
                // Marks only the middle reading, which holds NO_VALUE, as filled.
                objSaved.DataBlocks[0].m_bFilled = new bool[] { false, true, false };
                objSaved.DataUnits = new DataUnitsType(DataUnitsEnum.CFS);
                objHost.Send("saveloggeddata", objSaved);
                objHost.Send("saveloggeddata", Make("North", "Flow2", m_dtStart, 7.0));

                // With false, only the header is read: units and interval but no blocks.
                LoggingFunction objHead = objHost.DataBase.GetLoggingFunction(Node(objHost, "North", "Flow1"), false);
                Assert.Equal(DataUnitsEnum.CFS, objHead.DataUnits.DataUnitsEnum);
                Assert.Equal(TimeSpan.FromMinutes(15), objHead.DataInterval);
                Assert.Empty(objHead.DataBlocks);

                LoggedDataBlock objBlock = objHost.DataBase.GetLoggingFunction(Node(objHost, "North", "Flow1"), true).DataBlocks[0];
                Assert.Equal(m_dtStart, objBlock.DataStart);
                Assert.Equal(new double[] { 1.5, LoggingFunction.NO_VALUE, -0.125 }, objBlock.DataReadings);
                Assert.Equal(new bool[] { false, true, false }, objBlock.m_bFilled);
                // The block has both a gap and real values, and both flags are set on read.
                Assert.True(objBlock.m_bHasGaps && objBlock.m_bHasValues);

                objBlock = objHost.DataBase.GetLoggingFunction(Node(objHost, "North", "Flow2"), true).DataBlocks[0];
                // A function saved without filled flags reads back an empty array and no gaps.
                Assert.Empty(objBlock.m_bFilled);
                Assert.False(objBlock.m_bHasGaps);
            }
            Thread.CurrentThread.CurrentCulture = objCulture;
        }

        [Fact]
        public void GetDateRangeSpansTheLoggingFunctionsUnderANode()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Send("saveloggeddata", Make("North", "Flow1", m_dtStart, 1.0, 2.0));
                objHost.Send("saveloggeddata", Make("North", "Flow2", m_dtStart.AddHours(-1), 1.0));
                objHost.Send("saveloggeddata", Make("South", "Flow1", m_dtStart.AddDays(5), 1.0));
                PWObject objNorth = Node(objHost, "North", null);

                DateRangeInfo objInfo = new DateRangeInfo();
                objInfo.ObjectType = ObjectType.LoggingFunction;
                // The command fills in the DateRangeInfo it was given and returns that same
                // object.
                Assert.Same(objInfo, objHost.Send("getdaterange", new ArrayList { objNorth, objInfo }));
                Assert.True(objInfo.Valid);
                Assert.Equal(m_dtStart.AddHours(-1), objInfo.StartTime);
                // North: Flow2 starts at 09:00 and Flow1's two readings end at 10:30; South is
                // outside the node and is ignored.
                Assert.Equal(m_dtStart.AddMinutes(30), objInfo.EndTime);

                DateTime dtStart = DateTime.MinValue, dtEnd = DateTime.MinValue;
                // A null node spans the whole database, so the end becomes South's single reading
                // plus one interval.
                Assert.True(DataBase.GetDateRange(null, ObjectType.LoggingFunction, ref dtStart, ref dtEnd, objHost.Host));
                Assert.Equal(m_dtStart.AddHours(-1), dtStart);
                Assert.Equal(m_dtStart.AddDays(5).AddMinutes(15), dtEnd);

                // There is no Event data under North, so false is returned.
                Assert.False(DataBase.GetDateRange(objNorth, ObjectType.Event, ref dtStart, ref dtEnd, objHost.Host));
            }
        }

        // The host's stand-in plug-in under another ID, recording the "sentloggeddata" it gets.

        [Fact]
        public void RecurseLoggedDataSendsEveryLoggingFunctionUnderANode()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Send("saveloggeddata", Make("North", "Flow1", m_dtStart, 1.0));
                objHost.Send("saveloggeddata", Make("North", "Flow2", m_dtStart, 2.0));
                objHost.Send("saveloggeddata", Make("South", "Flow3", m_dtStart, 3.0));
                Recorder objRecorder = new Recorder();
                objHost.Host.PlugIns.Add(objRecorder);

                // The arguments are the node, the ID of the plug-in to receive the data, and a
                // block type.
                objHost.Send("recurseloggeddata", new ArrayList { Node(objHost, "North", null), "Recorder", EventDataBlockTypes.Unknown });

                Assert.Equal(2, objRecorder.Received.Count);
                Assert.Equal(new double[] { 2.0 }, ((LoggingFunction)objRecorder.Received[1][0]).DataBlocks[0].DataReadings);
                // Each received entry holds the function and its node; North's functions arrive in
                // order, Flow2 second.
                Assert.Same(Node(objHost, "North", "Flow2"), objRecorder.Received[1][1]);

                objRecorder.Received.Clear();
                // A null node covers every site, and the lower-case ID still reaches the recorder.
                Assert.NotNull(DataBase.RecurseLoggedData(objHost.Host, null, "recorder"));
                Assert.Equal(3, objRecorder.Received.Count);
            }
        }

        [Fact]
        public void FormatLoggingFunctionTypeRenamesAfterTypeAndUnitAndTheFileStillReadsBack()
        {
            using (TestHost objHost = new TestHost())
            {
                LoggingFunction objFunction = Make("North", "Channel 3", m_dtStart, 1.0, 2.0);
                // An Undefined type named "Channel 3"; after being formatted as Depth in mbar, it
                // becomes "Depth 3" and keeps its number.
                objFunction.Type = new LoggingFunctionType(LoggingFunctionEnum.Undefined);
                objHost.Send("saveloggeddata", objFunction);
                objHost.Send("saveloggeddata", Make("North", "Level", m_dtStart, 4.0));
                objFunction.Type = new LoggingFunctionType(LoggingFunctionEnum.Depth);
                objFunction.DataUnits = new DataUnitsType(DataUnitsEnum.mbar);

                Answer.Press("btnOK");
                objHost.Send("formatloggingfunctiontype", objFunction);

                Assert.False(File.Exists(objHost.PathOf("North", "Channel 3" + EXT)));
                PWObject objNode = Node(objHost, "North", "Depth 3");
                // The renamed node now comes after "Level" among the site's children.
                Assert.Equal(new[] { "Level", "Depth 3" }, objNode.Parent.Children.Cast<PWObject>().Select(o => o.Name));
                foreach (LoggingFunction objRead in new LoggingFunction[] { (LoggingFunction)objHost.Send("getloggeddata", objNode),
                    objHost.DataBase.GetLoggingFunction(objNode, true) })
                {
                    Assert.Equal("Depth 3", objRead.Name);
                    Assert.Equal(LoggingFunctionEnum.Depth, objRead.Type.Type);
                    Assert.Equal(DataUnitsEnum.mbar, objRead.ReadingsType.Units);
                    Assert.Equal(new double[] { 1.0, 2.0 }, objRead.DataBlocks[0].DataReadings);
                }
            }
        }

        public class Settings : ISaveableData
        {
            /// <summary>
            /// The site name is left blank on save and is filled in with the new site's name on
            /// read.
            /// </summary>
            public string SiteName { get; set; }
            public int Level { get; set; }
            /// <summary>
            /// The node for the saved object is named after FullDescription.
            /// </summary>
            public string FullDescription { get { return "Alarm settings"; } }
            public Type Type { get { return typeof(Settings); } }
        }

        [Fact]
        public void SaveObjectDataStoresAnObjectThatGetLoggedObjectReadsBack()
        {
            using (TestHost objHost = new TestHost())
            {
                // A blank site name creates "New site 0" here as well.
                objHost.Send("saveobjectdata", new Settings { SiteName = "", Level = 7 });

                PWObject objNode = Node(objHost, "New site 0", "Alarm settings");
                Assert.True(objHost.DataBase.Manager.Root.Children.Contains(objNode.Parent));
                Settings objRead = (Settings)objHost.DataBase.GetLoggedObject(objNode, typeof(Settings));
                Assert.Equal(7, objRead.Level);
                Assert.Equal("New site 0", objRead.SiteName);
                Assert.Empty(Directory.GetDirectories(objHost.Root, "*New site*"));

                // reopened, as at the next start: the site and its object are found again
                using (MainForm frmReopened = new MainForm(new DataBase(objHost.Folder)))
                {
                    DataBase objReopened = (DataBase)frmReopened.Host.PlugIns[0];
                    PWObject objSite = objReopened.Manager.FindObject("New site 0", ObjectType.Site, null, false);
                    PWObject objAgain = objReopened.Manager.FindObject("Alarm settings", ObjectType.LoggingFunction, objSite, false);
                    Assert.Equal(7, ((Settings)objReopened.GetLoggedObject(objAgain, typeof(Settings))).Level);
                }

                Answer.Press("btnOK");
                // Asked for the site node rather than the object node, GetLoggedObject returns
                // null and shows a box.
                Assert.Null(objHost.DataBase.GetLoggedObject(objNode.Parent, typeof(Settings)));
            }
        }
    }
}
