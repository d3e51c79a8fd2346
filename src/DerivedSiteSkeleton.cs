/*
 * Describes a derived site as a list of source logging functions, an include-cumulative flag and a
 * gap-fill method, stored in a per-site text file of tag-like lines. An existing site is read from
 * that file at construction. SaveConfig writes the header, the LoggingFunctions block and the
 * gap-fill section in the order LoadConfig reads them. Each source entry is resolved to a tree
 * object, and AddLinks and RemoveLinks maintain forward and backward links between the source
 * sites and the derived site.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Reflection;
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary
{
	/// <summary>
	/// Used to describe derived site in DerivedSites initilization file.
	/// </summary>
	public class DerivedSiteSkeleton
	{
		protected DataBase m_DataBase;
		protected PWObject m_PWObjectSite;
		protected PWObject m_PWObjectGroup;
		protected string m_Name = "";
		protected bool m_bIncludeCumulative = true;
		protected ArrayList m_SourceLoggingFunctionSkeletons = new ArrayList();
		protected GapFillMethod m_GapFillMethod = new GapFillMethod();

		public static ResourceManager M_ResourceManager = new ResourceManager("DataBaseLibrary.Language", Assembly.GetExecutingAssembly());

		/// <summary>
		/// For a new site, the given object is the parent group and the name is the database's next
		/// free one, with no site object and no file to read. Otherwise the object is the site
		/// itself, and its file is loaded.
		/// </summary>
		public DerivedSiteSkeleton(DataBase dataBase, PWObject pwObjectSite, bool bNew) {
			this.m_DataBase = dataBase;
            m_PWObjectGroup = (bNew) ? pwObjectSite : pwObjectSite.Parent;
			m_Name = bNew ? m_DataBase.GetNextAvailableSiteName() : (string)pwObjectSite.Name.Clone();
			m_PWObjectSite = bNew ? null : pwObjectSite;
			if(!bNew) LoadConfig();
		}

		public GapFillMethod GetGapFillMethod() {
			return m_GapFillMethod;
		}

		/// <summary>
		/// Iterates over copies because the loops remove from the same lists. Each link is removed
		/// on both sides, so neighbours stop pointing back at the site.
		/// </summary>
		public static void RemoveLinks(PWObject site) {
			foreach(PWObject forwardObject in new ArrayList(site.m_ForwardDerivedSites)) {
				site.m_ForwardDerivedSites.Remove(forwardObject);
				forwardObject.m_BackwardDerivedSites.Remove(site);
			}

			foreach(PWObject backwardObject in new ArrayList(site.m_BackwardDerivedSites)) {
				site.m_BackwardDerivedSites.Remove(backwardObject);
				backwardObject.m_ForwardDerivedSites.Remove(site);
			}
		}

		/// <summary>
		/// The source site is the parent of each resolved logging function; entries whose function
		/// was not found are skipped.
		/// </summary>
		public void AddLinks(PWObject site) {
			foreach(LoggingFunctionSkeleton lfs in GetSourceLoggingFunctionSkeletons()) {
				PWObject sourceSite = lfs.m_PWObject == null ? null : lfs.m_PWObject.Parent;

				if(sourceSite != null) {
					site.m_BackwardDerivedSites.Add(sourceSite);
					sourceSite.m_ForwardDerivedSites.Add(site);
				}
			}
		}

		public bool IncludeCumulative {
			get {
				return m_bIncludeCumulative;
			}
		}
		
		public static void AddNewLine(StreamWriter streamWriter) {
			streamWriter.Write(streamWriter.NewLine);
		}

		public static string AddQuotes(string aString) {
			return "\"" + aString + "\"";
		}

		public ArrayList GetSourceLoggingFunctionSkeletons() {
			return m_SourceLoggingFunctionSkeletons;
		}

		public string Name {
			get {
				return m_Name;
			}
		}

		/// <summary>
		/// Depth-first search that checks each child before descending into it. It returns the
		/// first LoggingFunction named name whose parent is a Site named siteName, or null when
		/// nothing matches.
		/// </summary>
		public static PWObject FindLoggerFunctionNamed(PWObject parent, string siteName, string name) {
			PWObject results;
			
			foreach (PWObject child in parent.Children) {
				if (child.Parent.DataObjectType == ObjectType.Site &&
					child.Parent.Name == siteName &&
					child.DataObjectType == ObjectType.LoggingFunction &&
					child.Name == name) 
					return child;
			
				if ((results = FindLoggerFunctionNamed(child, siteName, name)) != null)
					return results;
			}

			return null;
		}

		protected DerivedSiteSkeleton(){}

		protected string SiteFileName(PWObject pwObject) {
			return Path.Combine(m_DataBase.GetDirectoryPath(pwObject), PWObject.GetDerivedSiteFileName(pwObject.Name));
		}

		protected virtual void LoadConfig() {
			using (StreamReader streamReader = new StreamReader(SiteFileName(m_PWObjectSite))) {
				string strLine;
				bool Done = false;

				while (!Done) {
					strLine = streamReader.ReadLine();
					if (strLine != null) {
						strLine = strLine.Trim();
						Done = strLine.StartsWith("</DerivedSite");
						// A header such as <DerivedSite IncludeCumulative="True" > splits on '='
						// into two pieces, and the second one gives the flag. A self-closing
						// header ends the read, as does the closing tag.
						if (strLine.StartsWith("<DerivedSite")) {
							Done = strLine.EndsWith("/>");
							string[] strSplit = strLine.Split('=');
							int iSplitItem = 1;
							m_bIncludeCumulative = (DataBase.GetQuotedValue(strSplit[iSplitItem++]) == "True");
						} else if (strLine.StartsWith("<LoggingFunctions")) {
							// The gap-fill section is read straight after the LoggingFunctions
							// block, in the order SaveConfig writes them.
							LoadLoggingFunctions(streamReader);
							m_GapFillMethod = GapFillMethod.FromStream(streamReader);

						}
					} else {
						Done = true;
					}
				}
				streamReader.Close();
			}
		}

		/// <summary>
		/// Reads entries up to &lt;/LoggingFunctions&gt; or the end of the file, replacing any
		/// earlier list. An entry such as &lt;LoggingFunction0 Name="F" SiteName="S" Type="input"
		/// /&gt; splits on '=' into four pieces, whose second to fourth give the name, site and
		/// type.
		/// </summary>
		void LoadLoggingFunctions(StreamReader streamReader) {
			string[] strSplit;
			string strLine;
			bool Done = false;
			
			m_SourceLoggingFunctionSkeletons.Clear();

			while (!Done) {
				strLine = streamReader.ReadLine();
				if (strLine == null) break; // the file ends early
				strLine = strLine.Trim();
				Done = strLine.StartsWith("</LoggingFunctions");
				if (strLine.StartsWith("<LoggingFunction")) {
					strSplit = strLine.Split('=');

					int iSplitItem = 1;
					string name = DataBase.GetQuotedValue(strSplit[iSplitItem++]);
					string siteName = DataBase.GetQuotedValue(strSplit[iSplitItem++]);
					// Parsing is case-sensitive, so Type must match an eType member exactly; an
					// unknown value throws.
					LoggingFunctionSkeleton.eType eType = (LoggingFunctionSkeleton.eType)Enum.Parse(typeof(LoggingFunctionSkeleton.eType), DataBase.GetQuotedValue(strSplit[iSplitItem++]), false);
					LoggingFunctionSkeleton loggingFunctionSkeleton = new LoggingFunctionSkeleton(m_DataBase, siteName, name, eType);

					m_SourceLoggingFunctionSkeletons.Add(loggingFunctionSkeleton);
				}
			}
		}

		/// <summary>
		/// Updates the site name in entries that referred to the old name, then rewrites the file
		/// so the stored references follow the rename.
		/// </summary>
		public void OnRename(Object Sender, RenamePWObjectEventArgs e)
		{
			foreach(LoggingFunctionSkeleton lfs in m_SourceLoggingFunctionSkeletons) {
				if(lfs.m_SiteName == e.OldName) lfs.m_SiteName = e.PWObject.Name;
			}
			SaveConfig();
		}

		public override string ToString()
		{
			return (GetType().Name + "{" + m_Name + "}");
		}

		public virtual void SaveConfig() {
			// The path comes from the current name. The site folder is created when missing, and
			// any existing file is overwritten.
			string sitePath = m_DataBase.GetSitePath(m_Name);
			string fileName = Path.Combine(sitePath, PWObject.GetDerivedSiteFileName(m_Name));

			if (!Directory.Exists(sitePath))
				Directory.CreateDirectory(sitePath);

			StreamWriter streamWriter = new StreamWriter(fileName);
	
			streamWriter.Write("<DerivedSite ");
			streamWriter.Write("IncludeCumulative=" + (m_bIncludeCumulative ? AddQuotes("True") : AddQuotes("False")) + " " );
			streamWriter.Write(">"); AddNewLine(streamWriter);

			SaveLoggingFunctions(streamWriter);
			m_GapFillMethod.Save(streamWriter);

			streamWriter.Write("</DerivedSite>"); AddNewLine(streamWriter);

			streamWriter.Close();
		}

		protected void SaveLoggingFunctions(StreamWriter streamWriter) {
			streamWriter.Write("<LoggingFunctions>"); AddNewLine(streamWriter);
			// Numbers the entry tags 0, 1, 2 in list order; the loader only checks the tag prefix,
			// so the numbers are not read back.
			int key = 0;

			foreach (LoggingFunctionSkeleton s in m_SourceLoggingFunctionSkeletons) {
				streamWriter.Write("<LoggingFunction" + key.ToString(CultureInfo.InvariantCulture) + " ");
				streamWriter.Write("Name=" + AddQuotes(s.m_Name) + " ");
				streamWriter.Write("SiteName=" + AddQuotes(s.m_SiteName) + " ");
				streamWriter.Write("Type=" + AddQuotes(s.m_eType.ToString()) + " ");
				streamWriter.Write("/>"); AddNewLine(streamWriter);
				key++;
			}
			streamWriter.Write("</LoggingFunctions>"); AddNewLine(streamWriter);
		}
	}
}
