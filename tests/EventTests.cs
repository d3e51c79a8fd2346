/*
 * Exercises the database's handling of events through commands sent to a test host. It covers
 * saving as one event XML file per site with a tree node for each stored block, merging, saves of
 * parameters only, reading back with type filters, node naming, removal, date ranges and turning
 * entries into logging functions. Sample data is built with Block and Data, mostly from North,
 * whose entry times are minutes before or after a 10:00 base. Results are checked in the saved
 * file, read back with GetEventData, and in the site's child nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DalleRex.CommonData;
using DalleRex.PlugIn;
using Xunit;
using BlockType = DalleRex.CommonData.EventDataBlockTypes;

namespace DalleRex.Tests
{
    public class EventTests
    {
        /// <summary>
        /// Entry times are offsets in minutes from this 10:00 base.
        /// </summary>
        private static readonly DateTime m_dtBase = new DateTime(2020, 1, 1, 10, 0, 0);


        /// <summary>A block with one entry of a_dValue at each of the minutes after 10:00.</summary>
        private static EventDataBlock Block(BlockType a_eType, string a_strChannel, double a_dValue, params int[] a_arrMinutes)
        {
            EventDataBlock objBlock = new EventDataBlock(a_eType, a_strChannel);
            foreach (int iMinute in a_arrMinutes)
            {
                // Unknown blocks hold read-back entries as SystemEventEntry; the other types hold
                // plain EventEntry.
                objBlock.AddEvent(a_eType == BlockType.Unknown
                    ? new SystemEventEntry(m_dtBase.AddMinutes(iMinute), a_dValue, "Read back")
                    : new EventEntry(m_dtBase.AddMinutes(iMinute), a_dValue));
            }
            return objBlock;
        }

        private static EventData Data(string a_strSite, params EventDataBlock[] a_arrBlocks)
        {
            EventData objData = new EventData();
            objData.SiteName = a_strSite;
            Array.ForEach(a_arrBlocks, objData.SetEventDataBlock);
            return objData;
        }

        /// <summary>A site with a rain gauge on channel 1, an overflow on channel 2 and a read-back at 11:00.</summary>
        private static EventData North()
        {
            // Rain of 0.2 at 10:01, 10:07 and 10:40; overflows at 09:05, 09:10 and 09:20; a
            // read-back at 11:00 on an empty channel.
            return Data("North", Block(BlockType.RainGauge, "1", 0.2, 1, 7, 40),
                Block(BlockType.Overflow, "2", 1, -55, -50, -40),
                Block(BlockType.Unknown, "", 0, 60));
        }


        private static PWObject Node(TestHost a_objHost, string a_strSite, string a_strName)
        {
            PWObject objSite = a_objHost.DataBase.FindObject(a_strSite, ObjectType.Site, null, false);
            // A null name gives the site node itself; otherwise the event node of that name under
            // the site.
            return a_strName == null ? objSite : a_objHost.DataBase.FindObject(a_strName, ObjectType.Event, objSite, false);
        }

        private static List<string> Children(TestHost a_objHost, string a_strSite)
        {
            List<string> lstNames = new List<string>();
            foreach (PWObject objChild in Node(a_objHost, a_strSite, null).Children)
            {
                lstNames.Add(objChild.Name);
            }
            // Sorted, so the checks don't depend on the order in which nodes were added.
            lstNames.Sort();
            return lstNames;
        }

        private static DateRangeInfo Range(TestHost a_objHost, PWObject a_objPWObject)
        {
            DateRangeInfo objRange = new DateRangeInfo();
            objRange.ObjectType = ObjectType.Event;
            // The getdaterange command fills objRange in place.
            a_objHost.Send("getdaterange", new ArrayList { a_objPWObject, objRange });
            return objRange;
        }

        private static List<double> Rounded(LoggingFunction a_objFunction)
        {
            // Sums of doubles drift, for example 0.4 + 0.2 gives 0.6000000000000001; rounding to
            // nine places lets them equal the decimals expected. Only the first block is read.
            return a_objFunction.DataBlocks[0].DataReadings.ConvertAll(d => Math.Round(d, 9));
        }

        private static EventData FromFile(TestHost a_objHost, string a_strSite, BlockType a_eFilter)
        {
            // The file is <site>.event.xml in the site's folder, and a_eFilter limits which blocks
            // come back.
            return a_objHost.DataBase.GetEventData(a_objHost.PathOf(a_strSite, a_strSite + ".event.xml"), a_eFilter);
        }

        [Fact]
        public void SaveEventDataWritesTheFileAndOneNodePerBlock()
        {
            using (TestHost objHost = new TestHost())
            {
                EventData objData = North();
                // An empty Pump block is added to show that a block without entries is neither
                // stored nor given a node.
                objData.SetEventDataBlock(new EventDataBlock(BlockType.Pump, "3"));
                objHost.Send("saveeventdata", objData);

                EventData objSaved = FromFile(objHost, "North", BlockType.Events);
                Assert.Equal(3, objSaved.EventDataBlocks.Count);
                Assert.Null(objSaved.GetEventDataBlock(BlockType.Pump, "3"));
                // The read-back block's node is named Events; the other names combine the type,
                // Events and the channel.
                Assert.Equal(new List<string> { "Events", "Overflow Events 2", "Rain gauge Events 1" }, Children(objHost, "North"));
                // Each node keeps its block type in CustomValues under EventDataType.
                Assert.Equal(BlockType.RainGauge, Node(objHost, "North", "Rain gauge Events 1").CustomValues["EventDataType"]);
            }
        }

        [Fact]
        public void EventFileThatCannotBeWrittenIsReported()
        {
            using (TestHost objHost = new TestHost())
            {
                // A directory at the file's path makes the write fail.
                Directory.CreateDirectory(objHost.PathOf("North", "North.event.xml"));
                Thread objAnswer = Answer.Press("btnOK");
                objHost.Send("saveeventdata", North());
                // The join succeeds only if a box was shown and answered in time.
                Assert.True(objAnswer.Join(5000), "no box was shown");
            }
        }

        [Fact]
        public void ChannelIsTheNumberEndingTheName()
        {
            // After a space the last word is returned, letters included, as 1A shows below; with
            // no space the trailing digits of Rain123 are returned.
            Assert.Equal("12", DalleRex.DataBaseLibrary.DataBase.GetChannelNumberFromDescription("Rain gauge Events 12"));
            Assert.Equal("123", DalleRex.DataBaseLibrary.DataBase.GetChannelNumberFromDescription("Rain123"));
            Assert.Equal("5", DalleRex.DataBaseLibrary.DataBase.GetChannelNumberFromDescription("5"));
            Assert.Equal("1A", DalleRex.DataBaseLibrary.DataBase.GetChannelNumberFromDescription("Overflow Events 1A"));
        }

        [Fact]
        public void BlankSiteNameMakesNewSiteN()
        {
            using (TestHost objHost = new TestHost())
            {
                EventData objFirst = Data("", Block(BlockType.Pump, "1", 1, 0));
                EventData objSecond = Data("", Block(BlockType.Pump, "1", 1, 0));
                objHost.Send("saveeventdata", objFirst);
                objHost.Send("saveeventdata", objSecond);

                // Blank names are replaced on the objects themselves, numbered from 0 in the order
                // of saving.
                Assert.Equal("New site 0", objFirst.SiteName);
                Assert.Equal("New site 1", objSecond.SiteName);
                Assert.True(File.Exists(objHost.PathOf("New site 1", "New site 1.event.xml")));
                Assert.Equal(new List<string> { "Pump Events 1" }, Children(objHost, "New site 0"));
                // GetDirectories looks only at the top level of Root, where no folder with New
                // site in its name may appear.
                Assert.Empty(Directory.GetDirectories(objHost.Root, "*New site*"));
            }
        }

        [Fact]
        public void SaveEventDataMergesOnlyTheMissingEntriesAndTheNewParameters()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Send("saveeventdata", North());
                EventData objHanded = null;
                // Catches the EventData that the site's OnEvent hands on during the second save.
                Node(objHost, "North", null).OnEvent += delegate(PWObject a_objSite, EventData a_objData) { objHanded = a_objData; };

                // Minute 7 is already stored and minute 50 is new, so only the entry at 10:50
                // should be added.
                EventDataBlock objRain = Block(BlockType.RainGauge, "1", 0.2, 7, 50);
                objRain.ExtraParameters["TipSize"] = "0.2";
                objHost.Send("saveeventdata", Data("North", objRain, Block(BlockType.Overflow, "5", 1, 3),
                    new EventDataBlock(BlockType.Pump, "3")));

                EventData objSaved = FromFile(objHost, "North", BlockType.Events);
                EventDataBlock objSavedRain = objSaved.GetEventDataBlock(BlockType.RainGauge, "1");
                // The stored 1, 7 and 40 plus the new 50, in time order, with no second entry at
                // 7.
                Assert.Equal(new[] { 1.0, 7, 40, 50 }, objSavedRain.EventDataEntries.ConvertAll(e => (e.EventTime - m_dtBase).TotalMinutes));
                Assert.Equal("0.2", objSavedRain.ExtraParameters["TipSize"]);
                Assert.Equal(3, objSaved.GetEventDataBlock(BlockType.Overflow, "2").EventDataEntries.Count);
                // Overflow channel 5 is a new block with its single entry, and it gets its own
                // node.
                Assert.Single(objSaved.GetEventDataBlock(BlockType.Overflow, "5").EventDataEntries);
                Assert.Null(objSaved.GetEventDataBlock(BlockType.Pump, "3"));
                Assert.Equal(new List<string> { "Events", "Overflow Events 2", "Overflow Events 5", "Rain gauge Events 1" },
                    Children(objHost, "North"));
                // The handler receives the merged rain block of four entries, not the two that
                // were sent.
                Assert.Equal(4, objHanded.GetEventDataBlock(BlockType.RainGauge, "1").EventDataEntries.Count);
            }
        }

        [Fact]
        public void SaveEventParametersAddsParametersButNoEntries()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Send("saveeventdata", North());
                EventDataBlock objOverflow = Block(BlockType.Overflow, "2", 1, 30);
                objOverflow.ExtraParameters["Level"] = "1.5";
                // The parameter save carries a Level parameter and a new entry at 10:30 for
                // overflow 2, and a Pump 4 block that isn't stored yet.
                objHost.Send("saveeventparameters", Data("North", objOverflow, Block(BlockType.Pump, "4", 1, 30)));

                EventData objSaved = FromFile(objHost, "North", BlockType.Events);
                EventDataBlock objSavedOverflow = objSaved.GetEventDataBlock(BlockType.Overflow, "2");
                Assert.Equal("1.5", objSavedOverflow.ExtraParameters["Level"]);
                // Still the three original entries, so the entry at 10:30 was not added.
                Assert.Equal(3, objSavedOverflow.EventDataEntries.Count);
                // A parameter save does not create a block that isn't stored yet.
                Assert.Null(objSaved.GetEventDataBlock(BlockType.Pump, "4"));
            }
        }

        [Fact]
        public void GetEventDataByNodeOrByFileWithTheTypeFilter()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Send("saveeventdata", North());

                // Asking through one event node returns the whole site's data, all three blocks.
                EventData objByNode = (EventData)objHost.Send("geteventdata", Node(objHost, "North", "Overflow Events 2"));
                Assert.Equal(3, objByNode.EventDataBlocks.Count);
                // The Overflow filter keeps only the overflow block.
                EventData objOverflows = FromFile(objHost, "North", BlockType.Overflow);
                Assert.Equal(BlockType.Overflow, Assert.Single(objOverflows.EventDataBlocks).Type);
                // South has no file yet, so the result is null.
                Assert.Null(FromFile(objHost, "South", BlockType.Events));
            }
        }

        [Fact]
        public void SetEventsDescNamesTheNodesOfNewEvents()
        {
            using (TestHost objHost = new TestHost())
            {
                // Logger takes the place of Events in the names of nodes made afterwards.
                objHost.Host.Execute(new PlugCmd(null, "DataBase", "seteventsdesc", "Logger"));
                objHost.Send("saveeventdata", North());

                Assert.Equal(new List<string> { "Logger", "Overflow Logger 2", "Rain gauge Logger 1" }, Children(objHost, "North"));
            }
        }

        [Fact]
        public void RemovingAnEventNodeRemovesItsBlock()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Send("saveeventdata", North());

                // Removing the node also removes its block from the file.
                Assert.True(objHost.DataBase.RemovePWObject(Node(objHost, "North", "Rain gauge Events 1")));
                Assert.Equal(new List<string> { "Events", "Overflow Events 2" }, Children(objHost, "North"));
                Assert.Equal(2, FromFile(objHost, "North", BlockType.Events).EventDataBlocks.Count);

                // the last block gone, the file goes too
                Assert.True(objHost.DataBase.RemovePWObject(Node(objHost, "North", "Overflow Events 2")));
                Assert.True(objHost.DataBase.RemovePWObject(Node(objHost, "North", "Events")));
                Assert.Empty(Children(objHost, "North"));
                // Once no block remains, the event file is deleted.
                Assert.False(File.Exists(objHost.PathOf("North", "North.event.xml")));
            }
        }

        [Fact]
        public void GetDateRangeOfAnEventNodeEndsAtTheLastReadBack()
        {
            using (TestHost objHost = new TestHost())
            {
                objHost.Send("saveeventdata", North());
                objHost.Send("saveeventdata", Data("South", Block(BlockType.Overflow, "2", 1, 5, 20)));

                // The range runs from the rain gauge's first entry at 10:01, not the earlier
                // overflow, to the site's read-back at 11:00 rather than the last rain at 10:40.
                DateRangeInfo objRange = Range(objHost, Node(objHost, "North", "Rain gauge Events 1"));
                Assert.True(objRange.Valid);
                Assert.Equal(m_dtBase.AddMinutes(1), objRange.StartTime);
                Assert.Equal(m_dtBase.AddMinutes(60), objRange.EndTime);

                // South has no read-back, so its range runs from its first overflow at 10:05 to
                // its last at 10:20.
                objRange = Range(objHost, Node(objHost, "South", null));
                Assert.Equal(m_dtBase.AddMinutes(5), objRange.StartTime);
                Assert.Equal(m_dtBase.AddMinutes(20), objRange.EndTime);
            }
        }

        [Fact]
        public void RecurseEventsLoggedDataSendsRawFifteenMinuteAndCumulativeFunctions()
        {
            using (TestHost objHost = new TestHost())
            {
                EventData objData = North();
                // Adds 0.5 at 10:50, so the last fifteen-minute slot has rain.
                objData.GetEventDataBlock(BlockType.RainGauge, "1").AddEvent(new EventEntry(m_dtBase.AddMinutes(50), 0.5));
                objHost.Send("saveeventdata", objData);
                Recorder objRecorder = new Recorder();
                objHost.Host.PlugIns.Add(objRecorder);

                // over the whole site: only the rain gauge node has a rain gauge block
                objHost.Send("recurseeventsloggeddata", new ArrayList { Node(objHost, "North", null), "Recorder", BlockType.RainGauge });
                Assert.Equal(3, objRecorder.Functions.Count);
                LoggingFunction objRaw = objRecorder.Functions[0];
                Assert.True(objRaw.IsRainGauge);
                // The raw function has one block for each entry, holding that entry's value.
                Assert.Equal(new[] { 0.2, 0.2, 0.2, 0.5 }, objRaw.DataBlocks.ConvertAll(b => b.DataReadings[0]));
                LoggingFunction objFifteen = objRecorder.Functions[1];
                Assert.Equal(TimeSpan.FromMinutes(15), objFifteen.DataInterval);
                Assert.Equal(m_dtBase, objFifteen.DataStart);
                // Slots of fifteen minutes from 10:00: entries at 10:01 and 10:07 give 0.4,
                // nothing falls before 10:30, 10:40 gives 0.2 and 10:50 gives 0.5.
                Assert.Equal(new[] { 0.4, 0, 0.2, 0.5 }, Rounded(objFifteen));
                // The running total of those slots: 0.4, 0.4, 0.6 and 1.1.
                Assert.Equal(new[] { 0.4, 0.4, 0.6, 1.1 }, Rounded(objRecorder.Functions[2]));

                // an overflow counts its entries in each interval and has no cumulative total
                objRecorder.Received.Clear();
                // Received was cleared just before, because the counts that follow concern this
                // send alone.
                objHost.Send("recurseeventsloggeddata", new ArrayList { Node(objHost, "North", null), "Recorder", BlockType.Overflow });
                Assert.Equal(2, objRecorder.Functions.Count);
                // The first overflow is at 09:05, so the slots start at 09:00, an hour before the
                // base.
                Assert.Equal(m_dtBase.AddMinutes(-60), objRecorder.Functions[1].DataStart);
                // 09:05 and 09:10 fall in the first slot and 09:20 in the second, giving counts of
                // 2 and 1.
                Assert.Equal(new[] { 2.0, 1 }, objRecorder.Functions[1].DataBlocks[0].DataReadings);
            }
        }
    }
}
