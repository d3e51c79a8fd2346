/*
 * Persists a database's site tree and saved views to an XML file and rebuilds them from it. Saving
 * writes the views with their nested statements, then the tree through a per-object callback, into
 * a temporary file that then replaces the real one. Loading scans the file once, building groups,
 * subgroups, sites and views as their elements appear. It then matches every loaded site against
 * every view, hands the tree to the database and loads each object's own config file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DalleRex.CommonData;
using DalleRex.CommonLib;
using DalleRex.DataBaseLibrary.DynamicGroups;

namespace DalleRex.DataBaseLibrary
{
	public class FileStructure
	{
		/// <summary>
		/// Element and attribute names shared by saving and loading; renaming one means files
		/// already written no longer match the loader for that part.
		/// </summary>
		public const string XML_FILE_STRUCTURE = "FileStructure.xml";
		internal const string FS_VERSION = "version";
		internal const string FS_ROOT = "PWFSML";
		internal const string FS_TREE = "Tree";
		internal const string FS_GROUP = "Group";
		internal const string FS_SUBGROUP = "SubGroup";
		internal const string FS_SITE = "Site";
		internal const string FS_FAMILY = "loggerfamily";
		internal const string FS_ID = "id";
		internal const string FS_PHONENUMBER = "phonenumber";
		internal const string FS_SERIALNUMBER = "serialnumber";
		internal const string FS_SITEID = "siteid";
		internal const string FS_EXPANDED = "expanded";
		
		internal const string FS_Views = "Views";
		internal const string FS_View = "View";
		
		internal const string FS_Statement = "Statement";
		internal const string FS_NAME = "Name";
		internal const string FS_Field = "Field";
		internal const string FS_Operation = "Operation";
		internal const string FS_Criteria = "Criteria";
		internal const string FS_BasicOperation = "BasicOperation";
		internal const string FS_Inverse = "Inverse";

		/// <summary>
		/// Written into the root's version attribute as 4; the loader reads it back with
		/// int.TryParse and falls back to 0.
		/// </summary>
		public double Version { get { return 4d; } }

		/// <summary>
		/// Written as the default namespace on the root; elements carry no prefix and the loader
		/// switches on Name, so matching does not involve this value.
		/// </summary>
		private string m_strXmlNs = "http://schemas.example/dallerex/1.00";

		/// <summary>
		/// Held as a writer lock for the whole of SaveFileStructure, so saves on one instance run
		/// one at a time; loading takes no lock.
		/// </summary>
		private System.Threading.ReaderWriterLock FileStructureLock = new System.Threading.ReaderWriterLock();

		public FileStructure()
		{
		}

		/// <summary>
		/// Callback for db.RecurseObjects: when bPWObjectStart is true it opens an element named
		/// after the object type, and otherwise it closes one. Each start call therefore needs a
		/// matching end call after the object's descendants for the XML to nest. Only types above
		/// Sites, up to Site in enum order, are written. Their enum names must equal the Group,
		/// SubGroup and Site constants for the loader to recognise them.
		/// </summary>
		private PWObject SaveFileStructurePWObject(PWObject a_objPWObject, Object a_objXMLTextWriter, bool bPWObjectStart)
		{
			if ((a_objPWObject.DataObjectType > ObjectType.Sites) && (a_objPWObject.DataObjectType <= ObjectType.Site))
			{
				XmlTextWriter objWriter = (XmlTextWriter) a_objXMLTextWriter;

				if (bPWObjectStart) // Data Object Start
				{
					objWriter.WriteStartElement(a_objPWObject.DataObjectType.ToString());
					objWriter.WriteAttributeString(FS_ID, a_objPWObject.Name);
					objWriter.WriteAttributeString(FS_EXPANDED, a_objPWObject.IsExpanded.ToString());
					if (a_objPWObject.DataObjectType == ObjectType.Site)
					{
						objWriter.WriteAttributeString(FS_FAMILY, a_objPWObject.LoggerFamily);
						objWriter.WriteAttributeString(FS_PHONENUMBER, a_objPWObject.PhoneNumber);
						objWriter.WriteAttributeString(FS_SERIALNUMBER, a_objPWObject.SerialNumber);
						objWriter.WriteAttributeString(FS_SITEID, a_objPWObject.SiteID);
					}
				}
				else // Data Object End
				{
					objWriter.WriteEndElement();
				}
			}
			return null; // return null to continue recursion.
		}

		/// <summary>
		/// Returns false only when an exception was caught, logged and shown; with no root object
		/// nothing is written and true is returned. Output goes to TempFileStructure.xml first and
		/// replaces FileStructure.xml only after the writer is closed, so a failure while writing
		/// leaves the previous file in place.
		/// </summary>
		internal bool SaveFileStructure(string databaseLocation, DataBase db)
		{
			bool bSaved = true;
			FileStructureLock.AcquireWriterLock(System.Threading.Timeout.Infinite);
			try
			{
				if (db.RootPWObject != null)
				{
					if (!Directory.Exists(databaseLocation)) Directory.CreateDirectory(databaseLocation);
                    string strFullPathWriter = Path.Combine(databaseLocation, "TempFileStructure.xml");
					XmlTextWriter objWriter = new XmlTextWriter(strFullPathWriter, null);
					try
					{
						objWriter.Formatting = Formatting.Indented;

						objWriter.WriteStartDocument();

						objWriter.WriteStartElement(FS_ROOT);
						objWriter.WriteAttributeString("xmlns", m_strXmlNs);
						objWriter.WriteAttributeString(FS_VERSION, Version.ToString());

						objWriter.WriteStartElement(FS_Views);
						foreach (DynamicGroup view in db.Views)
						{
							objWriter.WriteStartElement(FS_View);
							objWriter.WriteAttributeString(FS_ID, view.ID.ToString());
							objWriter.WriteAttributeString(FS_NAME, view.Name);
							objWriter.WriteAttributeString(FS_EXPANDED, view.IsExpanded.ToString());

							// A view without a statement is written as an empty View element, for
							// which AddStatements returns null on load.
							if (view.Statement != null)
							{
								objWriter.WriteStartElement(FS_Statement);
								objWriter.WriteAttributeString(FS_Field, view.Statement.SelectedField.FieldType.ToString());
								objWriter.WriteAttributeString(FS_Operation, view.Statement.SelectedOperation.OperationType.ToString());
								objWriter.WriteAttributeString(FS_Inverse, view.Statement.SelectedOperation.InverseOperation.ToString());
								objWriter.WriteAttributeString(FS_Criteria, view.Statement.Criteria);
								// Child statements nest inside this Statement element, while
								// right-hand statements follow it as siblings inside View; the
								// loader joins those siblings to the first statement.
								SaveChildStatements(objWriter, view.Statement.ChildStatements);
								objWriter.WriteEndElement();
								SaveChildStatements(objWriter, view.Statement.RightHandStatements);
							}
							objWriter.WriteEndElement();
						}
						objWriter.WriteEndElement();
					
						objWriter.WriteStartElement(FS_TREE);
						objWriter.WriteAttributeString(FS_EXPANDED, db.RootPWObject.IsExpanded.ToString());
						db.RecurseObjects(SaveFileStructurePWObject, db.RootPWObject, objWriter, true);
						objWriter.WriteEndElement();
					
						objWriter.WriteEndElement();

						objWriter.WriteEndDocument();

						objWriter.Flush();
					}
					finally
					{
						objWriter.Close();
					}
                    // File.Move fails when the target exists, so the old file is deleted first;
                    // between the delete and the move only the temporary file exists.
                    var path = Path.Combine(databaseLocation, XML_FILE_STRUCTURE);
					if (File.Exists(path))
						File.Delete(path);
					File.Move(strFullPathWriter, path);
				}
			}
			catch (Exception e)
			{
				bSaved = false;
				ApplicationLog.Instance.Error(e);
				ModelessMessageBox.Show("SaveFileStructure\r\n" + e.Message);
			}
			finally
			{
				FileStructureLock.ReleaseWriterLock();
			}
			return bSaved;
		}

		/// <summary>
		/// Each child becomes a Statement element carrying its BasicOperation, with that child's
		/// own child and right-hand statements recursed into inside the same element, so XML depth
		/// follows statement depth.
		/// </summary>
		private static void SaveChildStatements(XmlTextWriter tw, IEnumerable<StatementOperation> children)
		{
			foreach (var childstatement in children)
			{
				tw.WriteStartElement(FS_Statement);
				tw.WriteAttributeString(FS_Field, childstatement.Statement.SelectedField.FieldType.ToString());
                tw.WriteAttributeString(FS_Operation, childstatement.Statement.SelectedOperation.OperationType.ToString());
				tw.WriteAttributeString(FS_Inverse, childstatement.Statement.SelectedOperation.InverseOperation.ToString());
                tw.WriteAttributeString(FS_Criteria, childstatement.Statement.Criteria);
				tw.WriteAttributeString(FS_BasicOperation, childstatement.BasicOperation.ToString());
				SaveChildStatements(tw, childstatement.Statement.ChildStatements);
				SaveChildStatements(tw, childstatement.Statement.RightHandStatements);
				tw.WriteEndElement();
			}
		}

		/// <summary>
		/// Rebuilds the tree under pwRoot and the views, returning them with the sites created. A
		/// missing file is created by saving the current database. An XmlException backs the file
		/// up, deletes it and continues with whatever was read. Any other exception, such as a
		/// missing or non-boolean expanded attribute, becomes a FatalDataBaseException. LoadSites
		/// runs after both the normal and the XmlException path.
		/// </summary>
		internal StructureInfo LoadFileStructure(bool a_bClearDatabase, PWObject pwRoot, string databaseLocation, DataBase db)
		{
			var views = new List<DynamicGroup>();
			var sites = new List<PWObject>();
			
			String strFileName = Path.Combine(databaseLocation, XML_FILE_STRUCTURE);
			int iFSVersion = 0; // Set to version 0 incase there is not file version.
			try
			{
				if (a_bClearDatabase)
				{
					pwRoot.Children.Clear();
					db.SendAddPWObjectEvent(pwRoot, null, true);
				}
				if (File.Exists(strFileName))
				{
					// pwParent never changes, so every top-level Group and Site is attached to
					// pwRoot.
					PWObject pwParent = pwRoot;
					FileStream fileStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					try
					{
						XmlReader xmlReader = XmlReader.Create(fileStream);
						bool bMoveNext = true;
						while (bMoveNext)
						{
							try
							{
								bMoveNext = xmlReader.Read();
							}
							catch
							{
								xmlReader.ReadOuterXml(); // read past the unreadable node.
								bMoveNext = true; // a node has potentially been skipped so reset and continue.
								continue;
							}
							// AddGroup consumes a whole Group through a subtree reader, so its
							// nested Site and SubGroup elements never reach this switch.
							if (xmlReader.NodeType == XmlNodeType.Element)
							{
								switch (xmlReader.Name)
								{
									case FS_SITE:
										sites.Add(
										AddSite(xmlReader, pwParent)
										);
										break;
									case FS_GROUP:
										sites.AddRange(AddGroup(xmlReader, pwParent));
										break;
									case FS_ROOT:
										string strExpanded = xmlReader.GetAttribute(FS_EXPANDED);
										if (strExpanded != null)
										{
											pwParent.IsExpanded = bool.Parse(strExpanded);
										}
										if (!int.TryParse(xmlReader.GetAttribute(FS_VERSION), out iFSVersion))
										{
											iFSVersion = 0; // Version 0.
										}
										break;
									case FS_Views:
										views = AddViews(xmlReader);
										break;
									case FS_TREE:
										// Unlike the root case, a Tree element without expanded
										// makes bool.Parse throw, ending in
										// FatalDataBaseException.
										pwParent.IsExpanded = bool.Parse(xmlReader.GetAttribute(FS_EXPANDED));
										break;
								}
							}
						}
						xmlReader.Close();
					}
					finally
					{
						fileStream.Close();
					}

                    // Fills each view's MatchingSites from the sites just created; with remove
                    // false, a matching site already listed stays.
                    RunViewMatch(views, sites, false);
					db.AddPWObjectTree(pwParent);
				}
				else
				{ // File Structure doesnt exist so save it.
					SaveFileStructure(databaseLocation, db);
				}
			} 
			catch (XmlException xmlex)
			{
				// The damaged file is kept as .backup, overwriting an older one, and deleted so
				// the next load finds no file and saves a fresh one.
				File.Copy(strFileName, strFileName + ".backup", true);
				File.Delete(strFileName);
				ApplicationLog.Instance.Error(new Exception(string.Format("{0}: {1},{2},{3}", Language.srFailedToLoad, strFileName, pwRoot, xmlex)));
				ModelessMessageBox.Show(string.Format("{0}: {1}", Language.srFailedToLoad, strFileName));
			}
			catch (Exception e)
			{
				ModelessMessageBox.Show("LoadFileStructure\r\n" + e.Message);
				throw new FatalDataBaseException(string.Format("{0} {1}", Language.srGeneralError, e.ToString()));
			}
			// Outside the try, so a non-XML exception from a config load reaches the caller
			// unchanged.
			LoadSites(db);

			return new StructureInfo(views, sites);
		}

        internal static bool RunViewMatch(List<DynamicGroup> dynamicGroups, PWObject site, bool remove)
	    {
            return RunViewMatch(dynamicGroups, new List<PWObject>{site}, remove);
	    }

        /// <summary>
        /// For every site, this builds its five field values and runs each view's statement on
        /// them. A match not yet listed is added to the view's MatchingSites, a listed site that no
        /// longer matches is removed, and with remove set a listed site that still matches is
        /// removed too. A view without a statement counts as no match. Returns true if any list
        /// changed; for example, a listed matching site changes nothing with remove false.
        /// </summary>
        internal static bool RunViewMatch(List<DynamicGroup> dynamicGroups, List<PWObject> sites, bool remove)
        {
            var matchfound = false;
            sites.ForEach(pwsite =>
            {
                var values = new List<FieldValue>
                                          {
                                              new FieldValue(Field.GetField(FieldType.LoggerType), pwsite.LoggerFamily),
                                              new FieldValue(Field.GetField(FieldType.PhoneNumber), pwsite.PhoneNumber),
                                              new FieldValue(Field.GetField(FieldType.SerialNumber), pwsite.SerialNumber),
                                              new FieldValue(Field.GetField(FieldType.SiteID), pwsite.SiteID),
                                              new FieldValue(Field.GetField(FieldType.SiteName), pwsite.Name)
                                          };
                dynamicGroups.ForEach(view =>
                {
                    bool result = false;
                    if (view.HasStatement) view.Statement.ExecuteStatement(values, out result);
                    if (result && !view.MatchingSites.Contains(pwsite)) // match found
                    {
                        matchfound = true;
                        view.MatchingSites.Add(pwsite);
                    }
                    else if (!result && view.MatchingSites.Contains(pwsite)) // no match but site is in list already, remove it
                    {
                        matchfound = true;
                        view.MatchingSites.Remove(pwsite);
                    }
                    else if (remove && result && view.MatchingSites.Contains(pwsite))
                    {
                        matchfound = true;
                        view.MatchingSites.Remove(pwsite);
                    }
                });
            });
            return matchfound;
        }

		/// <summary>
		/// Builds one DynamicGroup per View in the Views subtree; id must be a Guid string and
		/// expanded a boolean, or parsing throws.
		/// </summary>
		private static List<DynamicGroup> AddViews(XmlReader xmlReader)
		{
			var dynamicGroups = new List<DynamicGroup>();
			var subtreeReader = xmlReader.ReadSubtree();
			while (subtreeReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && subtreeReader.Name == FS_View)
				{
                    var dynamicGroup = new DynamicGroup(new Guid(subtreeReader.GetAttribute(FS_ID)), subtreeReader.GetAttribute(FS_NAME))
				                {
				                    IsExpanded = bool.Parse(subtreeReader.GetAttribute(FS_EXPANDED)),
				                    Statement = AddStatements(xmlReader)
				                };
				    dynamicGroups.Add(dynamicGroup);
				}
			}
			return dynamicGroups;
		}

		/// <summary>
		/// The first Statement in the View becomes the main statement, and later sibling Statements
		/// carrying And or Or are joined to it through AndAlso or OrElse. AddChildStatements
		/// consumes each Statement's nested content, so this loop never sees nested statements.
		/// Returns null when the View has no Statement.
		/// </summary>
		private static Statement AddStatements(XmlReader xmlReader)
		{
			Statement mainStatement = null;
			var subtreeReader = xmlReader.ReadSubtree();
			while (subtreeReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && subtreeReader.Name == FS_Statement)
				{
					var statement = new Statement(Field.Parse(subtreeReader.GetAttribute(FS_Field)),
                                        Operation.Parse(subtreeReader.GetAttribute(FS_Operation), 
										bool.Parse(subtreeReader.GetAttribute(FS_Inverse))), 
										subtreeReader.GetAttribute(FS_Criteria));

					if (mainStatement == null)
					{
						mainStatement = statement;
					}
					var basicOperation = subtreeReader.GetAttribute(FS_BasicOperation);
					if (basicOperation != null)
					{
						// Parsed case-insensitively; an unknown name throws ArgumentException.
						var bop = (BasicOperationType)Enum.Parse(typeof(BasicOperationType), basicOperation, true);
						if (bop == BasicOperationType.And)
						{
							mainStatement.AndAlso(statement);
						}
						else if (bop == BasicOperationType.Or)
						{
							mainStatement.OrElse(statement);
						}
					}
					AddChildStatements(subtreeReader, statement);
				}
			}
			return mainStatement;
		}

		/// <summary>
		/// Each Statement directly inside parent's element joins parent through AndAlso or OrElse
		/// with true, then recursion attaches deeper levels to it. A nested Statement without
		/// BasicOperation is created but neither attached nor recursed into.
		/// </summary>
		private static void AddChildStatements(XmlReader xmlReader, Statement parent)
		{
			Statement statement = null;
			var subtreeReader = xmlReader.ReadSubtree();
			// Moves onto parent's own element, so the loop sees only its descendants.
			subtreeReader.Read();
			while (subtreeReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && subtreeReader.Name == FS_Statement)
				{
					statement = new Statement(Field.Parse(subtreeReader.GetAttribute(FS_Field)), 
										Operation.Parse(subtreeReader.GetAttribute(FS_Operation), 
										bool.Parse(subtreeReader.GetAttribute(FS_Inverse))), 
										subtreeReader.GetAttribute(FS_Criteria));
					var basicOperation = subtreeReader.GetAttribute(FS_BasicOperation);
					if (basicOperation != null)
					{
						var bop = (BasicOperationType)Enum.Parse(typeof(BasicOperationType), basicOperation, true);
						if (bop == BasicOperationType.And)
						{
							parent.AndAlso(statement, true);
						}
						else if (bop == BasicOperationType.Or)
						{
							parent.OrElse(statement, true);
						}
						AddChildStatements(subtreeReader, statement); // Recurse.
					}
				}
			}
		}

		/// <summary>
		/// Only Site elements inside a SubGroup are read; anything else there is ignored.
		/// </summary>
		private static List<PWObject> AddSubGroup(XmlReader xmlReader, PWObject parent)
		{
			var newSites = new List<PWObject>();
			PWObject pwGroup = PWObject.Create(ObjectType.SubGroup, xmlReader.GetAttribute(FS_ID), parent, bool.Parse(xmlReader.GetAttribute(FS_EXPANDED)));
			var subtreeReader = xmlReader.ReadSubtree();
			while (subtreeReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (subtreeReader.Name == FS_SITE)
					{
						newSites.Add(AddSite(subtreeReader, pwGroup));
					}
				}
			}
			return newSites;
		}

		/// <summary>
		/// Collects sites from direct Site children and from SubGroups; a Group nested in a Group
		/// is skipped. AddSubGroup consumes each SubGroup subtree, so its sites are counted once.
		/// </summary>
		private static List<PWObject> AddGroup(XmlReader xmlReader, PWObject parent)
		{
			List<PWObject> newSites = new List<PWObject>();
			PWObject pwGroup = PWObject.Create(ObjectType.Group, xmlReader.GetAttribute(FS_ID), parent, bool.Parse(xmlReader.GetAttribute(FS_EXPANDED)));
			XmlReader subtreeReader = xmlReader.ReadSubtree();
			while (subtreeReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element)
				{
					if (subtreeReader.Name == FS_SITE)
					{
						newSites.Add(AddSite(subtreeReader, pwGroup));
					}
					if (subtreeReader.Name == FS_SUBGROUP)
					{
						newSites.AddRange(AddSubGroup(subtreeReader, pwGroup));
					}
				}
			}
			return newSites;
		}

		/// <summary>
		/// Missing family, phone, serial or site id attributes become empty strings, but expanded
		/// must be present and boolean or bool.Parse throws.
		/// </summary>
		private static PWObject AddSite(XmlReader xmlReader, PWObject parent)
		{
			var newSite = PWObject.Create(ObjectType.Site, xmlReader.GetAttribute(FS_ID), parent);
			string strTemp = xmlReader.GetAttribute(FS_FAMILY);
			newSite.LoggerFamily = strTemp == null ? "" : strTemp;
			strTemp = xmlReader.GetAttribute(FS_PHONENUMBER);
			newSite.PhoneNumber = strTemp == null ? "" : strTemp;
			strTemp = xmlReader.GetAttribute(FS_SERIALNUMBER);
			newSite.SerialNumber = strTemp == null ? "" : strTemp;
			strTemp = xmlReader.GetAttribute(FS_SITEID);
			newSite.SiteID = strTemp == null ? "" : strTemp;
			newSite.IsExpanded = bool.Parse(xmlReader.GetAttribute(FS_EXPANDED));
			return newSite;
		}

		private void LoadSites(DataBase db)
		{
			LoadSites(db.RootPWObject.Children, db);
		}

		/// <summary>
		/// Depth-first: each object's config loads before its children's, and the root itself is
		/// not loaded.
		/// </summary>
		private void LoadSites(ArrayList children, DataBase db)
		{
			foreach (PWObject pwObject in children)
			{
				LoadSite(pwObject, db);
				LoadSites(pwObject.Children, db);
			}
		}

		/// <summary>
		/// Objects without a config file are skipped; a malformed one is copied to .backup and
		/// deleted, and other exceptions pass to the caller.
		/// </summary>
		private void LoadSite(PWObject pwObject, DataBase db)
		{
			string strFilePath = db.GetConfigDataFilePath(pwObject.Name, false);
			if (File.Exists(strFilePath))
			{
				try
				{
					var doc = new XmlDocument();
					doc.Load(strFilePath);
					pwObject.OnLoad(doc);
				}
				catch (XmlException xmlex)
				{
					File.Copy(strFilePath, strFilePath + ".backup", true);
					File.Delete(strFilePath);
					ApplicationLog.Instance.Error(new Exception(string.Format("{0}: {1},{2},{3}", Language.srFailedToLoad, strFilePath, pwObject.PhoneNumber, xmlex)));
					ModelessMessageBox.Show(string.Format("{0}: {1}", Language.srFailedToLoad, strFilePath));
				}
			}
		}

		/// <summary>
		/// Result of LoadFileStructure: the views read and every site created, in file order.
		/// </summary>
		public class StructureInfo
		{
			public List<DynamicGroup> Views { get; private set; }
			public List<PWObject> Sites { get; private set; }

			public StructureInfo(List<DynamicGroup> views, List<PWObject> sites)
			{
				Views = views;
				Sites = sites;
			}
		}
	}
}
