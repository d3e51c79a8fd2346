/*
 * Checks that a command sent through the host's ExecuteReturn reaches the DataBase plug-in even
 * when its ID is cased differently, and that the only result returned carries the database folder
 * in ArgOut.
 */
using System.Collections;
using DalleRex.PlugIn;
using Xunit;

namespace DalleRex.Tests
{
    public class HostTests
    {
        [Fact]
        public void CommandThroughHostReachesDataBaseAndItsAnswerComesBack()
        {
            using (TestHost objHost = new TestHost())
            {
                ArrayList arrResults;
                // "Database", as RecurseLoggedData writes it: the PlugID "DataBase" is matched ignoring case
                Assert.True(objHost.Host.ExecuteReturn(new PlugCmd(null, "Database", "getdatabaselocation", null), out arrResults));
                Assert.Equal(objHost.Folder, ((PlugCmd)Assert.Single(arrResults)).ArgOut);
            }
        }
    }
}
