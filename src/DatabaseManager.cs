using System;
using System.Collections.Generic;
using System.IO;
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary
{
    /// <summary>
    /// Keeps the object tree of a DataBase: the root, the rules of which type may hold which,
    /// finding, creating and removing nodes, and the indexes of the sites by name, phone number
    /// and serial number. The tree itself (Children) is the truth: nodes may also be attached
    /// with PWObject.Create, so the indexes are checked against it.
    /// </summary>
    public class DatabaseManager
    {
        #region Variables
        private DataBase m_objDatabase;
        private PWObject m_objRoot;
        private Dictionary<string, PWObject> m_objSitesByName = new Dictionary<string, PWObject>();
        private Dictionary<string, PWObject> m_objSitesByPhone = new Dictionary<string, PWObject>();
        private Dictionary<string, PWObject> m_objSitesBySerial = new Dictionary<string, PWObject>();
        #endregion

        public DatabaseManager(DataBase a_objDatabase)
        {
            m_objDatabase = a_objDatabase;
            Root = PWObject.Create(ObjectType.Root, ObjectType.Root.ToString(), null);
        }

        #region Properties
        public DataBase Database
        {
            get { return m_objDatabase; }
        }

        /// <summary>The top node; setting it indexes the sites of the new tree.</summary>
        public PWObject Root
        {
            get { return m_objRoot; }
            set
            {
                m_objRoot = value;
                m_objSitesByName.Clear();
                m_objSitesByPhone.Clear();
                m_objSitesBySerial.Clear();
                if (m_objRoot != null)
                {
                    m_objRoot.Select(IsSite, true).ForEach(AddPWObjectToManager);
                }
            }
        }

        /// <summary>All the sites in the tree (a new list).</summary>
        public List<PWObject> Sites
        {
            get { return m_objRoot.Select(IsSite, true); }
        }
        #endregion

        #region Find
        /// <summary>
        /// Finds the node named a_strName of type a_eType below a_objParent (the whole tree when
        /// null). When it is missing and a_blnCreateIfMissing, it is made: a site gets its folder
        /// and a_objParent (or the root) as Parent, but is not put in the parent's Children: the
        /// caller adds it (see ObjectExists). Other types are added below a_objParent.
        /// </summary>
        public PWObject FindObject(string a_strName, ObjectType a_eType, PWObject a_objParent, bool a_blnCreateIfMissing)
        {
            return FindObject(a_strName, a_eType, a_objParent, a_blnCreateIfMissing, null);
        }

        /// <summary>As FindObject, also matching PWObject.Path to a_strPath (ignored when null).</summary>
        public PWObject FindObject(string a_strName, ObjectType a_eType, PWObject a_objParent, bool a_blnCreateIfMissing, string a_strPath)
        {
            PWObject objParent = a_objParent ?? m_objRoot;
            PWObject objFound = null;
            PWObject objIndexed;

            if (a_eType == ObjectType.Site && m_objSitesByName.TryGetValue(a_strName, out objIndexed)
                && objIndexed.Name == a_strName && (a_strPath == null || objIndexed.Path == a_strPath)
                && IsBelow(objIndexed, objParent))
            {
                objFound = objIndexed;
            }
            if (objFound == null)
            {
                objFound = objParent.RecurseObjects(delegate(PWObject a_objNode, object a_objData)
                {
                    return a_objNode != objParent && a_objNode.DataObjectType == a_eType && a_objNode.Name == a_strName
                        && (a_strPath == null || a_objNode.Path == a_strPath) ? a_objNode : null;
                }, null);
                if (objFound != null && a_eType == ObjectType.Site)
                {
                    AddPWObjectToManager(objFound);
                }
            }
            if (objFound == null && a_blnCreateIfMissing)
            {
                objFound = PWObject.Create(a_eType, a_strName, objParent);
                if (a_eType == ObjectType.Site)
                {
                    objParent.Children.Remove(objFound);
                    Directory.CreateDirectory(Path.Combine(m_objDatabase.DataBaseLocation, a_strName));
                }
                AddPWObjectToManager(objFound);
            }
            return objFound;
        }

        /// <summary>True when a_objPWObject is the root or hangs in the tree below it.</summary>
        public bool ObjectExists(PWObject a_objPWObject)
        {
            return a_objPWObject != null && (a_objPWObject == m_objRoot || IsBelow(a_objPWObject, m_objRoot));
        }

        /// <summary>The site at or above a_objPWObject; null when there is none.</summary>
        public PWObject FindSiteFromChild(PWObject a_objPWObject)
        {
            return a_objPWObject == null ? null : a_objPWObject.GetAssociatedSite();
        }
        #endregion

        #region Add and remove
        /// <summary>
        /// Whether a node of type a_eChildType may be put below a_objParent: the root (null parent)
        /// holds groups, directories and sites; a group holds subgroups, directories and sites;
        /// a subgroup or directory holds sites; a site holds its setup, logging functions and events.
        /// </summary>
        public bool CanAddObject(PWObject a_objParent, ObjectType a_eChildType)
        {
            if (a_objParent == null)
            {
                return a_eChildType == ObjectType.Root;
            }
            switch (a_objParent.DataObjectType)
            {
                case ObjectType.Root:
                    return a_eChildType == ObjectType.Group || a_eChildType == ObjectType.Directory || a_eChildType == ObjectType.Site;
                case ObjectType.Group:
                    return a_eChildType == ObjectType.SubGroup || a_eChildType == ObjectType.Directory || a_eChildType == ObjectType.Site;
                case ObjectType.SubGroup:
                case ObjectType.Directory:
                    return a_eChildType == ObjectType.Site;
                case ObjectType.Site:
                    return a_eChildType > ObjectType.Site;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Makes a node below a_objParent, or a new root when a_objParent is null (the caller makes
        /// it Root). Returns null when the name is taken: site, group and directory names across
        /// the whole tree, other names below the parent.
        /// </summary>
        public PWObject CreatePWObject(string a_strName, ObjectType a_eType, PWObject a_objParent)
        {
            if (a_objParent == null)
            {
                return PWObject.Create(a_eType, a_strName, null);
            }
            bool blnTreeWide = a_eType == ObjectType.Site || a_eType == ObjectType.Group || a_eType == ObjectType.Directory;
            if (FindObject(a_strName, a_eType, blnTreeWide ? null : a_objParent, false) != null)
            {
                return null;
            }
            PWObject objPWObject = PWObject.Create(a_eType, a_strName, a_objParent);
            AddPWObjectToManager(objPWObject);
            return objPWObject;
        }

        /// <summary>
        /// Takes a_objPWObject out of the tree and the indexes (with the sites below it), drops it
        /// from its real site's virtual sites, and deletes a_strFileOrDirPath (a folder with its
        /// content, or a file) when it is not empty. Returns false when the node was not in its
        /// parent's children.
        /// </summary>
        public bool RemovePWObject(PWObject a_objPWObject, string a_strFileOrDirPath)
        {
            PWObject objParent = a_objPWObject.Parent;
            bool blnResult = objParent != null && objParent.Children.Contains(a_objPWObject);
            if (blnResult)
            {
                objParent.Children.Remove(a_objPWObject);
            }
            RemovePWObjectFromManager(a_objPWObject);
            a_objPWObject.Select(IsSite, true).ForEach(RemovePWObjectFromManager);
            if (a_objPWObject.ReferencedParent != null)
            {
                a_objPWObject.ReferencedParent.ReferencedChildren.Remove(a_objPWObject);
            }

            if (!string.IsNullOrEmpty(a_strFileOrDirPath))
            {
                if (Directory.Exists(a_strFileOrDirPath))
                {
                    Directory.Delete(a_strFileOrDirPath, true);
                }
                else if (File.Exists(a_strFileOrDirPath))
                {
                    File.Delete(a_strFileOrDirPath);
                }
            }
            return blnResult;
        }

        /// <summary>Drops a_objPWObject from the indexes (it stays in the tree); used around a rename.</summary>
        public void RemovePWObjectFromManager(PWObject a_objPWObject)
        {
            RemoveFromIndex(m_objSitesByName, a_objPWObject);
            RemoveFromIndex(m_objSitesByPhone, a_objPWObject);
            RemoveFromIndex(m_objSitesBySerial, a_objPWObject);
        }

        /// <summary>Indexes a site by its name, phone number and serial number.</summary>
        public void AddPWObjectToManager(PWObject a_objPWObject)
        {
            if (IsSite(a_objPWObject))
            {
                m_objSitesByName[a_objPWObject.Name] = a_objPWObject;
                PhoneNumberSet(a_objPWObject);
                SerialNumberSet(a_objPWObject);
            }
        }

        /// <summary>The site's phone number was set: the phone index points to it under the new number.</summary>
        public void PhoneNumberSet(PWObject a_objSite)
        {
            SetIndex(m_objSitesByPhone, a_objSite, a_objSite.PhoneNumber);
        }

        /// <summary>
        /// The site's serial number was set: the serial index points to it under the new number,
        /// in place of any site the index had under that number.
        /// </summary>
        public void SerialNumberSet(PWObject a_objSite)
        {
            SetIndex(m_objSitesBySerial, a_objSite, a_objSite.SerialNumber);
        }
        #endregion

        #region Helpers
        private static bool IsSite(PWObject a_objPWObject)
        {
            return a_objPWObject.DataObjectType == ObjectType.Site;
        }

        /// <summary>True when every node from a_objPWObject up is in its parent's children, up to the root, passing a_objAncestor.</summary>
        private bool IsBelow(PWObject a_objPWObject, PWObject a_objAncestor)
        {
            bool blnBelow = false;
            PWObject objNode = a_objPWObject;
            while (objNode.Parent != null && objNode.Parent.Children.Contains(objNode))
            {
                objNode = objNode.Parent;
                blnBelow |= objNode == a_objAncestor;
            }
            return blnBelow && objNode == m_objRoot;
        }

        private void SetIndex(Dictionary<string, PWObject> a_objIndex, PWObject a_objSite, string a_strKey)
        {
            RemoveFromIndex(a_objIndex, a_objSite);
            m_objSitesByName[a_objSite.Name] = a_objSite;
            if (!string.IsNullOrEmpty(a_strKey))
            {
                a_objIndex[a_strKey] = a_objSite;
            }
        }

        private static void RemoveFromIndex(Dictionary<string, PWObject> a_objIndex, PWObject a_objPWObject)
        {
            List<string> objKeys = new List<string>();
            foreach (KeyValuePair<string, PWObject> objEntry in a_objIndex)
            {
                if (objEntry.Value == a_objPWObject)
                {
                    objKeys.Add(objEntry.Key);
                }
            }
            objKeys.ForEach(delegate(string a_strKey) { a_objIndex.Remove(a_strKey); });
        }
        #endregion
    }
}
