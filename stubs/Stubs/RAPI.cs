// Stand-in for OpenNETCF.Desktop.Communication.RAPI, the ActiveSync link to a Windows CE mobile
// device (rapi.dll, Windows only). Here the "device" is a folder of this machine: device paths
// are taken relative to it.
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
    /// <summary>
    /// Copies files from the device, a folder of this machine given to the constructor.
    /// </summary>
    public class RAPI
    {
        private string m_strDeviceFolder;

        public RAPI(string a_strDeviceFolder)
        {
            m_strDeviceFolder = a_strDeviceFolder;
        }

        /// <summary>
        /// Copies a device file to a local file that must not exist yet (IOException if it does);
        /// false when the device file is missing.
        /// </summary>
        public bool CopyFileFromDevice(string a_strLocalFile, string a_strDeviceFile)
        {
            return CopyFileFromDevice(a_strLocalFile, a_strDeviceFile, false);
        }

        /// <summary>
        /// Copies a device file to a local file; without a_blnOverwrite an existing local file
        /// gives an IOException. False when the device file is missing.
        /// </summary>
        public bool CopyFileFromDevice(string a_strLocalFile, string a_strDeviceFile, bool a_blnOverwrite)
        {
            string strSource = GetLocalPath(a_strDeviceFile);
            if (!File.Exists(strSource))
            {
                return false;
            }
            File.Copy(strSource, a_strLocalFile, a_blnOverwrite);
            return true;
        }

        /// <summary>
        /// Maps a device path (backslashes, leading backslash) into the device folder.
        /// </summary>
        private string GetLocalPath(string a_strDeviceFile)
        {
            string strRelative = a_strDeviceFile.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            return Path.Combine(m_strDeviceFolder, strRelative);
        }
    }
}
