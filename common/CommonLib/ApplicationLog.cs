using System;
using System.IO;

namespace DalleRex.CommonLib
{
    /// <summary>
    /// The program's error log: "Application.log" in the user's settings folder.
    /// </summary>
    public class ApplicationLog
    {
        private const string LOG_FILE = "Application.log";
        private static readonly ApplicationLog m_objInstance = new ApplicationLog();

        private ApplicationLog()
        {
        }

        public static ApplicationLog Instance
        {
            get { return m_objInstance; }
        }

        /// <summary>
        /// Appends a dated line with the exception to the log file.
        /// </summary>
        public void Error(Exception a_objException)
        {
            lock (this)
            {
                string strFolder = Valmebex.Utilities.ConfigFile.UserFolder;
                Directory.CreateDirectory(strFolder);
                File.AppendAllText(Path.Combine(strFolder, LOG_FILE),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}{2}", DateTime.Now, a_objException, Environment.NewLine));
            }
        }
    }
}
