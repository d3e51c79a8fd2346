using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace DalleRex.CommonData
{
    /// <summary>
    /// Raised by a node when events arrive for it (PWObject.CallOnEvent).
    /// </summary>
    public delegate void PWObjectEventDataHandler(PWObject a_objPWObject, EventData a_objEventData);

    /// <summary>
    /// A node of the database tree: the root, a group, a site, or a setup, logging function
    /// or event of a site.
    /// </summary>
    public class PWObject
    {
        /// <summary>
        /// Called for each node by RecurseObjects; a non-null result stops the walk.
        /// </summary>
        public delegate PWObject RecurseObjectsHandler(PWObject a_objPWObject, object a_objData);

        #region Constants
        private const string DERIVEDSITE_EXT = ".DerivedSite.xml";
        private const string CONFIG_ELEMENT = "LoggerConfig";
        private const string SITE_ELEMENT = "Site";
        private const string ATTR_FAMILY = "LoggerFamily";
        private const string ATTR_PHONENUMBER = "PhoneNumber";
        private const string ATTR_SERIALNUMBER = "SerialNumber";
        private const string ATTR_SITEID = "SiteID";
        #endregion

        #region Variables
        private ObjectType m_eDataObjectType;
        private string m_strName;
        private PWObject m_objParent;
        private ArrayList m_objChildren = new ArrayList();
        private bool m_blnIsExpanded;
        private string m_strLoggerFamily = "";
        private string m_strPhoneNumber = "";
        private string m_strSerialNumber = "";
        private string m_strSiteID = "";
        private string m_strLocation = "";
        private bool m_blnIsDerivedSite;
        private PWObject m_objReferencedParent;
        private List<PWObject> m_objReferencedChildren = new List<PWObject>();
        private Dictionary<string, object> m_objCustomValues = new Dictionary<string, object>();

        /// <summary>Derived sites made from this site's data.</summary>
        public ArrayList m_ForwardDerivedSites = new ArrayList();
        /// <summary>Sites this derived site takes its data from.</summary>
        public ArrayList m_BackwardDerivedSites = new ArrayList();
        #endregion

        /// <summary>Raised by CallOnEvent.</summary>
        public event PWObjectEventDataHandler OnEvent;

        protected PWObject(ObjectType a_eDataObjectType, string a_strName)
        {
            m_eDataObjectType = a_eDataObjectType;
            m_strName = a_strName;
        }

        #region Create
        /// <summary>Makes a node and adds it to a_objParent's children (when a_objParent is not null).</summary>
        public static PWObject Create(ObjectType a_eDataObjectType, string a_strName, PWObject a_objParent)
        {
            return Create(a_eDataObjectType, a_strName, a_objParent, false);
        }

        public static PWObject Create(ObjectType a_eDataObjectType, string a_strName, PWObject a_objParent, bool a_blnExpanded)
        {
            PWObject objPWObject = new PWObject(a_eDataObjectType, a_strName);
            objPWObject.m_blnIsExpanded = a_blnExpanded;
            objPWObject.Parent = a_objParent;
            return objPWObject;
        }

        /// <summary>Name of the file in a site's folder that marks and describes a derived site.</summary>
        public static string GetDerivedSiteFileName(string a_strSiteName)
        {
            return a_strSiteName + DERIVEDSITE_EXT;
        }
        #endregion

        #region Properties
        public ObjectType DataObjectType
        {
            get { return m_eDataObjectType; }
        }

        public string DataObjectTypeDesc
        {
            get { return m_eDataObjectType.ToString(); }
        }

        public string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }

        /// <summary>The node above; setting it moves the node into the new parent's children.</summary>
        public PWObject Parent
        {
            get { return m_objParent; }
            set
            {
                if (m_objParent != null && m_objParent != value)
                {
                    m_objParent.Children.Remove(this);
                }
                m_objParent = value;
                if (value != null && !value.Children.Contains(this))
                {
                    value.Children.Add(this);
                }
            }
        }

        /// <summary>The nodes below (PWObject items).</summary>
        public ArrayList Children
        {
            get { return m_objChildren; }
        }

        public bool IsExpanded
        {
            get { return m_blnIsExpanded; }
            set { m_blnIsExpanded = value; }
        }

        public string LoggerFamily
        {
            get { return m_strLoggerFamily; }
            set { m_strLoggerFamily = value; }
        }

        public string PhoneNumber
        {
            get { return m_strPhoneNumber; }
            set { m_strPhoneNumber = value; }
        }

        public string SerialNumber
        {
            get { return m_strSerialNumber; }
            set { m_strSerialNumber = value; }
        }

        public string SiteID
        {
            get { return m_strSiteID; }
            set { m_strSiteID = value; }
        }

        /// <summary>Full path of the file the node was loaded from.</summary>
        public string Location
        {
            set { m_strLocation = value ?? ""; }
        }

        /// <summary>
        /// The folder that holds the node's data, relative to the database folder: a site's own
        /// folder (the real site's for a virtual site), the site's folder for a setup, logging
        /// function or event, and "" (the database folder) for the root and groups.
        /// It does not depend on where the database is, so nodes of two databases compare.
        /// </summary>
        public string Path
        {
            get
            {
                if (m_eDataObjectType == ObjectType.Site)
                {
                    return IsReferenced ? m_objReferencedParent.Path : m_strName;
                }
                return m_objParent == null ? "" : m_objParent.Path;
            }
        }

        public bool IsDerivedSite
        {
            get { return m_blnIsDerivedSite; }
            set { m_blnIsDerivedSite = value; }
        }

        /// <summary>For a virtual site: the real site whose folder and setup it shares.</summary>
        public PWObject ReferencedParent
        {
            get { return m_objReferencedParent; }
            set { m_objReferencedParent = value; }
        }

        /// <summary>For a real site: its virtual sites.</summary>
        public List<PWObject> ReferencedChildren
        {
            get { return m_objReferencedChildren; }
        }

        public bool IsReferenced
        {
            get { return m_objReferencedParent != null; }
        }

        public bool HasReferencedChildren
        {
            get { return m_objReferencedChildren.Count > 0; }
        }

        /// <summary>Values other plug-ins and the database attach to the node.</summary>
        public Dictionary<string, object> CustomValues
        {
            get { return m_objCustomValues; }
        }
        #endregion

        #region Methods
        /// <summary>True for the file nodes of a site (setup, logging function, event), which hold nothing.</summary>
        public bool IsLeafNode()
        {
            return m_eDataObjectType > ObjectType.Site;
        }

        /// <summary>The site at or above this node; null when there is none.</summary>
        public PWObject GetAssociatedSite()
        {
            PWObject objPWObject = this;
            while (objPWObject != null && objPWObject.DataObjectType != ObjectType.Site)
            {
                objPWObject = objPWObject.Parent;
            }
            return objPWObject;
        }

        /// <summary>
        /// Calls a_objHandler for this node and then its descendants, depth first, until it
        /// returns non-null; returns that node, or null.
        /// </summary>
        public PWObject RecurseObjects(RecurseObjectsHandler a_objHandler, object a_objData)
        {
            PWObject objResult = a_objHandler(this, a_objData);
            for (int i = 0; objResult == null && i < m_objChildren.Count; i++)
            {
                objResult = ((PWObject)m_objChildren[i]).RecurseObjects(a_objHandler, a_objData);
            }
            return objResult;
        }

        /// <summary>
        /// The children (all descendants when a_blnRecursive) that match a_objMatch, as a new list,
        /// so the tree may be changed while going through it.
        /// </summary>
        public List<PWObject> Select(Predicate<PWObject> a_objMatch, bool a_blnRecursive)
        {
            List<PWObject> objResult = new List<PWObject>();
            foreach (PWObject objChild in m_objChildren)
            {
                if (a_objMatch(objChild))
                {
                    objResult.Add(objChild);
                }
                if (a_blnRecursive)
                {
                    objResult.AddRange(objChild.Select(a_objMatch, true));
                }
            }
            return objResult;
        }

        /// <summary>Passes events that arrived for this node to the OnEvent listeners.</summary>
        public void CallOnEvent(EventData a_objEventData)
        {
            PWObjectEventDataHandler objHandler = OnEvent;
            if (objHandler != null)
            {
                objHandler(this, a_objEventData);
            }
        }

        /// <summary>
        /// Writes a site's details (logger family, phone number, serial number, site ID) into
        /// the LoggerConfig element of its setup document (a_objSetupDoc, "&lt;site&gt;.setup.xml").
        /// </summary>
        public virtual void OnSave(XmlDocument a_objSetupDoc)
        {
            if (m_eDataObjectType != ObjectType.Site || a_objSetupDoc.DocumentElement == null)
            {
                return;
            }
            XmlElement objConfig = FindElement(a_objSetupDoc, CONFIG_ELEMENT);
            if (objConfig == null)
            {
                XmlElement objSite = FindElement(a_objSetupDoc, SITE_ELEMENT);
                objConfig = (XmlElement)(objSite ?? a_objSetupDoc.DocumentElement).AppendChild(a_objSetupDoc.CreateElement(CONFIG_ELEMENT));
            }
            objConfig.SetAttribute(ATTR_FAMILY, m_strLoggerFamily ?? "");
            objConfig.SetAttribute(ATTR_PHONENUMBER, m_strPhoneNumber ?? "");
            objConfig.SetAttribute(ATTR_SERIALNUMBER, m_strSerialNumber ?? "");
            objConfig.SetAttribute(ATTR_SITEID, m_strSiteID ?? "");
        }

        /// <summary>
        /// Takes a site's details from the LoggerConfig element of its setup document; details
        /// the document does not have are left as they are.
        /// </summary>
        public virtual void OnLoad(XmlDocument a_objSetupDoc)
        {
            XmlElement objConfig = m_eDataObjectType == ObjectType.Site ? FindElement(a_objSetupDoc, CONFIG_ELEMENT) : null;
            if (objConfig == null)
            {
                return;
            }
            if (objConfig.HasAttribute(ATTR_FAMILY)) m_strLoggerFamily = objConfig.GetAttribute(ATTR_FAMILY);
            if (objConfig.HasAttribute(ATTR_PHONENUMBER)) m_strPhoneNumber = objConfig.GetAttribute(ATTR_PHONENUMBER);
            if (objConfig.HasAttribute(ATTR_SERIALNUMBER)) m_strSerialNumber = objConfig.GetAttribute(ATTR_SERIALNUMBER);
            if (objConfig.HasAttribute(ATTR_SITEID)) m_strSiteID = objConfig.GetAttribute(ATTR_SITEID);
        }

        public override string ToString()
        {
            return m_strName;
        }

        /// <summary>First element named a_strName, ignoring letter case (as LoggerConfig reads it).</summary>
        private static XmlElement FindElement(XmlDocument a_objDoc, string a_strName)
        {
            foreach (XmlElement objElement in a_objDoc.GetElementsByTagName("*"))
            {
                if (string.Compare(objElement.Name, a_strName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return objElement;
                }
            }
            return null;
        }
        #endregion
    }
}
