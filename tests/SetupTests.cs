/*
 * Tests how the DataBase plug-in stores logger setups. SetConfigData writes a site's setup file
 * and copies its details onto the site node, and it can also create a virtual site whose files
 * stay in the real site's folder. The tests then check that reopening the folder rebuilds those
 * nodes, that the GetConfigData overloads read setups, that the "getfilepath" command and
 * ContainsConfig work, that data is moved onto a virtual site, and that renaming a virtual site
 * rewrites its files. Each test builds its own TestHost and disposes it at the end. The static
 * helpers build configs and saved data and look up nodes by type, and FamilyPlugIn stands in for a
 * logger family's plug-in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.Host;
using DalleRex.PlugIn;
using Xunit;

namespace DalleRex.Tests
{
    public class SetupTests
    {
        /// <summary>The setup a logger family's plug-in hands out.</summary>
        public class FamilyConfig : LoggerConfig
        {
            /// <summary>
            /// Set only by the one-argument constructor, so a test can see that constructor
            /// arguments given to GetConfigData reach the new object.
            /// </summary>
            public string Extra;

            /// <summary>
            /// This is the constructor used when GetConfigData is asked for this type without
            /// arguments.
            /// </summary>
            public FamilyConfig() { }
            public FamilyConfig(string a_strExtra) { Extra = a_strExtra; }
        }

        /// <summary>A logger family's plug-in: answers "getloggerconfig" for "FamA" and "checkserial".</summary>
        private class FamilyPlugIn : MobileDevicePlugIn, IPlugBI
        {
            /// <summary>
            /// Each command name the plug-in receives is added in order, so a test can check which
            /// requests reached it.
            /// </summary>
            public List<string> Asked = new List<string>();

            /// <summary>
            /// Because the class lists IPlugBI again, calls made through that interface map to
            /// these new members, while calls through a MobileDevicePlugIn reference still reach
            /// the hidden base members.
            /// </summary>
            public new string PlugID { get { return "FamA"; } }

            public new bool Exec(PlugCmd a_objCmd)
            {
                Asked.Add(a_objCmd.Cmd);
                // Only the family "FamA" gets a FamilyConfig, so a site of any other family, such
                // as "FamB", falls back to a plain LoggerConfig in the detection test.
                if (a_objCmd.Cmd == "getloggerconfig" && (string)a_objCmd.ArgIn == "FamA")
                {
                    a_objCmd.ArgOut = new FamilyConfig();
                    return true;
                }
                // The answer is "FamA" whatever serial is asked about.
                if (a_objCmd.Cmd == "checkserial")
                {
                    a_objCmd.ArgOut = "FamA";
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The other fields are derived from the site name, so "Alpha" gives serial "S-Alpha" and
        /// site ID "ID-Alpha". A null virtual name gives HasVirtualSite false and an empty
        /// VirtualSiteName.
        /// </summary>
        private static LoggerConfig Config(string a_strSite, string a_strFamily, string a_strPhone, string a_strVirtual)
        {
            return new LoggerConfig { SiteName = a_strSite, LoggerFamily = a_strFamily, PhoneNumber = a_strPhone,
                SerialNumber = "S-" + a_strSite, SiteID = "ID-" + a_strSite,
                HasVirtualSite = a_strVirtual != null, VirtualSiteName = a_strVirtual ?? "" };
        }

        private static PWObject Site(DataBase a_objDataBase, string a_strName)
        {
            return a_objDataBase.FindObject(a_strName, ObjectType.Site, null, false);
        }

        private static PWObject Child(PWObject a_objParent, ObjectType a_eType)
        {
            // Returns the first child of the given type, or null when there is none.
            return a_objParent.Children.Cast<PWObject>().FirstOrDefault(o => o.DataObjectType == a_eType);
        }

        private static ObjectType[] Types(PWObject a_objParent)
        {
            // Types come back in Children order, so the assertions that use this check order as
            // well as content.
            return a_objParent.Children.Cast<PWObject>().Select(o => o.DataObjectType).ToArray();
        }

        /// <summary>
        /// The function holds one reading of 1.5 at 1 January 2020, in 15-minute steps. Its
        /// SiteName is set from a_strSiteID, which may be a virtual site's name, while a_strSite
        /// names the site that the "savevirtualloggeddata" command saves it under.
        /// </summary>
        private static void SaveLoggingFunction(TestHost a_objHost, string a_strName, string a_strSiteID, string a_strSite)
        {
            LoggingFunction objFunction = new LoggingFunction();
            objFunction.Name = a_strName;
            objFunction.SiteName = a_strSiteID;
            objFunction.DataInterval = TimeSpan.FromMinutes(15);
            LoggedDataBlock objBlock = new LoggedDataBlock(objFunction);
            objBlock.DataStart = new DateTime(2020, 1, 1);
            objBlock.DataReadings.Add(1.5);
            objFunction.AddDataBlock(objBlock);
            ArrayList arrOut;
            Assert.True(a_objHost.Host.ExecuteReturn(new PlugCmd(null, "DataBase", "savevirtualloggeddata",
                new ArrayList { objFunction, a_strSite }), out arrOut));
        }

        /// <summary>Saves the site's events: one entry in a block of unknown type.</summary>
        private static void SaveEvents(TestHost a_objHost, string a_strSite)
        {
            EventData objEvents = new EventData();
            objEvents.SiteName = a_strSite;
            // The block type is Unknown with the name "1", and it holds one event of value 1.
            EventDataBlock objBlock = new EventDataBlock(EventDataBlockTypes.Unknown, "1");
            objBlock.AddEvent(new EventEntry(new DateTime(2020, 1, 1), 1));
            objEvents.SetEventDataBlock(objBlock);
            a_objHost.DataBase.AddEventData(objEvents);
        }

        [Fact]
        public void SetConfigDataWritesTheSetupAndTakesTheSiteDetails()
        {
            using (TestHost objHost = new TestHost())
            {
                FamilyPlugIn objPlugIn = new FamilyPlugIn();
                objHost.Host.PlugIns.Add(objPlugIn);
                int iRaised = 0;
                objHost.DataBase.OnSetConfigEventHandler += delegate { iRaised++; };

                // Writing the first setup fills the site node from it but does not raise
                // OnSetConfigEventHandler. The family plug-in is asked "checkserial" during the
                // write.
                Assert.True(objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0123", null)));
                PWObject objSite = Site(objHost.DataBase, "Alpha");
                Assert.Equal(new[] { "FamA", "0123", "S-Alpha", "ID-Alpha" },
                    new[] { objSite.LoggerFamily, objSite.PhoneNumber, objSite.SerialNumber, objSite.SiteID });
                Assert.Contains("checkserial", objPlugIn.Asked);
                LoggerConfig objRead = new LoggerConfig();
                objRead.LoadXMLData(objHost.PathOf("Alpha", "Alpha.setup.xml"));
                Assert.Equal("0123", objRead.PhoneNumber);
                Assert.NotNull(Child(objSite, ObjectType.Setup));
                Assert.Equal(0, iRaised);

                // changed details raise the event, the same ones do not; one setup node stays
                Assert.True(objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0999", null)));
                Assert.Equal("0999", objSite.PhoneNumber);
                Assert.Equal(1, iRaised);
                Assert.True(objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0999", null)));
                Assert.Equal(1, iRaised);
                Assert.Single(objSite.Children);

                // An empty site name is refused with FatalDataBaseException.
                Assert.Throws<FatalDataBaseException>(() => objHost.DataBase.SetConfigData(Config("", "FamA", "1", null)));
            }
        }

        [Fact]
        public void VirtualSetupMakesAVirtualSiteFoundAgainOnReopen()
        {
            using (TestHost objHost = new TestHost())
            {
                // With the second argument true and a virtual name set, a separate virtual setup
                // file is written. The virtual site refers to the real site as its parent and its
                // Path is the real site's folder.
                Assert.True(objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0123", "Alpha V"), true));
                Assert.True(File.Exists(objHost.PathOf("Alpha", "Alpha.virtual.setup.xml")));
                PWObject objVirtual = Site(objHost.DataBase, "Alpha V");
                Assert.Same(Site(objHost.DataBase, "Alpha"), objVirtual.ReferencedParent);
                Assert.Equal("FamA", objVirtual.LoggerFamily);
                Assert.Equal("Alpha", objVirtual.Path);
                Assert.Equal("Alpha V", objHost.DataBase.GetConfigData(objVirtual, false).VirtualSiteName);
                // The function is saved with the virtual site's ID but into Alpha's folder, which
                // is what the reopened database has to sort out.
                SaveLoggingFunction(objHost, "Flow", "Alpha V", "Alpha");

                // reopened: the setup makes the virtual site again, and its data goes under it
                using (MainForm frmReopened = new MainForm(new DataBase(objHost.Folder)))
                {
                    // The test expects the database to be the host's first plug-in.
                    DataBase objReopened = frmReopened.Host.PlugIns[0] as DataBase;
                    PWObject objAgain = Site(objReopened, "Alpha V");
                    Assert.Same(Site(objReopened, "Alpha"), objAgain.ReferencedParent);
                    Assert.Contains(objAgain, objAgain.ReferencedParent.ReferencedChildren);
                    Assert.Equal("Flow", Child(objAgain, ObjectType.LoggingFunction).Name);
                }
            }
        }

        [Fact]
        public void ReopeningLoadsADataFileWithoutSiteElementAndASecondEventFile()
        {
            using (TestHost objHost = new TestHost())
            {
                // The data file with no site element and the copied event file are the two cases
                // the reload must handle.
                objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0123", "Alpha V"), true);
                File.WriteAllText(objHost.PathOf("Alpha", "Notes.log.xml"), "<Notes />");
                SaveEvents(objHost, "Alpha");
                File.Copy(objHost.PathOf("Alpha", "Alpha.event.xml"), objHost.PathOf("Alpha", "Other.event.xml"));

                // off the window's thread, so that a load that hangs or waits on a box fails the test
                Thread objLoad = new Thread(() => objHost.DataBase.PopulateData(true));
                // As a background thread, a load that never ends does not keep the test process
                // alive after the Join times out.
                objLoad.IsBackground = true;
                objLoad.Start();
                Assert.True(objLoad.Join(10000), "the load did not end");
                PWObject objAlpha = Site(objHost.DataBase, "Alpha");
                Assert.NotNull(objHost.DataBase.FindObject("Notes", ObjectType.LoggingFunction, objAlpha, false));
                // The second event file gets a numbered node name, "Events1", after "Events".
                Assert.Equal(new[] { "Events", "Events1" }, objAlpha.Children.Cast<PWObject>().Where(o => o.DataObjectType == ObjectType.Event).Select(o => o.Name));
            }
        }

        [Fact]
        public void GetConfigDataReadsTheSetupInEachForm()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Host.PlugIns.Add(new FamilyPlugIn());
                objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0123", null));
                objHost.DataBase.SetConfigData(Config("Beta", "FamB", "0456", null));
                PWObject objAlpha = Site(objHost.DataBase, "Alpha");
                PWObject objSetup = Child(objAlpha, ObjectType.Setup);
                string strFile = objHost.PathOf("Alpha", "Alpha.setup.xml");

                LoggerConfig objGiven = new LoggerConfig();
                // This form fills the object the caller passes in, from the setup node.
                objHost.DataBase.GetConfigData(objSetup, objGiven);
                Assert.Equal("0123", objGiven.PhoneNumber);

                // Given a site node and a type, a new object of that type is filled from the
                // site's setup.
                LoggerConfig objTyped = objHost.DataBase.GetConfigData(objAlpha, typeof(FamilyConfig));
                Assert.IsType<FamilyConfig>(objTyped);
                Assert.Equal("ID-Alpha", objTyped.SiteID);

                // the type comes from the family's plug-in, else the plain setup
                LoggerConfig objDetected = objHost.DataBase.GetConfigData(objSetup, true);
                Assert.IsType<FamilyConfig>(objDetected);
                Assert.Equal("Alpha", objDetected.SiteName);
                LoggerConfig objPlain = objHost.DataBase.GetConfigData(Site(objHost.DataBase, "Beta"), true);
                Assert.IsType<LoggerConfig>(objPlain);
                Assert.Equal("0456", objPlain.PhoneNumber);

                // Constructor arguments go to the matching FamilyConfig constructor, and the setup
                // values are still loaded on top.
                FamilyConfig objWithArgs = (FamilyConfig)objHost.DataBase.GetConfigData(objAlpha, typeof(FamilyConfig), new object[] { "x" });
                Assert.Equal("x", objWithArgs.Extra);
                Assert.Equal("S-Alpha", objWithArgs.SerialNumber);
                objWithArgs = (FamilyConfig)objHost.DataBase.GetConfigData(strFile, typeof(FamilyConfig), new object[] { "y" });
                Assert.Equal("FamA", objWithArgs.LoggerFamily);
                Assert.Equal(strFile, objHost.DataBase.GetConfigData(strFile, new LoggerConfig()).FileName);
                // A path with no file gives null rather than an exception.
                Assert.Null(objHost.DataBase.GetConfigData(strFile + ".none", new LoggerConfig()));

                // Truncated XML makes reading fail with LoggedConfigException.
                File.WriteAllText(strFile, "<PWLCML><Site");
                Assert.Throws<LoggedConfigException>(() => objHost.DataBase.GetConfigData(strFile, new LoggerConfig()));
            }
        }

        [Fact]
        public void ExecGetFilePathAndContainsConfig()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Host.PlugIns.Add(new FamilyPlugIn());
                objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0123", null));
                objHost.DataBase.AddPWObject("Empty", ObjectType.Site, objHost.DataBase.RootPWObject);
                ArrayList arrOut;
                PWObject objSetup = Child(Site(objHost.DataBase, "Alpha"), ObjectType.Setup);
                // ExecuteReturn hands back the executed command as the first element, and the path
                // is in its ArgOut.
                objHost.Host.ExecuteReturn(new PlugCmd(null, "DataBase", "getfilepath", objSetup), out arrOut);
                Assert.Equal(objHost.PathOf("Alpha", "Alpha.setup.xml"), ((PlugCmd)arrOut[0]).ArgOut);

                // The root counts because a site under it has a setup. The site with no setup
                // gives false, and no path is returned for it.
                Assert.True(DataBase.ContainsConfig(objHost.DataBase.RootPWObject, objHost.Host));
                Assert.False(DataBase.ContainsConfig(Site(objHost.DataBase, "Empty"), objHost.Host));
                objHost.Host.ExecuteReturn(new PlugCmd(null, "DataBase", "getfilepath", Site(objHost.DataBase, "Empty")), out arrOut);
                Assert.Null(((PlugCmd)arrOut[0]).ArgOut);
            }
        }

        [Fact]
        public void OriginalCheckForVirtualConfigMovesTheVirtualSitesData()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0123", null));
                SaveLoggingFunction(objHost, "Flow", "Alpha V", "Alpha");
                SaveLoggingFunction(objHost, "Level", "Alpha", "Alpha");
                SaveEvents(objHost, "Alpha");
                string strEventFile = objHost.PathOf("Alpha", "Alpha.event.xml");
                // Only values that are exactly "Alpha" in quotes are renamed, so the event file
                // now belongs to "Alpha V".
                File.WriteAllText(strEventFile, File.ReadAllText(strEventFile).Replace("\"Alpha\"", "\"Alpha V\""));

                PWObject objAlpha = Site(objHost.DataBase, "Alpha");
                // Given the real site and a virtual name, this creates the virtual site and marks
                // it with the VirtualSite and RealPath custom values. It then moves the function
                // and the events saved under that name onto it, and Alpha keeps its setup and
                // "Level".
                objHost.DataBase.OriginalCheckForVirtualConfig(objAlpha, "Alpha V");
                PWObject objVirtual = Site(objHost.DataBase, "Alpha V");
                Assert.Equal(true, objVirtual.CustomValues["VirtualSite"]);
                Assert.Equal(objHost.PathOf("Alpha"), objVirtual.CustomValues["RealPath"]);
                Assert.Equal(new[] { ObjectType.LoggingFunction, ObjectType.Event }, Types(objVirtual));
                Assert.Equal(new[] { ObjectType.Setup, ObjectType.LoggingFunction }, Types(objAlpha));
            }
        }

        [Fact]
        public void RenamingAVirtualSiteRewritesTheSiteIDOfItsFiles()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.DataBase.SetConfigData(Config("Alpha", "FamA", "0123", "Alpha V"), true);
                SaveLoggingFunction(objHost, "Flow", "Alpha V", "Alpha");
                SaveLoggingFunction(objHost, "Level", "Alpha", "Alpha");
                PWObject objVirtual = Site(objHost.DataBase, "Alpha V");

                // The rename rewrites SiteName only in files saved under the virtual name, and the
                // VirtualSiteName in the virtual setup. "Level" keeps "Alpha".
                Assert.True(objHost.DataBase.RenamePWObject(objVirtual, "Beta V"));
                Assert.Equal("Beta V", objHost.DataBase.GetLoggedData(objHost.PathOf("Alpha", "Flow.log.xml")).SiteName);
                Assert.Equal("Alpha", objHost.DataBase.GetLoggedData(objHost.PathOf("Alpha", "Level.log.xml")).SiteName);
                LoggerConfig objConfig = objHost.DataBase.GetConfigData(objHost.PathOf("Alpha", "Alpha.virtual.setup.xml"), new LoggerConfig());
                Assert.Equal("Beta V", objConfig.VirtualSiteName);
            }
        }
    }
}
