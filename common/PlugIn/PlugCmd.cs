namespace DalleRex.PlugIn
{
    /// <summary>
    /// A command carried by the host from one plug-in to another.
    /// </summary>
    public class PlugCmd
    {
        private object m_objSource;
        private string m_strPlugID;
        private string m_strCmd;
        private object m_objArgIn;
        private object m_objArgOut;

        /// <param name="a_objSource">The sender, or null.</param>
        /// <param name="a_strPlugID">The PlugID of the target plug-in; empty for every plug-in.</param>
        /// <param name="a_strCmd">The command name.</param>
        /// <param name="a_objArgIn">The argument handed to the target.</param>
        public PlugCmd(object a_objSource, string a_strPlugID, string a_strCmd, object a_objArgIn)
        {
            m_objSource = a_objSource;
            m_strPlugID = a_strPlugID;
            m_strCmd = a_strCmd;
            m_objArgIn = a_objArgIn;
        }

        public object Source { get { return m_objSource; } }
        public string PlugID { get { return m_strPlugID; } }
        public string Cmd { get { return m_strCmd; } }
        public object ArgIn { get { return m_objArgIn; } }

        /// <summary>The answer, set by the plug-in that handles the command.</summary>
        public object ArgOut
        {
            get { return m_objArgOut; }
            set { m_objArgOut = value; }
        }
    }
}
