using System;
using System.Xml;

namespace DalleRex.CommonData
{
    /// <summary>
    /// The setup of a logger, kept in a site's setup file (&lt;site&gt;.setup.xml or
    /// &lt;site&gt;.virtual.setup.xml):
    /// &lt;PWLCML&gt;&lt;Site ID="site"&gt;&lt;LoggerConfig .../&gt;&lt;VirtualSite .../&gt;&lt;/Site&gt;&lt;/PWLCML&gt;.
    /// Site/@ID holds the site name (it is what a site rename rewrites); it comes before
    /// LoggerConfig so that readers stopping at the first Site element find both in order.
    /// Elements are found ignoring letter case. Family-specific setups derive from this class.
    /// </summary>
    public class LoggerConfig
    {
        #region Constants
        protected const string ROOT_ELEMENT = "PWLCML";
        protected const string SITE_ELEMENT = "Site";
        protected const string CONFIG_ELEMENT = "LoggerConfig";
        protected const string VIRTUALSITE_ELEMENT = "VirtualSite";
        #endregion

        #region Variables
        private string m_strSiteName = "";
        private string m_strLoggerFamily = "";
        private string m_strPhoneNumber = "";
        private string m_strSerialNumber = "";
        private string m_strSiteID = "";
        private string m_strFileName = "";
        private bool m_blnHasVirtualSite = false;
        private string m_strVirtualSiteName = "";
        private XmlDocument m_objXMLDocument = new XmlDocument();
        #endregion

        public LoggerConfig()
        {
        }

        #region Properties
        /// <summary>Name of the site (Site/@ID).</summary>
        public string SiteName
        {
            get { return m_strSiteName; }
            set { m_strSiteName = value; }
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

        /// <summary>The user's identifier of the site (not its name).</summary>
        public string SiteID
        {
            get { return m_strSiteID; }
            set { m_strSiteID = value; }
        }

        /// <summary>File the setup was loaded from or is saved to; "" when not yet known.</summary>
        public string FileName
        {
            get { return m_strFileName; }
            set { m_strFileName = value; }
        }

        public bool HasVirtualSite
        {
            get { return m_blnHasVirtualSite; }
            set { m_blnHasVirtualSite = value; }
        }

        public string VirtualSiteName
        {
            get { return m_strVirtualSiteName; }
            set { m_strVirtualSiteName = value; }
        }

        /// <summary>The document last loaded or written; other content in it is kept on save.</summary>
        public XmlDocument XMLDocument
        {
            get { return m_objXMLDocument; }
        }
        #endregion

        #region Load and save
        /// <summary>
        /// Writes the properties into the document (adding the elements that are missing) and
        /// returns its XML text.
        /// </summary>
        public virtual string GetXMLData()
        {
            if (m_objXMLDocument.DocumentElement == null)
            {
                m_objXMLDocument.RemoveAll();
                m_objXMLDocument.AppendChild(m_objXMLDocument.CreateXmlDeclaration("1.0", "utf-8", null));
                m_objXMLDocument.AppendChild(m_objXMLDocument.CreateElement(ROOT_ELEMENT));
            }

            XmlElement objSite = FindElement(SITE_ELEMENT);
            if (objSite == null)
            {
                objSite = (XmlElement)m_objXMLDocument.DocumentElement.PrependChild(m_objXMLDocument.CreateElement(SITE_ELEMENT));
            }
            SetAttribute(objSite, "ID", m_strSiteName);

            XmlElement objConfig = GetOrAddElement(objSite, CONFIG_ELEMENT);
            SetAttribute(objConfig, "LoggerFamily", m_strLoggerFamily);
            SetAttribute(objConfig, "PhoneNumber", m_strPhoneNumber);
            SetAttribute(objConfig, "SerialNumber", m_strSerialNumber);
            SetAttribute(objConfig, "SiteID", m_strSiteID);
            SetAttribute(objConfig, "SiteName", m_strSiteName);

            XmlElement objVirtual = GetOrAddElement(objSite, VIRTUALSITE_ELEMENT);
            SetAttribute(objVirtual, "HasVirtualSite", m_blnHasVirtualSite.ToString());
            SetAttribute(objVirtual, "Name", m_strVirtualSiteName);

            return m_objXMLDocument.OuterXml;
        }

        /// <summary>
        /// Loads the setup file a_strFileName; the properties take the values found in it
        /// ("" or false for what is missing) and FileName becomes a_strFileName.
        /// </summary>
        public virtual void LoadXMLData(string a_strFileName)
        {
            XmlDocument objDocument = new XmlDocument();
            objDocument.XmlResolver = null;
            objDocument.Load(a_strFileName);
            m_objXMLDocument = objDocument;
            m_strFileName = a_strFileName;

            XmlElement objSite = FindElement(SITE_ELEMENT);
            XmlElement objConfig = FindElement(CONFIG_ELEMENT);
            XmlElement objVirtual = FindElement(VIRTUALSITE_ELEMENT);

            m_strSiteName = GetAttribute(objSite, "ID");
            if (m_strSiteName.Length == 0)
            {
                m_strSiteName = GetAttribute(objConfig, "SiteName");
            }
            m_strLoggerFamily = GetAttribute(objConfig, "LoggerFamily");
            m_strPhoneNumber = GetAttribute(objConfig, "PhoneNumber");
            m_strSerialNumber = GetAttribute(objConfig, "SerialNumber");
            m_strSiteID = GetAttribute(objConfig, "SiteID");
            m_blnHasVirtualSite = string.Compare(GetAttribute(objVirtual, "HasVirtualSite"), bool.TrueString, true) == 0;
            m_strVirtualSiteName = GetAttribute(objVirtual, "Name");
        }
        #endregion

        #region Helpers
        /// <summary>First element of the document named a_strName, ignoring letter case.</summary>
        protected XmlElement FindElement(string a_strName)
        {
            foreach (XmlElement objElement in m_objXMLDocument.GetElementsByTagName("*"))
            {
                if (string.Compare(objElement.Name, a_strName, true) == 0)
                {
                    return objElement;
                }
            }
            return null;
        }

        protected XmlElement GetOrAddElement(XmlElement a_objParent, string a_strName)
        {
            XmlElement objElement = FindElement(a_strName);
            if (objElement == null)
            {
                objElement = (XmlElement)a_objParent.AppendChild(m_objXMLDocument.CreateElement(a_strName));
            }
            return objElement;
        }

        protected static string GetAttribute(XmlElement a_objElement, string a_strName)
        {
            return a_objElement == null ? "" : a_objElement.GetAttribute(a_strName);
        }

        protected static void SetAttribute(XmlElement a_objElement, string a_strName, string a_strValue)
        {
            a_objElement.SetAttribute(a_strName, a_strValue ?? "");
        }
        #endregion
    }
}
