/*
 * Lets the user pick a site setup file. The public GetSite opens a folder browser that starts in
 * the first subfolder of the start location. It then tests every file in the chosen folder with
 * the private GetSite and gathers the matches in m_Sites. One match is returned straight away.
 * Several matches are listed in this form, whose Load handler reads m_Sites, so the list must be
 * filled before ShowDialog. No match brings up a warning box. A non-empty logger family passed to
 * the constructor keeps only setup files whose LoggerFamily attribute equals it, ignoring case.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace DalleRex.DataBaseLibrary 
{
	/// <summary>
	/// Summary description for LoadSiteFrm.
	/// </summary>
	public class LoadSiteFrm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button m_btnOK;
		private System.Windows.Forms.Button m_btnCancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListView m_lvSites;
		private System.Windows.Forms.ColumnHeader m_clFile;
		private System.Windows.Forms.ColumnHeader m_clName;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		ArrayList m_Sites = new ArrayList();
		/// <summary>
		/// Family filter; when it is empty, any setup file whose site element has an ID is accepted
		/// without reading further.
		/// </summary>
		string m_Family = "";

		public LoadSiteFrm(string loggerFamily)
		{
			InitializeComponent();
			m_Family = loggerFamily;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoadSiteFrm));
			this.m_btnOK = new System.Windows.Forms.Button();
			this.m_btnCancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.m_lvSites = new System.Windows.Forms.ListView();
			this.m_clName = new System.Windows.Forms.ColumnHeader();
			this.m_clFile = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// m_btnOK
			// 
			this.m_btnOK.AccessibleDescription = null;
			this.m_btnOK.AccessibleName = null;
			resources.ApplyResources(this.m_btnOK, "m_btnOK");
			this.m_btnOK.BackgroundImage = null;
			this.m_btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.m_btnOK.Font = null;
			this.m_btnOK.Name = "m_btnOK";
			// 
			// m_btnCancel
			// 
			this.m_btnCancel.AccessibleDescription = null;
			this.m_btnCancel.AccessibleName = null;
			resources.ApplyResources(this.m_btnCancel, "m_btnCancel");
			this.m_btnCancel.BackgroundImage = null;
			this.m_btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.m_btnCancel.Font = null;
			this.m_btnCancel.Name = "m_btnCancel";
			// 
			// label1
			// 
			this.label1.AccessibleDescription = null;
			this.label1.AccessibleName = null;
			resources.ApplyResources(this.label1, "label1");
			this.label1.Font = null;
			this.label1.Name = "label1";
			// 
			// m_lvSites
			// 
			this.m_lvSites.AccessibleDescription = null;
			this.m_lvSites.AccessibleName = null;
			resources.ApplyResources(this.m_lvSites, "m_lvSites");
			this.m_lvSites.BackgroundImage = null;
			this.m_lvSites.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.m_clName,
																						this.m_clFile});
			this.m_lvSites.Font = null;
			this.m_lvSites.MultiSelect = false;
			this.m_lvSites.Name = "m_lvSites";
			this.m_lvSites.UseCompatibleStateImageBehavior = false;
			this.m_lvSites.View = System.Windows.Forms.View.Details;
			// 
			// m_clName
			// 
			resources.ApplyResources(this.m_clName, "m_clName");
			// 
			// m_clFile
			// 
			resources.ApplyResources(this.m_clFile, "m_clFile");
			// 
			// LoadSiteFrm
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.BackgroundImage = null;
			this.Controls.Add(this.m_lvSites);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.m_btnCancel);
			this.Controls.Add(this.m_btnOK);
			this.Font = null;
			this.Name = "LoadSiteFrm";
			this.Load += new System.EventHandler(this.LoadSiteFrm_Load);
			this.ResumeLayout(false);

		}
		#endregion


		public bool GetSite(ref string selectedFile, string startLocation)
		{
			// Clearing first keeps results from an earlier call from mixing with this folder's
			// sites.
			m_Sites.Clear();

			string[] dirs = Directory.GetDirectories(startLocation);
			// When the start folder has subfolders, the browser opens in the first one returned
			// rather than in the start folder itself.
			if (dirs.Length > 0)
			{
				startLocation = dirs[0];
			}

			FolderBrowserDialog dlg = new FolderBrowserDialog();
			dlg.SelectedPath = startLocation; 
			dlg.ShowNewFolderButton = false;
			if (dlg.ShowDialog() == DialogResult.Cancel)
			{
				return false;
			}

			string[] files = Directory.GetFiles(dlg.SelectedPath);
			foreach (string file in files)
			{
				LoggerSite ls = GetSite(file);
				if (ls != null)
				{
					m_Sites.Add(ls);
				}
			}

			// A single match is taken without showing the list; the form only appears when there
			// is a choice.
			if (m_Sites.Count == 1)
			{
				selectedFile = ((LoggerSite)m_Sites[0]).FileName;
				return true;
			}
			else if (m_Sites.Count > 1)
			{
				// Cancel, or OK with no row selected, returns false and leaves selectedFile
				// unchanged.
				if (ShowDialog() == DialogResult.OK && m_lvSites.SelectedItems.Count > 0)
				{
					LoggerSite ls = m_lvSites.SelectedItems[0].Tag as LoggerSite;
					if (ls != null)
					{
						selectedFile = ls.FileName;
						return true;
					}
				}

				return false;
			}

			MessageBox.Show(this, Language.srNoSetupfile, Language.srGeneralError, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
			return false;
		}

		private void LoadSiteFrm_Load(object sender, EventArgs e)
		{
			// Load runs at each ShowDialog: the rows of an earlier call go first.
			m_lvSites.Items.Clear();
			foreach (LoggerSite ls in m_Sites)
			{
				ListViewItem item = m_lvSites.Items.Add(ls.Name);
				item.SubItems.Add(ls.FileName);
				// The Tag keeps the LoggerSite so the selected row maps back to its file.
				item.Tag = ls;
			}
		}

		private LoggerSite GetSite(string fileName)
		{
			// Only paths containing .setup.xml, compared in lower case, are read; loc is the
			// suffix position in the full path and is used later to cut the fallback name.
			int loc = fileName.ToLower().IndexOf(".setup.xml");
			if (loc > 0)
			{
				XmlTextReader reader = new XmlTextReader(fileName);
				// With no resolver, the reader does not fetch external resources referenced by the
				// file.
				reader.XmlResolver = null;
				string site = "";

				// Stops at the first element named site, in any letter case; once an ID is read,
				// every branch below returns or reads to the end of the file.
				try
				{
					while(reader.Read() && site.Length == 0)
					{
						if(reader.Name.ToLower() == "site")
						{
							site = reader.GetAttribute("ID");

							string family = "";

							// A site element without an ID rejects the whole file.
							if (site == null || site.Length == 0)
							{
								reader.Close();
								return null;
							}
                        
							if(m_Family.Length == 0)
							{
								reader.Close();
								return new LoggerSite(site, fileName, "");
							}

							// With a family filter, the rest of the file is scanned for the first
							// loggerconfig element; a missing LoggerFamily counts as empty and so
							// never matches a non-empty filter.
							while(reader.Read())
							{
								if(reader.Name.ToLower() == "loggerconfig")
								{
									family = reader.GetAttribute("LoggerFamily");
									if (family == null) family = "";
								
									reader.Close();

									if (String.Compare(family, m_Family, true) == 0)
									{
										return new LoggerSite(site, fileName, family);
									}

									return null;
								}
							}
						}
					}
				}
				catch (XmlException)
				{
					// A file that is not well-formed is no setup file: it is skipped and the scan goes on.
					reader.Close();
					return null;
				}
				// Reached when no site element was found, or when a site had an ID but no
				// loggerconfig followed; the file still counts, named from the path ahead of the
				// suffix and with no family.
				reader.Close();

				return new LoggerSite(fileName.Substring(0, loc), fileName, "");
			}

			return null;
		}

		private class LoggerSite
		{
			public string Name = "";
			public string FileName = "";
			public string Family = "";

			public LoggerSite(string name, string fileName, string family)
			{
				Name = name;
				FileName = fileName;
				Family = family;
			}
		}


	}

}
