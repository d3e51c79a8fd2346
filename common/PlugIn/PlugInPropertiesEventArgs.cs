using System;

namespace DalleRex.PlugIn
{
    /// <summary>
    /// Passed to ApplyProperties: the property page that the user confirmed.
    /// </summary>
    public class PlugInPropertiesEventArgs : EventArgs
    {
        private PWTabPage m_objTabPage;

        public PlugInPropertiesEventArgs(PWTabPage a_objTabPage)
        {
            m_objTabPage = a_objTabPage;
        }

        public PWTabPage PWTabPageControl
        {
            get { return m_objTabPage; }
        }
    }
}
