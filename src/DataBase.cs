/*
 * Keeps a tree of PWObject nodes (root, directories, groups, sites and their setup,
 * logging-function and event children) in step with a folder of XML files. The files live in one
 * sub-folder per site under a database location read from the current user's registry. Public add,
 * rename, move and remove methods first change the tree through DatabaseManager. They then write
 * or delete the matching files, save the tree and the views through FileStructure, and raise
 * events for listeners. File reads take the reader side of a shared ReaderWriterLock and changes
 * take the writer side. Other plug-ins reach the class through the string commands of
 * IPlugBI.Exec. PopulateData rebuilds the tree by loading the saved structure and then scanning
 * each site folder for its files.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

using Microsoft.Win32;

using DalleRex.PlugIn;
using DalleRex.CommonLib;
using DalleRex.CommonData;
using DalleRex.DataBaseLibrary.MobileDevice;
using DalleRex.DataBaseLibrary.DynamicGroups;
using DalleRex.DataBaseLibrary.FileFormat;

using Valmebex.Utilities;
using OpenNETCF.Desktop.Communication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;
using System.Drawing.Drawing2D;

namespace DalleRex.DataBaseLibrary
{
    public class DataBase : IPlugBI
    {
        #region General_Variables

        /// <summary>
        /// Static manager over the language resources of the assembly that holds LoggingFunction.
        /// RemoveEmptyEventNodes uses it to fetch the localized name prefixes of event, overflow,
        /// pump and rain gauge nodes, so matching follows the current language.
        /// </summary>
        private static ResourceManagerEx m_objCommonDataResourceManager = new ResourceManagerEx("DalleRex.CommonData.language", Assembly.GetAssembly(typeof(LoggingFunction)));

        /// <summary>
        /// Chooses how DataFile orders a site's XML files before LoadSiteChildren creates nodes
        /// from them. The order matters because setup files create virtual-site links that later
        /// data files look up.
        /// </summary>
        public enum NodeSortType
        {
            FileName,           // order by file name
            CreatedDate,        // order by created date
            Extension			// order by extenstion
        }
        public enum enuXmlFileType
        {
            enuLogFile,
            enuSetupFile
        }
        public enum m_enuFileSaveType
        {
            enuAdd,
            enuMove,
            enuDelete
        }
        /// <summary>
        /// Element and attribute names under which SaveSiteIDProperties and LoadSiteIDProperties
        /// keep the site ID mask and its enabled flag in the ConfigFile of the database folder.
        /// </summary>
        private const string SITEID_ELEMENTNAME = "SiteID";
        private const string SITEIDMASKENABLED_ATTRIBUTENAME = "MaskEnabled";
        private const string SITEIDMASK_ATTRIBUTENAME = "Mask";
        private bool m_IsSiteIDMaskEnabled;
        private string m_SiteIDMask = string.Empty;

        /// <summary>
        /// IsLegalPWObjectName rejects names holding any of these characters, because node names
        /// become folder and file names. For example "North/East" is refused for its '/', and
        /// "Site:1" for its ':'.
        /// </summary>
        public const string ILLEGAL_CHARS = @"\/:*?""<>|@,!";

        /// <summary>
        /// Name of the registry value, under the key in m_RegDir, that holds the database folder
        /// path.
        /// </summary>
        private const string LOCATION_VALUENAME = "Location";

        public const string EXPORT_CONFIG_SECTION = "Export";

        /// <summary>
        /// Default database folder. RegGetDataBaseLocation writes it into the registry when the key
        /// does not exist yet. Subclasses can replace it through DataBaseDirectory.
        /// </summary>
        private string m_DataBaseDir = @"C:\DalleRex\DataBase";
        /// <summary>
        /// Subkey below HKEY_CURRENT_USER. The "setregistrypath" command replaces it and then reads
        /// the location again.
        /// </summary>
        private string m_RegDir = @"SOFTWARE\Valmebex\DalleRex\DataBase";

        /// <summary>
        /// Folder on the mobile device that CopyCEData copies from. It starts as a localized string
        /// and is replaced by the answer of the mobile device plug-in.
        /// </summary>
        private string m_PDADataBaseDir;


        public const string XML_EXT = ".xml";
        /// <summary>
        /// File suffixes inside a site folder: &lt;site&gt;.setup.xml, &lt;site&gt;.event.xml, an
        /// optional &lt;site&gt;.virtual.setup.xml and one &lt;function&gt;.log.xml per logging
        /// function. All of them end in ".xml", so the "*.xml" scan in LoadSiteChildren finds every
        /// kind.
        /// </summary>
        public const string DATA_FILE_EXT = ".log.xml";
        public const string SETUP_FILE_EXT = ".setup.xml";
        public const string EVENT_FILE_EXT = ".event.xml";
        public const string VIRTUAL_SITE_EXT = ".virtual.setup.xml";
        public const string SITE_EVENT_FILENAME = "SiteEvents";
        public const string DERIVEDSITE_EXT = ".DerivedSite.xml";

        /// <summary>
        /// For a temporary database the constructor uses the given location as it is, and
        /// RegGetDataBaseLocation does not touch the registry.
        /// </summary>
        private bool m_IsTempDb;
        private string m_strDataBaseLoc;
        /// <summary>
        /// Base name for event nodes. "seteventsdesc" replaces it. LoadSiteChildren appends 1, 2 or
        /// 3 to it when a node of that name already exists under the site.
        /// </summary>
        private string m_strEventsDescription = Language.srEvents;

        /// <summary>
        /// Period of the regular node check in milliseconds. It stays -1 until
        /// "setregularnodechecktimer" sets it.
        /// </summary>
        private int m_iRegularNodeCheckTimer = -1;

        private IHostBI m_objHost;
        private RAPI m_objRapi;

        private DatabaseManager m_DatabaseManager;

        /// <summary>
        /// Tree-walk handler, its data and the finished handler supplied by
        /// "setregularnodechecktimer". RegularNodeCheck runs them from the timer.
        /// </summary>
        private PWObject.RecurseObjectsHandler m_OnRegularNodeCheckObjectsHandler;
        private object m_objOnRegularNodeCheckObjectsData;

        private EventHandler m_OnRegularNodeCheckFinishedHandler;
        private System.Threading.Timer m_objRegularNodeCheck;

        /// <summary>
        /// Dynamic groups (views). PopulateData replaces the whole list with the one loaded by
        /// FileStructure, SaveFileStructure writes it out, and RunViewMatch tests it against sites
        /// after changes.
        /// </summary>
        private List<DynamicGroup> m_Views = new List<DynamicGroup>();

        #endregion

        #region Thread Safe Variables

        /// <summary>
        /// Loads and saves the database structure file that holds the node tree and the views. It
        /// is called after most tree changes.
        /// </summary>
        private FileStructure m_fileStructure;

        /// <summary>
        /// Guards file reads and writes. GetLoggingFunction and GetLoggedData take the reader side;
        /// adds, removes, renames, moves and config loads and saves take the writer side.
        /// ReaderWriterLock lets the thread that holds the writer lock acquire it again, and nested
        /// calls rely on this, for example SetConfigData reaching AddPWObjectEx, or RenamePWObject
        /// calling SetConfigData.
        /// </summary>
        private ReaderWriterLock DatabaseLock = new ReaderWriterLock();
        /// <summary>
        /// -1 is Timeout.Infinite, so lock requests wait without a time limit.
        /// </summary>
        private int LockTimeout = -1;

        #endregion

        /// <summary>
        /// Listeners for tree, data, view and site ID changes. Most are raised after DatabaseLock
        /// has been released, so their handlers do not run under the lock.
        /// </summary>
        public event AddPWObjectEventHandler OnAddPWObjectEventHandler;
        public event OnSetConfigEventHandler OnSetConfigEventHandler;
        public event OnDataUpdatedEventHandler OnDataUpdatedEventHandler;
        public event OnAddLoggingFunctionDelegate OnAddLoggingFunction;
        public event ExportDataPostPWObjectCreationEventHandler OnExportDataPostPWObjectCreationEventHandler;
        public event OnPreUpdateLoggingFunctionDelegate OnPreUpdateLoggingFunction;
        public event OnMoveDelegate OnMove;
        public event RemovePWObjectEventHandler OnRemovePWObjectEventHandler;
        public event RenamePWObjectEventHandler OnRenamePWObjectEventHandler;
        public event RemovingPWObjectEventHandler OnRemovingPWObjectEventHandler;
        public event BuildDatabaseStartEventHandler OnBuildDatabaseStartEventHandler;
        public event BuildDatabaseFinishEventHandler OnBuildDatabaseFinishEventHandler;
        public event ViewMatchUpdateHandler OnViewUpdateEventHandler;
        public event ViewNameChangedHandler OnViewNameChanged;
        public event ViewAddedHandler OnViewAdded;
        public event ViewRemovedHandler OnViewRemoved;
        public event EventHandler<SiteIDMaskChangedEventArgs> OnSiteIDMaskChanged;
        public event EventHandler OnSiteIDEnabledChanged;

        /// <summary>
        /// Uses the list's Equals-based lookup. UpdateViews matches views by ID instead.
        /// </summary>
        public bool ViewExists(DynamicGroup view)
        {
            return m_Views.Contains(view);
        }

        /// <summary>
        /// Returns false and leaves the list unchanged when the view is already present. It neither
        /// saves nor raises an event; UpdateViews is the path that persists views.
        /// </summary>
        public bool AddView(DynamicGroup view)
        {
            bool blnResult = !ViewExists(view);
            if (blnResult)
            {
                m_Views.Add(view);
            }

            return blnResult;
        }

        /// <summary>
        /// Returns false when the view is not in the list.
        /// </summary>
        public bool RemoveView(DynamicGroup view)
        {
            bool blnResult = false;

            if (ViewExists(view))
            {
                blnResult = m_Views.Remove(view);
            }

            return blnResult;
        }

        /// <summary>
        /// Brings m_Views into line with newViews by ID in three passes. First, views whose ID is
        /// missing from newViews are dropped, with one OnViewRemoved for the batch. Next, views
        /// with a matching ID take the new name, expanded state and statement, with
        /// OnViewNameChanged on renames. Last, deep copies of new IDs are added, with one
        /// OnViewAdded. The structure is then saved and views are matched again. Example: stored
        /// IDs {1,2} and new IDs {2,3} remove view 1, update view 2 and add a copy of view 3.
        /// </summary>
        public void UpdateViews(List<DynamicGroup> newViews)
        {

            // Removals are collected first and applied after ForEach has finished, because
            // List.ForEach fails when the list changes during the walk.
            List<DynamicGroup> toBeRemovedViews = new List<DynamicGroup>();

            m_Views.ForEach(delegate(DynamicGroup view)
            {
                if (newViews.Find(delegate(DynamicGroup group) { return group.ID.Equals(view.ID); }) == null)
                    toBeRemovedViews.Add(view);

            });

            if (toBeRemovedViews.Count > 0)
            {
                toBeRemovedViews.ForEach(delegate(DynamicGroup group) { m_Views.Remove(group); });

                if (OnViewRemoved != null)
                    OnViewRemoved(this, new ViewEventArgs(toBeRemovedViews));
            }

            List<DynamicGroup> tobeAdded = new List<DynamicGroup>();

            newViews.ForEach(delegate(DynamicGroup newView)
            {
                DynamicGroup viewInDB =
                    m_Views.Find(delegate(DynamicGroup view) { return view.ID.Equals(newView.ID); });

                if (viewInDB != null)
                {
                    if (viewInDB.Name != newView.Name)
                    {
                        string oldName = viewInDB.Name;
                        viewInDB.Name = newView.Name;

                        // RenamedEventArgs is reused to carry the view's new and old names. Its
                        // change type and "Views" directory argument are fixed values.
                        if (OnViewNameChanged != null)
                            OnViewNameChanged(this, new RenamedEventArgs(WatcherChangeTypes.Changed, "Views", viewInDB.Name, oldName));
                    }


                    viewInDB.IsExpanded = newView.IsExpanded;
                    // The statement is deep-copied, so the stored view does not share the
                    // statement object with the caller's view.
                    viewInDB.Statement = newView.Statement == null ? null : newView.Statement.DeepCopy();
                }
                else
                {
                    // A copy is stored rather than the caller's instance, so later edits by the
                    // caller do not change the database's view until the next UpdateViews.
                    var finalView = newView.DeepCopy();
                    m_Views.Add(finalView);

                    tobeAdded.Add(finalView);
                }
            });

            if (tobeAdded.Count > 0 && OnViewAdded != null)
                OnViewAdded(this, new ViewEventArgs(tobeAdded));

            // The structure is saved before matching, so the file holds the new views whether or
            // not matching reports a change.
            m_fileStructure.SaveFileStructure(DataBaseLocation, this);
            ViewMatches();
        }

        /// <summary>
        /// Tests every view against the manager's sites. OnViewUpdateEventHandler is raised with a
        /// null object when RunViewMatch reports that a match changed.
        /// </summary>
        private void ViewMatches()
        {
            if (FileStructure.RunViewMatch(m_Views, Manager.Sites, false))
            {
                if (this.OnViewUpdateEventHandler != null)
                {
                    this.OnViewUpdateEventHandler(this, new PWObjectEventArgs(null));
                }
            }
        }

        // DalleRex Database Object properties & Constructors
        public IList<DynamicGroup> Views { get { return m_Views.AsReadOnly(); } }
        /// <summary>
        /// Fixed by the constructor. A temporary database skips registry lookups for its location.
        /// </summary>
        public bool IsTempFlag		// get - TRUE/FALSE if temp database
        {
            get
            {
                return m_IsTempDb;
            }
        }
        public string DataBaseLocation		// get
        {
            get
            {
                return m_strDataBaseLoc;
            }
        }

        /// <summary>
        /// Allow the user to enter a format for SiteIDs.
        /// Will be added to the Properties Page
        /// If Enabled will use the Mask to generate an
        /// ID for each new site added to the database (derived sites too)
        /// </summary>
        public string SiteIDMask
        {
            // The private setter is used by LoadSiteIDProperties and ApplyProperties. Other code
            // sets the mask through the properties page.
            get { return m_SiteIDMask; }
            private set
            {
                // The comparison and the old value are taken before assignment so the event can
                // carry both. Changing "AB###" to "CD##" raises the event once; setting "CD##"
                // again raises nothing.
                var hasChanged = value != m_SiteIDMask;
                var oldVal = m_SiteIDMask;

                m_SiteIDMask = value;

                if (hasChanged && OnSiteIDMaskChanged != null)
                    OnSiteIDMaskChanged(this, new SiteIDMaskChangedEventArgs(oldVal, value));
            }
        }

        public bool IsSiteIDMaskEnabled
        {
            get { return m_IsSiteIDMaskEnabled; }
            // Raises OnSiteIDEnabledChanged when the flag actually changes, as the mask setter
            // does.
            set
            {
                var hasChanged = value != m_IsSiteIDMaskEnabled;
                m_IsSiteIDMaskEnabled = value;

                if (hasChanged && OnSiteIDEnabledChanged != null)
                    OnSiteIDEnabledChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads Manager.Root, which AddPWObjectTree and AddPWObjectEx can replace, so the value is
        /// not cached here.
        /// </summary>
        public PWObject RootPWObject
        {
            get { return this.Manager.Root; }
        }

        public DatabaseManager Manager
        {
            get { return m_DatabaseManager; }
        }

        /// <summary>
        /// Default database folder. Subclasses override it to use another default, and the
        /// constructor reads it when no location is given.
        /// </summary>
        protected virtual string DataBaseDirectory
        {
            get { return m_DataBaseDir; }
            set { m_DataBaseDir = value; }
        }

        /// <summary>
        /// Registry subkey holding the location. Subclasses can override it, and "setregistrypath"
        /// assigns it.
        /// </summary>
        protected virtual string RegDir
        {
            get { return m_RegDir; }
            set { m_RegDir = value; }

        }

        /// <summary>
        /// An empty location makes the main constructor take the path from the registry.
        /// </summary>
        public DataBase()
            : this("")
        {
        }

        public DataBase(string a_strLocation)
            : this(a_strLocation, false)
        {
        }


        /// <summary>
        /// A temporary database uses a_strLocation as it is, even when empty. Otherwise a non-empty
        /// location wins and an empty one is read from the registry, or written there with the
        /// default. DatabaseManager is created after the location is known, because it receives
        /// this instance.
        /// </summary>
        public DataBase(string a_strLocation, bool a_IsTempDb)
        {
            m_PDADataBaseDir = Language.srDataBaseLocation;

            m_IsTempDb = a_IsTempDb;

            if (m_IsTempDb)
            {
                m_strDataBaseLoc = a_strLocation;
            }
            else
            {
                // DataBaseDirectory is virtual and is read here from the constructor, so a
                // subclass override runs before the subclass constructor body has set its own
                // fields.
                m_strDataBaseLoc = a_strLocation.Length > 0 ? a_strLocation : RegGetDataBaseLocation(DataBaseDirectory);
            }
            m_DatabaseManager = new DatabaseManager(this);
            m_fileStructure = new FileStructure();
        }

        /// <summary>
        /// Opens the key writable. When it is missing, RegSetDataBaseLocation creates it with
        /// strDatabaseDir and returns that path. When it exists, the stored Location value is
        /// returned, which is null if the value name is absent.
        /// </summary>
        private string RegGetDataBaseLocation(string strDatabaseDir)
        {
            if (!m_IsTempDb)
            {
                string strLocation;
                RegistryKey regDb = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegDir, true);
                if (regDb == null)
                {
                    strLocation = RegSetDataBaseLocation(RegDir, strDatabaseDir);
                }
                else
                {
                    strLocation = (string)regDb.GetValue(LOCATION_VALUENAME);
                    regDb.Close();
                }
                return strLocation;
            }
            else
            {
                return m_strDataBaseLoc;
            }
        }

        /// <summary>
        /// Returns the host's main form when the host and form are set, and this instance
        /// otherwise.
        /// </summary>
        private object LockObject()
        {
            IPlugBI tPlug = this;
            if (tPlug != null && tPlug.Host != null && tPlug.Host.MainForm != null)
            {
                return tPlug.Host.MainForm;
            }
            else
            {
                return this;
            }
        }

        /// <summary>
        /// Creates or opens the key below HKEY_CURRENT_USER\SOFTWARE and stores the location. It
        /// then reads the value back, so the result is what the registry now holds.
        /// </summary>
        private string RegSetDataBaseLocation(string a_strDbLoc, string a_strVal)
        {
            RegistryKey regSoftware = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
            string strDbLocPart = a_strDbLoc;
            // The test is case-insensitive, so a leading "SOFTWARE\" prefix is stripped before
            // CreateSubKey. Example: "SOFTWARE\A\B" becomes "A\B", which opens below the SOFTWARE
            // key already held.
            if (strDbLocPart.ToUpper().StartsWith(@"SOFTWARE\"))
            {
                strDbLocPart = strDbLocPart.Substring("SOFTWARE".Length + 1);
            }
            RegistryKey regDbLoc = regSoftware.CreateSubKey(strDbLocPart);
            regDbLoc.SetValue(LOCATION_VALUENAME, a_strVal);
            string strLocation = (string)regDbLoc.GetValue(LOCATION_VALUENAME);
            regDbLoc.Close();
            regSoftware.Close();
            return strLocation;
        }

        /// <summary>
        /// Writes the tree and the views to the structure file.
        /// </summary>
        public void SaveCEFileStructure()
        {
            m_fileStructure.SaveFileStructure(DataBaseLocation, this);
        }

        // Copy Databases to RapiFileSystem
        public bool CopyCEData(PDAPWObject a_objPDAPWObject, ref bool a_blnDataAppended)
        {
            // Copies a site, or one child of a site, from the mobile device into the database
            // folder over RAPI. It returns true on success. An IOException, which a failed child
            // copy of a site also raises, turns into an offer to append the device's logging data
            // instead. Other exceptions are shown and the method returns false. a_blnDataAppended
            // is set when at least one logging function was appended.
            bool blnResult = false;
            string strPCPath = "";
            string strPDAPath = "";
            try
            {
                PlugCmd objRetPlugCmd = null;
                // The RAPI object is fetched from the mobile device plug-in once and then kept. If
                // several answers carry one, the last one wins.
                if (this.m_objRapi == null)
                {
                    ArrayList tRetPlugCmdArrayList = new ArrayList();
                    objRetPlugCmd = new PlugCmd(this, "Mobile Device", "getrapiobject", this.m_objRapi);
                    this.m_objHost.ExecuteReturn(objRetPlugCmd, out tRetPlugCmdArrayList);

                    foreach (PlugCmd tPlugCmd in tRetPlugCmdArrayList)
                    {
                        if (tPlugCmd.ArgOut != null)
                        {
                            foreach (RAPI plugcmdarg in (ArrayList)tPlugCmd.ArgOut)
                            {
                                // Each answer's ArgOut is cast to an ArrayList of RAPI objects, so
                                // another payload type throws InvalidCastException, which the
                                // general catch reports.
                                this.m_objRapi = plugcmdarg;
                            }
                        }
                    }
                }
                // A whole site is copied child by child. The device folder comes from the mobile
                // device plug-in, and the last string returned wins.
                if (a_objPDAPWObject.DataObjectType == ObjectType.Site)
                {
                    strPCPath = Path.Combine(m_strDataBaseLoc, a_objPDAPWObject.FileInfo.FileName);
                    ArrayList tRetPlugCmdArrayList = new ArrayList();
                    objRetPlugCmd = new PlugCmd(this, "Mobile Device", "getpdadataBaseLocation", null);
                    this.m_objHost.ExecuteReturn(objRetPlugCmd, out tRetPlugCmdArrayList);

                    foreach (PlugCmd tPlugCmd in tRetPlugCmdArrayList)
                    {
                        if (tPlugCmd.ArgOut != null)
                        {
                            foreach (string plugcmdarg in (ArrayList)tPlugCmd.ArgOut)
                            {
                                this.m_PDADataBaseDir = plugcmdarg;
                            }
                        }
                    }
                    strPDAPath = Path.Combine(m_PDADataBaseDir, a_objPDAPWObject.FileInfo.FileName);
                    // CreateDirectory succeeds when the folder already exists, so an existing site
                    // is not an error here. Failures come from the file copies below.
                    Directory.CreateDirectory(strPCPath);

                    foreach (PDAPWObject objPDAPWObjectChild in a_objPDAPWObject.Children)
                    {
                        if (!CopyAndEditPDADataFile(strPCPath, strPDAPath, objPDAPWObjectChild))
                        {
                            // Thrown as an IOException on purpose, so the catch below offers to
                            // append the data rather than reporting an error.
                            throw new IOException(Language.srDataBaseCopyError);
                        }
                    }
                }
                else
                {
                    // A single setup, logging or event object is copied from its parent site's
                    // folder on the device into that site's folder on the PC.
                    strPDAPath = Path.Combine(m_PDADataBaseDir, a_objPDAPWObject.Parent.FileInfo.FileName);
                    if (!CopyAndEditPDADataFile(Path.Combine(m_strDataBaseLoc, a_objPDAPWObject.Parent.FileInfo.FileName), strPDAPath, a_objPDAPWObject))
                    {
                        // A plain Exception rather than an IOException, so a failed single-object
                        // copy is reported as an error without the append offer.
                        throw new Exception(Language.srDataBaseCopyError);
                    }
                }

                blnResult = true;
            }
            catch (IOException)
            {
                string strTempFolder = "";
                try
                {
                    // On "Yes", the logging functions of the site are copied one by one into a
                    // temporary folder named after the site. Each is read and appended through
                    // AddLoggingFunction, then deleted. Setup and event files are not appended.
                    if (ModelessMessageBox.Show(Language.srAppendData,
                        Language.srAppendDatabaseData,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation,
                        MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    {
                        // Append to DataBase
                        strTempFolder = Path.Combine(Path.GetTempPath(), a_objPDAPWObject.FileInfo.FileName);
                        // The temporary folder sits under the user's temp path and is named after
                        // the site folder.
                        Directory.CreateDirectory(strTempFolder);
                        foreach (PDAPWObject objPDAPWObject in a_objPDAPWObject.Children)
                        {
                            if (objPDAPWObject.DataObjectType == ObjectType.LoggingFunction)
                            {
                                CopyAndEditPDADataFile(strTempFolder, strPDAPath, objPDAPWObject);
                                AddLoggingFunction(GetLoggedData(Path.Combine(strTempFolder, objPDAPWObject.FileInfo.FileName)), false);
                                File.Delete(Path.Combine(strTempFolder, objPDAPWObject.FileInfo.FileName));
                                a_blnDataAppended = true;
                            }
                        }
                        blnResult = true;
                        // Directory.Delete without recursion needs an empty folder. That holds
                        // here because each copied file is deleted right after it is loaded.
                        Directory.Delete(strTempFolder);
                    }
                    else
                    {
                        blnResult = false;
                    }
                }
                catch
                {
                    // A failure during the append returns false and removes the temporary folder
                    // with everything still in it.
                    blnResult = false;
                    if (Directory.Exists(strTempFolder))
                        Directory.Delete(strTempFolder, true);
                }
            }
            catch (Exception e)
            {
                // Non-I/O failures, including the failed single-object copy, show the message and
                // report false.
                ModelessMessageBox.Show(string.Format("{0} {1}", Language.srProblemsCopyingDataBase, e.Message), Language.srDataBaseCopyError, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                blnResult = false;
            }

            return blnResult;
        }

        /// <summary>
        /// Copies one setup, logging-function or event file from the device folder into a PC
        /// folder, keeping its file name. Other object types count as success without any copy.
        /// Exceptions are swallowed, so a failure is reported only as false.
        /// </summary>
        private bool CopyAndEditPDADataFile(string a_strPCPath, string a_strPDAPath, PDAPWObject a_objPDAPWObject)
        {
            bool isDataFile = false;
            try
            {

                // Only these three types have a file on the device; other nodes are structure
                // only.
                if ((a_objPDAPWObject.DataObjectType == ObjectType.Setup
                || a_objPDAPWObject.DataObjectType == ObjectType.LoggingFunction
                || a_objPDAPWObject.DataObjectType == ObjectType.Event))
                {
                    string strPCFile = Path.Combine(a_strPCPath, a_objPDAPWObject.FileInfo.FileName);
                    string strPDAFile = Path.Combine(a_strPDAPath, a_objPDAPWObject.FileInfo.FileName);
                    bool success = false;
                    // Setup files use the overload with the overwrite flag set to true, so they
                    // replace an existing PC copy. The other types use the two-argument overload.
                    if (a_objPDAPWObject.DataObjectType == ObjectType.Setup)
                    {
                        success = m_objRapi.CopyFileFromDevice(strPCFile, strPDAFile, true);
                    }
                    else
                    {
                        success = m_objRapi.CopyFileFromDevice(strPCFile, strPDAFile);
                    }
                    if (success)
                    {
                        // windows CE only stores data as double nt string, so this converts dp to correct format
                        if (a_objPDAPWObject.DataObjectType == ObjectType.LoggingFunction)
                        {
                            // The file is loaded from the PC copy and saved in place. The text of
                            // every "d" element has commas turned into dots, so "12,5" becomes
                            // "12.5" for the parser in ReadData.
                            XmlDocument objXMLDocument = new XmlDocument();
                            objXMLDocument.Load(Path.Combine(a_strPCPath, a_objPDAPWObject.FileInfo.FileName));
                            foreach (XmlNode node in objXMLDocument.GetElementsByTagName("d"))
                            {
                                if (node.InnerText != null)
                                    node.InnerText = node.InnerText.Replace(",", ".");
                            }
                            objXMLDocument.Save(Path.Combine(a_strPCPath, a_objPDAPWObject.FileInfo.FileName));

                            isDataFile = true;
                        }
                        else if (a_objPDAPWObject.DataObjectType == ObjectType.Setup)
                        {
                            isDataFile = true;
                        }
                        else if (a_objPDAPWObject.DataObjectType == ObjectType.Event)
                        {
                            isDataFile = true;
                        }
                    }
                }
                else
                {
                    isDataFile = true;
                }
            }
            catch
            {

            }
            finally
            {
                // Runs whether the copy worked or not.
                GC.Collect();
            }
            return isDataFile;
        }

        /// <summary>
        /// Loads the site's setup file, lets the node write its own values into it through OnSave,
        /// and saves it back. Nothing happens when the setup file does not exist.
        /// </summary>
        public void SaveSite(PWObject pwObject)
        {
            string configfilePath = Manager.Database.GetConfigDataFilePath(pwObject.Name, false);
            if (File.Exists(configfilePath))
            {
                XmlDocument configDoc = new XmlDocument();
                configDoc.Load(configfilePath);
                pwObject.OnSave(configDoc);
                configDoc.Save(configfilePath);

                GC.Collect();
            }
        }

        #region File Functions

        /// <summary>
        /// ObjectType values above Site are the children of a site, so their parent is returned.
        /// Site, root, directory and group nodes return themselves, and null returns null.
        /// </summary>
        public static PWObject GetAssociatedSite(PWObject a_objPWObject)
        {
            if (a_objPWObject == null) return null;
            
            PWObject objAssociatedSite = a_objPWObject;
            // Relies on the enum order: root and containers first, then Site, then the types that
            // live inside a site.
            if (a_objPWObject.DataObjectType > ObjectType.Site)
            {
                objAssociatedSite = a_objPWObject.Parent;
            }
            return objAssociatedSite;
        }

        /// <summary>
        /// Builds &lt;database&gt;\&lt;site&gt;\&lt;name&gt;&lt;suffix&gt; from the node's type.
        /// Example: logging function "Flow 1" under site "S1" gives &lt;database&gt;\S1\Flow
        /// 1.log.xml, and site "S1" itself gives &lt;database&gt;\S1\S1.setup.xml. Other types give
        /// an empty string.
        /// </summary>
        public string GetFilePath(PWObject pw)
        {
            switch (pw.DataObjectType)
            {
                case ObjectType.Site:
                    return Path.Combine(GetSitePath(pw), pw.Name) + SETUP_FILE_EXT;
                case ObjectType.LoggingFunction:
                    return Path.Combine(GetSitePath(pw), pw.Name) + DATA_FILE_EXT;
                case ObjectType.Event:
                    return Path.Combine(GetSitePath(pw), pw.Name) + EVENT_FILE_EXT;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Trims the site name, so a site named " S1 " maps to the folder "S1".
        /// </summary>
        public string GetSitePath(PWObject a_objPWObject)
        {
            return GetSitePath(GetAssociatedSite(a_objPWObject).Name.Trim());
        }

        /// <summary>
        /// Site folders sit directly under the database location whatever directory or group a site
        /// belongs to in the tree. That is why moving a site between directories moves no files.
        /// </summary>
        public string GetSitePath(string strSiteName)
        {
            return Path.Combine(m_strDataBaseLoc, strSiteName);
        }

        /// <summary>
        /// File of a serialized object: &lt;database&gt;\&lt;site name&gt;\&lt;full
        /// description&gt;.log.xml.
        /// </summary>
        private string GetLoggingObjectFilePath(ISaveableData objData)
        {
            return Path.Combine(GetSitePath(objData.SiteName), objData.FullDescription) + DATA_FILE_EXT;
        }

        private string GetLoggingFilePath(PWObject pw)
        {
            return Path.Combine(GetSitePath(pw), pw.Name) + DATA_FILE_EXT;
        }

        /// <summary>
        /// Deserializes the logging-function file with XmlSerializer for the given type. For a
        /// non-logging node it shows a message and returns null. A missing file makes the
        /// FileStream constructor throw, and that exception reaches the caller.
        /// </summary>
        public ISaveableData GetLoggedObject(PWObject a_objPWObject, Type type)
        {
            ISaveableData objGeneric = null;
            if (a_objPWObject.DataObjectType == ObjectType.LoggingFunction)
            {
                FileStream file = new FileStream(Path.Combine(GetSitePath(a_objPWObject), a_objPWObject.Name) + DATA_FILE_EXT, FileMode.Open);
                try
                {
                    System.Xml.Serialization.XmlSerializer serializerGenericObject = new System.Xml.Serialization.XmlSerializer(type);
                    // "as" yields null when the deserialized type does not implement
                    // ISaveableData.
                    objGeneric = serializerGenericObject.Deserialize(file) as ISaveableData;
                }
                finally
                {
                    file.Close();
                }
            }
            else
            {
                ModelessMessageBox.Show(Language.srDoesNotContainLoggingFunction, Language.srDataError, MessageBoxButtons.OK,
                    MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            return objGeneric;
        }

        /// <summary>
        /// Stores a serializable object as a logging-function file. An empty site name creates a
        /// numbered "new site" folder. The site node is found or created, and a logging node is
        /// added when the file is new. The structure is saved, the object is serialized over the
        /// file (replacing, not appending), and OnDataUpdatedEventHandler is raised. Write failures
        /// are shown and return false.
        /// </summary>
        private bool AddLoggingObject(ISaveableData objObjectData)
        {
            int iNumberOfLoggedDataExtraFiles = 0;
            // The number is the count of existing folders whose path contains the localized
            // new-site text. With folders "New Site 0" and "New Site 1" present, N is 2, and the
            // folder "New Site 2" is created.
            if (objObjectData.SiteName == "")
            {
                string[] arrSiteDirs = Directory.GetDirectories(m_strDataBaseLoc);
                foreach (string strDir in arrSiteDirs)
                {
                    if (strDir.IndexOf(Language.srNewSite) >= 0)
                    {
                        iNumberOfLoggedDataExtraFiles++;
                    }
                }
                Directory.CreateDirectory(Path.Combine(m_strDataBaseLoc, Language.srNewSite + " " + iNumberOfLoggedDataExtraFiles));
                objObjectData.SiteName = Language.srNewSite + " " + iNumberOfLoggedDataExtraFiles;
            }
            string strFileName = GetLoggingObjectFilePath(objObjectData);
            PWObject objPWSiteObject = Manager.FindObject(
                objObjectData.SiteName, ObjectType.Site, Manager.Root, true);
            // FindObject with create set to true can return a node that is not in the tree yet.
            // ObjectExists tells the two cases apart, and a new site is attached under the root
            // and announced.
            if (Manager.ObjectExists(objPWSiteObject) == false)
            {
                Manager.Root.Children.Add(objPWSiteObject);
                SendAddPWObjectEvent(objPWSiteObject, null, true);
            }

            if (!File.Exists(strFileName))
            {
                // The site variable is replaced by the new logging node, so the update event below
                // carries the logging node for a new file and the site node for an existing one.
                objPWSiteObject = AddPWObject(objObjectData.FullDescription, ObjectType.LoggingFunction, objPWSiteObject);
            }
            m_fileStructure.SaveFileStructure(DataBaseLocation, this);
            try
            {
                // StreamWriter truncates an existing file, so the serialized object replaces
                // earlier content.
                TextWriter writer = new StreamWriter(strFileName);
                try
                {
                    System.Xml.Serialization.XmlSerializer serializerGenericObject = new System.Xml.Serialization.XmlSerializer(objObjectData.Type);
                    serializerGenericObject.Serialize(writer, objObjectData);
                }
                finally
                {
                    writer.Close();
                }
                if (this.OnDataUpdatedEventHandler != null)
                {
                    this.OnDataUpdatedEventHandler(this, new PWObjectEventArgs(objPWSiteObject));
                }
                return true;
            }
            catch (Exception ex)
            {
                ModelessMessageBox.Show(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// This method is used to get the information on the logging function only. Couple of examples,
        /// To quickly get the file date, etc.
        /// </summary>
        /// <param name="pwObject">The PWObject that represents the logging function</param>
        /// <param name="bGetValues">Whether to get the logged data or not</param>
        /// <returns>A logging function</returns>
        public LoggingFunction GetLoggingFunction(PWObject pwObject, bool bGetValues)
        {
            LoggingFunction logFun = null;

            if (pwObject.DataObjectType != ObjectType.LoggingFunction)
                return null;

            string filePath = GetDirectoryPath(pwObject);
            filePath = Path.Combine(filePath, pwObject.Name) + DATA_FILE_EXT;

            if (!File.Exists(filePath))
                return null;

            // The reader lock is taken after the existence check and released in finally, even
            // when parsing throws.
            DatabaseLock.AcquireReaderLock(LockTimeout);
            try
            {
                using (StreamReader mrFile = new StreamReader(filePath))
                {
                    string line;
                    bool breakLoop = false;

                    while (breakLoop == false)
                    {
                        line = mrFile.ReadLine().Trim();

                        // The closing root element ends the loop, as does a self-closing Site or
                        // LoggingFunction line.
                        breakLoop = line.StartsWith("</PWLDML");

                        if (line.StartsWith("<Site ID"))
                        {
                            breakLoop = line.EndsWith("/>");

                            logFun = new LoggingFunction();
                            logFun.FileDate = File.GetLastWriteTime(filePath);

                            // Splitting on '=' puts each attribute's quoted value at the start of
                            // the next piece. `<Site ID="S1" ...>` gives pieces "<Site ID" and
                            // "\"S1\" ...>", and GetQuotedValue returns "S1" from the second.
                            string[] strLine = line.Split(new char[] { '=' });

                            int iLineNo = 1;
                            logFun.SiteName = GetQuotedValue(strLine[iLineNo]);
                        }
                        else if (line.StartsWith("<LoggingFunction"))
                        {
                            breakLoop = line.EndsWith("/>");

                            // Values are read by position from the pieces after each '=': Name,
                            // Type, Units, Interval, then daUnits. A value that itself holds '='
                            // would shift every later position. The site line must come first,
                            // because logFun is created there.
                            string[] strLine = line.Split(new char[] { '=' });

                            // Name
                            int iLineNo = 1;
                            logFun.Name = GetQuotedValue(strLine[iLineNo]);

                            // Type
                            iLineNo++;
                            // An unparsable type falls back to Undefined so the rest of the header
                            // can still be read.
                            try
                            {
                                logFun.Type = LoggingFunctionType.Parse(GetQuotedValue(strLine[iLineNo]));
                            }
                            catch (Exception)
                            {
                                logFun.Type = new LoggingFunctionType(LoggingFunctionEnum.Undefined);
                            }

                            // Units
                            iLineNo++;
                            logFun.ReadingsType = ReadingsType.Parse(GetQuotedValue(strLine[iLineNo]));

                            // Interval
                            iLineNo++;
                            // Interval is a whole number of seconds: "900" becomes a TimeSpan of
                            // 15 minutes.
                            int iTotalSeconds = int.Parse(GetQuotedValue(strLine[iLineNo]));
                            logFun.DataInterval = new TimeSpan(0, 0, 0, iTotalSeconds, 0);

                            // daUnits
                            iLineNo++;
                            logFun.DataUnits = DataUnitsType.Parse(GetQuotedValue(strLine[iLineNo]));

                            // Without values the loop ends right after the header, so the data
                            // lines are never read.
                            breakLoop = !bGetValues;
                        }
                        else if (bGetValues && line.StartsWith("<LoggedData"))
                        {
                            LoggedDataBlock logData = ReadData(logFun, mrFile, line);
                            logFun.AddDataBlock(logData);
                        }
                    }

                    mrFile.Close();
                }
            }
            catch (Exception e)
            {
                ModelessMessageBox.Show(string.Format("{0} {1} {2}", 
                    Language.srLoggedDataError, filePath, e),
                    Language.srDataError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // On a parse error the message is shown and logFun is returned with whatever had
                // been filled before the error.
                DatabaseLock.ReleaseReaderLock();
            }
            return logFun;
        }

        /// <summary>
        /// This method reads the data data element and fill it 
        /// into the logging function parameter passed in.
        /// </summary>
        /// <param name="loggingFunction">Logging function representing the data block.</param>
        /// <param name="streamReader">The wrapper for text file stream.</param>
        /// <param name="line">The line that the <paramref name="streamReader">stream reader</paramref> read from file ends when this method is invoked.</param>
        /// <returns>The logging function that contains the data element.</returns>
        private LoggedDataBlock ReadData(LoggingFunction loggingFunction, StreamReader streamReader, string line)
        {
            LoggedDataBlock loggedDataBlock = new LoggedDataBlock(loggingFunction);

            string[] strLine = line.Split(new char[] { '=' });

            // DataStart
            loggedDataBlock.DataStart = DateTime.Parse(GetQuotedValue(strLine[1]), new LanguageConversion().DateTimeFormat);

            ArrayList alFilled = new ArrayList();
            int iAlFilledCount = 0;
            // A self-closing `<LoggedData .../>` has no readings, so the loop is skipped.
            bool blnBreakLoop = line.EndsWith("/>");
            while (blnBreakLoop == false)
            {
                line = streamReader.ReadLine().Trim();
                if (line.StartsWith("<d"))
                {
                    strLine = line.Split(new char[] { '=' });

                    // For `<d f="True">1.5</d>`, the piece after '=' is `"True">1.5</d>` and its
                    // quoted value is "True". Lines without an attribute add no flag, so m_bFilled
                    // can be shorter than DataReadings.
                    if (strLine.Length > 1)
                    {
                        bool blnData = GetQuotedValue(strLine[1]) == "True";
                        alFilled.Add(blnData);
                    }

                    iAlFilledCount++;
                    // Splitting `<d f="True">1.5</d>` on '<' gives "", `d f="True">1.5` and "/d>".
                    // Splitting the middle piece on '>' leaves "1.5" as the second piece.
                    // GetQuotedValue returns it unchanged because it has no quotes.
                    strLine = line.Split(new char[] { '<' });
                    strLine = strLine[1].Split(new char[] { '>' });


                    // Parsed with the number format of LanguageConversion. Comma decimals from the
                    // device were already turned into dots by CopyAndEditPDADataFile.
                    double dResult = double.Parse(GetQuotedValue(strLine[1]), new LanguageConversion().NumberFormat);
                    // The flags only ever switch on. One NO_VALUE reading marks the block as
                    // having gaps, and one other reading marks it as having values.
                    loggedDataBlock.m_bHasGaps = loggedDataBlock.m_bHasGaps || dResult == LoggingFunction.NO_VALUE;
                    loggedDataBlock.m_bHasValues = loggedDataBlock.m_bHasValues || dResult != LoggingFunction.NO_VALUE;

                    loggedDataBlock.DataReadings.Add(dResult);
                }
                else if (line.StartsWith("</LoggedData"))
                {
                    blnBreakLoop = true;
                }
            }

            // The flags are copied into an array in reading order, so index i belongs to the i-th
            // flagged "d" line.
            loggedDataBlock.m_bFilled = new bool[alFilled.Count];
            for (int i = 0; i < alFilled.Count; i++)
                loggedDataBlock.m_bFilled[i] = (bool)alFilled[i];

            return loggedDataBlock;
        }

        /// <summary>
        /// This method provides the value of an element identified by <paramref name="source">the parameter.</paramref>
        /// It also changes &amp; to & if such character is present.
        /// </summary>
        /// <param name="source">The element whose value is to be returned.</param>
        /// <returns>The value of a XML tag element.</returns>
        public static string GetQuotedValue(string source)
        {
            string[] strValues = source.Split(new char[] { '"' });
            foreach (string s in strValues)
            {
                if (s != "")
                {
                    return ReplaceXMLSpecialCharacters(s);
                }
            }

            return "";
        }

        /// <summary>
        /// This method replaces "&amp;" by "&"
        /// </summary>
        /// <param name="source">The string to be operated on.</param>
        /// <returns>A string which contains the result of the replacement operation.</returns>
        private static string ReplaceXMLSpecialCharacters(string source)
        {
            string replaced = "&amp;";
            return source.Replace(replaced, "&");
        }

        /// <summary>
        /// Returns the directory of the site that holds the given object.
        /// </summary>
        /// <param name="pwObject">The Logging function or site</param>
        /// <returns>path to the site</returns>
        public string GetDirectoryPath(PWObject pwObject)
        {
            string strLocation = "";
            if (pwObject == null)
            {
                return strLocation;
            }
            // IsLeafNode decides whether the node itself or its parent is the site to look at.
            PWObject objSiteNode = pwObject.IsLeafNode() ?
                pwObject.Parent : pwObject;
            if (objSiteNode != null)
            {
                // A referenced site keeps its files in the folder of its ReferencedParent, which
                // is why the referenced path is tried first.
                if (objSiteNode.IsReferenced)
                {
                    strLocation = GetSitePath(objSiteNode.ReferencedParent);
                }
                if (strLocation == "")
                {
                    strLocation = GetSitePath(pwObject);
                }
            }
            return strLocation;
        }


        /// <summary>
        /// &lt;database&gt;\&lt;site name&gt;\&lt;full description&gt;.log.xml, built from the
        /// function's own SiteName.
        /// </summary>
        private string GetLoggingFunctionFilePath(LoggingFunction objLoggedData)
        {
            return Path.Combine(GetSitePath(objLoggedData.SiteName), objLoggedData.FullDescription) + DATA_FILE_EXT;
        }

        /// <summary>
        /// Resolves the data file of a logging node and reads it fully. A node whose parent is a
        /// referenced virtual site reads from the referenced site's folder. A node without a parent
        /// returns null, and a non-logging node shows a message and returns null.
        /// </summary>
        public LoggingFunction GetLoggedData(PWObject a_objPWObject)
        {
            LoggingFunction loggingFunction = null;

            if (a_objPWObject.DataObjectType == ObjectType.LoggingFunction)
            {
                string strCompletePath = "";
                PWObject parent = a_objPWObject.Parent;
                if (parent != null)
                {
                    // Same lookup order as GetDirectoryPath: the referenced site's folder first,
                    // then the node's own site folder.
                    if (parent.IsReferenced)
                    {
                        strCompletePath = Path.Combine(GetSitePath(parent.ReferencedParent), a_objPWObject.Name) + DATA_FILE_EXT;
                    }
                    if (strCompletePath == "")
                    {
                        strCompletePath = Path.Combine(GetSitePath(a_objPWObject), a_objPWObject.Name) + DATA_FILE_EXT;
                    }
                    loggingFunction = GetLoggedData(strCompletePath);
                }
            }
            else
            {
                ModelessMessageBox.Show(Language.srDoesNotContainLoggingFunction, Language.srDataError, MessageBoxButtons.OK,
                    MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }

            return loggingFunction;
        }

        /// <summary>
        /// Loads the whole file as XML under the reader lock. It sets FileDate from the last write
        /// time and fills the function through LoadXMLData. Any failure returns null after a
        /// half-second pause.
        /// </summary>
        public LoggingFunction GetLoggedData(string strFileName)
        {
            LoggingFunction objLoggedData = null;
            try
            {
                XmlDocument objXMLDocument = new XmlDocument();
                // The lock is taken inside try, so the IsReaderLockHeld check in finally decides
                // whether to release it.
                DatabaseLock.AcquireReaderLock(LockTimeout);
                objXMLDocument.Load(strFileName);

                objLoggedData = new LoggingFunction();
                objLoggedData.FileDate = File.GetLastWriteTime(strFileName);
                objLoggedData.LoadXMLData(objXMLDocument);

                // For a derived function the owning site is looked up without creating it; the
                // result is not kept.
                if (objLoggedData.IsDerived)
                {
                    Manager.FindObject(objLoggedData.SiteName, ObjectType.Site, null, false);
                }
                objXMLDocument.RemoveAll();
                objXMLDocument = null;
            }
            catch (Exception)
            {
                // A failed read waits half a second before returning null.
                Thread.Sleep(500);
                objLoggedData = null;
            }
            finally
            {
                if (DatabaseLock.IsReaderLockHeld)
                {
                    DatabaseLock.ReleaseReaderLock();
                }
            }
            return objLoggedData;
        }

        /// <summary>
        /// Writes the function's XML over the file and clears the in-memory document. The GC calls
        /// then collect the discarded document.
        /// </summary>
        private void SaveXML(LoggingFunction fn, string strFilePath)
        {
            // save site setup file
            XmlDocument objXMLDocument = fn.GetXMLData();
            objXMLDocument.Save(strFilePath);

            objXMLDocument.RemoveAll();

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Stores the function under the site name it already carries.
        /// </summary>
        public bool AddLoggingFunction(LoggingFunction objLoggedData, bool isFTPDownload = false)
        {
            return this.AddLoggingFunction(objLoggedData, objLoggedData.SiteName, isFTPDownload);
        }

        /// <summary>
        /// Saves a logging function under a_strSiteName. An empty name creates a numbered new-site
        /// folder. When the target file exists, it is read, and the new block is merged if the
        /// descriptions match; an unreadable file is left alone and false is returned. When the
        /// file is new, a logging node is created. Under the writer lock the structure and the file
        /// are written and the update events raised; afterwards FileDate is set and
        /// OnAddLoggingFunction is raised. It returns true when a node was resolved.
        /// </summary>
        public bool AddLoggingFunction(LoggingFunction objLoggedData, string a_strSiteName, bool isFTPDownload = false)
        {
            bool blnDataFunctionAdded = false;
            PWObject objPWLoggingObject = null;
            PWObject objPWLoggingFunctionObject = null;
            LoggingFunction curLoggedData = null;
            try
            {
                if (objLoggedData == null)
                {
                    ModelessMessageBox.Show(Language.srLoggedDataError);
                    return false;
                }

                // The incoming site name is kept and written back into the saved data. A function
                // stored under a virtual site ("savevirtualloggeddata") thus lands in that site's
                // folder but keeps its own Site ID, which LoadLoggedData later reads to attach it
                // to the referenced child.
                string strOriginalSitename = objLoggedData.SiteName;


                objLoggedData.SiteName = a_strSiteName;

                int iNumberOfLoggedDataExtraFiles = 0;
                // Same numbering as AddLoggingObject: with two matching "new site" folders
                // present, the data goes to the new-site folder numbered 2.
                if (objLoggedData.SiteName == "")
                {

                    string[] arrSiteDirs = Directory.GetDirectories(m_strDataBaseLoc);
                    foreach (string strDir in arrSiteDirs)
                    {
                        if (strDir.IndexOf(Language.srNewSite) >= 0)
                        {
                            iNumberOfLoggedDataExtraFiles++;
                        }
                    }

                    Directory.CreateDirectory(Path.Combine(m_strDataBaseLoc, Language.srNewSite + " " + iNumberOfLoggedDataExtraFiles));
                    objLoggedData.SiteName = Language.srNewSite + " " + iNumberOfLoggedDataExtraFiles;
                }

                // For FTP downloads an existing file whose path differs only in spaces is reused.
                // Otherwise the exact description-based path is used.
                string strFileName = GetMatchingFilePath(objLoggedData, isFTPDownload);

                // Creates the site node if needed; ObjectExists then decides whether it must be
                // attached under the root and announced.
                objPWLoggingObject = Manager.FindObject(objLoggedData.SiteName, ObjectType.Site, Manager.Root, true);
                if (Manager.ObjectExists(objPWLoggingObject) == false)
                {
                    this.Manager.Root.Children.Add(objPWLoggingObject);
                    if (OnAddPWObjectEventHandler != null)
                    {
                        OnAddPWObjectEventHandler(this, new PWObjectEventArgs(objPWLoggingObject));
                    }
                }

                // Existing file: the stored data is loaded and the new block merged into it, so
                // earlier readings are kept.
                if (File.Exists(strFileName)) // Append
                {
                    curLoggedData = GetLoggedData(strFileName);
                    if (curLoggedData != null)
                    {
                        // The date range of the incoming data is recorded on the stored function
                        // before the merge.
                        curLoggedData.SetUpdateDates(new DateRange(objLoggedData.DataStart, objLoggedData.DataFinish));

                        // Descriptions are compared without spaces and case, so "Flow Rate 1"
                        // matches "flowrate1". When they differ, the stored data is written back
                        // without the new block.
                        if (objLoggedData.FullDescription.Replace(" ", "").ToLower() == curLoggedData.FullDescription.Replace(" ", "").ToLower())
                        {
                            curLoggedData.AddLoggedDataBlock(objLoggedData);
                            curLoggedData.DataLabels = objLoggedData.DataLabels; // Fix for getting labels from new logging function.
                        }
                    }
                    else
                    {
                        // The file that cannot be read is kept: saving the new block alone over it would lose its data.
                        ModelessMessageBox.Show(string.Format("{0} {1}", Language.srLoggedDataError, strFileName),
                            Language.srDataError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                    PWObject objPWSiteObject = null;
                    // objPWLoggingObject comes from the site lookup above, so this normally takes
                    // the Site branch.
                    if (objPWLoggingObject.DataObjectType != ObjectType.Site)
                    {
                        objPWSiteObject = objPWLoggingObject.GetAssociatedSite();
                    }
                    else
                    {
                        objPWSiteObject = objPWLoggingObject;
                    }

                    if (objPWSiteObject.IsReferenced)
                    {
                        foreach (PWObject childObject in objPWSiteObject.ReferencedChildren)
                        {
                            if (objLoggedData.SiteName == childObject.Name)
                            {
                                break;
                            }
                        }
                    }

                    // The node is looked up by the stored description and created under the new
                    // description when no node is found.
                    objPWLoggingFunctionObject = Manager.FindObject(curLoggedData.FullDescription, ObjectType.LoggingFunction, objPWSiteObject, true);
                    if (objPWLoggingFunctionObject == null)
                    {
                        objPWLoggingFunctionObject = AddPWObject(objLoggedData.FullDescription, ObjectType.LoggingFunction, objPWSiteObject);
                    }

                    objPWLoggingObject = objPWLoggingFunctionObject;
                    blnDataFunctionAdded = true;
                }
                else // New
                {
                    // New file: a logging node is created under the site, and the incoming data is
                    // what gets saved.
                    objPWLoggingObject = AddPWObject(objLoggedData.FullDescription, ObjectType.LoggingFunction, objPWLoggingObject);
                    curLoggedData = objLoggedData;
                }
                // The writer lock covers the structure save, the file write and the two update
                // events. finally releases it only when held, because the early returns above
                // leave before it is taken.
                DatabaseLock.AcquireWriterLock(LockTimeout);
                m_fileStructure.SaveFileStructure(DataBaseLocation, this);
                // Restores the incoming site name on the data about to be written (see the note on
                // the original site name above).
                curLoggedData.SiteName = strOriginalSitename;
                try
                {
                    // Write errors are shown here and do not stop the rest of the method, which
                    // still returns true when a node was resolved.
                    SaveXML(curLoggedData, strFileName);
                    if (System.IO.File.Exists(strFileName))
                    {
                        objPWLoggingFunctionObject = objPWLoggingObject;
                        // OnPreUpdateLoggingFunction runs before the export event. Both are raised
                        // only when the file exists after the save.
                        if (objPWLoggingFunctionObject != null &&
                            this.OnPreUpdateLoggingFunction != null)
                            this.OnPreUpdateLoggingFunction(this, objPWLoggingFunctionObject, isFTPDownload);
                        if (OnExportDataPostPWObjectCreationEventHandler != null)
                        {
                            OnExportDataPostPWObjectCreationEventHandler(this,
                                new UpdatePWObjectEventArgs(objPWLoggingFunctionObject,
                                    curLoggedData,
                                    objLoggedData,
                                    blnDataFunctionAdded)
                            );
                        }
                    }
                }
                catch (Exception ex)
                {
                    ModelessMessageBox.Show(string.Format("{0} {1} {2}",
                        Language.srLoggedDataError, strFileName, ex)
                        , Language.srDataError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // GC.Collect runs on every exit path, including the early returns.
                if (DatabaseLock.IsWriterLockHeld)
                    DatabaseLock.ReleaseWriterLock();
                GC.Collect();
            }

            // This runs after the lock is released. FileDate is read back from the file just
            // written, so listeners see the stored timestamp.
            if (objPWLoggingObject != null)
            {
                //Setting the file date of thte LoggingFunction based on the file path.
                objLoggedData.FileDate = File.GetLastWriteTime(GetLoggingFunctionFilePath(objLoggedData));

                // When the resolved object is not a logging node, the logging node is looked up
                // first, so OnAddLoggingFunction always receives the function's node.
                if (objPWLoggingObject.DataObjectType != ObjectType.LoggingFunction)
                {
                    if (objPWLoggingObject.IsReferenced)
                    {
                        PWObject objSite = Manager.FindObject(objLoggedData.SiteName, ObjectType.Site, null, false);
                        objPWLoggingFunctionObject = Manager.FindObject(objLoggedData.FullDescription, ObjectType.LoggingFunction, objSite, false);
                    }
                    else if (objPWLoggingFunctionObject == null)
                    {

                        objPWLoggingFunctionObject = Manager.FindObject(objLoggedData.FullDescription, ObjectType.LoggingFunction, objPWLoggingObject, true);
                    }

                    if (OnAddLoggingFunction != null)
                    {
                        OnAddLoggingFunction(this, objPWLoggingFunctionObject, objLoggedData);
                    }
                }
                else
                {
                    if (OnAddLoggingFunction != null)
                    {
                        OnAddLoggingFunction(this, objPWLoggingObject, objLoggedData);
                    }
                }
            }

            return objPWLoggingObject != null;
        }

        /// <summary>
        /// Walks the Win32 FindFirstFile/FindNextFile results lazily for a pattern such as
        /// "*.log.xml" and yields full paths. An invalid handle, from no match or a missing folder,
        /// yields nothing.
        /// </summary>
        private IEnumerable<string> EnumerateFiles(string path, string ext)
        {
            APIWrapper.FindData finddata = new APIWrapper.FindData();
            var safeHandle = APIWrapper.SafeNativeMethods.FindFirstFile(Path.Combine(path, ext), finddata);
            // The first match comes with the handle itself, so it is yielded before the
            // FindNextFile loop.
            if (!safeHandle.IsInvalid && !safeHandle.IsClosed)
            {
                yield return Path.Combine(path, finddata.fileName);
                while (APIWrapper.SafeNativeMethods.FindNextFile(safeHandle, finddata))
                    yield return Path.Combine(path, finddata.fileName);
                safeHandle.Close();
            }
        }

        /// <summary>
        /// Export item file of a site: &lt;database&gt;\&lt;site&gt;\&lt;site&gt;Export.log.xml.
        /// </summary>
        public string GetMatchingExportItemsFilePath(LoggingFunction objLoggedData)
        {
            return Path.Combine(GetSitePath(objLoggedData.SiteName), objLoggedData.SiteName + EXPORT_CONFIG_SECTION) + DATA_FILE_EXT;
        }

        /// <summary>
        /// Starts from the description-based path. When isFTP is set and the site folder exists, a
        /// "*.log.xml" file whose full path equals it once spaces are removed is returned instead.
        /// Example: incoming "Flow1" finds an existing "Flow 1.log.xml". The default here is true,
        /// while AddLoggingFunction passes false unless told otherwise.
        /// </summary>
        public string GetMatchingFilePath(LoggingFunction objLoggedData, bool isFTP = true)
        {
            string strFileName = GetLoggingFunctionFilePath(objLoggedData);

            var sitepath = GetSitePath(objLoggedData.SiteName);
            // Searches the top folder only, since logging files sit directly in the site folder.
            if (isFTP && Directory.Exists(sitepath))
            {
                foreach (var file in Directory.GetFiles(sitepath, @"*" + DataBase.DATA_FILE_EXT, SearchOption.TopDirectoryOnly))
                {
                    if (file.Replace(" ", "").Equals(strFileName.Replace(" ", "")))
                        return file;
                }
            }

            return strFileName;
        }

        #endregion

        #region Events

        /// <summary>
        /// One events file per site, named after the site:
        /// &lt;database&gt;\&lt;site&gt;\&lt;site&gt;.event.xml.
        /// </summary>
        private string GetEventDataFilePath(EventData objEventData)
        {
            return Path.Combine(GetSitePath(objEventData.SiteName), objEventData.SiteName) + EVENT_FILE_EXT;
        }
        private string GetEventDataFilePath(PWObject pw)
        {
            return Path.Combine(GetSitePath(pw), pw.Name) + EVENT_FILE_EXT;
        }

        /// <summary>
        /// Merges both parameters and entries.
        /// </summary>
        public bool AddEventData(EventData objEventData)
        {
            return AddEventData(objEventData, false);
        }

        /// <summary>
        /// Stores event data for a site under the writer lock. An empty site name creates a
        /// numbered new-site folder. The site node and folder are ensured. An existing events file
        /// is merged with the new data, and new non-empty data is written. The structure is saved,
        /// and after the lock is released the site node's CallOnEvent receives the stored data. It
        /// returns true when a site node was found or created.
        /// </summary>
        public bool AddEventData(EventData objEventData, bool a_blnExtraParamsOnly)
        {
            PWObject objPWEventObject = null;
            // SetEventData and AddPWObjectEx, reached from here, take the writer lock again on
            // this thread, which ReaderWriterLock allows.
            DatabaseLock.AcquireWriterLock(LockTimeout);
            try
            {
                int numberOfLoggedDataExtraFiles = 0;
                // Same numbering rule as AddLoggingFunction for data without a site.
                if (objEventData.SiteName == "")
                {

                    string[] arrSiteDirs = Directory.GetDirectories(m_strDataBaseLoc);
                    foreach (string strDir in arrSiteDirs)
                    {
                        if (strDir.IndexOf(Language.srNewSite) >= 0)
                        {
                            numberOfLoggedDataExtraFiles++;
                        }
                    }

                    Directory.CreateDirectory(Path.Combine(m_strDataBaseLoc, Language.srNewSite + " " + numberOfLoggedDataExtraFiles));
                    objEventData.SiteName = Language.srNewSite + " " + numberOfLoggedDataExtraFiles;
                }

                string strFileName = GetEventDataFilePath(objEventData);

                objPWEventObject = Manager.FindObject(
                    objEventData.SiteName, ObjectType.Site, Manager.Root, true);

                // A new site node is attached under the root and announced, and its folder is
                // created when missing.
                if (Manager.ObjectExists(objPWEventObject) == false)
                {
                    this.Manager.Root.Children.Add(objPWEventObject);
                    if (OnAddPWObjectEventHandler != null)
                    {
                        OnAddPWObjectEventHandler(this, new PWObjectEventArgs(objPWEventObject));
                    }
                    string strLocation = Path.Combine(m_strDataBaseLoc, objPWEventObject != null ? objPWEventObject.Name : "");
                    if (!Directory.Exists(strLocation))
                    {
                        Directory.CreateDirectory(strLocation);
                    }
                }
                // Existing file: the stored data is loaded and the new data merged into it, so the
                // file keeps every block already stored.
                if (File.Exists(strFileName)) // Append
                {
                    EventData oldEventData = GetEventData(strFileName);
                    // Blocks pair up when both type and "Channel" parameter are equal; the stored
                    // block then takes the new block's extra parameters.
                    foreach (EventDataBlock oldEventDataBlock in oldEventData.EventDataBlocks)
                    {
                        foreach (EventDataBlock newEventDataBlock in objEventData.EventDataBlocks)
                        {
                            if (newEventDataBlock.Type == oldEventDataBlock.Type &&
                                newEventDataBlock.ExtraParameters["Channel"] == oldEventDataBlock.ExtraParameters["Channel"])
                                oldEventDataBlock.AddParameters(newEventDataBlock.ExtraParameters);
                        }
                    }
                    // With a_blnExtraParamsOnly ("saveeventparameters") the merge stops here:
                    // parameters are updated and no entries are added.
                    if (!a_blnExtraParamsOnly)
                    {
                        foreach (EventDataBlock newEventDataBlock in objEventData.EventDataBlocks)
                        {
                            // For each new block, the stored block of the same type and channel
                            // receives the entries it lacks. A block with no stored match is added
                            // whole.
                            EventDataBlock oldEventDataBlock = oldEventData.GetEventDataBlock(newEventDataBlock.Type, newEventDataBlock.ExtraParameters["Channel"]);
                            if (oldEventDataBlock != null)
                            {
                                foreach (EventEntry eventEntry in newEventDataBlock.EventDataEntries)
                                {
                                    // Entries already present are skipped, so receiving the same
                                    // download twice adds nothing.
                                    if (!oldEventDataBlock.DoesEntryAlreadyExists(eventEntry))
                                    {
                                        oldEventDataBlock.AddEvent(eventEntry);
                                    }
                                }
                            }
                            else
                            {
                                oldEventData.SetEventDataBlock(newEventDataBlock);
                            }
                        }
                    }
                    // The merged data replaces the argument, so the save and CallOnEvent below
                    // work with the combined data.
                    objEventData = oldEventData;
                    SetEventData(objPWEventObject, objEventData);
                }
                else if (!objEventData.IsEmpty)  // New
                {
                    string strDesc = objEventData.FullDescription;
                    int i = 0;
                    while (Manager.FindObject(strDesc, ObjectType.Event, objPWEventObject, false) != null)
                    {
                        i++;
                        strDesc = objEventData.FullDescription + i.ToString();
                    }

                    if (objPWEventObject != null)
                    {
                        SetEventData(objPWEventObject, objEventData);
                    }

                    Manager.FindObject(objEventData.FullDescription, ObjectType.Event, objPWEventObject, false);

                }
                m_fileStructure.SaveFileStructure(DataBaseLocation, this);
            }
            finally
            {
                DatabaseLock.ReleaseWriterLock();

            }
            // Raised after the lock is released, with the merged or new data.
            if (objPWEventObject != null)
            {
                objPWEventObject.CallOnEvent(objEventData);
            }

            return objPWEventObject != null;
        }

        /// <summary>
        /// RecurseObjects callback. It marks a node for removal when one of the event blocks has no
        /// entries and the node name starts with the localized events prefix. Overflow, pump and
        /// rain gauge nodes must also contain their own channel text. It returns null so the walk
        /// visits the whole subtree.
        /// </summary>
        private PWObject RemoveEmptyEventNodes(PWObject a_objPWObject, object a_objData)
        {
            TempData tempData = a_objData as TempData;
            // The channel comes from the node's CustomValues set by LoadEventData. An empty
            // channel matches any name, because IndexOf("") returns 0.
            string channel = a_objPWObject.CustomValues.ContainsKey("Channel") ? a_objPWObject.CustomValues["Channel"].ToString() : "";
            foreach (EventDataBlock eventDataBlock in tempData.EventData.EventDataBlocks)
            {
                // The test is repeated for each block, so one node can be marked more than once.
                if (a_objPWObject.Name.StartsWith(m_objCommonDataResourceManager.GetString("srEvents")) && eventDataBlock.EventDataEntries.Count == 0)
                {
                    tempData.NodesToRemove.Add(a_objPWObject);
                }
                else if (a_objPWObject.Name.StartsWith(m_objCommonDataResourceManager.GetString("srOverflow")) && eventDataBlock.EventDataEntries.Count == 0 && a_objPWObject.Name.IndexOf(channel) >= 0)
                {
                    tempData.NodesToRemove.Add(a_objPWObject);
                }
                else if (a_objPWObject.Name.StartsWith(m_objCommonDataResourceManager.GetString("srPump")) && eventDataBlock.EventDataEntries.Count == 0 && a_objPWObject.Name.IndexOf(channel) >= 0)
                {
                    tempData.NodesToRemove.Add(a_objPWObject);
                }
                else if (a_objPWObject.Name.StartsWith(m_objCommonDataResourceManager.GetString("srRainGauge")) && eventDataBlock.EventDataEntries.Count == 0 && a_objPWObject.Name.IndexOf(channel) >= 0)
                {
                    tempData.NodesToRemove.Add(a_objPWObject);
                }
            }

            return null;
        }

        /// <summary>
        /// Carries the event data into the callback and collects the marked nodes. Removal happens
        /// after the walk, because removing while RecurseObjects iterates Children would change the
        /// collection being enumerated.
        /// </summary>
        private class TempData
        {
            public EventData EventData;
            public ArrayList NodesToRemove = new ArrayList();
            public TempData(EventData objEventData)
            {
                EventData = objEventData;
            }
        }
        /// <summary>
        /// Re-entry guard. SetEventData removes empty event nodes, and removing an event node calls
        /// SetEventData again. The nested call sees the flag and returns without doing anything.
        /// </summary>
        private bool m_bSetEventData = false;
        /// <summary>
        /// Writes the event data to the site's events file, or deletes the file when the data
        /// produces no XML. It then removes event nodes whose blocks are empty and rebuilds the
        /// event nodes from the saved file. Errors are shown and clear the guard.
        /// </summary>
        public void SetEventData(PWObject objPWObject, EventData objEventData)
        {


            try
            {
                if (!m_bSetEventData)
                {
                    m_bSetEventData = true;
                    XmlDocument objXMLDocument = new XmlDocument();
                    string xml = objEventData.GetXMLData();
                    // The path comes from the data's SiteName, not from objPWObject.
                    string strFilePath = GetEventDataFilePath(objEventData);
                    // Empty XML means no data is left, and the events file is deleted instead of
                    // written.
                    if (xml.Length > 0)
                    {
                        objXMLDocument.LoadXml(xml);

                        // The site node is created before the file is saved when the tree does not
                        // have it yet.
                        if (Manager.FindObject(objEventData.SiteName, ObjectType.Site, Manager.Root, false) == null)
                        {
                            AddPWObject(objEventData.SiteName, ObjectType.Site, Manager.Root, true);
                        }
                        objXMLDocument.Save(strFilePath);

                        PWObject objPWSiteObject = null;
                        if (objPWObject.DataObjectType != ObjectType.Site)
                        {
                            objPWSiteObject = GetAssociatedSite(objPWObject);
                        }
                        else
                        {
                            objPWSiteObject = objPWObject;
                        }
                        // Pruning starts from the site, so every event node of that site is
                        // checked.
                        TempData tempData = new TempData(objEventData);
                        
                        // RemoveEmptyEventNodes returns null, so the walk covers the whole site
                        // subtree before any node is removed.
                        objPWSiteObject.RecurseObjects(RemoveEmptyEventNodes, tempData);
                        foreach (PWObject o in tempData.NodesToRemove)
                        {
                            RemovePWObject(o);
                        }
                        // Recreates nodes for blocks that have none and refreshes EventDataType
                        // and Channel on existing nodes.
                        LoadEventData(strFilePath, objPWSiteObject, m_strEventsDescription);
                    }
                    else
                    {
                        File.Delete(strFilePath);
                    }
                    // The guard is cleared on the normal path here and in the catch on the error
                    // path.
                    m_bSetEventData = false;
                }
            }
            catch (Exception ex)
            {
                m_bSetEventData = false;
                ModelessMessageBox.Show(ex.Message, Language.srDataError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Loads the site's events file with the default Events block type.
        /// </summary>
        public EventData GetEventData(PWObject a_objPWObject)
        {
            return GetEventData(a_objPWObject, EventDataBlockTypes.Events);
        }

        /// <summary>
        /// The events file of the node's site; eType is passed to LoadXMLData to choose which
        /// blocks to load.
        /// </summary>
        public EventData GetEventData(PWObject a_objPWObject, EventDataBlockTypes eType)
        {
            return GetEventData(Path.Combine(GetSitePath(a_objPWObject), GetAssociatedSite(a_objPWObject).Name) + EVENT_FILE_EXT, eType);
        }

        public EventData GetEventData(string strFileName)
        {
            return GetEventData(strFileName, EventDataBlockTypes.Events);
        }

        /// <summary>
        /// A missing file or any load error gives null.
        /// </summary>
        public EventData GetEventData(string strFileName, EventDataBlockTypes eType)
        {
            EventData objEventData = null;

            try
            {
                // Checked first, so a missing file gives null without raising an exception.
                if (File.Exists(strFileName))
                {
                    XmlDocument objXMLDocument = new XmlDocument();
                    objXMLDocument.Load(strFileName);

                    objEventData = new EventData();
                    objEventData.LoadXMLData(objXMLDocument.InnerXml, eType);
                }
            }
            catch
            {
                objEventData = null;
            }

            return objEventData;
        }

        #endregion

        #region Configs

        private string GetConfigDataFilePath(LoggerConfig objLoggerConfig)
        {
            return GetConfigDataFilePath(objLoggerConfig, false);
        }

        private string GetConfigDataFilePath(LoggerConfig objLoggerConfig, bool a_blnVirtualSite)
        {
            return this.GetConfigDataFilePath(objLoggerConfig.SiteName, a_blnVirtualSite);
        }

        /// <summary>
        /// &lt;database&gt;\&lt;site&gt;\&lt;site&gt;.setup.xml, or &lt;site&gt;.virtual.setup.xml
        /// for a virtual site.
        /// </summary>
        public string GetConfigDataFilePath(string siteName, bool a_blnVirtualSite)
        {
            string strConfigFileNameExt = a_blnVirtualSite ? VIRTUAL_SITE_EXT : SETUP_FILE_EXT;
            return Path.Combine(GetSitePath(siteName), siteName) + strConfigFileNameExt;
        }

        public bool SetConfigData(LoggerConfig objLoggerConfig)
        {
            return SetConfigData(objLoggerConfig, false);
        }

        /// <summary>
        /// Parses the XML text before saving, so malformed XML throws before the file is touched.
        /// </summary>
        private void LoadAndSaveXML(string xmldata, string filename)
        {
            XmlDocument objXMLDocument = new XmlDocument();
            objXMLDocument.LoadXml(xmldata);
            objXMLDocument.Save(filename);

            objXMLDocument.RemoveAll();

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Stores a logger configuration under the writer lock. A missing site name throws
        /// FatalDataBaseException. The site node is found or created and its phone, family, serial
        /// and site ID are updated. The setup file is written and the manager's phone and serial
        /// lists updated. Then the structure is saved, a Setup child ensured and the virtual site
        /// linked. When the site's identity values changed, listeners are told and views rerun.
        /// </summary>
        public bool SetConfigData(LoggerConfig objLoggerConfig, bool a_blnVirtualSite)
        {
            PWObject objPWSiteObject = null;
            // Taken before any change, so a concurrent reader never sees the node updated while
            // the file is still the old one.
            DatabaseLock.AcquireWriterLock(LockTimeout);
            try
            {
                if (objLoggerConfig.SiteName != "")
                {
                    // Sitename not in the list
                    objPWSiteObject = Manager.FindObject
                        (objLoggerConfig.SiteName, ObjectType.Site, Manager.Root, false);
                    if (objPWSiteObject == null)
                    {
                        // This overload copies the config's values onto the new node, so a new
                        // site reports siteInfoChanged as false.
                        objPWSiteObject = AddPWObject(objLoggerConfig, ObjectType.Site, Manager.Root, true);
                    }

                    if (objPWSiteObject == null)//Failure to create site. abort
                        return false;

                    // Compared before the copy below overwrites the node's values.
                    bool siteInfoChanged =
                        (objPWSiteObject.PhoneNumber != objLoggerConfig.PhoneNumber) ||
                        (objPWSiteObject.LoggerFamily != objLoggerConfig.LoggerFamily) ||
                        (objPWSiteObject.SerialNumber != objLoggerConfig.SerialNumber) ||
                        (objPWSiteObject.SiteID != objLoggerConfig.SiteID);

                    objPWSiteObject.PhoneNumber = objLoggerConfig.PhoneNumber;
                    objPWSiteObject.LoggerFamily = objLoggerConfig.LoggerFamily;
                    objPWSiteObject.SerialNumber = objLoggerConfig.SerialNumber;
                    objPWSiteObject.SiteID = objLoggerConfig.SiteID;

                    string fileName = GetConfigDataFilePath(objLoggerConfig, a_blnVirtualSite);

                    // FileName is filled only when empty, so a config loaded from a virtual setup
                    // file is saved back to that same file.
                    if (objLoggerConfig.FileName == "")
                        objLoggerConfig.FileName = fileName;

                    // save site setup file
                    this.LoadAndSaveXML(objLoggerConfig.GetXMLData(), objLoggerConfig.FileName);

                    // The manager's phone number list is updated for every saved config; the
                    // serial update below is conditional.
                    Manager.PhoneNumberSet(objPWSiteObject);

                    // The serial is registered when a plug-in answering "checkserial" lists this
                    // site's logger family.
                    if (DeleteExistingSerial(objPWSiteObject))
                        Manager.SerialNumberSet(objPWSiteObject);

                    m_fileStructure.SaveFileStructure(DataBaseLocation, this);

                    // The first Setup child keeps its name. When none exists, one is added with
                    // the localized config name.
                    bool blnFoundConfig = false;
                    string strDescription = Language.srConfig;

                    foreach (PWObject objChild in objPWSiteObject.Children)
                    {
                        if (objChild.DataObjectType == ObjectType.Setup)
                        {
                            strDescription = objChild.Name;
                            blnFoundConfig = true;
                            break;
                        }
                    }
                    if (! blnFoundConfig)
                    {
                        // Create config node
                        this.AddPWObject(strDescription, ObjectType.Setup, objPWSiteObject, false);
                    }

                    // A virtual site is linked when the caller asks for it and the config says it
                    // has one.
                    if (a_blnVirtualSite && objLoggerConfig.HasVirtualSite)
                    {
                        CheckForVirtualConfig(objPWSiteObject, objLoggerConfig.VirtualSiteName);
                    }

                    // Adress Config change
                    if (siteInfoChanged)
                    {
                        // Raised only when phone, family, serial or site ID changed, followed by a
                        // view match for this site.
                        if (OnSetConfigEventHandler != null)
                        {
                            this.OnSetConfigEventHandler(this, new PWObjectEventArgs(objPWSiteObject));
                        }

                        if (FileStructure.RunViewMatch(m_Views, objPWSiteObject, false) && OnViewUpdateEventHandler != null)
                        {
                            OnViewUpdateEventHandler(this, new PWObjectEventArgs(objPWSiteObject));
                        }
                    }
                }
                else
                {
                    // Configs without a site cannot be placed in a site folder.
                    throw new FatalDataBaseException(Language.srNoAssociatedSite);
                }
            }
            finally
            {
                DatabaseLock.ReleaseWriterLock();
                GC.Collect();
            }
            return objPWSiteObject != null;
        }

        /// <summary>
        /// Asks the host's plug-ins with "checkserial". Each answer is a string or an array of
        /// logger family names, and the result is true when one of them contains this site's
        /// family. Without a host the result is false.
        /// </summary>
        private bool DeleteExistingSerial(PWObject objSitePWObject)
        {
            bool isPhoneNumberSmartLink = false;

            if (this.m_objHost != null)
            {
                PlugCmd objRetPlugCmd;
                ArrayList alRetPlugCmd = new ArrayList();
                objRetPlugCmd = new PlugCmd(this, "", "checkserial", null);
                this.m_objHost.ExecuteReturn(objRetPlugCmd, out alRetPlugCmd);

                foreach (PlugCmd tPlugCmd in alRetPlugCmd)
                {
                    if (tPlugCmd.ArgOut != null)
                    {
                        ArrayList arrAvailableDatabases = new ArrayList();
                        // A single answer is wrapped in a list so both shapes go through the same
                        // Contains test.
                        if (tPlugCmd.ArgOut is string)
                        {
                            arrAvailableDatabases.Add(tPlugCmd.ArgOut);
                        }
                        else if (tPlugCmd.ArgOut is Array)
                        {
                            arrAvailableDatabases.AddRange(tPlugCmd.ArgOut as Array);
                        }

                        // Stops at the first plug-in that lists the family.
                        isPhoneNumberSmartLink =
                         arrAvailableDatabases.Contains(objSitePWObject.LoggerFamily);

                        if (isPhoneNumberSmartLink)
                            break;
                    }
                }
            }
            return isPhoneNumberSmartLink;
        }

        /// <summary>
        /// Setup file of the node's site: &lt;database&gt;\&lt;site&gt;\&lt;site&gt;.setup.xml.
        /// </summary>
        private string GetPath(PWObject a_objPWObject)
        {
            return Path.Combine(GetSitePath(a_objPWObject), GetAssociatedSite(a_objPWObject).Name) + SETUP_FILE_EXT;
        }

        /// <summary>
        /// Path of a virtual setup file. A referenced site uses its referenced parent's folder and
        /// name; otherwise the node's own name is used. Example: virtual site "V" referring to "S"
        /// gives &lt;database&gt;\S\S.virtual.setup.xml. Errors are shown and rethrown.
        /// </summary>
        private string GetVirtualPath(PWObject a_objPWObject)
        {
            string strPath = "";
            try
            {
                // Uses the node's own Name, so callers pass a site node rather than one of its
                // children.
                if (a_objPWObject.IsReferenced)
                {
                    
                    strPath = string.Format("{0}" + Path.DirectorySeparatorChar + "{1}{2}"
                        , GetSitePath(a_objPWObject.ReferencedParent.Name)
                        , a_objPWObject.ReferencedParent.Name
                        , VIRTUAL_SITE_EXT);
                }
                if (strPath.Length == 0)
                {
                    strPath = string.Format("{0}" + Path.DirectorySeparatorChar + "{1}{2}"
                        , GetSitePath(a_objPWObject.Name)
                        , a_objPWObject.Name
                        , VIRTUAL_SITE_EXT);
                }
            }
            catch (Exception e)
            {
                ModelessMessageBox.Show("GetVirtualPath\r\n" + e.Message);
                throw e;
            }
            return strPath;
        }

        /// <summary>
        /// Sitename set depends upon node clicked
        /// For ellipse node there is no sitename thus it call gets data from the files
        /// </summary>
        public void GetConfigData(PWObject a_objPWObject, LoggerConfig loggerConfig)
        {
            // Fills loggerConfig from the setup file, or from the virtual setup file when there is
            // none. When neither exists the config is left unchanged.
            string strPath = GetPath(a_objPWObject);

            if (!File.Exists(strPath))
            {
                strPath = GetVirtualPath(a_objPWObject);
                if (!File.Exists(strPath))
                {
                    return;
                }
            }
            GetConfigData(strPath, loggerConfig);
        }

        /// <summary>
        /// Tries sources in order and the first that loads wins. A site with referenced children
        /// reads its own virtual file; a referenced site reads its referenced parent's virtual
        /// file. Then come the node's setup file and finally the node's virtual path. Each try
        /// creates a new instance of typLoggerConfig.
        /// </summary>
        public LoggerConfig GetConfigData(PWObject a_objPWObject, Type typLoggerConfig)
        {
            LoggerConfig objLoggerConfig = null;
            // The virtual lookups use the node's site, so a logging node finds its site's config
            // too.
            PWObject objSite = GetAssociatedSite(a_objPWObject);
            // First try for a virtual site
            if (objSite.HasReferencedChildren)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetVirtualPath(objSite), typLoggerConfig);
            }
            else if (objSite.IsReferenced)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetVirtualPath(objSite.ReferencedParent), typLoggerConfig);
            }

            // A null result means the file was missing, so the next source is tried.
            if (objLoggerConfig == null)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetPath(a_objPWObject), typLoggerConfig);
            }
            if (objLoggerConfig == null)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetVirtualPath(a_objPWObject), typLoggerConfig);
            }
            return objLoggerConfig;
        }

        /// <summary>
        /// Same lookup order as the overload above. bAutoDetectConfigType lets each try swap in a
        /// family-specific config type.
        /// </summary>
        public LoggerConfig GetConfigData(PWObject a_objPWObject, bool bAutoDetectConfigType)
        {
            LoggerConfig objLoggerConfig = null;
            PWObject objSite = GetAssociatedSite(a_objPWObject);
            // First try for a virtual site
            if (objSite.HasReferencedChildren)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetVirtualPath(objSite), bAutoDetectConfigType);
            }
            else if (objSite.IsReferenced)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetVirtualPath(objSite.ReferencedParent), bAutoDetectConfigType);
            }

            if (objLoggerConfig == null)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetPath(a_objPWObject), bAutoDetectConfigType);
            }
            if (objLoggerConfig == null)
            {
                objLoggerConfig = GetConfigData(a_objPWObject, GetVirtualPath(a_objPWObject), bAutoDetectConfigType);
            }
            return objLoggerConfig;
        }

        /// <summary>
        /// Reads the setup file of the node's site into a new instance of type.
        /// </summary>
        public object GetConfigData(PWObject a_objPWObject, Type type, object[] typeArgs)
        {
            return GetConfigData(GetPath(a_objPWObject), type, typeArgs);
        }

        /// <summary>
        /// Creates type with typeArgs and loads the file into it. The created object is returned
        /// even when the file is missing, in which case it stays unloaded.
        /// </summary>
        public object GetConfigData(string fileName, Type type, object[] typeArgs)
        {
            object objLoggerConfig = Activator.CreateInstance(type, typeArgs);
            LoggerConfig loggerconfig = objLoggerConfig as LoggerConfig;
            GetConfigData(fileName, loggerconfig);

            return objLoggerConfig;
        }

        /// <summary>
        /// Creates a new instance of the given type and loads the file into it; a missing file
        /// gives null.
        /// </summary>
        private LoggerConfig GetConfigData(PWObject a_objPWObject, string strFileName, Type typLoggerConfig)
        {
            LoggerConfig objLoggerConfig = Activator.CreateInstance(typLoggerConfig) as LoggerConfig;

            objLoggerConfig = GetConfigData(strFileName, objLoggerConfig);
            return objLoggerConfig;
        }

        /// <summary>
        /// Loads the file into loggerConfig under the writer lock and returns it, or null when the
        /// file is missing. Load errors are rethrown as LoggedConfigException with the file name in
        /// the message.
        /// </summary>
        public LoggerConfig GetConfigData(string strFileName, LoggerConfig loggerConfig)
        {
            LoggerConfig objLoggerConfig = loggerConfig;
            try
            {

                // Returns null for a missing file without touching the lock.
                if (File.Exists(strFileName))
                {
                    if (objLoggerConfig != null)
                    {
                        DatabaseLock.AcquireWriterLock(LockTimeout);
                    }

                    try
                    {
                        objLoggerConfig.LoadXMLData(strFileName);
                    }
                    finally
                    {
                        DatabaseLock.ReleaseWriterLock();
                    }
                }
                else
                {
                    objLoggerConfig = null;
                }
            }
            catch (Exception ex)
            {
                objLoggerConfig = null;
                throw new LoggedConfigException(string.Format("{0}\n{1}",strFileName,ex.Message), ex.InnerException);
            }
            return objLoggerConfig;
        }

        /// <summary>
        /// Loads the file first as a plain LoggerConfig to read its logger family. When auto-detect
        /// is on and a family is set, the plug-ins are asked through "getloggerconfig" for a
        /// family-specific config object. The file is then loaded into that object. If no plug-in
        /// returns one, the plain config is loaded again and used.
        /// </summary>
        private LoggerConfig GetConfigData(PWObject a_objPWObject, string strFileName, bool bAutoDetectConfigType)
        {
            LoggerConfig objLoggerConfig = GetConfigData(a_objPWObject, strFileName, typeof(LoggerConfig));

            LoggerConfig defaultLoggerConfig = objLoggerConfig;

            // Auto-detect is skipped for configs without a family, leaving the plain LoggerConfig.
            if (objLoggerConfig != null && bAutoDetectConfigType && objLoggerConfig.LoggerFamily != null
                && objLoggerConfig.LoggerFamily.Length > 0)
            {
                PlugCmd objRetPlugCmd;
                ArrayList alRetPlugCmd;
                objRetPlugCmd = new PlugCmd(this, "", "getloggerconfig", objLoggerConfig.LoggerFamily);
                this.m_objHost.ExecuteReturn(objRetPlugCmd, out alRetPlugCmd);

                // Cleared so that a non-config answer cannot be taken by mistake; the first
                // LoggerConfig found in the answers wins.
                objLoggerConfig = null;
                if (alRetPlugCmd != null)
                {
                    foreach (object obj in alRetPlugCmd)
                    {
                        PlugCmd tPlugCmd = obj as PlugCmd;

                        if (tPlugCmd != null && tPlugCmd.ArgOut != null)
                        {
                            objLoggerConfig = tPlugCmd.ArgOut as LoggerConfig;
                            if (objLoggerConfig != null)
                            {
                                break;
                            }
                        }
                    }
                }
                // Fallback to the plain config when no plug-in supplied a family type.
                if (objLoggerConfig == null)
                {
                    objLoggerConfig = defaultLoggerConfig;
                }
                // The chosen object is loaded from the file again, because the plug-in's object
                // starts empty.
                DatabaseLock.AcquireWriterLock(LockTimeout);
                try
                {
                    objLoggerConfig.LoadXMLData(strFileName);
                }
                finally
                {
                    DatabaseLock.ReleaseWriterLock();
                }
            }

            return objLoggerConfig;
        }

        #endregion

        #region Add Methods

        /// <summary>
        /// Replaces the whole tree without saving the structure or raising events.
        /// </summary>
        public void AddPWObjectTree(PWObject rootnode)
        {
            Manager.Root = rootnode;
        }

        /// <summary>
        /// This method is responsible for adding a derived site.
        /// </summary>
        /// <param name="derivedSiteSkeleton">The derived site to add to the database.</param>
        /// <param name="objParentPWObject">The directory that the derived site is added to. It is also used to derive the phone number and logger type.</param>
        /// <returns></returns>
        public PWObject AddDerivedSite(DerivedSiteSkeleton derivedSiteSkeleton, PWObject objParentPWObject)
        {
            // Added with the event suppressed, so IsDerivedSite can be set before listeners hear
            // about the new site.
            string strName = derivedSiteSkeleton.Name;
            PWObject objPWDerivedSiteObject = AddPWObjectEx(strName, ObjectType.Site, objParentPWObject, false);
            if (objPWDerivedSiteObject != null)
                objPWDerivedSiteObject.IsDerivedSite = true;
            if (objPWDerivedSiteObject != null && OnAddPWObjectEventHandler != null)
            {
                OnAddPWObjectEventHandler(this, new PWObjectEventArgs(objPWDerivedSiteObject));
            }
            return objPWDerivedSiteObject;
        }

        /// <summary>
        /// Adds a site node from a config and copies phone, family, serial and site ID onto it. It
        /// throws when the site cannot be created and saves the structure when asked.
        /// </summary>
        private PWObject AddPWObject(LoggerConfig objCfg, ObjectType ePWObjectType, PWObject objParent, bool bUpdateFileList)
        {
            PWObject objSite = AddPWObject(objCfg.SiteName, ePWObjectType, objParent);
            if (objSite == null)
                throw new Exception("Failed to save site " + objCfg.SiteName);

            objSite.PhoneNumber = objCfg.PhoneNumber;
            objSite.LoggerFamily = objCfg.LoggerFamily;
            objSite.SerialNumber = objCfg.SerialNumber;
            objSite.SiteID = objCfg.SiteID;

            if (bUpdateFileList)
            {
                m_fileStructure.SaveFileStructure(DataBaseLocation, this);
            }
            return objSite;
        }

        /// <summary>
        /// Adds a node with the add event and saves the structure when bUpdateFileList is set.
        /// </summary>
        public PWObject AddPWObject(string strName, ObjectType ePWObjectType, PWObject objParentPWObject, bool bUpdateFileList)
        {
            PWObject objPWObject = AddPWObjectEx(strName, ePWObjectType, objParentPWObject, true);
            if (bUpdateFileList)
            {
                m_fileStructure.SaveFileStructure(DataBaseLocation, this);
            }
            return objPWObject;
        }

        /// <summary>
        /// Adds a node and raises the add event without saving the structure; callers save later.
        /// </summary>
        public PWObject AddPWObject(string strName, ObjectType ePWObjectType, PWObject objParentPWObject)
        {
            return AddPWObjectEx(strName, ePWObjectType, objParentPWObject, true);
        }

        /// <summary>
        /// Creates a node under the writer lock. Blank and illegal names throw. A missing database
        /// folder is offered for creation, and "No" leaves nothing added and returns null.
        /// DatabaseManager decides whether the type may go under the parent. Nodes of site level or
        /// below are matched against views, and the site's folder is created for types above
        /// Directory. The derived flag comes from the marker file. The add event follows after the
        /// lock is released.
        /// </summary>
        private PWObject AddPWObjectEx(string strName, ObjectType ePWObjectType,
            PWObject objParentPWObject, bool sendEventToInformClients)
        {
            bool blnResult = false;
            PWObject objPWObject = null;
            // Held across the folder checks and tree changes; released in finally, including after
            // the exceptions for bad names.
            DatabaseLock.AcquireWriterLock(LockTimeout); //Blocks until a lock is acquired.

            try
            {
                // The name is trimmed before the length check, so "   " counts as blank.
                if (strName.Trim().Length > 0)
                {
                    if (IsLegalPWObjectName(ref strName))
                    {
                        // blnResult also gates the add event at the end, so no event is raised
                        // when the database folder is missing and not created.
                        blnResult = Directory.Exists(m_strDataBaseLoc);
                        if (!blnResult && ModelessMessageBox.Show(
                            string.Format("{0}\n{1}. {2}", m_strDataBaseLoc, Language.srDataBaseLocationNotFound, Language.srCreate),
                             Language.srConfirm, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            blnResult = (Directory.CreateDirectory(m_strDataBaseLoc) != null);
                        }
                        if (blnResult)
                        {
                            // DatabaseManager's type rules decide, for example, which types may
                            // sit under a directory or under a site.
                            if (Manager.CanAddObject(objParentPWObject, ePWObjectType))
                            {
                                // A null parent makes the new node the root; see the assignment
                                // below.
                                objPWObject = Manager.CreatePWObject(strName, ePWObjectType, objParentPWObject);
                                if (objParentPWObject == null ||
                                    objPWObject != null)
                                {
                                    PWObject siteObject = null;
                                    // Values from Site upward are the site and its children, so
                                    // their site is tested against the views.
                                    if (ePWObjectType >= ObjectType.Site)
                                    {
                                        siteObject = GetAssociatedSite(objPWObject);

                                        if (FileStructure.RunViewMatch(m_Views, siteObject, false) && OnViewUpdateEventHandler != null)
                                        {
                                            OnViewUpdateEventHandler(this, new PWObjectEventArgs(siteObject));
                                        }
                                    }
                                    // Example: logging function "Flow" under site "S1" ensures
                                    // <database>\S1, and a new site "S2" ensures <database>\S2.
                                    // Directories and groups get no folder.
                                    string path = Path.Combine(m_strDataBaseLoc, siteObject != null ? siteObject.Name : strName);
                                    if ((ePWObjectType > ObjectType.Directory) && (!Directory.Exists(path)))
                                    {
                                        Directory.CreateDirectory(path);
                                    }

                                    // A node created without a parent becomes the new root.
                                    if (objPWObject != null && objParentPWObject == null)
                                    {
                                        Manager.Root = objPWObject;
                                    }
                                    // Hook for subclasses; the base class does nothing.
                                    AddDatabaseObject(objPWObject);
                                }
                                else if (objPWObject != null)
                                {
                                    ModelessMessageBox.Show(string.Format("{0} {1}", objPWObject.DataObjectTypeDesc,
                                        Language.srAlreadyExists), Language.srDatabaseError,
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                            else
                            {
                                ModelessMessageBox.Show(
                                    string.Format("{0} {1} {2} {3}", Language.srCannotAddA, ePWObjectType.ToString(),
                                    Language.srObjectToA, objParentPWObject.DataObjectType.ToString(), Language.srObject),
                                    Language.srDataError, MessageBoxButtons.OK, MessageBoxIcon.Error,
                                    MessageBoxDefaultButton.Button1);
                            }
                        }
                        // The marker file name comes from PWObject.GetDerivedSiteFileName, and its
                        // presence in the site folder sets IsDerivedSite.
                        if (objPWObject != null)
                        {
                            string filePath = Path.Combine(GetDirectoryPath(objPWObject), PWObject.GetDerivedSiteFileName(objPWObject.Name));
                            objPWObject.IsDerivedSite = File.Exists(filePath);
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format(Language.srNameContainsIllegalCharacters, ILLEGAL_CHARS));
                    }
                }
                else
                {
                    throw new Exception(Language.srCannotAddBlankSitename);
                }
            }
            finally
            {
                DatabaseLock.ReleaseWriterLock();
            }
            // Raised after the lock is released, and skipped for callers that announce the node
            // themselves, such as AddDerivedSite.
            if (sendEventToInformClients && objPWObject != null && blnResult && OnAddPWObjectEventHandler != null)
            {
                OnAddPWObjectEventHandler(this, new PWObjectEventArgs(objPWObject));
            }
            return objPWObject;
        }

        #endregion

        #region Remove Methods

        /// <summary>
        /// Removes the derived sites inside the subtree first, then the node itself with its
        /// removal event. For a site, the views are then matched in removal mode.
        /// </summary>
        public bool RemovePWObject(PWObject objPWObject)
        {
            // The second argument of Select asks for a search through the whole subtree.
            foreach (PWObject derivedSite in objPWObject.Select(delegate(PWObject pwObject) { return pwObject.IsDerivedSite; }, true))
            {
                this.RemovePWObject(derivedSite, true);
            }
            bool blnResult = RemovePWObject(objPWObject, true);

            // Sites are the only type matched against views after removal.
            if (objPWObject.DataObjectType == ObjectType.Site)
            {
                if (FileStructure.RunViewMatch(m_Views, objPWObject, true) && OnViewUpdateEventHandler != null)
                {
                    OnViewUpdateEventHandler(this, new PWObjectEventArgs(objPWObject));
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Removes a node, its children and their files under the writer lock. The root cannot be
        /// removed. OnRemovingPWObjectEventHandler fires first. Children go depth-first without
        /// events, stopping at the first failure. The file or folder to delete is chosen by type,
        /// and Manager.RemovePWObject removes the node with that path. The removal event fires for
        /// the top call only.
        /// </summary>
        private bool RemovePWObject(PWObject a_objPWObject, bool bFireEvent)
        {
            bool blnResult = false;

            DatabaseLock.AcquireWriterLock(LockTimeout);
            try
            {
                // The root is the lowest ObjectType, so everything else passes; the root gets the
                // error message.
                if (a_objPWObject.DataObjectType > ObjectType.Root)
                {
                    Cursor crTmp = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;

                    // Raised before anything is removed, so listeners still see the whole subtree.
                    if (OnRemovingPWObjectEventHandler != null) { OnRemovingPWObjectEventHandler(this, new PWObjectEventArgs(a_objPWObject)); }

                    blnResult = true;

                    // Index 0 is taken on each pass because a removed child leaves Children. A
                    // failed child removal ends the loop and leaves the parent in place.
                    while ((blnResult == true) && (a_objPWObject.Children.Count > 0))
                    {
                        blnResult = RemovePWObject((PWObject)a_objPWObject.Children[0], false);

                    }
                    if (blnResult == true)
                    {
                        // Stays empty for directories and groups, which have no file of their own.
                        string strFile = "";
                        switch (a_objPWObject.DataObjectType)
                        {
                            // A site is removed together with its whole folder.
                            case ObjectType.Site:
                                strFile = Path.Combine(m_strDataBaseLoc, a_objPWObject.Name.Trim());
                                break;
                            // When the data file is missing from the site folder and the site is a
                            // referenced virtual site, the file in the referenced parent's folder
                            // is used instead.
                            case ObjectType.LoggingFunction:
                                strFile = Path.Combine(GetSitePath(a_objPWObject), a_objPWObject.Name + DATA_FILE_EXT);
                                if (!File.Exists(strFile))
                                {
                                    PWObject parent = GetAssociatedSite(a_objPWObject);
                                    if (parent.IsReferenced)
                                    {
                                        strFile = Path.Combine(GetSitePath(parent.ReferencedParent), a_objPWObject.Name + DATA_FILE_EXT);
                                    }
                                }
                                break;
                            // The setup path uses the parent site's name; the virtual setup file
                            // is the fallback.
                            case ObjectType.Setup:
                                strFile = Path.Combine(GetSitePath(a_objPWObject), a_objPWObject.Parent.Name + SETUP_FILE_EXT);
                                if (!File.Exists(strFile))
                                {
                                    strFile = Path.Combine(GetSitePath(a_objPWObject), a_objPWObject.Parent.Name + VIRTUAL_SITE_EXT);
                                }
                                break;
                            // An event node shares the site's events file with other blocks, so
                            // just its block is removed and the file rewritten. A block that
                            // cannot be removed cancels the node removal.
                            case ObjectType.Event:
                                // EventDataType and Channel were stored on the node by
                                // LoadEventData and identify its block in the file.
                                EventDataBlockTypes eventDataType = a_objPWObject.CustomValues.ContainsKey("EventDataType") ? (EventDataBlockTypes)a_objPWObject.CustomValues["EventDataType"] : EventDataBlockTypes.Unknown;
                                string channel = a_objPWObject.CustomValues.ContainsKey("Channel") ? a_objPWObject.CustomValues["Channel"].ToString() : "";
                                EventData objEventData = GetEventData(a_objPWObject);
                                if (objEventData != null)
                                {
                                    if (objEventData.RemoveEventDataBlock(eventDataType, channel))
                                    {
                                        SetEventData(a_objPWObject, objEventData);
                                    }
                                    else
                                    {
                                        blnResult = false;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                        if (blnResult == true)
                        {
                            // The structure is saved when the removed node is a site or a
                            // container; removing a site's child does not change the saved tree.
                            if (Manager.RemovePWObject(a_objPWObject, strFile) && (a_objPWObject.DataObjectType <= ObjectType.Site))
                            {
                                m_fileStructure.SaveFileStructure(DataBaseLocation, this);
                            }

                            // '&' evaluates every operand, which gives the same result here as
                            // '&&'.
                            if ((OnRemovePWObjectEventHandler != null) & bFireEvent & blnResult)
                            {
                                OnRemovePWObjectEventHandler(this, new PWObjectEventArgs(a_objPWObject));
                            }
                        }
                    }
                    // The cursor is restored on the success path.
                    Cursor.Current = crTmp;
                }
                else
                {
                    ModelessMessageBox.Show(Language.srObjectCannotBeRemoved, Language.srDataError, MessageBoxButtons.OK,
                        MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
            finally
            {
                DatabaseLock.ReleaseWriterLock();
            }
            return blnResult;
        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Without the logged-data flag, only sites, directories and groups can be renamed this
        /// way; FormatLoggedDataType uses the private overload to rename logging nodes.
        /// </summary>
        public bool RenamePWObject(PWObject objPWObject, string strNewName)
        {
            return RenamePWObject(objPWObject, strNewName, false);
        }

        /// <summary>
        /// Renames a node under the writer lock. For a site it moves the folder and rewrites the
        /// Site ID in each file. It renames the setup, virtual and event files and updates the Site
        /// IDs in a referenced parent's files. The node is then re-keyed in the manager with
        /// rollback on failure, and the derived marker renamed. The rename event goes out on a
        /// thread-pool thread and views are rerun. Errors are shown and return false.
        /// </summary>
        private bool RenamePWObject(PWObject objPWObject, string strNewName, bool blnAllowLoggedData)
        {
            bool blnResult = false;
            DatabaseLock.AcquireWriterLock(LockTimeout);

            try
            {
                LoggerConfig objLoggerConfig = null;

                if (objPWObject.DataObjectType > ObjectType.Root)
                {
                    // Types above Site are files inside a site and need blnAllowLoggedData.
                    if ((blnAllowLoggedData) || (objPWObject.DataObjectType <= ObjectType.Site))
                    {
                        if (IsLegalPWObjectName(ref strNewName))
                        {
                            // Folder paths built from the names; they are compared
                            // case-insensitively below.
                            string strCurrentFilePath = Path.Combine(m_strDataBaseLoc, objPWObject.Name);
                            string strNewSiteFilePath = Path.Combine(m_strDataBaseLoc, strNewName);
                            // Sites, directories and groups are searched across the whole tree
                            // (null parent); other nodes only among their siblings.
                            PWObject parent = objPWObject.DataObjectType != ObjectType.Site &&
                                    objPWObject.DataObjectType != ObjectType.Directory &&
                                    objPWObject.DataObjectType != ObjectType.Group ?
                            objPWObject.Parent : null;
                            // The rename proceeds when no node has the new name or the name
                            // differs only in case: "site1" to "Site1" passes.
                            if (Manager.FindObject(strNewName, objPWObject.DataObjectType, parent, false) == null ||
                                strCurrentFilePath.ToUpper() == strNewSiteFilePath.ToUpper())
                            {

                                if (objPWObject.DataObjectType == ObjectType.Site)
                                {

                                    // A change of case alone leaves the folder and the files
                                    // untouched.
                                    if (strCurrentFilePath.ToUpper() != strNewSiteFilePath.ToUpper())
                                    {
                                        // First notice, with an empty old name, sent before the
                                        // folder moves; the second notice with the old name
                                        // follows after the rename.
                                        if (OnRenamePWObjectEventHandler != null) { OnRenamePWObjectEventHandler(this, new RenamePWObjectEventArgs(objPWObject, "")); }
                                        if (Directory.Exists(strCurrentFilePath))
                                        {
                                            Directory.Move(strCurrentFilePath, strNewSiteFilePath);
                                        }

                                        // These patterns cover every file kind that carries the
                                        // site name or Site ID.
                                        string[] drFiles = new string[]{
                                            "*" + EVENT_FILE_EXT,
                                            "*" + SETUP_FILE_EXT,
                                            "*" + VIRTUAL_SITE_EXT,
                                            "*" + DATA_FILE_EXT
                                        };

                                        foreach (string fileExt in drFiles)
                                        {
                                            foreach (string fileName in Directory.GetFiles(strNewSiteFilePath, fileExt))
                                            {
                                                XmlDocument objXMLDocument = new XmlDocument();
                                                objXMLDocument.Load(fileName);
                                                // The file is saved only when its first Site element
                                                // had the old ID.
                                                if (RenameProductDocument(objXMLDocument, strNewName, objPWObject.Name) > 0)
                                                    objXMLDocument.Save(fileName);

                                                // Both paths point into the renamed folder, so this
                                                // equals fileName.
                                                string strFileName = Path.Combine(strNewSiteFilePath, (new FileInfo(fileName)).Name);

                                                // Example: renaming "A" to "B" turns A.event.xml
                                                // into B.event.xml and A.setup.xml into B.setup.xml;
                                                // logging files keep their names and only their Site
                                                // ID changes.
                                                if (fileName.EndsWith(EVENT_FILE_EXT))
                                                    File.Move(strFileName, Path.Combine(strNewSiteFilePath, strNewName) + EVENT_FILE_EXT);

                                                // Tested before the plain setup suffix, because
                                                // ".virtual.setup.xml" also ends with ".setup.xml"
                                                // and would otherwise take the wrong name.
                                                if (fileName.EndsWith(VIRTUAL_SITE_EXT))
                                                {
                                                    string strRename = Path.Combine(strNewSiteFilePath, strNewName)
                                                                        + VIRTUAL_SITE_EXT;
                                                    File.Move(strFileName, strRename);
                                                    string currentName = objPWObject.Name;
                                                    // The new name is set just while
                                                    // CheckForVirtualConfig links the site, then
                                                    // restored, because the manager re-keying below must
                                                    // start from the old name.
                                                    objPWObject.Name = strNewName;
                                                    if (objPWObject.IsReferenced)
                                                    {
                                                        CheckForVirtualConfig(objPWObject, objPWObject.ReferencedParent.Name);
                                                    }
                                                    objPWObject.Name = currentName;
                                                }
                                                else if (fileName.EndsWith(SETUP_FILE_EXT))
                                                    File.Move(strFileName, Path.Combine(strNewSiteFilePath, strNewName) + SETUP_FILE_EXT);
                                            }
                                        }

                                        // Determining if a site has been virtually moved
                                        if (objPWObject.IsReferenced)
                                        {
                                            // For a referenced site, its virtual config is loaded
                                            // and given the new VirtualSiteName. It is saved after
                                            // the re-key.
                                            string strVirtualPath = GetVirtualPath(objPWObject);
                                            objLoggerConfig = GetConfigData(objPWObject, strVirtualPath, false);
                                            objLoggerConfig.VirtualSiteName = strNewName;
                                            // Data and event files in the referenced parent's
                                            // folder still name this site in their Site ID and are
                                            // rewritten.
                                            string[] arrExt = { "*" + DATA_FILE_EXT, "*" + EVENT_FILE_EXT };

                                            foreach (string ext in arrExt)
                                            {
                                                foreach (string strFile in EnumerateFiles(GetSitePath(objPWObject.ReferencedParent), ext))
                                                {
                                                    XmlDocument objXMLDocument = new XmlDocument();
                                                    objXMLDocument.Load(strFile);
                                                    if (RenameProductDocument(objXMLDocument, strNewName, objPWObject.Name) > 0)
                                                        objXMLDocument.Save(strFile);
                                                    objXMLDocument.RemoveAll();
                                                    objXMLDocument = null;
                                                }
                                            }
                                        }
                                        blnResult = true;
                                    }
                                    else
                                    {
                                        blnResult = true;
                                    }
                                }
                                else
                                {
                                    blnResult = true;
                                }

                                // Kept for the rollback, the derived-file rename and the rename
                                // event.
                                string strOldName = objPWObject.Name;
                                if (blnResult == true)
                                {
                                    // The node is removed from the manager and added back under
                                    // the new name, so the manager's name lookup follows the
                                    // rename.
                                    if (Manager.ObjectExists(objPWObject))
                                    {
                                        Manager.RemovePWObjectFromManager(objPWObject);
                                    }

                                    objPWObject.Name = strNewName;
                                    try
                                    {
                                        // On failure the old name is restored, the node is
                                        // re-added under it, and the exception goes to the outer
                                        // catch, which shows it and returns false.
                                        Manager.AddPWObjectToManager(objPWObject);
                                        if (objLoggerConfig != null)
                                        {
                                            // SetConfigData takes the writer lock again on this
                                            // thread, which ReaderWriterLock allows.
                                            this.SetConfigData(objLoggerConfig, true);
                                            objLoggerConfig.XMLDocument.RemoveAll();
                                        }
                                        m_fileStructure.SaveFileStructure(DataBaseLocation, this);
                                    }
                                    catch
                                    {
                                        if (Manager.ObjectExists(objPWObject))
                                        {
                                            Manager.RemovePWObjectFromManager(objPWObject);
                                        }

                                        objPWObject.Name = strOldName;
                                        Manager.AddPWObjectToManager(objPWObject);
                                        throw;
                                    }
                                }

                                // The derived-site marker file in the renamed folder is renamed to
                                // match the new site name.
                                if (blnResult && objPWObject.IsDerivedSite)
                                {
                                    string siteFolder = this.GetSitePath(objPWObject.Name);
                                    string oldFilePath = Path.Combine(siteFolder, PWObject.GetDerivedSiteFileName(strOldName));
                                    string newFilePath = Path.Combine(siteFolder, PWObject.GetDerivedSiteFileName(objPWObject.Name));
                                    File.Move(oldFilePath, newFilePath);
                                }

                                if (OnRenamePWObjectEventHandler != null &&
                                    blnResult)
                                {
                                    // The notice runs on a thread-pool thread, so handlers may run
                                    // after this method returns and without the database lock.
                                    ThreadPool.QueueUserWorkItem(delegate(object e)
                                    {
                                        var eventargs = new RenamePWObjectEventArgs(objPWObject, strOldName);
                                        OnRenamePWObjectEventHandler(this, eventargs);
                                    }
                                    );
                                }
                                // Sites are matched against views again under their new name.
                                if (objPWObject.DataObjectType == ObjectType.Site && FileStructure.RunViewMatch(m_Views, objPWObject, false) && OnViewUpdateEventHandler != null)
                                {
                                    OnViewUpdateEventHandler(this, new PWObjectEventArgs(objPWObject));
                                }
                            }
                            else
                            {
                                ModelessMessageBox.Show(string.Format("{0} {1}", objPWObject.DataObjectType.ToString(), Language.srAlreadyExists), Language.srDalleRex,
                                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format(Language.srNameContainsIllegalCharacters, ILLEGAL_CHARS));
                        }
                    }
                    else
                    {
                        ModelessMessageBox.Show(Language.srCannotBeRenamed, Language.srDataError,
                            MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                }
                else
                {
                    ModelessMessageBox.Show(Language.srCannotBeRenamed, Language.srDataError,
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
            catch (Exception ex)
            {
                blnResult = false;
                ModelessMessageBox.Show(ex.Message, Language.srDataError,
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            finally
            {
                DatabaseLock.ReleaseWriterLock();
                GC.Collect();
            }

            return blnResult;
        }

        /// <summary>
        /// Moves a site-level node without the virtual-move exception.
        /// </summary>
        public bool MovePWObject(PWObject objPWObject, PWObject objNewParent, bool bSendEvents)
        {
            return MovePWObject(objPWObject, objNewParent, bSendEvents, false);
        }

        /// <summary>
        /// Changes a node's parent under the writer lock. The node leaves its old parent's
        /// Children, its Parent is set to the new parent, and the structure is saved. With
        /// bSendEvents, a removal event and then an add event per node of the subtree are raised.
        /// OnMove follows after the lock is released. Files stay where they are, because site
        /// folders sit directly under the database location.
        /// </summary>
        public bool MovePWObject(PWObject objPWObject, PWObject objNewParent, bool bSendEvents, bool blnVirtualMove)
        {
            bool blnResult = false;
            DatabaseLock.AcquireWriterLock(LockTimeout);
            try
            {
                // A failed check shows a message naming the type of the new parent and returns
                // false.
                if (CanMoveObject(objPWObject, objNewParent, blnVirtualMove))
                {
                    // The node leaves its old parent first, so the removal event sees it detached.
                    objPWObject.Parent.Children.Remove(objPWObject);

                    if (bSendEvents)
                    {
                        if (OnRemovePWObjectEventHandler != null) { OnRemovePWObjectEventHandler(this, new PWObjectEventArgs(objPWObject)); }
                    }

                    objPWObject.Parent = objNewParent;

                    if (bSendEvents)
                    {
                        // SendAddPWObjectEvent returns null, so the walk announces every node in
                        // the moved subtree.
                        this.RecurseObjects(new RecurseObjectsHandler(SendAddPWObjectEvent), objPWObject);
                    }

                    // Saved on every successful move, so the structure file keeps the new parent.
                    m_fileStructure.SaveFileStructure(DataBaseLocation, this);
                    blnResult = true;
                }
                else
                {
                    ModelessMessageBox.Show(string.Format("{0} {1} {2} {3} {4}", Language.srCannotMoveA,
                           objPWObject, Language.srObjectToA, objNewParent.DataObjectType.ToString(), Language.srObject),
                           Language.srDataError, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
            finally
            {
                DatabaseLock.ReleaseWriterLock();
            }

            // Raised after the lock is released.
            if (this.OnMove != null && blnResult)
                this.OnMove(this, objPWObject, objNewParent);

            return blnResult;
        }

        /// <summary>
        /// With an empty type, only the "recurseloggeddata" command is sent.
        /// </summary>
        public static ArrayList RecurseLoggedData(IHostBI a_objHost, PWObject a_objPWObject, string strDestinationPlugInName)
        {
            return RecurseLoggedData(a_objHost, a_objPWObject, strDestinationPlugInName, "");
        }

        public static ArrayList RecurseLoggedData(IHostBI a_objHost, PWObject a_objPWObject, string strDestinationPlugInName, EventDataBlockTypes eType)
        {
            return RecurseLoggedData(a_objHost, a_objPWObject, strDestinationPlugInName, eType.ToString());
        }

        /// <summary>
        /// Sends logging data of a subtree to another plug-in through the host. "recurseloggeddata"
        /// is always sent; a non-empty type also sends "recurseeventsloggeddata". It returns null
        /// when a command fails, and otherwise the answers of the last command executed.
        /// </summary>
        public static ArrayList RecurseLoggedData(IHostBI a_objHost, PWObject a_objPWObject, string strDestinationPlugInName, string strEventDataBlockType)
        {
            EventDataBlockTypes eType = EventDataBlockTypes.Unknown;
            if (strEventDataBlockType.Length > 0)
            {
                // Parsed case-insensitively: "raingauge" and "RainGauge" give the same value. An
                // unknown name throws ArgumentException.
                eType = (EventDataBlockTypes)Enum.Parse(typeof(EventDataBlockTypes), strEventDataBlockType, true);
            }
            ArrayList arrParams = new ArrayList();
            arrParams.Add(a_objPWObject);
            arrParams.Add(strDestinationPlugInName);
            arrParams.Add(eType);

            ArrayList alRetPlugCmd = new ArrayList();
            // The parameter list is [node, destination plug-in, type], the shape Exec expects for
            // both commands.
            bool result = a_objHost.ExecuteReturn(new PlugCmd(null, "Database", "recurseloggeddata", arrParams), out alRetPlugCmd);

            // The second command runs only when the first succeeded, because && short-circuits.
            if (strEventDataBlockType != "")
            {
                result = result && a_objHost.ExecuteReturn(new PlugCmd(null, "Database", "recurseeventsloggeddata", arrParams), out alRetPlugCmd);
            }
            if (!result)
            {
                return null;
            }
            else
            {
                return alRetPlugCmd;
            }
        }

        /// <summary>
        /// RecurseObjects callback for "recurseloggeddata". It loads each logging node's data and
        /// sends it to the named plug-in as "sentloggeddata" with [function, node]. Returning null
        /// keeps the walk going over the whole subtree.
        /// </summary>
        private PWObject SendLoggedData(PWObject a_objPWObject, object a_strSourcePlugIn, bool bPWObjectStart)
        {
            string strSourcePlugIn = (string)a_strSourcePlugIn; // PlugCmd.ArgIn
            if (a_objPWObject.DataObjectType == ObjectType.LoggingFunction)
            {
                LoggingFunction objLoggingFunction = this.GetLoggedData(a_objPWObject);
                if (objLoggingFunction != null)
                {
                    ArrayList arrParams = new ArrayList();
                    arrParams.Add(objLoggingFunction);
                    arrParams.Add(a_objPWObject);
                    PlugCmd objPlugCmd = new PlugCmd(this, strSourcePlugIn, "sentloggeddata", arrParams);
                    m_objHost.Execute(objPlugCmd);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the channel part at the end of a node name. Trailing digits are cut first. Then,
        /// as long as the name ends in a digit followed by A or B, three characters are cut and the
        /// rest trimmed. The removed tail is returned trimmed. Example: "Flow 12" gives "12". For
        /// "Pump 3A" the first loop stops at 'A', the second cuts " 3A", and the result is "3A".
        /// </summary>
        public static string GetChannelNumberFromDescription(string strName)
        {
            string strChannelName = strName;
            // Trimming after each cut lets the space before the number go too, so "Flow 12" leaves
            // "Flow".
            while (strName.Length > 0 && char.IsDigit(strName[strName.Length - 1]))
            {
                strName = strName.Substring(0, strName.Length - 1).Trim();
            }

            // The three cut characters are the A/B letter, its digit and the character before
            // them, usually a space.
            while (strName.Length > 1 && char.IsDigit(strName[strName.Length - 2]) && (strName[strName.Length - 1].ToString().ToUpper() == "A" || strName[strName.Length - 1].ToString().ToUpper() == "B"))
            {
                strName = strName.Substring(0, strName.Length - 3).Trim();
            }
            // The channel is what was removed, taken from the original name by the remaining
            // length.
            return strChannelName.Substring(strName.Length).Trim();
        }
        /// <summary>
        /// RecurseObjects callback for "recurseeventsloggeddata"; arguments are [destination
        /// plug-in, type]. An event node's data becomes logging functions sent as "sentloggeddata".
        /// A plain series comes first. Rain gauge and overflow data add a 15-minute derived series,
        /// and rain gauge also adds a cumulative total in millimetres. It returns null to continue
        /// the walk.
        /// </summary>
        private PWObject SendEventsAsLoggedData(PWObject a_objPWObject, object a_alArguments, bool bPWObjectStart)
        {
            string strDestinationPlugIn = (string)(a_alArguments as ArrayList)[0];
            EventDataBlockTypes eType = (EventDataBlockTypes)(a_alArguments as ArrayList)[1];
            string strChannel = "";
            // For the Unknown type no channel is taken from the name, and the empty channel is
            // passed on.
            if (eType != EventDataBlockTypes.Unknown)
            {
                strChannel = DataBase.GetChannelNumberFromDescription(a_objPWObject.Name);
            }
            if (a_objPWObject.DataObjectType == ObjectType.Event)
            {
                EventData objEventData = GetEventData(a_objPWObject);
                LoggingFunction objLoggingFunction = null;
                if (objEventData != null)
                {
                    // The first series is built straight from the events of the chosen type and
                    // channel.
                    objLoggingFunction = objEventData.CreateNonDerivedLoggingFunction(eType, strChannel);
                    if (objLoggingFunction != null)
                    {
                        ArrayList arrParams = new ArrayList();
                        if (eType == EventDataBlockTypes.RainGauge)
                        {
                            objLoggingFunction.IsRainGauge = true;
                        }
                        arrParams.Add(objLoggingFunction);
                        arrParams.Add(a_objPWObject);
                        m_objHost.Execute(new PlugCmd(this, strDestinationPlugIn, "sentloggeddata", arrParams));
                    }
                    // These two types also get the 15-minute derived series.
                    if (eType == EventDataBlockTypes.RainGauge || eType == EventDataBlockTypes.Overflow)
                    {
                        // Rebuilds the events on a fixed 15-minute interval; the variable now
                        // holds this derived series.
                        objLoggingFunction = objEventData.CreateDerivedLoggingFunction(new TimeSpan(0, 15, 0), eType, strChannel);
                        if (objLoggingFunction != null)
                        {
                            ArrayList arrParams = new ArrayList();
                            arrParams.Add(objLoggingFunction);
                            arrParams.Add(a_objPWObject);
                            m_objHost.Execute(new PlugCmd(this, strDestinationPlugIn, "sentloggeddata", arrParams));
                        }
                        if (eType == EventDataBlockTypes.RainGauge && objLoggingFunction != null)
                        {
                            // The cumulative total is built from the derived 15-minute series and
                            // uses its interval.
                            LoggingFunction objLoggingFunctionTotal =
                                objLoggingFunction.CreateDerivedCumulativeTotalLoggingFunction(objLoggingFunction.DataInterval, DataUnitsEnum.mm);
                            ArrayList arrParams = new ArrayList();
                            arrParams.Add(objLoggingFunctionTotal);
                            arrParams.Add(a_objPWObject);
                            m_objHost.Execute(new PlugCmd(this, strDestinationPlugIn, "sentloggeddata", arrParams));
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the ID of the first Site element when it equals the old name and returns 1 for
        /// a change, 0 otherwise. Virtual so subclasses can rewrite other parts of a product file.
        /// </summary>
        protected virtual int RenameProductDocument(XmlDocument objXMLDocument, string strNewName, string strOldName)
        {
            int iReturnValue = 0;
            XmlNodeList objSites = objXMLDocument.GetElementsByTagName("Site");
            if (objSites.Count > 0)
            {
                XmlNode objSite = objSites[0];
                if (strOldName == objSite.Attributes["ID"].Value)
                {
                    objSite.Attributes["ID"].Value = strNewName;
                    iReturnValue = 1;
                }
            }
            return iReturnValue;
        }
        /// <summary>
        /// Called by AddPWObjectEx for each created node; the base class does nothing.
        /// </summary>
        protected virtual void AddDatabaseObject(PWObject objPWObject)
        {
        }

        #endregion

        #region Populate Database methods

        /// <summary>
        /// Trims the name in place through ref, so callers go on with the trimmed name, and returns
        /// false when it holds a character from ILLEGAL_CHARS. Example: " Site 1 " becomes "Site 1"
        /// and passes; "A:B" fails.
        /// </summary>
        public static bool IsLegalPWObjectName(ref string strName)
        {
            strName = strName.Trim();

            // The constant is copied into a char array for IndexOfAny.
            char[] illegalchars = new char[ILLEGAL_CHARS.Length];
            for (int i = 0; i < illegalchars.Length; i++)
            {
                illegalchars[i] = ILLEGAL_CHARS[i];
            }
            return (strName.IndexOfAny(illegalchars) < 0);
        }

        // Populate DalleRex with database tree objects
        public void PopulateData(bool bClearDatabase)
        {
            // Builds the tree from disk. A start event carries the first-time flag. The structure
            // file gives the tree, the views and the site list, and each site folder is scanned
            // for its files. After the finish event, the plug-ins get
            // "initialisedatabasefinished". The site ID settings are loaded, and the static
            // Initialising flag is cleared. Errors are shown and rethrown.
            try
            {
                if (OnBuildDatabaseStartEventHandler != null)
                    OnBuildDatabaseStartEventHandler(this, new DataBaseBuildEventArgs(m_bFirstTimeForPopulate));

                // bClearDatabase lets the loader start from an empty tree, as
                // SetNewDatabaseLocation asks for.
                var structureinfo = m_fileStructure.LoadFileStructure(bClearDatabase, Manager.Root, DataBaseLocation, this);
                // The loaded views replace the list held in memory.
                m_Views = structureinfo.Views;

                // Uses m_eSortType, which decides the order in which each site's files become
                // nodes.
                LoadSiteStructure(m_eSortType, structureinfo.Sites);

                m_bFirstTimeForPopulate = false;

                if (OnBuildDatabaseFinishEventHandler != null)
                    OnBuildDatabaseFinishEventHandler(this, new DataBaseBuildEventArgs(m_bFirstTimeForPopulate));

                // Post database intialisation to any plugins that require action on start
                PlugCmd objPlugCmd = new PlugCmd(this, "", "initialisedatabasefinished", null);
                // Sent to every plug-in (empty target) once the tree is built.
                this.m_objHost.Execute(objPlugCmd);

                // The setters raise their change events when the loaded values differ from the
                // current ones.
                LoadSiteIDProperties();

                // Static, so it is shared by every instance of the class.
                Initialising = false;
            }
            catch (Exception ex)
            {
                ModelessMessageBox.Show(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Links a real site with its virtual site. The virtual site is looked up across the tree.
        /// When missing, it is created next to the real site, under the same parent and with the
        /// real site's logger family. Both directions of the link are then set.
        /// </summary>
        public void CheckForVirtualConfig(PWObject objPWSiteObject, string a_strVirtualSiteName)
        {
            PWObject objVirtualSitePWObject = Manager.FindObject(a_strVirtualSiteName, ObjectType.Site, Manager.Root, false);
            // AddPWObject creates the site's folder and raises the add event.
            if (objVirtualSitePWObject == null)
            {
                objVirtualSitePWObject = this.AddPWObject(
                    a_strVirtualSiteName, ObjectType.Site, objPWSiteObject.Parent);
                objVirtualSitePWObject.LoggerFamily = objPWSiteObject.LoggerFamily;
            }

            // A repeated call adds the virtual site to ReferencedChildren again.
            objVirtualSitePWObject.ReferencedParent = objPWSiteObject;
            objPWSiteObject.ReferencedChildren.Add(objVirtualSitePWObject);
        }

        /// <summary>
        /// Marks a site as the main site and builds its virtual site in CustomValues. The virtual
        /// site's node is created directly, without a folder or an add event. Logging and event
        /// children whose stored site name equals the virtual site's name are moved under it
        /// without events.
        /// </summary>
        public void OriginalCheckForVirtualConfig(PWObject objPWSiteObject, string a_strVirtualSiteName)
        {
            // Sets or adds the "MainSite" value, so calling twice leaves a single entry.
            if (objPWSiteObject.CustomValues.ContainsKey("MainSite"))
            {
                objPWSiteObject.CustomValues["MainSite"] = objPWSiteObject.Name;
            }
            else
            {
                objPWSiteObject.CustomValues.Add("MainSite", objPWSiteObject.Name);
            }
            PWObject objVirtualSitePWObject = Manager.FindObject(a_strVirtualSiteName, ObjectType.Site, Manager.Root, false);
            if (objVirtualSitePWObject == null)
            {
                // PWObject.Create bypasses AddPWObjectEx, so no folder is created and no add event
                // is raised.
                objVirtualSitePWObject = PWObject.Create(ObjectType.Site, a_strVirtualSiteName,
                    objPWSiteObject.Parent);
            }
            // The virtual site records the real site's phone number, its own virtual flag, the
            // main site's name and the real folder path.
            objVirtualSitePWObject.CustomValues["PhoneNumber"] = objPWSiteObject.PhoneNumber;
            objVirtualSitePWObject.CustomValues["VirtualSite"] = true;
            objVirtualSitePWObject.CustomValues["MainSite"] = objPWSiteObject.Name;
            objVirtualSitePWObject.CustomValues["RealPath"] = this.GetSitePath(objPWSiteObject);
            // Moves are collected first and made after the loop, because each move removes a child
            // from the Children list being indexed.
            List<MovePWObjectDetails> movedetails = new List<MovePWObjectDetails>();
            for (int i = 0; i < objPWSiteObject.Children.Count; i++)
            {
                switch (((PWObject)objPWSiteObject.Children[i]).DataObjectType)
                {
                    case ObjectType.LoggingFunction:
                        LoggingFunction tLogFunc = GetLoggedData((PWObject)objPWSiteObject.Children[i]);
                        if (tLogFunc == null)
                            continue;

                        if (tLogFunc.SiteName == objVirtualSitePWObject.Name)
                        {
                            movedetails.Add(new MovePWObjectDetails(objVirtualSitePWObject, (PWObject)objPWSiteObject.Children[i]));
                        }
                        break;
                    case ObjectType.Event:
                        EventData objEventData = GetEventData((PWObject)objPWSiteObject.Children[i]);
                        if (objEventData.SiteName == objVirtualSitePWObject.Name)
                        {
                            movedetails.Add(new MovePWObjectDetails(objVirtualSitePWObject, (PWObject)objPWSiteObject.Children[i]));
                        }
                        break;
                }
            }
            // Virtual moves skip the site-level checks of CanMoveObject, and events are off.
            movedetails.ForEach(delegate(MovePWObjectDetails details)
            {
                this.MovePWObject(details.Child, details.Parent, false, true);
            }
            );

        }

        /// <summary>
        /// Pairs a node with the new parent it will be moved to.
        /// </summary>
        private class MovePWObjectDetails
        {
            private PWObject parent;
            private PWObject child;

            public MovePWObjectDetails(PWObject newParent, PWObject newchild)
            {
                this.parent = newParent;
                this.child = newchild;
            }

            public PWObject Parent { get { return this.parent; } }
            public PWObject Child { get { return this.child; } }
        }

        // Returns the next available site name
        public string GetNextAvailableSiteName()
        {
            // Returns the localized site prefix joined to the first index from 1 that has no
            // folder. Example: with folders "Site1" and "Site2" it returns "Site3". A missing
            // database folder gives index 1.
            int iSiteIndex = 1;
            if (Directory.Exists(m_strDataBaseLoc))
            {
                while (Directory.Exists(Path.Combine(m_strDataBaseLoc, Language.srSite + iSiteIndex.ToString())))
                {
                    iSiteIndex++;
                }
            }
            return Language.srSite + iSiteIndex.ToString();
        }

        /// <summary>
        /// Switches the database to another folder. A missing folder is created; an existing one
        /// becomes the process's current directory. The location is stored in the registry, and the
        /// backup plug-in is told with "updatedatabaselocation". The tree is rebuilt with a cleared
        /// database. The same location does nothing.
        /// </summary>
        public void SetNewDatabaseLocation(string a_strLocation)
        {
            // Set for the whole switch and cleared at the end, also when the location is unchanged
            // or an error is shown.
            Initialising = true;
            if (a_strLocation != this.DataBaseLocation)
            {
                string strError = "";
                if (!Directory.Exists(a_strLocation))
                {
                    try
                    {
                        Directory.CreateDirectory(a_strLocation);
                    }
                    catch (IOException ioEx)
                    {
                        strError = string.Format("{0} {1}", Language.srUnabkeToCreateDirectory, ioEx.ToString());
                    }
                }
                else
                {
                    // Sets the current directory for the whole process.
                    Directory.SetCurrentDirectory(a_strLocation);
                }

                if (strError == "")
                {
                    // The location read back from the registry becomes the active one.
                    m_strDataBaseLoc = RegSetDataBaseLocation(RegDir, a_strLocation);

                    // Notify plug-ins of database location change.
                    PlugCmd objPlugCmd = new PlugCmd(null, "AutomaticBackup", "updatedatabaselocation", true);
                    // Addressed to the "AutomaticBackup" plug-in; the argument is true.
                    this.m_objHost.Execute(objPlugCmd);

                    // The tree is rebuilt from the new folder.
                    PopulateData(true);
                }
                else
                {
                    ModelessMessageBox.Show(strError, Language.srDatabaseError,
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
            Initialising = false;
        }

        /// <summary>
        /// Gets a date range through the host's "getdaterange" command. The outputs start from a
        /// wide default range. When the command runs, Exec has filled the same DateRangeInfo
        /// object, and its times are copied out. The return value is the object's Valid flag.
        /// </summary>
        public static bool GetDateRange(PWObject a_objPWObject, ObjectType eObjectType,
            ref DateTime dtStart, ref DateTime dtEnd, IHostBI a_objHost)
        {
            // Wide defaults are returned when the command fails.
            dtStart = new DateTime(1970, 1, 1);
            dtEnd = new DateTime(2099, 1, 1);

            DateRangeInfo dtRangeInfo = new DateRangeInfo();
            dtRangeInfo.ObjectType = eObjectType;

            ArrayList arrParams = new ArrayList();
            arrParams.Add(a_objPWObject);
            arrParams.Add(dtRangeInfo);
            // Exec writes into the DateRangeInfo passed in the list, so the results are read from
            // that object, not from the answers.
            if (a_objHost.ExecuteReturn(new PlugCmd(null, "DataBase", "getdaterange", arrParams), out arrParams))
            {
                dtStart = dtRangeInfo.StartTime;
                dtEnd = dtRangeInfo.EndTime;
            }
            return dtRangeInfo.Valid;
        }

        /// <summary>
        /// Walks the subtree and widens the range with each logging function or event of the chosen
        /// type. It returns whether one was found; when none is, the start stays later than the
        /// end.
        /// </summary>
        public bool GetDateRange(PWObject a_objPWObject, ObjectType eObjectType, ref DateTime dtStart, ref DateTime dtEnd)
        {
            DateRangeInfo dtRangeInfo = new DateRangeInfo();
            dtRangeInfo.ObjectType = eObjectType;
            // The start begins late and the end early, so the first file found replaces both.
            dtRangeInfo.StartTime = new DateTime(2099, 1, 1);
            dtRangeInfo.EndTime = new DateTime(1970, 1, 1);

            RecurseObjects(new RecurseObjectsHandler(CompareDate), a_objPWObject, dtRangeInfo);
            dtStart = dtRangeInfo.StartTime;
            dtEnd = dtRangeInfo.EndTime;

            return dtRangeInfo.Valid;
        }

        #endregion

        #region PWObject Methods

        /// <summary>
        /// Real move, with the site-level rules.
        /// </summary>
        public bool CanMoveObject(PWObject objPWObject, PWObject objNewParentPWObject)
        {
            return CanMoveObject(objPWObject, objNewParentPWObject, false);
        }

        /// <summary>
        /// A virtual move needs only the manager's rule for the new parent. A real move also needs
        /// a node above the root and at most site level, that is a directory, group or site, and a
        /// parent different from the current one.
        /// </summary>
        public bool CanMoveObject(PWObject objPWObject, PWObject objNewParentPWObject, bool blnVirtualMove)
        {
            bool blnIsLegalMove = Manager.CanAddObject(objNewParentPWObject, objPWObject.DataObjectType);

            // Used by the virtual-site moves in OriginalCheckForVirtualConfig, which move logging
            // and event nodes.
            if (blnVirtualMove)
                return blnIsLegalMove;

            // Logging and event nodes cannot be moved this way.
            return ((objPWObject.DataObjectType > ObjectType.Root)
                && (objPWObject.DataObjectType <= ObjectType.Site)
                // Added Directory move
                && blnIsLegalMove
                && (objPWObject.Parent != objNewParentPWObject));
        }

        /// <summary>
        /// RecurseObjects stops at the first non-null return, so the walk ends at the first logging
        /// node.
        /// </summary>
        public bool ContainsLoggingFunctions(PWObject objPWObject)
        {
            return this.RecurseObjects(new RecurseObjectsHandler(FindFirstLoggingFunction), objPWObject) != null;
        }

        /// <summary>
        /// Asks through the host. The answer is the ArgOut of the first returned command, which
        /// Exec sets from the instance method.
        /// </summary>
        public static bool ContainsLoggingFunctions(PWObject a_objPWObject, IHostBI a_objHost)
        {
            PlugCmd objPlugCmd = new PlugCmd(null, "DataBase", "containsloggingfunctions", a_objPWObject);
            ArrayList arrRetObjects = new ArrayList();
            bool blnExecuted = a_objHost.ExecuteReturn(objPlugCmd, out arrRetObjects);
            // Reads the first answer; the result is false when the command did not run.
            PlugCmd tPlugCmd = (PlugCmd)arrRetObjects[0];
            return blnExecuted && (bool)tPlugCmd.ArgOut;
        }

        public bool ContainsSites(PWObject objPWObject)
        {
            return this.RecurseObjects(new RecurseObjectsHandler(FindFirstSite), objPWObject) != null;
        }

        public static bool ContainsSites(PWObject a_objPWObject, IHostBI a_objHost)
        {
            PlugCmd objPlugCmd = new PlugCmd(null, "DataBase", "containssites", a_objPWObject);
            ArrayList arrRetObjects = new ArrayList();
            bool blnExecuted = a_objHost.ExecuteReturn(objPlugCmd, out arrRetObjects);
            PlugCmd tPlugCmd = (PlugCmd)arrRetObjects[0];
            return blnExecuted && (bool)tPlugCmd.ArgOut;

        }

        public bool ContainsEvents(PWObject objPWObject)
        {
            return this.RecurseObjects(new RecurseObjectsHandler(FindFirstEvent), objPWObject) != null;
        }

        public static bool ContainsEvents(PWObject a_objPWObject, IHostBI a_objHost)
        {
            PlugCmd objPlugCmd = new PlugCmd(null, "DataBase", "containsevents", a_objPWObject);
            ArrayList arrRetObjects = new ArrayList();
            bool blnExecuted = a_objHost.ExecuteReturn(objPlugCmd, out arrRetObjects);
            PlugCmd tPlugCmd = (PlugCmd)arrRetObjects[0];
            return blnExecuted && (bool)tPlugCmd.ArgOut;
        }

        public bool ContainsConfig(PWObject objPWObject)
        {
            return this.RecurseObjects(new RecurseObjectsHandler(FindFirstConfig), objPWObject) != null;
        }

        public static bool ContainsConfig(PWObject a_objPWObject, IHostBI a_objHost)
        {
            PlugCmd objPlugCmd = new PlugCmd(null, "DataBase", "containsconfig", a_objPWObject);
            ArrayList arrRetObjects = new ArrayList();
            bool blnExecuted = a_objHost.ExecuteReturn(objPlugCmd, out arrRetObjects);
            PlugCmd tPlugCmd = (PlugCmd)arrRetObjects[0];
            return blnExecuted && (bool)tPlugCmd.ArgOut;
        }

        /// <summary>
        /// Stores the mask and its enabled flag in the ConfigFile of the database folder.
        /// ApplyProperties calls it after a possible relocation, so it writes to the new folder.
        /// </summary>
        private void SaveSiteIDProperties()
        {
            var config = new ConfigFile(DataBaseLocation);

            config.SetString(SITEID_ELEMENTNAME, SITEIDMASK_ATTRIBUTENAME, SiteIDMask);
            config.SetBoolean(SITEID_ELEMENTNAME, SITEIDMASKENABLED_ATTRIBUTENAME, IsSiteIDMaskEnabled);
        }

        /// <summary>
        /// Missing entries give an empty mask and a disabled flag.
        /// </summary>
        private void LoadSiteIDProperties()
        {
            var config = new ConfigFile(DataBaseLocation);

            // Assigned through the properties, so change events are raised for values that differ.
            SiteIDMask = config.GetString(SITEID_ELEMENTNAME, SITEIDMASK_ATTRIBUTENAME, string.Empty);
            IsSiteIDMaskEnabled = config.GetBoolean(SITEID_ELEMENTNAME, SITEIDMASKENABLED_ATTRIBUTENAME, false);
        }

        #endregion

        #region Delegate or Search Database Methods

        /// <summary>
        /// RecurseObjects callback. It returns null, so the whole subtree is announced node by
        /// node.
        /// </summary>
        internal PWObject SendAddPWObjectEvent(PWObject a_objPWObject, object a_objDummy, bool bPWObjectStart)
        {
            if (OnAddPWObjectEventHandler != null)
            {
                OnAddPWObjectEventHandler(this, new PWObjectEventArgs(a_objPWObject));
            }

            return null;
        }

        /// <summary>
        /// Thin wrappers over DatabaseManager.FindObject; with bCreateIfDoesntExist a missing node
        /// is created.
        /// </summary>
        public PWObject FindObject(string strName, ObjectType eObjectType,
            PWObject a_objParentPWObject, bool bCreateIfDoesntExist)
        {
            return Manager.FindObject(strName, eObjectType, a_objParentPWObject, bCreateIfDoesntExist);
        }

        public PWObject FindObject(string strName, ObjectType eObjectType,
            PWObject a_objParentPWObject, bool bCreateIfDoesntExist, string strPath)
        {
            return Manager.FindObject(strName, eObjectType, a_objParentPWObject, bCreateIfDoesntExist, strPath);
        }


        /// <summary>
        /// RecurseObjects callback for GetDateRange. For logging nodes it widens the range with the
        /// file's DataStart and DataFinish. For event nodes it loads the site's events file. Typed
        /// nodes use their block's first and last entry times, after which the end is set to the
        /// last read-back of the system block. A plain events node uses the file's start and end
        /// dates. It returns null to visit the whole subtree.
        /// </summary>
        private PWObject CompareDate(PWObject a_objPWObject, object a_objDateTimeRange, bool bPWObjectStart)
        {
            DateRangeInfo dtRangeInfo = a_objDateTimeRange as DateRangeInfo;
            if (a_objPWObject.DataObjectType == ObjectType.LoggingFunction && dtRangeInfo.ObjectType == ObjectType.LoggingFunction)
            {
                LoggingFunction loggingFunction = GetLoggedData(a_objPWObject);
                if (loggingFunction != null)
                {
                    if (loggingFunction.DataStart < dtRangeInfo.StartTime)
                    {
                        dtRangeInfo.Valid = true;
                        dtRangeInfo.StartTime = loggingFunction.DataStart;
                    }

                    if (loggingFunction.DataFinish > dtRangeInfo.EndTime)
                    {
                        dtRangeInfo.Valid = true;
                        dtRangeInfo.EndTime = loggingFunction.DataFinish;
                    }
                }
            }
            else if (a_objPWObject.DataObjectType == ObjectType.Event && dtRangeInfo.ObjectType == ObjectType.Event)
            {
                // Nodes without a stored type count as plain Events.
                EventDataBlockTypes eventDataType = a_objPWObject.CustomValues.ContainsKey("EventDataType") ? (EventDataBlockTypes)a_objPWObject.CustomValues["EventDataType"] : EventDataBlockTypes.Events;
                string channel = a_objPWObject.CustomValues.ContainsKey("Channel") ? (string)a_objPWObject.CustomValues["Channel"] : "";
                // The events file is read through the parent site.
                EventData objEventData = GetEventData(a_objPWObject.Parent, EventDataBlockTypes.Events);

                EventDataBlock eventDataBlock = null;
                if (eventDataType != EventDataBlockTypes.Events && objEventData != null)
                {
                    eventDataBlock = objEventData.GetEventDataBlock(eventDataType, channel);
                }
                if (objEventData != null)
                {
                    if (eventDataBlock != null)
                    {
                        // Takes the first entry as the earliest and the last as the latest, so
                        // entries are expected in time order.
                        if (eventDataBlock.EventDataEntries[0].EventTime < dtRangeInfo.StartTime)
                        {
                            dtRangeInfo.Valid = true;
                            dtRangeInfo.StartTime = eventDataBlock.EventDataEntries[0].EventTime;
                        }
                        if (eventDataBlock.EventDataEntries[eventDataBlock.EventDataEntries.Count - 1].EventTime > dtRangeInfo.EndTime)
                        {
                            dtRangeInfo.Valid = true;
                            dtRangeInfo.EndTime = eventDataBlock.EventDataEntries[eventDataBlock.EventDataEntries.Count - 1].EventTime;
                        }
                        // The system block has type Unknown and an empty channel.
                        EventDataBlock eventDataBlockSystem = objEventData.GetEventDataBlock(EventDataBlockTypes.Unknown, "");
                        if (eventDataBlockSystem != null)
                        {
                            SystemEventEntry systemEventEntry = eventDataBlockSystem.GetLastReadBack();
                            if (systemEventEntry != null)
                            {
                                // The last read-back replaces the end even when it is earlier, and
                                // Valid is not changed.
                                dtRangeInfo.EndTime = systemEventEntry.EventTime;
                            }
                        }
                    }
                    else
                    {
                        // A plain events node, or a typed node without its block, uses the file's
                        // whole span.
                        if (objEventData.StartDate < dtRangeInfo.StartTime)
                        {
                            dtRangeInfo.Valid = true;
                            dtRangeInfo.StartTime = objEventData.StartDate;
                        }
                        if (objEventData.EndDate > dtRangeInfo.EndTime)
                        {
                            dtRangeInfo.Valid = true;
                            dtRangeInfo.EndTime = objEventData.EndDate;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// RecurseObjects callback that merges a node from another DataBase. The parent is looked
        /// up here by name, type and path, with the root kept as it is. The node is found or
        /// created, and for sites the folder is copied from the other database's location into this
        /// one. It returns null to continue.
        /// </summary>
        private PWObject MergeObject(PWObject a_objPWObject, object a_objDatabase, bool bPWObjectStart)
        {
            DataBase objTmpDatabase = (DataBase)a_objDatabase;
            PWObject parent = a_objPWObject.Parent;
            if (parent != null)
            {
                if (parent.DataObjectType != ObjectType.Root)
                {
                    // Path narrows the lookup, so equal names in different directories stay apart.
                    parent = Manager.FindObject(a_objPWObject.Parent.Name, a_objPWObject.Parent.DataObjectType, null, false, a_objPWObject.Parent.Path);
                }
                if (Manager.FindObject(a_objPWObject.Name, a_objPWObject.DataObjectType, parent, true, a_objPWObject.Path) != null
                    && a_objPWObject.DataObjectType == ObjectType.Site)
                {
                    // The folder copy happens when the lookup returns a node and the node is a
                    // site.
                    Valmebex.Utilities.FileUtilities.DirectoryCopy(Path.Combine(objTmpDatabase.DataBaseLocation, a_objPWObject.Name), m_strDataBaseLoc);
                }
            }

            return null;
        }

        /// <summary>
        /// RecurseObjects callbacks: return the node to stop the walk at the first match of the
        /// type, or null to go on.
        /// </summary>
        private PWObject FindFirstLoggingFunction(PWObject a_objPWObject, object a_objDummy, bool bPWObjectStart)
        {
            if (a_objPWObject.DataObjectType == ObjectType.LoggingFunction)
            {
                return a_objPWObject;
            }
            else
            {
                return null;
            }
        }

        private PWObject FindFirstSite(PWObject a_objPWObject, object a_objDummy, bool bPWObjectStart)
        {
            if (a_objPWObject.DataObjectType == ObjectType.Site)
            {
                return a_objPWObject;
            }
            else
            {
                return null;
            }
        }

        private PWObject FindFirstEvent(PWObject a_objPWObject, object a_objDummy, bool bPWObjectStart)
        {
            if (a_objPWObject.DataObjectType == ObjectType.Event)
            {
                return a_objPWObject;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Matches a Setup node, or a node whose config (loaded without auto-detect) names it as
        /// its site or its virtual site.
        /// </summary>
        private PWObject FindFirstConfig(PWObject a_objPWObject, object a_objDummy, bool bPWObjectStart)
        {
            if (a_objPWObject.DataObjectType == ObjectType.Setup)
            {
                return a_objPWObject;
            }
            else
            {
                // Loading a config can throw LoggedConfigException for an unreadable file, which
                // stops the walk.
                LoggerConfig objLoggerConfig = GetConfigData(a_objPWObject, false);
                if (objLoggerConfig != null)
                {
                    if (a_objPWObject.Name == objLoggerConfig.SiteName)
                    {
                        return a_objPWObject;
                    }
                    else if (a_objPWObject.Name == objLoggerConfig.VirtualSiteName)
                    {
                        return a_objPWObject;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Creates the child nodes of one site from its folder. Every "*.xml" file is sorted and
        /// then handled by suffix. Data files become logging nodes. Setup files become a Setup node
        /// and may link a virtual site. Event files become event nodes, and the derived-site marker
        /// sets the flag. It returns null.
        /// </summary>
        private PWObject LoadSiteChildren(PWObject a_objSitePWObject, object objSortType)
        {
            if (a_objSitePWObject.DataObjectType == ObjectType.Site)
            {
                NodeSortType eSortType = (NodeSortType)objSortType;
                // A missing folder is reported, and the site keeps no children.
                if (!Directory.Exists(Path.Combine(m_strDataBaseLoc, a_objSitePWObject.Name)))
                {
                    ModelessMessageBox.Show(string.Format("{0} ({1})", Language.srDataBaseCorrupt, a_objSitePWObject.Name),
                        Language.srError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                if (Directory.Exists(Path.Combine(m_strDataBaseLoc, a_objSitePWObject.Name)))
                {
                    // Top folder only.
                    string[] files = Directory.GetFiles(Path.Combine(m_strDataBaseLoc, a_objSitePWObject.Name), @"*.xml");
                    DataFile[] filelist = new DataFile[files.Length];
                    for (int i = 0; i < files.Length; i++)
                    {
                        filelist[i] = new DataFile(files[i], eSortType);
                    }
                    // With the Extension sort, files go in descending order of the text after the
                    // first dot. "S1.virtual.setup.xml" and "S1.setup.xml" come before
                    // "Flow.log.xml", which comes before "S1.event.xml". Setup files therefore
                    // link virtual sites before data files need those links.
                    Array.Sort(filelist);
                    foreach (DataFile df in filelist)
                    {
                        string strFile = df.FileName;
                        string strFileName = Path.GetFileName(strFile);
                        // Suffixes are compared case-insensitively. A virtual setup file also ends
                        // with ".setup.xml" and takes the setup branch.
                        if (strFile.ToLower().EndsWith(DATA_FILE_EXT.ToLower()))
                        {
                            LoadLoggedData(strFile, strFileName, a_objSitePWObject);
                        }
                        else if (strFile.ToLower().EndsWith(SETUP_FILE_EXT.ToLower()))
                        {
                            // The first free name is used: Config, then Config1, Config2, and so
                            // on.
                            string description = Language.srConfig;

                            int i = 0;
                            while (Manager.FindObject(description, ObjectType.Setup, a_objSitePWObject, false) != null)
                            {
                                i++;
                                description = Language.srConfig + i.ToString();
                            }
                            // Created directly with PWObject.Create, without a folder check or an
                            // add event.
                            PWObject objConfig = PWObject.Create(ObjectType.Setup, description, a_objSitePWObject, false);
                            objConfig.Location = strFile;
                            // Reads the file for a virtual-site entry and links the virtual site.
                            LoadSetup(strFile, a_objSitePWObject);
                        }
                        else if (strFile.ToLower().EndsWith(EVENT_FILE_EXT.ToLower()))
                        {
                            // Up to three numbered names are tried for a site with several events
                            // files.
                            string description = m_strEventsDescription;
                            int i = 0;
                            bool wasThereError = false;
                            while (Manager.FindObject(description, ObjectType.Event, a_objSitePWObject, false) != null)
                            {
                                i++;
                                description = m_strEventsDescription + i.ToString();
                                // After three suffixes the site is reported and its remaining
                                // files are skipped.
                                if (i > 3)
                                {
                                    wasThereError = true;
                                    break;
                                }
                            }
                            if (wasThereError)
                            {
                                System.Windows.Forms.MessageBox.Show("Something wrong with the structure for this site database:  " + a_objSitePWObject.Name + ". Please check!");
                                return null;
                            }
                            LoadEventData(strFile, a_objSitePWObject, description);
                        }
                        else if (strFile.ToLower().EndsWith(DERIVEDSITE_EXT.ToLower()))
                        {
                            // The marker file only sets the flag; it gets no node.
                            a_objSitePWObject.IsDerivedSite = true;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Streams the setup file up to the first "virtualsite" element, matched
        /// case-insensitively, and reads its HasVirtualSite flag and Name. The virtual site is
        /// linked when the flag is true.
        /// </summary>
        private void LoadSetup(string filename, PWObject sitePW)
        {
            FileStream inStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);

            XmlReaderSettings settings = new XmlReaderSettings();
            // Character checks are off, so files with characters XML does not allow can still be
            // read.
            settings.CheckCharacters = false;
            settings.IgnoreComments = true;
            XmlReader xReader = XmlReader.Create(inStream, settings);
            string siteName = "";
            bool hasVirtualSite = false;
            try
            {
                while (xReader.Read())
                {
                    if (xReader.NodeType == XmlNodeType.Element
                        && xReader.Name.ToLower() == "virtualsite")
                    {
                        hasVirtualSite = Boolean.Parse(xReader.GetAttribute("HasVirtualSite"));
                        siteName = xReader.GetAttribute("Name");
                        // Stops at the first match instead of reading the whole file.
                        break;// Important to increase performance
                    }
                }
            }
            finally
            {
                xReader.Close();
                inStream.Close();
            }
            // The link is made after the reader and the stream are closed.
            if (hasVirtualSite)
            {
                CheckForVirtualConfig(sitePW, siteName);
            }
        }

        /// <summary>
        /// Adds the logging function node for a data file of the site.
        /// </summary>
        /// <param name="fullPath">Full path of the data file</param>
        /// <param name="filename">File name of the data file</param>
        /// <param name="sitePW">The site the data file belongs to</param>
        private void LoadLoggedData(string fullPath, string filename, PWObject sitePW)
        {
            // The node name is the file name without ".log.xml": "Flow 1.log.xml" gives "Flow 1".
            string description = filename.Substring(0, filename.Length - DataBase.DATA_FILE_EXT.Length);
            if (fullPath.ToLower().StartsWith(Language.sr24Hour.ToLower()))
            {
                description = filename.Replace(Language.sr24Hour, Language.sr1Day);
                File.Copy(fullPath, Path.Combine(Path.GetDirectoryName(fullPath), filename), true);
                File.Delete(fullPath);
            }
            PWObject dataobject;
            // A site with referenced children may hold data that belongs to one of its virtual
            // sites. The first Site element's ID picks the virtual site to hang the node under,
            // and the real site is used when no virtual site has that name.
            if (sitePW.HasReferencedChildren)
            {
                FileStream inStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader dataReader = XmlReader.Create(inStream);
                bool blnSiteNotFound = true;
                string siteName = "";
                // Reading stops at the first Site element.
                while (blnSiteNotFound && dataReader.Read())
                {
                    if (dataReader.NodeType == XmlNodeType.Element)
                    {
                        if (dataReader.Name == "Site")
                        {
                            siteName = dataReader.GetAttribute("ID");
                            blnSiteNotFound = false;
                        }
                    }
                }
                dataReader.Close();
                inStream.Close();
                PWObject tmpparent = sitePW.ReferencedChildren.Find(delegate(PWObject pw) { return pw.Name == siteName; });
                if (tmpparent != null)
                {
                    dataobject = PWObject.Create(ObjectType.LoggingFunction, description, tmpparent, false);
                }
                else
                {
                    dataobject = PWObject.Create(ObjectType.LoggingFunction, description, sitePW, false);
                }
            }
            else
            {
                dataobject = PWObject.Create(ObjectType.LoggingFunction, description, sitePW, false);
            }
            // Location keeps the full path of the file behind the node.
            dataobject.Location = fullPath;
        }

        /// <summary>
        /// Creates or updates one event node per block in the file. A block of type Unknown uses
        /// the plain description. Other types use "&lt;type description&gt; &lt;description&gt;
        /// &lt;channel&gt;", for example "Rain Gauge Events 2". Each node receives EventDataType
        /// and Channel in CustomValues, which removal, date ranges and pruning read back.
        /// </summary>
        public void LoadEventData(string filename, PWObject objPWSiteObject, string strDescription)
        {
            string strChannel = "";
            EventData objEventData = GetEventData(filename);
            if (objEventData != null)
            {
                foreach (EventDataBlock eventDataBlock in objEventData.EventDataBlocks)
                {
                    string strObjNodeDescription = "";
                    // The channel is read for both kinds of block; a block without one gets an
                    // empty channel.
                    if (eventDataBlock.Type == EventDataBlockTypes.Unknown)
                    {
                        strChannel = eventDataBlock.ExtraParameters.ContainsKey("Channel") ? eventDataBlock.ExtraParameters["Channel"] : "";
                        strObjNodeDescription = strDescription;
                    }
                    else
                    {
                        strChannel = eventDataBlock.ExtraParameters.ContainsKey("Channel") ? eventDataBlock.ExtraParameters["Channel"] : "";
                        strObjNodeDescription = String.Format("{0} {1} {2}", eventDataBlock.TypeDescription, strDescription, strChannel);
                    }
                    // Existing nodes are reused, so reloading after a save adds no duplicates.
                    PWObject objPWEventObject = FindObject(strObjNodeDescription, ObjectType.Event, objPWSiteObject, false);
                    if (objPWEventObject == null)
                    {
                        objPWEventObject = AddPWObject(strObjNodeDescription, ObjectType.Event, objPWSiteObject, false);
                    }
                    if (objPWEventObject != null)
                    {
                        // Set on both new and existing nodes, so they match the file after each
                        // reload.
                        objPWEventObject.CustomValues["EventDataType"] = eventDataBlock.Type;
                        objPWEventObject.CustomValues["Channel"] = strChannel;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the children of each site in the order of the loaded site list.
        /// </summary>
        private void LoadSiteStructure(NodeSortType eSortType, List<PWObject> sites)
        {
            sites.ForEach(delegate(PWObject site) { LoadSiteChildren(site, eSortType); });
        }

        #endregion

        /// <summary>
        /// With no start node the walk begins at the root.
        /// </summary>
        public PWObject RecurseObjects(RecurseObjectsHandler OnRecurseObjectsHandler)
        {
            return RecurseObjects(OnRecurseObjectsHandler, null, null, false);
        }
        public PWObject RecurseObjects(RecurseObjectsHandler OnRecurseObjectsHandler, PWObject a_objPWObject)
        {
            return RecurseObjects(OnRecurseObjectsHandler, a_objPWObject, null, false);
        }
        public PWObject RecurseObjects(RecurseObjectsHandler OnRecurseObjectsHandler, object a_objData)
        {
            return RecurseObjects(OnRecurseObjectsHandler, null, a_objData, false);
        }

        public PWObject RecurseObjects(RecurseObjectsHandler OnRecurseObjectsHandler, PWObject a_objPWObject, object a_objData)
        {
            return RecurseObjects(OnRecurseObjectsHandler, a_objPWObject, a_objData, false);
        }

        /// <summary>
        /// Pre-order walk with early exit. The handler first sees the node with true. A non-null
        /// result stops the whole walk and is returned. Otherwise the children are walked in order,
        /// and with bDelegateStartAndEnd the handler sees the node again with false after its
        /// children. Example: FindFirstSite from the root returns the first site in depth-first
        /// order.
        /// </summary>
        public PWObject RecurseObjects(RecurseObjectsHandler OnRecurseObjectsHandler, PWObject a_objPWObject, object a_objData, bool bDelegateStartAndEnd)
        {
            PWObject objReturnPWObject = null;
            // A null start means the root.
            if (a_objPWObject == null)
            {
                a_objPWObject = Manager.Root;
            }

            objReturnPWObject = OnRecurseObjectsHandler(a_objPWObject, a_objData, true);
            // A result from the node itself skips its children.
            if (objReturnPWObject == null)
            {
                foreach (PWObject objPWObject in a_objPWObject.Children)
                {
                    objReturnPWObject = RecurseObjects(OnRecurseObjectsHandler, objPWObject, a_objData, bDelegateStartAndEnd);
                    if (objReturnPWObject != null)
                    {
                        break;
                    }
                }
            }
            // The closing call is made only when nothing was found in this subtree; '&' evaluates
            // both sides with the same result as '&&'.
            if (objReturnPWObject == null & bDelegateStartAndEnd)
            {
                OnRecurseObjectsHandler(a_objPWObject, a_objData, false);
            }

            return objReturnPWObject;
        }

        /// <summary>
        /// Renames a logging function after its type while keeping its unit suffix. The node is
        /// renamed, the file's Name, Type and Units attributes are rewritten, and the file is saved
        /// under the new name while the old one is deleted. The node is then replaced by one loaded
        /// from the new file, and a success message is shown. A missing node throws.
        /// </summary>
        private void FormatLoggedDataType(LoggingFunction objLoggedData)
        {
            try
            {
                string strUnit = "";
                if (objLoggedData.Name.Length > 0)
                {
                    int iIndex;
                    // Walks back from the end over non-letters. For "Flow 1" it stops at 'w', so
                    // the suffix is " 1"; for "Flow" it is empty.
                    for (iIndex = objLoggedData.Name.Length - 1; ((iIndex >= 0) && (!Char.IsLetter(objLoggedData.Name[iIndex]))); iIndex--) ;
                    if (iIndex >= 0)
                    {
                        strUnit = objLoggedData.Name.Substring(iIndex + 1, objLoggedData.Name.Length - iIndex - 1);
                    }
                }
                // The site is looked up from the root, and the logging node within that site.
                PWObject objSiteNode = Manager.FindObject(objLoggedData.SiteName, ObjectType.Site, Manager.Root, false);
                PWObject objLoggedDataNode = Manager.FindObject(objLoggedData.FullDescription, ObjectType.LoggingFunction, objSiteNode, false);
                if (objLoggedDataNode != null)
                {
                    // Path taken before the name changes, so it points at the old file.
                    string strFileName = GetLoggingFunctionFilePath(objLoggedData);

                    // New name: the type's text followed by the unit suffix.
                    objLoggedData.Name = objLoggedData.Type.ToString() + strUnit;
                    // Renaming a logging node moves no files; it re-keys the node only.
                    RenamePWObject(objLoggedDataNode, objLoggedData.FullDescription, true);

                    PWObject objAssociatedSite = Manager.FindSiteFromChild(objLoggedDataNode);

                    XmlDocument objXMLDocument = new XmlDocument();
                    objXMLDocument.Load(strFileName);
                    XmlNodeList tNodeList = objXMLDocument.GetElementsByTagName("LoggingFunction");
                    if (tNodeList.Count > 0)
                    {

                        ((XmlElement)tNodeList[0]).SetAttribute("Name", objLoggedData.Name);
                        ((XmlElement)tNodeList[0]).SetAttribute("Type", objLoggedData.Type.ToString(true));
                        ((XmlElement)tNodeList[0]).SetAttribute("Units", objLoggedData.DataUnits.ToString(true, true));

                        // The old file is deleted before the new one is written, so the function
                        // is not kept under both names.
                        File.Delete(strFileName);
                        string strNewFileName = GetLoggingFunctionFilePath(objLoggedData);
                        objXMLDocument.Save(strNewFileName);

                        // The node is removed and announced as removed, and a node is loaded again
                        // from the new file.
                        if (objAssociatedSite != null)
                        {
                            Manager.RemovePWObject(objLoggedDataNode, "");

                            if (OnRemovePWObjectEventHandler != null)
                                OnRemovePWObjectEventHandler(this, new PWObjectEventArgs(objLoggedDataNode));

                            // Only the renamed file is loaded again: the site's other nodes are still in the tree.
                            LoadLoggedData(strNewFileName, Path.GetFileName(strNewFileName), objAssociatedSite);
                        }
                        ModelessMessageBox.Show(Language.srDataFormatedSuccessfully, Language.srFormatDataType, MessageBoxButtons.OK, MessageBoxIcon.None,
                            MessageBoxDefaultButton.Button1);
                    }
                    Manager.RemovePWObject(objLoggedDataNode, "");
                }
                else
                {
                    throw new Exception(Language.srLoggingFunctionNotFound);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                GC.Collect();
            }
        }

        /// <summary>
        /// Static and shared by every instance. It starts true, is cleared when PopulateData
        /// finishes, and SetNewDatabaseLocation sets it during a relocation.
        /// </summary>
        public static bool Initialising = true;
        /// <summary>
        /// Tells start and finish listeners whether this is the first build of the tree.
        /// </summary>
        private bool m_bFirstTimeForPopulate = true;

        /// <summary>
        /// Sort key for one file of a site folder. Its order comes from CompareTo and the sort
        /// type.
        /// </summary>
        private class DataFile : IComparable
        {
            public readonly string FileName = "";
            public readonly DateTime FileCreated = DateTime.MinValue;
            private readonly NodeSortType SortType = NodeSortType.Extension;

            public DataFile(string strFileName, NodeSortType eSortType)
            {
                FileName = strFileName;
                // For the CreatedDate sort, the file's creation time is used, or a date taken from
                // the last word of the name when that word has three dash-separated parts.
                if (eSortType == NodeSortType.CreatedDate)
                {
                    FileInfo fileInfo = new FileInfo(strFileName);
                    FileCreated = fileInfo.CreationTime;
                    strFileName = fileInfo.Name.Substring(0, fileInfo.Name.Length - DATA_FILE_EXT.Length);
                    string[] nameParts = strFileName.Split(new char[] { ' ' });
                    // The name must have at least two space-separated words for the last word to
                    // be read as a date.
                    if (nameParts.Length >= 2 && nameParts[nameParts.Length - 1].Split(new char[] { '-' }).Length == 3)
                    {
                        FileCreated = DateTime.Parse(nameParts[nameParts.Length - 1]);
                    }
                }
                SortType = eSortType;
            }

            public override string ToString()
            {
                return FileName;
            }

            /// <summary>
            /// CreatedDate sorts oldest first. Extension sorts the text after the first dot in
            /// descending order, because other is compared with this. FileName sorts by full path,
            /// ascending.
            /// </summary>
            public int CompareTo(object obj)
            {
                int iResult = 0;
                DataFile other = obj as DataFile;
                switch (SortType)
                {
                    case NodeSortType.CreatedDate:
                        iResult = DateTime.Compare(FileCreated, other.FileCreated);
                        break;
                    // Example: "S1.setup.xml" gives "setup.xml" and "Flow.log.xml" gives
                    // "log.xml"; "setup.xml" sorts first.
                    case NodeSortType.Extension:
                        string strExtension = FileName.Remove(0, FileName.IndexOf('.') + 1);
                        iResult = string.Compare(other.FileName.Remove(0, other.FileName.IndexOf('.') + 1), strExtension);
                        break;
                    default:
                        iResult = string.Compare(FileName, other.FileName);
                        break;
                }
                return iResult;
            }
        }

        #region IPlugBI Members

        /// <summary>
        /// Sort order passed to LoadSiteStructure by PopulateData.
        /// </summary>
        private NodeSortType m_eSortType = NodeSortType.Extension;

        /// <summary>
        /// Identifier of the plug-in.
        /// </summary>
        string IPlugBI.PlugID { get { return "DataBase"; } }
        string IPlugBI.Name { get { return "DalleRex Database"; } }
        string IPlugBI.Version { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        /// <summary>
        /// Set by the host. Commands to other plug-ins and the PlugCmd helpers go through it.
        /// </summary>
        IHostBI IPlugBI.Host
        {
            get { return m_objHost; }
            set
            {
                m_objHost = value;
            }
        }

        /// <summary>
        /// Each interval (milliseconds) given by "setregularnodechecktimer": the node check handler
        /// visits the tree from the root, then the finished handler is called.
        /// </summary>
        private void RegularNodeCheck(object a_objState)
        {
            // Runs on a thread-pool thread of System.Threading.Timer, not on the UI thread.
            RootPWObject.RecurseObjects(m_OnRegularNodeCheckObjectsHandler, m_objOnRegularNodeCheckObjectsData);
            m_OnRegularNodeCheckFinishedHandler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles the commands sent by the host and other plug-ins and returns true when a command
        /// was handled. Unknown commands, "newdatabasepath", "seteventsdesc" and requests with too
        /// few parameters return false. Answers go back in ArgOut.
        /// </summary>
        bool IPlugBI.Exec(PlugCmd a_objCmd)
        {
            bool blnResult = false;
            PWObject objPWSiteNode = null;
            switch (a_objCmd.Cmd)
            {
                // Answers with the setup file path of the node's site, with the config type
                // detected automatically.
                case "getfilepath":
                    {
                        LoggerConfig loggerConfig = GetConfigData(a_objCmd.ArgIn as PWObject, true);
                        if (loggerConfig != null)
                        {
                            // The path is built from the loaded config's SiteName.
                            a_objCmd.ArgOut = GetConfigDataFilePath(loggerConfig);
                        }
                        blnResult = true;
                        break;
                    }
                case "getdatabaselocation":
                    {
                        a_objCmd.ArgOut = this.DataBaseLocation;
                        blnResult = true;
                        break;
                    }
                case "newdatabasepath":
                    {
                        break;
                    }
                case "formatloggingfunctiontype":
                    {
                        FormatLoggedDataType(a_objCmd.ArgIn as LoggingFunction);
                        blnResult = true;
                        break;
                    }
                // Changes the base name of event nodes for later loads; it reports false.
                case "seteventsdesc":
                    {
                        m_strEventsDescription = (string)a_objCmd.ArgIn;
                        break;
                    }
                // Ignored for a temporary database. Otherwise it switches the registry key and
                // reads the location from it, which writes the default when the key is new.
                case "setregistrypath":
                    {
                        if (this.m_IsTempDb != true)
                        {
                            ArrayList arrParams = a_objCmd.ArgIn as ArrayList;
                            RegDir = (string)arrParams[0];
                            m_strDataBaseLoc = RegGetDataBaseLocation(DataBaseDirectory);
                        }
                        blnResult = true;
                        break;
                    }
                // Arguments: [interval in ms, tree-walk handler, finished handler, optional
                // handler data]. The timer is created once, and later calls change its due time
                // and period. Both are set to the same interval, and -1 (Timeout.Infinite) stops
                // it.
                case "setregularnodechecktimer":
                    {
                        ArrayList arrRegularNodeCheckTimerHandler = (ArrayList)a_objCmd.ArgIn;
                        m_iRegularNodeCheckTimer = (int)arrRegularNodeCheckTimerHandler[0];
                        m_OnRegularNodeCheckObjectsHandler = (PWObject.RecurseObjectsHandler)arrRegularNodeCheckTimerHandler[1];
                        m_OnRegularNodeCheckFinishedHandler = (EventHandler)arrRegularNodeCheckTimerHandler[2];
                        m_objOnRegularNodeCheckObjectsData = (arrRegularNodeCheckTimerHandler.Count > 3) ?
                            arrRegularNodeCheckTimerHandler[3] : null;
                        if (m_objRegularNodeCheck == null)
                        {
                            // Created without a due time, so it does not fire until Change sets
                            // one.
                            m_objRegularNodeCheck = new System.Threading.Timer(new TimerCallback(RegularNodeCheck));
                        }
                        m_objRegularNodeCheck.Change(m_iRegularNodeCheckTimer, m_iRegularNodeCheckTimer);
                        break;
                    }
                case "saveloggeddata":
                    {
                        if (AddLoggingFunction((LoggingFunction)a_objCmd.ArgIn))
                        {
                            blnResult = true;
                        }
                        break;
                    }
                // Arguments: [logging function, site name], for data stored under a virtual site.
                case "savevirtualloggeddata":
                    {
                        ArrayList funcSiteName = (ArrayList)a_objCmd.ArgIn;
                        LoggingFunction loggingFunction = (LoggingFunction)funcSiteName[0];

                        if (AddLoggingFunction(loggingFunction, funcSiteName[1].ToString()))
                        {
                            blnResult = true;
                        }
                        break;
                    }
                case "saveeventdata":
                    {
                        if (AddEventData((EventData)a_objCmd.ArgIn))
                        {
                            blnResult = true;
                        }
                        break;
                    }
                // Merges only event parameters and reports true whatever AddEventData returns.
                case "saveeventparameters":
                    {
                        AddEventData((EventData)a_objCmd.ArgIn, true);
                        blnResult = true;
                        break;
                    }
                case "saveobjectdata":
                    {
                        if (AddLoggingObject((ISaveableData)a_objCmd.ArgIn))
                        {
                            blnResult = true;
                        }
                        break;
                    }
                case "getdatabase":
                    {
                        a_objCmd.ArgOut = this;
                        blnResult = true;
                        break;
                    }
                // Reports the result of the structure save.
                case "savedatabase":
                    {
                        blnResult = m_fileStructure.SaveFileStructure(DataBaseLocation, this);
                        break;
                    }
                case "containsloggingfunctions":
                    {
                        a_objCmd.ArgOut = this.ContainsLoggingFunctions((PWObject)a_objCmd.ArgIn);
                        blnResult = true;
                        break;
                    }

                case "containsevents":
                    {
                        a_objCmd.ArgOut = this.ContainsEvents((PWObject)a_objCmd.ArgIn);
                        blnResult = true;
                        break;
                    }

                case "containsconfig":
                    {
                        a_objCmd.ArgOut = this.ContainsConfig((PWObject)a_objCmd.ArgIn);
                        blnResult = true;
                        break;
                    }
                case "containssites":
                    {
                        a_objCmd.ArgOut = this.ContainsSites((PWObject)a_objCmd.ArgIn);
                        blnResult = true;
                        break;
                    }
                // Fills the caller's DateRangeInfo through its fields, which is how the static
                // GetDateRange reads the result. ArgOut is set when the range is valid.
                case "getdaterange":
                    {
                        ArrayList arrParams = a_objCmd.ArgIn as ArrayList;
                        if (arrParams == null || arrParams.Count < 2)
                        {
                            break;
                        }
                        objPWSiteNode = arrParams[0] as PWObject;
                        DateRangeInfo dtRangeInfo = arrParams[1] as DateRangeInfo;
                        // The start and end fields are passed by ref, so GetDateRange writes
                        // straight into the caller's object.
                        dtRangeInfo.Valid = GetDateRange(objPWSiteNode, dtRangeInfo.ObjectType, ref dtRangeInfo.StartTime, ref dtRangeInfo.EndTime);
                        if (dtRangeInfo.Valid)
                        {
                            a_objCmd.ArgOut = dtRangeInfo;
                        }
                        blnResult = true;
                        break;
                    }
                case "getloggeddata":
                    {
                        LoggingFunction loggingFunction = GetLoggedData((a_objCmd.ArgIn as PWObject));
                        if (loggingFunction != null)
                        {
                            a_objCmd.ArgOut = loggingFunction;
                        }
                        blnResult = true;
                        break;
                    }
                case "geteventdata":
                    {
                        EventData eventData = GetEventData(a_objCmd.ArgIn as PWObject);
                        a_objCmd.ArgOut = eventData;
                        blnResult = true;
                        break;
                    }

                // Arguments: [start node, destination plug-in name]. SendLoggedData returns null,
                // so the walk covers the whole subtree and ArgOut ends up null.
                case "recurseloggeddata":
                    {
                        ArrayList arrParams = a_objCmd.ArgIn as ArrayList;
                        if (arrParams == null || arrParams.Count < 2)
                        {
                            break;
                        }
                        // The destination name is the walk data handed to SendLoggedData.
                        objPWSiteNode = RecurseObjects(new RecurseObjectsHandler(SendLoggedData), arrParams[0] as PWObject, (string)arrParams[1]);
                        a_objCmd.ArgOut = objPWSiteNode;
                        blnResult = true;
                        break;
                    }
                // Arguments: [start node, destination plug-in, type]. The last two are packed as
                // the walk data for SendEventsAsLoggedData.
                case "recurseeventsloggeddata":
                    {
                        ArrayList arrParams = a_objCmd.ArgIn as ArrayList;
                        if (arrParams == null || arrParams.Count < 3)
                        {
                            break;
                        }
                        ArrayList extraArrParams = new ArrayList();
                        extraArrParams.Add(arrParams[1]);
                        extraArrParams.Add(arrParams[2]);
                        objPWSiteNode = RecurseObjects(new RecurseObjectsHandler(SendEventsAsLoggedData), arrParams[0] as PWObject, extraArrParams);
                        a_objCmd.ArgOut = objPWSiteNode;
                        blnResult = true;
                        break;
                    }
            }

            return blnResult;
        }

        /// <summary>
        /// Case-insensitive, so "$DataBase" is accepted as well.
        /// </summary>
        bool IPlugBI.Support(string a_strAction)
        {
            if (a_strAction.ToLower() == "$database")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        void IPlugBI.Init()
        {
        }

        void IPlugBI.Term()
        {
        }

        IPlugInForm IPlugBI.CreateForm(int iPlugInFormIndex, object objData)
        {
            return null;
        }

        PWStatusBarPanel[] IPlugBI.StatusBarPanels { get { return null; } }
        PWToolBar[] IPlugBI.ToolBars { get { return null; } }
        PWMenuItem[] IPlugBI.MenuItems { get { return null; } }
        PWContextMenuItem[] IPlugBI.ContextMenuItems(string a_strLoggerName, PWObject objPWObject) { return null; }

        /// <summary>
        /// Builds the properties page with the current location and site ID mask settings. The unit
        /// defaults are shown when the entry assembly has the expected name; otherwise the unit
        /// controls are hidden.
        /// </summary>
        PWTabPage[] IPlugBI.PropertyPages
        {
            get
            {
                DatabasePropertiesControl dpcctrl = new DatabasePropertiesControl();
                dpcctrl.DatabaseLocation = DataBaseLocation;
                // The entry assembly's name decides whether the unit defaults belong on this page.
                if (Assembly.GetEntryAssembly().GetName().Name == "DalleRex")
                {

                    dpcctrl.FlowUnits = DataUnitsType.GetDefaultUnits(LoggingFunction.FlowRate, DataUnitsType.FlowRateMetricLS);
                    dpcctrl.PressureUnits = DataUnitsType.GetDefaultUnits(LoggingFunction.Pressure, DataUnitsType.PressureMetricmbar);
                    dpcctrl.TotalUnits = DataUnitsType.GetDefaultUnits(LoggingFunction.Totaliser, DataUnitsType.TotaliserMetricm3);
                }
                else
                {
                    dpcctrl.HideUnits();
                }

                // Shows the stored mask values so the user edits them from their current state.
                dpcctrl.SiteIDMask = SiteIDMask;
                dpcctrl.IsSiteIDMaskEnabled = IsSiteIDMaskEnabled;

                return new PWTabPage[] { new PWTabPage(Language.srGeneral, this, dpcctrl) };
            }
        }

        /// <summary>
        /// Applies the page in a fixed order. The location switch comes first and may rebuild the
        /// tree. The unit defaults follow for the expected entry assembly. Last, the mask settings
        /// are set and saved.
        /// </summary>
        void IPlugBI.ApplyProperties(object sender, PlugInPropertiesEventArgs e)
        {
            DatabasePropertiesControl dpcctrl = (DatabasePropertiesControl)e.PWTabPageControl.PropertyPageControl;
            // Does nothing when the location is unchanged.
            SetNewDatabaseLocation(dpcctrl.DatabaseLocation);
            if (Assembly.GetEntryAssembly().GetName().Name == "DalleRex")
            {
                DataUnitsType.SetDefaultUnits(LoggingFunction.FlowRate, dpcctrl.FlowUnits);
                DataUnitsType.SetDefaultUnits(LoggingFunction.Pressure, dpcctrl.PressureUnits);
                DataUnitsType.SetDefaultUnits(LoggingFunction.Totaliser, dpcctrl.TotalUnits);
            }
            else
            {
                dpcctrl.HideUnits();
            }

            // The setters raise their change events when the values differ.
            SiteIDMask = dpcctrl.SiteIDMask;
            IsSiteIDMaskEnabled = dpcctrl.IsSiteIDMaskEnabled;

            // Saved after the location switch, so the settings go into the ConfigFile of the
            // active database folder.
            this.SaveSiteIDProperties();
        }

        #endregion
    }
}
