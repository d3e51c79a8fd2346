/*
 * Stand-in for the DalleRex "Mobile Device" plug-in, which links the host to a handheld device
 * through ActiveSync. The device is a folder of this machine, named by the environment variable
 * DALLEREX_DEVICE_FOLDER; its database is the folder DataBase in it, one folder a site. It answers
 * "getrapiobject" and "getpdadataBaseLocation".
 */
using System;
using System.Collections;
using System.IO;
using DalleRex.CommonData;
using DalleRex.PlugIn;
using OpenNETCF.Desktop.Communication;

namespace DalleRex.Host
{
    public class MobileDevicePlugIn : IPlugBI
    {
        public const string DEVICE_DATABASE = @"\DataBase";

        private IHostBI m_objHost;

        public static string DeviceFolder
        {
            get { return Environment.GetEnvironmentVariable("DALLEREX_DEVICE_FOLDER") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DalleRexDevice"); }
        }

        public string PlugID { get { return "Mobile Device"; } }
        public string Name { get { return "Mobile Device"; } }
        public string Version { get { return "1.0.0.0"; } }
        public IHostBI Host { get { return m_objHost; } set { m_objHost = value; } }

        public bool Exec(PlugCmd a_objCmd)
        {
            switch (a_objCmd.Cmd)
            {
                case "getrapiobject":
                    a_objCmd.ArgOut = new ArrayList { new RAPI(DeviceFolder) };
                    return true;
                case "getpdadataBaseLocation":
                    a_objCmd.ArgOut = new ArrayList { DEVICE_DATABASE };
                    return true;
            }
            return false;
        }

        public bool Support(string a_strAction) { return false; }
        public void Init() { }
        public void Term() { }
        public IPlugInForm CreateForm(int a_iFormIndex, object a_objData) { return null; }
        public void ApplyProperties(object sender, PlugInPropertiesEventArgs e) { }
        public PWStatusBarPanel[] StatusBarPanels { get { return null; } }
        public PWToolBar[] ToolBars { get { return null; } }
        public PWContextMenuItem[] ContextMenuItems(string a_strLoggerFamily, PWObject a_objPWObject) { return null; }
        public PWTabPage[] PropertyPages { get { return null; } }

        public PWMenuItem[] MenuItems { get { return null; } }
    }
}
