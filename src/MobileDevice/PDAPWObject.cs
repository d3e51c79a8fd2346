using System.Collections.Generic;
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary.MobileDevice
{
    /// <summary>
    /// The file behind a node of the mobile device's database.
    /// </summary>
    public class PDAFileInfo
    {
        private string m_strFileName;

        public PDAFileInfo(string a_strFileName)
        {
            m_strFileName = a_strFileName;
        }

        /// <summary>
        /// For a Site, its folder name in the device's database folder; for a Setup,
        /// LoggingFunction or Event, the bare file name in its site's folder.
        /// </summary>
        public string FileName
        {
            get { return m_strFileName; }
        }
    }

    /// <summary>
    /// A node of the mobile device's database tree: a site folder and the setup,
    /// logging function and event files in it.
    /// </summary>
    public class PDAPWObject
    {
        private ObjectType m_eDataObjectType;
        private PDAFileInfo m_objFileInfo;
        private PDAPWObject m_objParent;
        private List<PDAPWObject> m_objChildren = new List<PDAPWObject>();

        /// <summary>
        /// Makes the node and adds it to a_objParent's Children (a_objParent may be null).
        /// </summary>
        public PDAPWObject(ObjectType a_eDataObjectType, string a_strFileName, PDAPWObject a_objParent)
        {
            m_eDataObjectType = a_eDataObjectType;
            m_objFileInfo = new PDAFileInfo(a_strFileName);
            m_objParent = a_objParent;
            if (a_objParent != null)
            {
                a_objParent.Children.Add(this);
            }
        }

        public ObjectType DataObjectType
        {
            get { return m_eDataObjectType; }
        }

        public PDAFileInfo FileInfo
        {
            get { return m_objFileInfo; }
        }

        public PDAPWObject Parent
        {
            get { return m_objParent; }
        }

        public List<PDAPWObject> Children
        {
            get { return m_objChildren; }
        }
    }
}
