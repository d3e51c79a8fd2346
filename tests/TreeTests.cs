/*
 * Tests the database tree: opening a folder, finding its location in the registry, loading sites
 * from their files, and adding, renaming, moving, removing and finding nodes. Each test opens a
 * TestHost in a temporary folder. When site files are needed, WriteSiteFiles writes them from the
 * prepare action, which runs before the database is opened. The sites are then added with
 * AddPWObject and PopulateData loads their files as child nodes. A call that must show a box is
 * wrapped in Answered, and trees are compared as text through Dump or ChildNames.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.PlugIn;
using Microsoft.Win32;
using Valmebex.Utilities;
using Xunit;

namespace DalleRex.Tests
{
    public class TreeTests
    {
        /// <summary>A site's files, by the real writers: logging function a_strFunction (data of site a_strOf), setup, events.</summary>
        private static void WriteSiteFiles(string a_strFolder, string a_strSite, string a_strFunction, string a_strOf, string a_strVirtual)
        {
            // CreateDirectory also returns a folder that already exists, so calling this twice for
            // one site puts both function files in the same folder. The setup and event files are
            // written again each time.
            string strSite = Directory.CreateDirectory(Path.Combine(a_strFolder, a_strSite)).FullName;
            // The function's site, a_strOf, may differ from the folder's site. In the tree test,
            // Level lies in North's folder but names NorthV, and the test expects it under NorthV.
            new LoggingFunction { SiteName = a_strOf, Name = a_strFunction }.GetXMLData().Save(Path.Combine(strSite, a_strFunction + ".log.xml"));
            // The site ID is "ID-" plus the name, e.g. "ID-North", which the tree test checks.
            // HasVirtualSite is true only when a virtual name is given; otherwise the name is left
            // empty.
            LoggerConfig objConfig = new LoggerConfig { SiteName = a_strSite, SiteID = "ID-" + a_strSite, HasVirtualSite = a_strVirtual != null, VirtualSiteName = a_strVirtual ?? "" };
            File.WriteAllText(Path.Combine(strSite, a_strSite + ".setup.xml"), objConfig.GetXMLData());
            EventData objEvents = new EventData { SiteName = a_strSite };
            // One block holding one entry, so the events file is not empty. The query test expects
            // Site1 to contain events.
            objEvents.SetEventDataBlock(new EventDataBlock(EventDataBlockTypes.Unknown, ""));
            objEvents.EventDataBlocks[0].AddEvent(new EventEntry(new DateTime(2020, 1, 1), 1));
            File.WriteAllText(Path.Combine(strSite, a_strSite + ".event.xml"), objEvents.GetXMLData());
        }

        /// <summary>A database with these sites, each with its files, loaded as the program loads it.</summary>
        private static TestHost OpenWithSites(params string[] a_strSites)
        {
            // Every site gets one function, Flow, that belongs to the site itself, and no virtual
            // site.
            TestHost objHost = new TestHost(a_strFolder => Array.ForEach(a_strSites, s => WriteSiteFiles(a_strFolder, s, "Flow", s, null)));
            // Adding only places the sites under the root; the PopulateData call that follows
            // reads their folders into child nodes.
            Array.ForEach(a_strSites, s => objHost.DataBase.AddPWObject(s, ObjectType.Site, objHost.DataBase.RootPWObject, true));
            objHost.DataBase.PopulateData(true);
            return objHost;
        }

        /// <summary>The tree as text: each node with its details and parent.</summary>
        private static string Dump(PWObject a_objNode)
        {
            string strText = "";
            // The callback adds one entry per node it visits. Its return value and the result of
            // RecurseObjects are not used.
            a_objNode.RecurseObjects((o, d) =>
            {
                // Details, the expanded flag and the parent are all in the text, so any change to
                // these after a save and reload makes two dumps differ.
                strText += string.Join(":", o.DataObjectType, o.Name, o.LoggerFamily, o.PhoneNumber, o.SerialNumber, o.SiteID, o.IsExpanded, o.IsDerivedSite, o.Parent) + ";";
                return null;
            }, null);
            return strText;
        }

        private static string[] ChildNames(PWObject a_objNode)
        {
            // Sorted, so a comparison does not depend on the order of the children. An entry looks
            // like "Site:North".
            return a_objNode.Children.Cast<PWObject>().Select(o => o.DataObjectType + ":" + o.Name).OrderBy(s => s).ToArray();
        }

        private static PWObject Site(DataBase a_objDb, string a_strName)
        {
            // The last argument is false, so a missing site gives null. With true, as in the query
            // test, a node is made instead.
            return a_objDb.FindObject(a_strName, ObjectType.Site, null, false);
        }

        private static string Text(string a_strKey)
        {
            // Messages are read from the library's own resources, so the expected text matches
            // whatever language the library shows.
            return new System.Resources.ResourceManager("DalleRex.DataBaseLibrary.Language", typeof(DataBase).Assembly).GetString(a_strKey);
        }

        /// <summary>Runs a_actCall, answering with a_strButton the box it must show.</summary>
        private static void Answered(string a_strButton, Action a_actCall)
        {
            // The pressing thread must start before the call, because the call does not return
            // while its box is open. The thread ends after pressing or when it gives up, so a Join
            // that times out means no box appeared.
            Thread objAnswer = Answer.Press(a_strButton);
            a_actCall();
            Assert.True(objAnswer.Join(5000), "no box was shown");
        }

        [Fact]
        public void OpeningWritesAMissingFileStructureAndKeepsAnUnreadableOneAsBackup()
        {
            // The prepare step writes only a settings file, so the folder has no FileStructure.xml
            // when it is opened.
            using (TestHost objHost = new TestHost(a_strFolder =>
            {
                ConfigFile objConfig = new ConfigFile(a_strFolder);
                objConfig.SetString("SiteID", "Mask", "AA-99");
                objConfig.SetBoolean("SiteID", "MaskEnabled", true);
            }))
            {
                // Opening wrote the missing tree file and read the mask and its flag from the
                // settings written beforehand.
                Assert.True(File.Exists(objHost.PathOf("FileStructure.xml")));
                Assert.Equal("AA-99", objHost.DataBase.SiteIDMask);
                Assert.True(objHost.DataBase.IsSiteIDMaskEnabled);

                // A site whose folder has gone is kept, with a box
                objHost.DataBase.AddPWObject("Gone", ObjectType.Site, objHost.DataBase.RootPWObject, true);
                // The folder is deleted after the site is added, so the reload finds a site
                // without its folder. It answers with a box and keeps the node.
                Directory.Delete(objHost.PathOf("Gone"));
                Answered("btnOK", () => objHost.DataBase.PopulateData(true));
                Assert.Equal(new[] { "Site:Gone" }, ChildNames(objHost.DataBase.RootPWObject));
            }
            // Cut-off XML that cannot be parsed.
            const string BROKEN = "<PWFSML><Tree expanded=\"False\"><Group id=\"G\" expanded=\"False\"><Site id=";
            // The press starts before the TestHost, because the constructor opens the database and
            // the box appears during construction.
            Thread objAnswer = Answer.Press("btnOK");
            using (TestHost objHost = new TestHost(a_strFolder => File.WriteAllText(Path.Combine(a_strFolder, "FileStructure.xml"), BROKEN)))
            {
                Assert.True(objAnswer.Join(5000));
                string strFile = objHost.PathOf("FileStructure.xml");
                // The unreadable file is kept as a .backup copy and the original is gone. The log
                // is found under the settings folder that TestHost points XDG_CONFIG_HOME at.
                Assert.Equal(BROKEN, File.ReadAllText(strFile + ".backup"));
                Assert.False(File.Exists(strFile));
                Assert.Contains(Text("srFailedToLoad") + ": " + strFile, File.ReadAllText(Path.Combine(objHost.Root, "settings", "Valmebex", "DalleRex", "Application.log")));
            }
        }

        [Fact]
        public void DataBaseWithoutLocationReadsTheRegistryAndWritesTheDefaultWhenTheKeyIsAbsent()
        {
            // Mono keeps HKCU in ~/.mono/registry, wherever the environment points: the user's key is put back.
            const string KEY = @"SOFTWARE\Valmebex\DalleRex\DataBase";
            // The user's existing values are read first so they can be written back afterwards.
            RegistryKey objKey = Registry.CurrentUser.OpenSubKey(KEY);
            string[] arrNames = objKey == null ? new string[0] : objKey.GetValueNames();
            object[] arrValues = arrNames.Select(s => objKey.GetValue(s)).ToArray();
            // strTop is the highest of the three keys that did not exist yet, so the cleanup
            // removes only what the test made. If all three existed, KEY itself is removed and
            // then rebuilt.
            string strTop = new[] { @"SOFTWARE\Valmebex", @"SOFTWARE\Valmebex\DalleRex", KEY }.FirstOrDefault(k => Registry.CurrentUser.OpenSubKey(k) == null) ?? KEY;
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(KEY, false);
                // With the key gone, a database built without a location gives the default and
                // writes it to the registry, as the next line checks.
                Assert.Equal(@"C:\DalleRex\DataBase", new DataBase().DataBaseLocation);
                Assert.Equal(@"C:\DalleRex\DataBase", Registry.CurrentUser.OpenSubKey(KEY).GetValue("Location"));
                // The next new DataBase reads this value instead of the default.
                Registry.CurrentUser.OpenSubKey(KEY, true).SetValue("Location", "/tmp/elsewhere");
                Assert.Equal("/tmp/elsewhere", new DataBase().DataBaseLocation);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(strTop, false);
                // objBack is null only when the key did not exist before. In that case arrNames is
                // empty and the loop never uses it.
                RegistryKey objBack = objKey == null ? null : Registry.CurrentUser.CreateSubKey(KEY);
                for (int i = 0; i < arrNames.Length; i++)
                {
                    objBack.SetValue(arrNames[i], arrValues[i]);
                }
            }
        }

        [Fact]
        public void PopulateDataGivesEachSiteItsChildrenAndFileStructureReadsBackTheSameTree()
        {
            using (TestHost objHost = new TestHost(a_strFolder =>
            {
                // North's folder gets two function files, Level for NorthV and Flow for North, and
                // its setup file names the virtual site NorthV.
                WriteSiteFiles(a_strFolder, "North", "Level", "NorthV", "NorthV");
                WriteSiteFiles(a_strFolder, "North", "Flow", "North", "NorthV");
                WriteSiteFiles(a_strFolder, "South", "Flow", "South", null);
                // The presence of this file is what makes South a derived site after loading.
                File.WriteAllText(Path.Combine(a_strFolder, "South", PWObject.GetDerivedSiteFileName("South")), "<DerivedSite/>");
            }))
            {
                DataBase objDb = objHost.DataBase;
                PWObject objGroup = objDb.AddPWObject("Pumps", ObjectType.Group, objDb.RootPWObject, true);
                objDb.AddPWObject("North", ObjectType.Site, objDb.AddPWObject("East", ObjectType.SubGroup, objGroup, true), true);
                objDb.AddPWObject("South", ObjectType.Site, objGroup, true);
                // The counters show that one PopulateData raises each build event exactly once.
                int iStart = 0, iFinish = 0;
                objDb.OnBuildDatabaseStartEventHandler += delegate { iStart++; };
                objDb.OnBuildDatabaseFinishEventHandler += delegate { iFinish++; };
                objDb.PopulateData(true);
                Assert.Equal(new[] { 1, 1 }, new[] { iStart, iFinish });

                PWObject objNorth = Site(objDb, "North");
                Assert.Equal(new[] { "Event:Events", "LoggingFunction:Flow", "Setup:Configuration" }, ChildNames(objNorth));
                Assert.Equal("ID-North", objNorth.SiteID);
                // NorthV appears as its own site that refers back to North and holds only the
                // Level function.
                Assert.Same(objNorth, Site(objDb, "NorthV").ReferencedParent);
                Assert.Equal(new[] { "LoggingFunction:Level" }, ChildNames(Site(objDb, "NorthV")));
                Assert.True(Site(objDb, "South").IsDerivedSite);

                // A site's details go to its setup file (SaveSite), the tree to FileStructure.xml
                objDb.FindObject("Pumps", ObjectType.Group, null, false).IsExpanded = true;
                objNorth.PhoneNumber = "0123";
                objNorth.SerialNumber = "S1";
                objNorth.LoggerFamily = "Fam";
                // SaveSite writes phone, serial and family to the site's setup file. The expanded
                // flag set above goes to the tree file only through the savedatabase command
                // below.
                objDb.SaveSite(objNorth);
                string strBefore = Dump(objDb.RootPWObject);
                Assert.True(objHost.Host.Execute(new PlugCmd(null, "DataBase", "savedatabase", null)));
                objDb.PopulateData(true);
                // The reload gives an identical dump, so every detail and the expansion survived
                // the write and read.
                Assert.Equal(strBefore, Dump(objDb.RootPWObject));
                Assert.Contains("Site:North:Fam:0123:S1:ID-North:", strBefore);
            }
        }

        [Fact]
        public void AddPWObjectMakesSiteFoldersAndRefusesBlankIllegalAndMisplacedNames()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDb = objHost.DataBase;
                // A site gets a folder of its own and a group does not, even though the site is
                // placed inside the group.
                PWObject objGroup = objDb.AddPWObject("Pumps", ObjectType.Group, objDb.RootPWObject);
                PWObject objSite = objDb.AddPWObject("North", ObjectType.Site, objGroup);
                Assert.True(Directory.Exists(objHost.PathOf("North")) && !Directory.Exists(objHost.PathOf("Pumps")));
                // A site name already in use gives null even under another parent, and no box is
                // answered here.
                Assert.Null(objDb.AddPWObject("North", ObjectType.Site, objDb.RootPWObject));

                // Blank and illegal names throw instead of showing a box. The illegal-name message
                // includes the list of forbidden characters.
                Exception objBlank = Assert.Throws<Exception>(() => objDb.AddPWObject("  ", ObjectType.Site, objGroup));
                Assert.Equal(Text("srCannotAddBlankSitename"), objBlank.Message);
                Exception objIllegal = Assert.Throws<Exception>(() => objDb.AddPWObject("a/b", ObjectType.Site, objGroup));
                Assert.Equal(string.Format(Text("srNameContainsIllegalCharacters"), DataBase.ILLEGAL_CHARS), objIllegal.Message);
                // A group cannot go under a site: a box is shown and null is returned.
                Answered("btnOK", () => Assert.Null(objDb.AddPWObject("Inner", ObjectType.Group, objSite)));
                Assert.Equal(new[] { "Site:North" }, ChildNames(objGroup));
            }
        }

        [Fact]
        public void RenamePWObjectMovesASitesFolderAndFilesWithTheNewSiteIDAndRefusesBadNames()
        {
            using (TestHost objHost = OpenWithSites("North", "South"))
            {
                DataBase objDb = objHost.DataBase;
                PWObject objNorth = Site(objDb, "North");
                // Renaming moves the folder. Files named after the site are renamed, while the
                // function file keeps its name.
                Assert.True(objDb.RenamePWObject(objNorth, "Upper"));
                Assert.Equal(new[] { "Flow.log.xml", "Upper.event.xml", "Upper.setup.xml" },
                    Directory.GetFiles(objHost.PathOf("Upper")).Select(Path.GetFileName).OrderBy(s => s));
                // Every file's Site element is rewritten with the new name, the function file
                // included.
                foreach (string strFile in new[] { "Flow.log.xml", "Upper.setup.xml", "Upper.event.xml" })
                {
                    XmlDocument objDoc = new XmlDocument();
                    objDoc.Load(objHost.PathOf("Upper", strFile));
                    Assert.Equal("Upper", objDoc.GetElementsByTagName("Site")[0].Attributes["ID"].Value);
                }

                // Refused, each with a box: a name in use, illegal characters, the root and a site's file
                PWObject objFlow = objDb.FindObject("Flow", ObjectType.LoggingFunction, objNorth, false);
                // Each refusal leaves the name unchanged, as checked after the four calls.
                Answered("btnOK", () => Assert.False(objDb.RenamePWObject(objNorth, "South")));
                Answered("btnOK", () => Assert.False(objDb.RenamePWObject(objNorth, "a:b")));
                Answered("btnOK", () => Assert.False(objDb.RenamePWObject(objDb.RootPWObject, "Top")));
                Answered("btnOK", () => Assert.False(objDb.RenamePWObject(objFlow, "Level")));
                Assert.Equal("Upper", objNorth.Name);

                // After a reload, the renamed site is found with all three of its files.
                objDb.PopulateData(true);
                Assert.Equal(new[] { "Event:Events", "LoggingFunction:Flow", "Setup:Configuration" }, ChildNames(Site(objDb, "Upper")));
            }
        }

        [Fact]
        public void MoveAndRemoveChangeTheTreeAndTheFilesAndRefuseWhatTheRulesForbid()
        {
            using (TestHost objHost = OpenWithSites("North", "South"))
            {
                DataBase objDb = objHost.DataBase;
                PWObject objRoot = objDb.RootPWObject;
                PWObject objNorth = Site(objDb, "North");
                PWObject objGroup = objDb.AddPWObject("Pumps", ObjectType.Group, objRoot, true);
                Assert.True(objDb.MovePWObject(objNorth, objGroup, true));
                // A site cannot go under a site, and a node cannot be moved to the parent it
                // already has; both are refused with a box.
                Answered("btnOK", () => Assert.False(objDb.MovePWObject(Site(objDb, "South"), objNorth, true)));
                Answered("btnOK", () => Assert.False(objDb.MovePWObject(objNorth, objGroup, true)));
                // A derived site is added to the group, so the group removal below must delete its
                // folder too.
                objDb.AddPWObject("Derived", ObjectType.Site, objGroup, true).IsDerivedSite = true;
                objDb.PopulateData(true);
                Assert.Equal(new[] { "Group:Pumps", "Site:South" }, ChildNames(objRoot));
                // Pumps is looked up again after the reload, and the nodes found from here on are
                // taken from the reloaded tree.
                objGroup = objDb.FindObject("Pumps", ObjectType.Group, null, false);
                Assert.Equal(new[] { "Site:Derived", "Site:North" }, ChildNames(objGroup));

                // A site's file nodes take their files; a group takes its sites and their folders
                PWObject objSouth = Site(objDb, "South");
                // Removing a function node deletes its log file, and removing the setup node
                // deletes the setup file. Only the events file is left.
                Assert.True(objDb.RemovePWObject(objDb.FindObject("Flow", ObjectType.LoggingFunction, objSouth, false)));
                Assert.True(objDb.RemovePWObject(objDb.FindObject("Configuration", ObjectType.Setup, objSouth, false)));
                Assert.Equal(new[] { "South.event.xml" }, Directory.GetFiles(objHost.PathOf("South")).Select(Path.GetFileName));
                Assert.True(objDb.RemovePWObject(objDb.FindObject("Events", ObjectType.Event, objSouth, false)));
                Assert.Empty(Directory.GetFiles(objHost.PathOf("South")));
                // Removing a group deletes the folders of all its sites, the derived one included.
                Assert.True(objDb.RemovePWObject(objGroup));
                Assert.False(Directory.Exists(objHost.PathOf("North")) || Directory.Exists(objHost.PathOf("Derived")));
                // The root cannot be removed.
                Answered("btnOK", () => Assert.False(objDb.RemovePWObject(objRoot)));
                objDb.PopulateData(true);
                Assert.Equal(new[] { "Site:South" }, ChildNames(objRoot));
            }
        }

        [Fact]
        public void FindObjectGetNextAvailableSiteNameAndTheQueriesAnswer()
        {
            using (TestHost objHost = OpenWithSites("Site1"))
            {
                DataBase objDb = objHost.DataBase;
                PWObject objSite = Site(objDb, "Site1");
                // Site1 exists, so the next free number is 2.
                Assert.Equal("Site2", objDb.GetNextAvailableSiteName());
                Assert.Same(objSite, objDb.FindObject("Site1", ObjectType.Site, objDb.RootPWObject, false, "Site1"));
                // A fifth argument that does not match, or the wrong type, gives null.
                Assert.Null(objDb.FindObject("Site1", ObjectType.Site, null, false, "Other") ?? objDb.FindObject("Site1", ObjectType.Group, null, false));
                // A made node is not put in the tree, yet the next free name already skips Site2.
                PWObject objMade = objDb.FindObject("Site2", ObjectType.Site, null, true);
                Assert.Equal("Site3", objDb.GetNextAvailableSiteName());
                Assert.False(objDb.Manager.ObjectExists(objMade)); // the caller puts a made site in the tree
                // Creating a missing function places the new node under the given site.
                Assert.Same(objSite, objDb.FindObject("Level", ObjectType.LoggingFunction, objSite, true).Parent);

                IHostBI objHostBI = objHost.Host;
                // An empty group answers false to every query below, while the root or site
                // answers true.
                PWObject objGroup = objDb.AddPWObject("Empty", ObjectType.Group, objDb.RootPWObject, true);
                Assert.True(DataBase.ContainsSites(objDb.RootPWObject, objHostBI) && !DataBase.ContainsSites(objGroup, objHostBI));
                Assert.True(DataBase.ContainsLoggingFunctions(objDb.RootPWObject, objHostBI) && !DataBase.ContainsLoggingFunctions(objGroup, objHostBI));
                Assert.True(DataBase.ContainsEvents(objSite, objHostBI) && !DataBase.ContainsEvents(objGroup, objHostBI));
                Assert.True(DataBase.ContainsConfig(objSite, objHostBI) && !DataBase.ContainsConfig(objGroup, objHostBI));
                // Both answers come back through the host command path, as a plug-in would receive
                // them.
                Assert.Equal(objHost.Folder, objHost.Send("getdatabaselocation", null));
                Assert.Same(objDb, objHost.Send("getdatabase", null));
            }
        }
    }
}
