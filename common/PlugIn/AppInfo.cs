namespace DalleRex.PlugIn
{
    /// <summary>
    /// Information about the running program, returned by IHostBI.GetAppInfo.
    /// </summary>
    public class AppInfo
    {
        private object m_objDatabase;

        public AppInfo(object a_objDatabase)
        {
            m_objDatabase = a_objDatabase;
        }

        /// <summary>The database plug-in of the program.</summary>
        public object Database
        {
            get { return m_objDatabase; }
        }
    }
}
