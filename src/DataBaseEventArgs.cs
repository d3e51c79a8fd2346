using System;
using System.Collections.Generic;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary.DynamicGroups;

namespace DalleRex.DataBaseLibrary
{
    /// <summary>
    /// A node of the database tree that was added, removed, updated or matched (may be null).
    /// </summary>
    public class PWObjectEventArgs : EventArgs
    {
        private PWObject m_objPWObject;

        public PWObjectEventArgs(PWObject a_objPWObject)
        {
            m_objPWObject = a_objPWObject;
        }

        public PWObject PWObject
        {
            get { return m_objPWObject; }
        }
    }

    /// <summary>
    /// Start or end of a database build; FirstTimeForPopulate is true for the first build only.
    /// </summary>
    public class DataBaseBuildEventArgs : EventArgs
    {
        private bool m_blnFirstTimeForPopulate;

        public DataBaseBuildEventArgs(bool a_blnFirstTimeForPopulate)
        {
            m_blnFirstTimeForPopulate = a_blnFirstTimeForPopulate;
        }

        public bool FirstTimeForPopulate
        {
            get { return m_blnFirstTimeForPopulate; }
        }
    }

    /// <summary>
    /// A logging function node whose data was saved, with the data kept and the data that came in.
    /// </summary>
    public class UpdatePWObjectEventArgs : EventArgs
    {
        private PWObject m_objLoggingFunctionNode;
        private LoggingFunction m_objSavedData;
        private LoggingFunction m_objIncomingData;
        private bool m_blnAppendedToExisting;

        public UpdatePWObjectEventArgs(PWObject a_objLoggingFunctionNode, LoggingFunction a_objSavedData,
            LoggingFunction a_objIncomingData, bool a_blnAppendedToExisting)
        {
            m_objLoggingFunctionNode = a_objLoggingFunctionNode;
            m_objSavedData = a_objSavedData;
            m_objIncomingData = a_objIncomingData;
            m_blnAppendedToExisting = a_blnAppendedToExisting;
        }

        public PWObject LoggingFunctionNode
        {
            get { return m_objLoggingFunctionNode; }
        }

        public LoggingFunction SavedData
        {
            get { return m_objSavedData; }
        }

        public LoggingFunction IncomingData
        {
            get { return m_objIncomingData; }
        }

        public bool AppendedToExisting
        {
            get { return m_blnAppendedToExisting; }
        }
    }

    /// <summary>
    /// A renamed node and its old name ("" when raised before a site is renamed).
    /// </summary>
    public class RenamePWObjectEventArgs : EventArgs
    {
        private PWObject m_objPWObject;
        private string m_strOldName;

        public RenamePWObjectEventArgs(PWObject a_objPWObject, string a_strOldName)
        {
            m_objPWObject = a_objPWObject;
            m_strOldName = a_strOldName;
        }

        public PWObject PWObject
        {
            get { return m_objPWObject; }
        }

        public string OldName
        {
            get { return m_strOldName; }
        }
    }

    /// <summary>
    /// Views (dynamic groups) that were added or removed.
    /// </summary>
    public class ViewEventArgs : EventArgs
    {
        private List<DynamicGroup> m_objViews;

        public ViewEventArgs(List<DynamicGroup> a_objViews)
        {
            m_objViews = a_objViews;
        }

        public List<DynamicGroup> Views
        {
            get { return m_objViews; }
        }
    }

    /// <summary>
    /// The site ID mask changed from OldMask to NewMask.
    /// </summary>
    public class SiteIDMaskChangedEventArgs : EventArgs
    {
        private string m_strOldMask;
        private string m_strNewMask;

        public SiteIDMaskChangedEventArgs(string a_strOldMask, string a_strNewMask)
        {
            m_strOldMask = a_strOldMask;
            m_strNewMask = a_strNewMask;
        }

        public string OldMask
        {
            get { return m_strOldMask; }
        }

        public string NewMask
        {
            get { return m_strNewMask; }
        }
    }
}
