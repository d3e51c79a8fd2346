/*
 * Copies sites and single logging files from a mobile device into the database through CopyCEData,
 * and reads the stored data back to check its values. The device is a folder under the host's
 * root, named through DALLEREX_DEVICE_FOLDER. Files are written there in the device's form, with
 * decimal commas, so each copy also checks the conversion to points. CopyCEData reports success,
 * and through its ref flag it reports whether it appended to an existing site. A second copy of a
 * known site asks whether to append, and Answer.Press gives the answer before the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary;
using DalleRex.DataBaseLibrary.MobileDevice;
using Xunit;

namespace DalleRex.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// A fixed start keeps the readings' timestamps the same in every run.
        /// </summary>
        private static readonly DateTime m_dtStart = new DateTime(2024, 3, 1, 10, 0, 0);

        [Fact]
        public void SiteIsCopiedFromDeviceWithCommasMadePointsAndASingleFileIntoTheSite()
        {
            using (TestHost objHost = new TestHost())
            {
                string strSite = SiteName();
                PDAPWObject objSite = WriteDeviceSite(objHost, strSite, m_dtStart, 1.5, 2.25);
                bool blnAppended = false;
                // A first copy creates the site, so blnAppended stays false.
                Assert.True(objHost.DataBase.CopyCEData(objSite, ref blnAppended));
                Assert.False(blnAppended);
                // The written values 1,5 and 2,25 come back as 1.5 and 2.25.
                Assert.Equal(new[] { 1.5, 2.25 }, Readings(objHost, strSite, "Flow"));

                // a single file of the site goes into the site's folder
                PDAPWObject objFile = new PDAPWObject(ObjectType.LoggingFunction, "Level.log.xml", objSite);
                // Level is written only after the site was copied, so only the single-file copy
                // below can bring it across.
                WriteDeviceFunction(objHost, strSite, "Level", m_dtStart, 0.5);
                Assert.True(objHost.DataBase.CopyCEData(objFile, ref blnAppended));
                Assert.Equal(new[] { 0.5 }, Readings(objHost, strSite, "Level"));

                // a file missing on the device is a failed copy
                Thread objAnswer = Answer.Press("btnOK");
                // Gone.log.xml was never written to the device folder, so the copy returns false
                // after a box that the press answers.
                Assert.False(objHost.DataBase.CopyCEData(new PDAPWObject(ObjectType.LoggingFunction, "Gone.log.xml", objSite), ref blnAppended));
                // The join succeeding within five seconds shows that a box was shown and answered.
                Assert.True(objAnswer.Join(5000));
            }
        }

        [Fact]
        public void SiteCopiedAgainIsAppendedOnlyWhenAnsweredYes()
        {
            using (TestHost objHost = new TestHost())
            {
                string strSite = SiteName();
                PDAPWObject objSite = WriteDeviceSite(objHost, strSite, m_dtStart, 1.5);
                bool blnAppended = false;
                Assert.True(objHost.DataBase.CopyCEData(objSite, ref blnAppended));
                // Rewrites the device's Flow file with one reading a day later, so the device now
                // differs from the stored copy.
                WriteDeviceFunction(objHost, strSite, "Flow", m_dtStart.AddDays(1), 3.75);

                // Declining the append makes the copy return false and leaves the stored readings
                // as they were.
                Answer.Press("btnNo");
                Assert.False(objHost.DataBase.CopyCEData(objSite, ref blnAppended));
                Assert.False(blnAppended);
                Assert.Equal(new[] { 1.5 }, Readings(objHost, strSite, "Flow"));

                // Accepting appends the copy: the day-later 3.75 follows the original 1.5.
                Answer.Press("btnYes");
                Assert.True(objHost.DataBase.CopyCEData(objSite, ref blnAppended));
                Assert.True(blnAppended);
                Assert.Equal(new[] { 1.5, 3.75 }, Readings(objHost, strSite, "Flow"));
                // No folder of the site's name may be left in the temp folder after the append.
                Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), strSite)));
            }
        }

        // Site names are unique: the append goes through a folder of that name in the shared temp folder.
        private static string SiteName()
        {
            // Eight hex digits of a new GUID make the name differ in each run.
            return "North " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// A device (a folder named by DALLEREX_DEVICE_FOLDER) holding the site with a logging function "Flow".
        /// </summary>
        private static PDAPWObject WriteDeviceSite(TestHost a_objHost, string a_strSite, DateTime a_dtStart, params double[] a_dValues)
        {
            // Environment variables are set for the whole process, so this value stays in force
            // after the test ends.
            Environment.SetEnvironmentVariable("DALLEREX_DEVICE_FOLDER", Path.Combine(a_objHost.Root, "device"));
            WriteDeviceFunction(a_objHost, a_strSite, "Flow", a_dtStart, a_dValues);
            PDAPWObject objSite = new PDAPWObject(ObjectType.Site, a_strSite, null);
            // The Flow object is created with the site as its parent, and only the site is
            // returned.
            new PDAPWObject(ObjectType.LoggingFunction, "Flow.log.xml", objSite);
            return objSite;
        }

        /// <summary>
        /// Writes a .log.xml as the device keeps it: decimal commas in the values.
        /// </summary>
        private static void WriteDeviceFunction(TestHost a_objHost, string a_strSite, string a_strName, DateTime a_dtStart, params double[] a_dValues)
        {
            LoggingFunction objFunction = new LoggingFunction();
            objFunction.Name = a_strName;
            objFunction.SiteName = a_strSite;
            // With fifteen-minute spacing, each reading after the first is fifteen minutes later
            // than the one before.
            objFunction.DataInterval = TimeSpan.FromMinutes(15);
            LoggedDataBlock objBlock = new LoggedDataBlock(objFunction);
            objBlock.DataStart = a_dtStart;
            objBlock.DataReadings.AddRange(a_dValues);
            objFunction.AddDataBlock(objBlock);
            XmlDocument objDocument = objFunction.GetXMLData();
            // Every d element holds one value, and its point becomes a comma, so 2.25 is saved as
            // 2,25.
            foreach (XmlNode objValue in objDocument.GetElementsByTagName("d"))
            {
                objValue.InnerText = objValue.InnerText.Replace('.', ',');
            }
            // The copy looks for the device file under Root/device/DataBase/<site>.
            string strFolder = Path.Combine(a_objHost.Root, "device", "DataBase", a_strSite);
            Directory.CreateDirectory(strFolder);
            objDocument.Save(Path.Combine(strFolder, a_strName + DataBase.DATA_FILE_EXT));
        }

        private static double[] Readings(TestHost a_objHost, string a_strSite, string a_strName)
        {
            // Reads the stored copy, found through PathOf, not the device file.
            LoggingFunction objFunction = a_objHost.DataBase.GetLoggedData(a_objHost.PathOf(a_strSite, a_strName + DataBase.DATA_FILE_EXT));
            List<double> lstValues = new List<double>();
            // Joins the readings of all blocks in order, so an appended block's values follow the
            // first block's.
            foreach (LoggedDataBlock objBlock in objFunction.DataBlocks)
            {
                lstValues.AddRange(objBlock.DataReadings);
            }
            return lstValues.ToArray();
        }
    }
}
