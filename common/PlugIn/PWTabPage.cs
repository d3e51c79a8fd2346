using System.Windows.Forms;

namespace DalleRex.PlugIn
{
    /// <summary>
    /// A property page of a plug-in, shown by the host as a tab of its Options window.
    /// </summary>
    public class PWTabPage
    {
        private string m_strLabel;
        private IPlugBI m_objPlugIn;
        private Control m_objPage;

        public PWTabPage(string a_strLabel, IPlugBI a_objPlugIn, Control a_objPage)
        {
            m_strLabel = a_strLabel;
            m_objPlugIn = a_objPlugIn;
            m_objPage = a_objPage;
        }

        /// <summary>The tab's text.</summary>
        public string Label { get { return m_strLabel; } }
        public IPlugBI PlugIn { get { return m_objPlugIn; } }
        /// <summary>The control shown on the tab.</summary>
        public Control PropertyPageControl { get { return m_objPage; } }
    }
}
