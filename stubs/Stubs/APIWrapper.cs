// Stand-in for the Win32 file search (kernel32 FindFirstFile/FindNextFile through P/Invoke),
// which Mono on Linux lacks: the same calls done with System.IO.
using System.IO;

namespace Valmebex.Utilities
{
    /// <summary>
    /// File search with the shape of the Win32 calls.
    /// </summary>
    public class APIWrapper
    {
        /// <summary>
        /// The file found: its bare name, as WIN32_FIND_DATA.cFileName.
        /// </summary>
        public class FindData
        {
            public string fileName;
        }

        /// <summary>
        /// A search in progress; invalid when nothing matched.
        /// </summary>
        public class FindHandle
        {
            private string[] m_arrFiles;
            private int m_iNext;
            private bool m_blnClosed;

            internal FindHandle(string[] a_arrFiles)
            {
                m_arrFiles = a_arrFiles;
            }

            public bool IsInvalid { get { return m_arrFiles.Length == 0; } }
            public bool IsClosed { get { return m_blnClosed; } }

            public void Close()
            {
                m_blnClosed = true;
            }

            /// <summary>
            /// Puts the next file's name into a_objData; false when there is none left.
            /// </summary>
            internal bool Next(FindData a_objData)
            {
                if (m_blnClosed || m_iNext >= m_arrFiles.Length)
                {
                    return false;
                }
                a_objData.fileName = Path.GetFileName(m_arrFiles[m_iNext++]);
                return true;
            }
        }

        public static class SafeNativeMethods
        {
            /// <summary>
            /// Starts a search for a pattern such as folder/*.xml and gives the first file.
            /// </summary>
            public static FindHandle FindFirstFile(string a_strPattern, FindData a_objData)
            {
                string strFolder = Path.GetDirectoryName(a_strPattern);
                FindHandle objHandle = new FindHandle(Directory.Exists(strFolder)
                    ? Directory.GetFiles(strFolder, Path.GetFileName(a_strPattern))
                    : new string[0]);
                objHandle.Next(a_objData);
                return objHandle;
            }

            public static bool FindNextFile(FindHandle a_objHandle, FindData a_objData)
            {
                return a_objHandle.Next(a_objData);
            }
        }
    }
}
