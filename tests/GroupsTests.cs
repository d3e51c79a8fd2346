/*
 * Tests dynamic views (a DynamicGroup holding a Statement tree) and derived sites against the
 * DataBase of a TestHost, and tests GapFillMethod equality. Small helpers do the setup: they build
 * single-condition statements, add sites through SetConfigData, find sites by name under
 * RootPWObject, and turn any sequence into a sorted comma list so that assertions do not depend on
 * order. Most tests change views or sites, save through the host's "savedatabase" command, then
 * call PopulateData(true) and compare what comes back. The derived-site tests start from
 * AddDerived, which builds a skeleton, saves its config and registers the site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.DataBaseLibrary.DynamicGroups;
using DalleRex.PlugIn;
using Xunit;

namespace DalleRex.Tests
{
    public class GroupsTests
    {
        private static Statement Make(FieldType a_enuField, OperationType a_enuOp, string a_strCriteria)
        {
            // The false passed to GetOperation is the same for every statement these tests build;
            // only the field, operation and criteria text vary.
            return new Statement(Field.GetField(a_enuField), Operation.GetOperation(a_enuOp, false), a_strCriteria);
        }

        /// <summary>A site with its details, through SetConfigData as a logger setup arrives.</summary>
        private static PWObject AddSite(DataBase a_objDb, string a_strName, string a_strFamily, string a_strSiteID)
        {
            // The phone number is "555" followed by the site ID, so "A12" gives "555A12"; the
            // phone-based conditions in the view test depend on this.
            LoggerConfig objCfg = new LoggerConfig();
            objCfg.SiteName = a_strName;
            objCfg.LoggerFamily = a_strFamily;
            objCfg.SiteID = a_strSiteID;
            objCfg.PhoneNumber = "555" + a_strSiteID;
            // The site is looked up by name only after SetConfigData reports success;
            // SiteChangesRematchTheViewsAndTellTheListeners shows that a call for an existing name
            // updates that site rather than adding another.
            Assert.True(a_objDb.SetConfigData(objCfg));
            return Site(a_objDb, a_strName);
        }

        private static PWObject Site(DataBase a_objDb, string a_strName)
        {
            // Find(p => true) takes the first result of the search from the root; when nothing
            // matches, the test relies on a null result, as
            // RenamedAndRemovedDerivedSiteTakesItsConfigAlong asserts for a removed site.
            return a_objDb.RootPWObject.Select(delegate(PWObject p) { return p.Name == a_strName; }, true).Find(p => true);
        }

        private static string Names(IEnumerable a_objItems)
        {
            List<string> objNames = new List<string>();
            foreach (object objItem in a_objItems)
            {
                // Views are listed by Name and everything else, such as sites, by ToString; after
                // sorting, "South tank" and "North pump" always compare as "North pump,South
                // tank".
                objNames.Add(objItem is DynamicGroup ? ((DynamicGroup)objItem).Name : objItem.ToString());
            }
            objNames.Sort();
            return string.Join(",", objNames.ToArray());
        }

        [Fact]
        public void ViewsAreMatchedSavedAndReadBackWithTheirStatements()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDb = objHost.DataBase;
                // Three sites: North pump (Radcom, A12, phone 555A12), South tank (Other, B7,
                // 555B7) and East well (Radcom, C3, 555C3).
                AddSite(objDb, "North pump", "Radcom", "A12");
                AddSite(objDb, "South tank", "Other", "B7");
                AddSite(objDb, "East well", "Radcom", "C3");

                // Radcom AND (site ID starts with A OR phone contains x), OR name ends with tank
                Statement objStatement = Make(FieldType.LoggerType, OperationType.Equals, "Radcom");
                // Traced: North pump is Radcom with an ID starting with A, so it matches; South
                // tank ends with "tank", so it matches; East well is Radcom, but C3 and 555C3 fail
                // the inner group and its name fails the tank rule. Result: "North pump,South
                // tank".
                Statement objChild = Make(FieldType.SiteID, OperationType.StartsWith, "A");
                objChild.OrElse(Make(FieldType.PhoneNumber, OperationType.Contains, "x"), true);
                objStatement.AndAlso(objChild, true);
                objStatement.OrElse(Make(FieldType.SiteName, OperationType.EndsWith, "tank"));
                DynamicGroup objView = new DynamicGroup("Mine");
                objView.Statement = objStatement;
                objView.IsExpanded = true;

                // ID starts with B OR (phone contains A12 AND Radcom): the group is read back as one
                Statement objGroup = Make(FieldType.PhoneNumber, OperationType.Contains, "A12");
                // Traced: South tank matches on B7; North pump's 555A12 contains A12 and it is
                // Radcom, so it matches; East well fails both sides. That gives the second
                // expected list.
                objGroup.AndAlso(Make(FieldType.LoggerType, OperationType.Equals, "Radcom"));
                DynamicGroup objGrouped = new DynamicGroup("Grouped");
                objGrouped.Statement = Make(FieldType.SiteID, OperationType.StartsWith, "B");
                objGrouped.Statement.OrElse(objGroup, true);

                // ID starts with B OR (phone contains 555 AND (type is None OR name contains well)): three levels
                Statement objInner = Make(FieldType.LoggerType, OperationType.Equals, "None");
                // Traced: South tank matches on B7; East well's phone contains 555 and its name
                // contains "well"; North pump contains 555 but is neither None nor a well. Result:
                // "East well,South tank".
                objInner.OrElse(Make(FieldType.SiteName, OperationType.Contains, "well"));
                Statement objMiddle = Make(FieldType.PhoneNumber, OperationType.Contains, "555");
                objMiddle.AndAlso(objInner);
                DynamicGroup objDeep = new DynamicGroup("Deep");
                objDeep.Statement = Make(FieldType.SiteID, OperationType.StartsWith, "B");
                objDeep.Statement.OrElse(objMiddle, true);

                Assert.True(objDb.AddView(objView));
                // A shallow copy of a view already added is refused, and the count of three after
                // reload confirms that it was not stored.
                Assert.False(objDb.AddView(objView.ShallowCopy()));
                Assert.True(objDb.AddView(objGrouped));
                Assert.True(objDb.AddView(objDeep));
                ArrayList arrResults;
                // Saving through the host command and then calling PopulateData(true) means that
                // everything checked afterwards was read back from what was written.
                objHost.Host.ExecuteReturn(new PlugCmd(null, "DataBase", "savedatabase", null), out arrResults);

                objDb.PopulateData(true);
                // Views come back in the order they were added: Mine, Grouped, Deep.
                Assert.Equal(3, objDb.Views.Count);
                Assert.Equal("North pump,South tank", Names(objDb.Views[1].MatchingSites));
                Assert.Equal("East well,South tank", Names(objDb.Views[2].MatchingSites));
                DynamicGroup objRead = objDb.Views[0];
                Assert.Equal(objView.ID, objRead.ID);
                Assert.Equal("Mine", objRead.Name);
                Assert.True(objRead.IsExpanded);
                // Statements are compared by their ToString text, so the nested groups must
                // survive the round trip with the same shape.
                Assert.Equal(objStatement.ToString(), objRead.Statement.ToString());
                Assert.Equal("North pump,South tank", Names(objRead.MatchingSites));
                // After the reload, the matching sites are the very site objects found in the
                // tree.
                Assert.Same(Site(objDb, "North pump"), objRead.MatchingSites.Find(p => p.Name == "North pump"));

                // a copy's sites and listeners are its own
                bool blnTold = false;
                objRead.PropertyChanged += delegate { blnTold = true; };
                // A shallow copy gets its own MatchingSites list and no PropertyChanged
                // subscribers: renaming the copy does not reach the handler, and clearing its list
                // leaves the original with both sites.
                DynamicGroup objCopy = objRead.ShallowCopy();
                objCopy.MatchingSites.Clear();
                objCopy.Name = "Copy";
                Assert.False(blnTold);
                Assert.Equal("North pump,South tank", Names(objRead.MatchingSites));

                // The view from before the reload and the reloaded one count as the same view:
                // once one is removed, ViewExists is false for the other, and a second removal
                // returns false.
                Assert.True(objDb.ViewExists(objView));
                Assert.True(objDb.RemoveView(objView));
                Assert.False(objDb.RemoveView(objView));
                Assert.False(objDb.ViewExists(objRead));
            }
        }

        [Fact]
        public void AViewWithoutStatementMatchesNoSiteAndIsReadBack()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDb = objHost.DataBase;
                // A view with no Statement is stored, and adding a site with a rematch still
                // leaves its matching list empty.
                Assert.True(objDb.AddView(new DynamicGroup("Empty")));
                objDb.AddPWObject("North well", ObjectType.Site, objDb.RootPWObject, true);
                objDb.UpdateViews(new List<DynamicGroup>(objDb.Views));
                // No savedatabase command is sent here, yet after PopulateData the view is the
                // only one read back.
                objDb.PopulateData(true);
                Assert.Empty(Assert.Single(objDb.Views).MatchingSites);
            }
        }

        [Fact]
        public void AFailedSaveIsShownAndReportedToTheCaller()
        {
            using (TestHost objHost = new TestHost())
            {
                DynamicGroup objView = new DynamicGroup("No field");
                // A statement with a null field is what makes the save below fail.
                objView.Statement = new Statement(null, Operation.GetOperation(OperationType.Equals, false), "x");
                objHost.DataBase.AddView(objView);
                ArrayList arrResults;
                // Answer.Press is started before the save command is sent; the Join below fails
                // with "no box was shown" if its thread has not finished within five seconds.
                Thread objAnswer = Answer.Press("btnOK");
                Assert.False(objHost.Host.ExecuteReturn(new PlugCmd(null, "DataBase", "savedatabase", null), out arrResults));
                Assert.True(objAnswer.Join(5000), "no box was shown");
            }
        }

        [Fact]
        public void UpdateViewsRemovesRenamesAndAddsWithTheirEvents()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDb = objHost.DataBase;
                AddSite(objDb, "North pump", "Radcom", "A12");
                AddSite(objDb, "East well", "Other", "C3");
                List<string> objEvents = new List<string>();
                // Each handler records one text line, so the assertions check both which events
                // were raised and their order.
                objDb.OnViewAdded += delegate(object s, ViewEventArgs e) { objEvents.Add("added " + Names(e.Views)); };
                objDb.OnViewRemoved += delegate(object s, ViewEventArgs e) { objEvents.Add("removed " + Names(e.Views)); };
                objDb.OnViewNameChanged += delegate(object s, RenamedEventArgs e) { objEvents.Add("renamed " + e.OldName + ">" + e.Name); };
                objDb.OnViewUpdateEventHandler += delegate(object s, PWObjectEventArgs e) { objEvents.Add("matched"); };

                DynamicGroup objRadcom = new DynamicGroup("Radcom");
                objRadcom.Statement = Make(FieldType.LoggerType, OperationType.Equals, "Radcom");
                DynamicGroup objTanks = new DynamicGroup("Tanks");
                objTanks.Statement = Make(FieldType.SiteName, OperationType.Contains, "tank");
                objDb.UpdateViews(new List<DynamicGroup> { objRadcom, objTanks });
                // Both new views come in a single "added" event, followed by one rematch event;
                // only North pump is Radcom, and no site name contains "tank".
                Assert.Equal(new[] { "added Radcom,Tanks", "matched" }, objEvents.ToArray());
                Assert.Equal("North pump", Names(objDb.Views[0].MatchingSites));

                objEvents.Clear();
                // The deep copy keeps whatever identifies it as the Radcom view, so passing it
                // with a new name is reported as a rename and not as a removal plus an addition.
                DynamicGroup objRenamed = objRadcom.DeepCopy();
                objRenamed.Name = "Eastern";
                objRenamed.Statement = Make(FieldType.SiteName, OperationType.StartsWith, "East");
                DynamicGroup objNew = new DynamicGroup("Wells");
                objNew.Statement = Make(FieldType.SiteName, OperationType.EndsWith, "well");
                objDb.UpdateViews(new List<DynamicGroup> { objRenamed, objNew });
                // Order is removals, renames, additions, then one rematch: Tanks is missing from
                // the new list, Radcom became Eastern, and Wells is new.
                Assert.Equal(new[] { "removed Tanks", "renamed Radcom>Eastern", "added Wells", "matched" }, objEvents.ToArray());
                Assert.Equal("East well", Names(objDb.Views[0].MatchingSites));
                // The stored view does not keep the caller's Statement instance, although its text
                // is equal after the reload.
                Assert.NotSame(objRenamed.Statement, objDb.Views[0].Statement);

                objDb.PopulateData(true);
                Assert.Equal("Eastern,Wells", Names(objDb.Views));
                Assert.Equal(objRenamed.Statement.ToString(), objDb.Views[0].Statement.ToString());
            }
        }

        [Fact]
        public void SiteChangesRematchTheViewsAndTellTheListeners()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDb = objHost.DataBase;
                DynamicGroup objView = new DynamicGroup("North or Radcom");
                objView.Statement = Make(FieldType.SiteName, OperationType.StartsWith, "North");
                // Matches a site whose name starts with "North" or whose logger type is Radcom, so
                // the site below can move in and out by name or by type.
                objView.Statement.OrElse(Make(FieldType.LoggerType, OperationType.Equals, "Radcom"));
                objDb.AddView(objView);
                int iEvents = 0;
                objDb.OnViewUpdateEventHandler += delegate(object s, PWObjectEventArgs e) { iEvents++; };

                // Adding the site raises one update event and matches it through its name.
                PWObject objSite = objDb.AddPWObject("North well", ObjectType.Site, objDb.RootPWObject, true);
                Assert.Equal(1, iEvents);
                Assert.Contains(objSite, objView.MatchingSites);

                // Renamed to "East well", the site no longer starts with "North" and is not Radcom
                // yet, so the list empties.
                Assert.True(objDb.RenamePWObject(objSite, "East well"));
                Assert.Equal(2, iEvents);
                Assert.Empty(objView.MatchingSites);

                // SetConfigData with the existing name updates that same site, so objSite now
                // matches as Radcom.
                AddSite(objDb, "East well", "Radcom", "C3");
                Assert.Equal(3, iEvents);
                Assert.Contains(objSite, objView.MatchingSites);

                // Removing the site raises the fourth event and takes it out of the matches.
                Assert.True(objDb.RemovePWObject(objSite));
                Assert.Equal(4, iEvents);
                Assert.Empty(objView.MatchingSites);
            }
        }

        /// <summary>A derived site without cumulative totals, as a derived-site editor makes it.</summary>
        private class NoCumulativeSkeleton : DerivedSiteSkeleton
        {
            public NoCumulativeSkeleton(DataBase a_objDb, PWObject a_objGroup) : base(a_objDb, a_objGroup, true)
            {
                // Set after the base constructor has run; the read-back test later expects
                // IncludeCumulative to be false.
                m_bIncludeCumulative = false;
            }
        }

        /// <summary>
        /// Polls every 50 ms for up to ten seconds for work done on another thread, then asserts
        /// once more so that a timeout fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> a_objCondition)
        {
            DateTime dtGiveUp = DateTime.Now.AddSeconds(10);
            while (!a_objCondition() && DateTime.Now < dtGiveUp)
            {
                Thread.Sleep(50);
            }
            Assert.True(a_objCondition());
        }

        /// <summary>The derived site "Site1" taking the "Flow" function of "North pump", with a copy gap fill.</summary>
        private static PWObject AddDerived(DataBase a_objDb, out GapFillMethod a_objGap)
        {
            PWObject objSource = AddSite(a_objDb, "North pump", "Radcom", "A12");
            a_objDb.AddPWObject("Flow", ObjectType.LoggingFunction, objSource);
            DerivedSiteSkeleton objNew = new NoCumulativeSkeleton(a_objDb, a_objDb.RootPWObject);
            // The first new skeleton in an empty database is named "Site1"; the next one is named
            // "Site2", as the following test checks.
            Assert.Equal("Site1", objNew.Name);
            // One input source: the "Flow" function added just above under "North pump".
            objNew.GetSourceLoggingFunctionSkeletons().Add(new LoggingFunctionSkeleton(a_objDb, "North pump", "Flow", LoggingFunctionSkeleton.eType.input));
            a_objGap = objNew.GetGapFillMethod();
            // A copy gap fill whose copied-from date is one month before its fill-from date.
            a_objGap.m_eType = GapFillMethod.eType.copy;
            a_objGap.m_FillFromDate = new DateTime(2024, 3, 1, 6, 0, 0);
            a_objGap.m_CopiedFromDate = new DateTime(2024, 2, 1, 6, 0, 0);
            // The config is saved before AddDerivedSite registers the site in the tree.
            objNew.SaveConfig();
            PWObject objDerived = a_objDb.AddDerivedSite(objNew, a_objDb.RootPWObject);
            Assert.True(objDerived.IsDerivedSite);
            return objDerived;
        }

        [Fact]
        public void DerivedSiteConfigIsSavedAndLoadedWithItsSourcesAndFollowsARenamedSource()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDb = objHost.DataBase;
                GapFillMethod objGap;
                PWObject objDerived = AddDerived(objDb, out objGap);
                PWObject objSource = Site(objDb, "North pump");
                // With Site1 taken, a fresh skeleton (true: a new one) is named Site2; passing
                // false and the derived node instead reads the saved config.
                Assert.Equal("Site2", new DerivedSiteSkeleton(objDb, objDb.RootPWObject, true).Name);

                DerivedSiteSkeleton objRead = new DerivedSiteSkeleton(objDb, objDerived, false);
                Assert.False(objRead.IncludeCumulative);
                // The == operator compares gap fills by value, as
                // GapFillMethodsAreEqualByTheValuesOfTheirType shows, so the read-back copy equals
                // the original.
                Assert.True(objRead.GetGapFillMethod() == objGap);
                LoggingFunctionSkeleton objSourceFn = (LoggingFunctionSkeleton)Assert.Single(objRead.GetSourceLoggingFunctionSkeletons());
                Assert.Equal("North pump", objSourceFn.m_SiteName);
                Assert.Equal(LoggingFunctionSkeleton.eType.input, objSourceFn.m_eType);
                // The source function's node is the "Flow" function under the very North pump site
                // object.
                Assert.Same(objSource, objSourceFn.m_PWObject.Parent);

                // AddLinks records the source on the derived site and the derived site on the
                // source; RemoveLinks clears both sides.
                objRead.AddLinks(objDerived);
                Assert.Same(objSource, Assert.Single(objDerived.m_BackwardDerivedSites));
                Assert.Same(objDerived, Assert.Single(objSource.m_ForwardDerivedSites));
                DerivedSiteSkeleton.RemoveLinks(objDerived);
                Assert.Empty(objDerived.m_BackwardDerivedSites);
                Assert.Empty(objSource.m_ForwardDerivedSites);

                // The rename is announced again on a pool thread with the old name: the config follows it.
                objDb.OnRenamePWObjectEventHandler += objRead.OnRename;
                // The rename returns true at once; the config file is only checked afterwards
                // through WaitFor.
                Assert.True(objDb.RenamePWObject(objSource, "West pump"));
                string strFile = objHost.PathOf("Site1", "Site1.DerivedSite.xml");
                WaitFor(() => File.ReadAllText(strFile).Contains("\"West pump\""));
                // The handler is detached once the file shows the new name; a fresh skeleton then
                // reads the updated config and still finds the same source node.
                objDb.OnRenamePWObjectEventHandler -= objRead.OnRename;
                objSourceFn = (LoggingFunctionSkeleton)new DerivedSiteSkeleton(objDb, objDerived, false).GetSourceLoggingFunctionSkeletons()[0];
                Assert.Equal("West pump", objSourceFn.m_SiteName);
                Assert.Same(objSource, objSourceFn.m_PWObject.Parent);
            }
        }

        [Fact]
        public void RenamedAndRemovedDerivedSiteTakesItsConfigAlong()
        {
            using (TestHost objHost = new TestHost())
            {
                DataBase objDb = objHost.DataBase;
                GapFillMethod objGap;
                PWObject objDerived = AddDerived(objDb, out objGap);

                // Renaming the derived site moves its folder from Site1 to Sum and renames its
                // config file to match.
                Assert.True(objDb.RenamePWObject(objDerived, "Sum"));
                Assert.False(Directory.Exists(objHost.PathOf("Site1")));
                Assert.True(File.Exists(objHost.PathOf("Sum", "Sum.DerivedSite.xml")));
                Assert.True(new DerivedSiteSkeleton(objDb, objDerived, false).GetGapFillMethod() == objGap);

                // After a reload, only Sum is marked as derived; its source North pump is not.
                objDb.PopulateData(true);
                objDerived = Site(objDb, "Sum");
                Assert.True(objDerived.IsDerivedSite);
                Assert.False(Site(objDb, "North pump").IsDerivedSite);

                // Removing the derived site deletes its folder and node and leaves the source site
                // in place.
                Assert.True(objDb.RemovePWObject(objDerived));
                Assert.False(Directory.Exists(objHost.PathOf("Sum")));
                Assert.Null(Site(objDb, "Sum"));
                Assert.NotNull(Site(objDb, "North pump"));
            }
        }

        [Fact]
        public void GapFillMethodsAreEqualByTheValuesOfTheirType()
        {
            GapFillMethod objNone = new GapFillMethod();
            GapFillMethod objNoneOther = new GapFillMethod();
            // For the default type, m_Value does not take part in equality, so 4.0 changes
            // nothing.
            objNoneOther.m_Value = 4.0;
            Assert.True(objNone == objNoneOther);

            GapFillMethod objZero = new GapFillMethod();
            objZero.m_eType = GapFillMethod.eType.zero;
            // The type alone makes zero unequal to the default, and Clone keeps the type.
            Assert.True(objNone != objZero);
            Assert.True(objZero.Equals(objZero.Clone()));

            Assert.True(new GapFillMethod(2.5) == new GapFillMethod(2.5));
            Assert.False(new GapFillMethod(2.5) == new GapFillMethod(3.0));
            // A value of 0.0 is not equal to the zero type, so the type is compared as well as the
            // value.
            Assert.False(new GapFillMethod(0.0) == objZero);

            DateTime dtDay = new DateTime(2024, 3, 1);
            GapFillMethod objCopy = new GapFillMethod(dtDay, dtDay.AddDays(1), dtDay.AddDays(-7));
            Assert.True(objCopy == objCopy.Clone());
            // Copy gap fills compare all three dates; moving the last one by a day makes them
            // unequal.
            Assert.False(objCopy == new GapFillMethod(dtDay, dtDay.AddDays(1), dtDay.AddDays(-6)));

            GapFillMethod objNull = null;
            // == handles null on either side, and Equals with a string returns false.
            Assert.True(objNull == null);
            Assert.False(objCopy == null);
            Assert.False(objCopy.Equals("copy"));
            // objZero is built here and is not taken from the list, yet IndexOf finds it at
            // position 1 by value.
            Assert.Equal(1, GapFillMethod.GetInstances().IndexOf(objZero));
        }
    }
}
