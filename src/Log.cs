/*
 * Keeps a running record of automatic backup results in an AutoBackup section handled by the
 * ConfigFile base class. Write appends one Object element per attempt, holding a localized
 * description stamped with the current time. Read returns those descriptions in document order,
 * and Delete empties the section. Write and Delete both create the section when it is missing,
 * pass the element back through SetXMLElement and then raise OnLogFileInformationEventHandler.
 * Errors are caught and shown in a modeless message box, and the caller gets false or null instead
 * of an exception.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using DalleRex.CommonLib;

namespace DalleRex.DataBaseLibrary
{
	/// <summary>
	/// Holds the information of the latest automatic backups.
	/// </summary>
	public class Log : Valmebex.Utilities.ConfigFile
	{
		/// <summary>
		/// Passed to the base class; AUTOBACKUP_SECTION also names the element that holds the
		/// entries.
		/// </summary>
		private const string AUTOBACKUP_EXTENSION = ".AutoBackup.xml";
		private const string AUTOBACKUP_SECTION = "AutoBackup";

		/// <summary>
		/// Raised when the content of the log file has changed.
		/// </summary>
		public event LogFileInformationEventHandler OnLogFileInformationEventHandler;

		/// <summary>
		/// Initializes a new instance of the <see cref="Log"/> class.
		/// </summary>
		public Log() : base(AUTOBACKUP_EXTENSION ,AUTOBACKUP_SECTION, System.Reflection.Assembly.GetCallingAssembly().FullName)
		{
		}

		/// <summary>
		/// Sets the status of the last auto backup.
		/// </summary>
		/// <param name="a_blnSuccess">Indicates whether the last backup was a success</param>
		public Log(bool a_blnSuccess) : base(AUTOBACKUP_EXTENSION, AUTOBACKUP_SECTION, System.Reflection.Assembly.GetCallingAssembly().FullName)
		{
			// Records the result at once, so creating a Log with a flag both opens the record and
			// adds one entry.
			Write(a_blnSuccess);
		}

		/// <summary>
		/// Write the result of the last backup attempt.
		/// </summary>
		/// <param name="a_blnSuccess">Indicates whether the last attempt was successfull</param>
		/// <returns>Indicates whether the log file has been written.</returns>
		public bool Write(bool a_blnSuccess)
		{
			return this.Write(a_blnSuccess,"");
		}

		/// <summary>
		/// Write the result of the last backup attempt.
		/// </summary>
		/// <param name="a_blnSuccess">Indicates whether the last attempt was successfull</param>
		/// <param name="a_strDescription">Description of the event.</param>
		/// <returns>Indicates whether the log file has been written.</returns>
		public bool Write(bool a_blnSuccess, string a_strDescription)
		{
			bool blnSuccess = false;
			try
			{
				if(!SectionExists(AUTOBACKUP_SECTION))
				{
					// The section is created first so that GetXMLElement below has an element to
					// return.
					m_objConfigXmlElement.AppendChild(this.CreateElement(AUTOBACKUP_SECTION));
				}

				XmlElement elmAutoBackup = GetXMLElement(AUTOBACKUP_SECTION);
				XmlNode nndNewObject = this.CreateElement("Object");
				// Each attempt adds a new entry; earlier entries stay until Delete clears them.
				XmlElement elmNewObject = elmAutoBackup.AppendChild(nndNewObject) as XmlElement;
				XmlAttribute attDescription = this.CreateAttribute("description");

				if(a_blnSuccess)
				{
					// With the English texts, a success reads as "Automatic backup Succeeded"
					// followed by the time; a failure reads "Automatic backup Failed." followed by
					// the given description and then the time.
					attDescription.Value = string.Format("{0} {1} {2}",Language.srAutomaticBackup, Language.srSucceeded,DateTime.Now.ToString());
				}
				else
				{
					attDescription.Value = string.Format("{0} {1}. {2} {3}", Language.srAutomaticBackup, Language.srFailed, a_strDescription, DateTime.Now.ToString());
				}
				
				elmNewObject.Attributes.Append(attDescription);
				this.SetXMLElement(elmAutoBackup);
				
				if(OnLogFileInformationEventHandler != null)
				{
					// Enable true signals that the record now holds entries. A handler that throws
					// is caught below, so Write then returns false even though the entry has
					// already been added.
					OnLogFileInformationEventHandler(this, new LogFileInformationEventArgs(true));
				}

				blnSuccess = true;
			}
			catch(Exception ex)
			{
				ModelessMessageBox.Show(ex.Message);
			}

			return blnSuccess;
		}

		/// <summary>
		/// Reads the log file.
		/// </summary>
		/// <returns>A string array with one message for every entry in the log file.</returns>
		public string[] Read()
		{
			string[] strMessages = null;
			try
			{
				// Null when the section is absent, and the method then returns null rather than an
				// empty array.
				XmlNodeList nndList = GetXMLChildNodes(AUTOBACKUP_SECTION);
				if (nndList != null)
				{
					strMessages = new string[nndList.Count];
					for (int i = 0; i < nndList.Count; i++)
					{
						XmlAttribute attribute = nndList[i].Attributes["description"];
						// An entry without a description still takes a slot, holding just a
						// newline.
						string strDescription = attribute != null? attribute.Value : "";

						strMessages[i] = strDescription + "\n";
					}
				}
			}
            catch (Exception ex)
            {
                ModelessMessageBox.Show(ex.Message);
            }

			return strMessages;
		}

		/// <summary>
		/// Deletes the log file.
		/// </summary>
		/// <returns>Indicates whether the file has been deleted.</returns>
		public bool Delete()
		{
			bool blnSuccess = false;
			try
			{
				if(!SectionExists(AUTOBACKUP_SECTION))
				{
					m_objConfigXmlElement.AppendChild(this.CreateElement(AUTOBACKUP_SECTION));
				}

				XmlElement elmAutoBackup = GetXMLElement(AUTOBACKUP_SECTION);
				// RemoveAll drops every entry and any attributes of the section element, but the
				// section element itself stays in place.
				elmAutoBackup.RemoveAll();
				this.SetXMLElement(elmAutoBackup);
				
				if(OnLogFileInformationEventHandler != null)
				{
					// Enable false tells listeners that the record is now empty.
					OnLogFileInformationEventHandler(this, new LogFileInformationEventArgs(false));
				}

				blnSuccess = true;
			}
            catch (Exception ex)
            {
                ModelessMessageBox.Show(ex.Message);
            }

			return blnSuccess;
		}

		public bool LogEmpty()
		{
			var success = false;

			var nndList = GetXMLChildNodes(AUTOBACKUP_SECTION);

			if(nndList != null && nndList.Count > 0)
			{
				success = true;
			}

			return success;
		}
	}

	/// <summary>
	/// Event data for a change of the log file.
	/// </summary>
	public class LogFileInformationEventArgs
	{
		/// <summary>
		/// Indicates whether the log file is enabled or disabled.
		/// </summary>
		public bool Enable;

		/// <summary>
		/// Initializes a new instance of the <see cref="LogFileInformationEventArgs"/> class.
		/// </summary>
		/// <param name="a_blnEnable">Indicates whether the log file is enabled.</param>
		public LogFileInformationEventArgs(bool a_blnEnable)
		{
			this.Enable = a_blnEnable;
		}
	}
}
