using System;

namespace DalleRex.PlugIn
{
    /// <summary>
    /// A menu item of a plug-in. The host puts it under the menu named ParentMenuText, calls
    /// PerformClick when it is chosen and follows EnabledChanged.
    /// </summary>
    public class PWMenuItem
    {
        private string m_strText;
        private string m_strParentMenuText;
        private IPlugBI m_objPlugIn;
        private bool m_blnEnabled = true;

        /// <summary>Raised by PerformClick; the sender is this item.</summary>
        public event EventHandler Click;
        /// <summary>Raised when Enabled changes.</summary>
        public event EventHandler EnabledChanged;

        public PWMenuItem(string a_strText, string a_strParentMenuText, IPlugBI a_objPlugIn)
        {
            m_strText = a_strText;
            m_strParentMenuText = a_strParentMenuText;
            m_objPlugIn = a_objPlugIn;
        }

        public string Text { get { return m_strText; } }
        public string ParentMenuText { get { return m_strParentMenuText; } }
        public IPlugBI PlugIn { get { return m_objPlugIn; } }

        public bool Enabled
        {
            get { return m_blnEnabled; }
            set
            {
                if (m_blnEnabled != value)
                {
                    m_blnEnabled = value;
                    if (EnabledChanged != null)
                    {
                        EnabledChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Raises Click, as when the user chooses the item.
        /// </summary>
        public void PerformClick()
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }
    }
}
