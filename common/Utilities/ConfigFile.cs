using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Valmebex.Utilities
{
    /// <summary>
    /// An XML settings file. A section is an element under the root element and a key is an
    /// attribute of it. The file is loaded when it exists, and whatever is set is saved at once.
    /// </summary>
    public class ConfigFile : XmlDocument
    {
        private const string CONFIG_FILE = "Config.xml";
        private const string ROOT_ELEMENT = "Configuration";

        /// <summary>
        /// The root element; every section is a child element of it.
        /// </summary>
        protected XmlElement m_objConfigXmlElement;
        private string m_strFileName;

        #region Constructors

        /// <summary>
        /// The program's settings file, "Config.xml" in the user's settings folder.
        /// </summary>
        public ConfigFile() : this(UserFolder)
        {
        }

        /// <summary>
        /// The settings file "Config.xml" kept in the given folder.
        /// </summary>
        public ConfigFile(string a_strFolder)
        {
            Open(Path.Combine(a_strFolder, CONFIG_FILE), ROOT_ELEMENT);
        }

        /// <summary>
        /// A file of its own in the user's settings folder, named from the assembly's short name
        /// and the extension (e.g. "DataBaseLibrary.AutoBackup.xml"); its root element is named
        /// after the section it is kept for.
        /// </summary>
        protected ConfigFile(string a_strFileExtension, string a_strSection, string a_strAssemblyFullName)
        {
            Open(Path.Combine(UserFolder, new AssemblyName(a_strAssemblyFullName).Name + a_strFileExtension), a_strSection);
        }

        /// <summary>
        /// The user's settings folder: ApplicationData/Valmebex/DalleRex.
        /// </summary>
        internal static string UserFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valmebex", "DalleRex"); }
        }

        private void Open(string a_strFileName, string a_strRootName)
        {
            m_strFileName = a_strFileName;
            if (File.Exists(m_strFileName))
            {
                Load(m_strFileName);
                m_objConfigXmlElement = DocumentElement;
            }
            else
            {
                m_objConfigXmlElement = (XmlElement)AppendChild(CreateElement(a_strRootName));
            }
        }

        #endregion

        #region Read

        public bool SectionExists(string a_strSection)
        {
            return GetXMLElement(a_strSection) != null;
        }

        /// <summary>
        /// The section's element, or null when the section is absent.
        /// </summary>
        public XmlElement GetXMLElement(string a_strSection)
        {
            return m_objConfigXmlElement[a_strSection];
        }

        /// <summary>
        /// The section's child nodes, or null when the section is absent.
        /// </summary>
        public XmlNodeList GetXMLChildNodes(string a_strSection)
        {
            XmlElement elmSection = GetXMLElement(a_strSection);
            return elmSection != null ? elmSection.ChildNodes : null;
        }

        public string GetString(string a_strSection, string a_strKey, string a_strDefault)
        {
            XmlElement elmSection = GetXMLElement(a_strSection);
            if (elmSection == null || !elmSection.HasAttribute(a_strKey))
            {
                return a_strDefault;
            }
            return elmSection.GetAttribute(a_strKey);
        }

        public bool GetBoolean(string a_strSection, string a_strKey, bool a_blnDefault)
        {
            string strValue = GetString(a_strSection, a_strKey, null);
            return strValue != null ? bool.Parse(strValue) : a_blnDefault;
        }

        #endregion

        #region Write

        public void SetString(string a_strSection, string a_strKey, string a_strValue)
        {
            XmlElement elmSection = GetXMLElement(a_strSection);
            if (elmSection == null)
            {
                elmSection = (XmlElement)m_objConfigXmlElement.AppendChild(CreateElement(a_strSection));
            }
            elmSection.SetAttribute(a_strKey, a_strValue);
            SaveFile();
        }

        public void SetBoolean(string a_strSection, string a_strKey, bool a_blnValue)
        {
            SetString(a_strSection, a_strKey, a_blnValue.ToString());
        }

        /// <summary>
        /// Puts the element in place of the section of the same name, or adds it, and saves.
        /// </summary>
        public void SetXMLElement(XmlElement a_elmSection)
        {
            XmlElement elmOld = GetXMLElement(a_elmSection.Name);
            if (elmOld == null)
            {
                m_objConfigXmlElement.AppendChild(a_elmSection);
            }
            else if (elmOld != a_elmSection)
            {
                m_objConfigXmlElement.ReplaceChild(a_elmSection, elmOld);
            }
            SaveFile();
        }

        private void SaveFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_strFileName));
            Save(m_strFileName);
        }

        #endregion
    }
}
