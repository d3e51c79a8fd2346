using System.IO;

namespace Valmebex.Utilities
{
    /// <summary>
    /// File and folder helpers.
    /// </summary>
    public class FileUtilities
    {
        /// <summary>
        /// Copies the folder a_strSourceDir, with everything in it, into a_strDestDir (as
        /// a_strDestDir/name-of-source), creating folders and overwriting files.
        /// </summary>
        public static void DirectoryCopy(string a_strSourceDir, string a_strDestDir)
        {
            CopyContents(a_strSourceDir, Path.Combine(a_strDestDir, Path.GetFileName(a_strSourceDir)));
        }

        private static void CopyContents(string a_strSourceDir, string a_strDestDir)
        {
            Directory.CreateDirectory(a_strDestDir);
            foreach (string strFile in Directory.GetFiles(a_strSourceDir))
            {
                File.Copy(strFile, Path.Combine(a_strDestDir, Path.GetFileName(strFile)), true);
            }
            foreach (string strDir in Directory.GetDirectories(a_strSourceDir))
            {
                CopyContents(strDir, Path.Combine(a_strDestDir, Path.GetFileName(strDir)));
            }
        }
    }
}
