/*
 * Schedules and performs a daily copy of the database folder. After the database reports that it
 * has finished building, LoadSettings reads the enabled flag, folder, time of day and last-backup
 * stamp from the config file and starts a catch-up copy if the scheduled time was missed, and then
 * the one-minute UI timer starts. Each copy runs on a new thread that rereads the enabled flag,
 * copies the tree, logs the result and saves the settings, then re-enables the timer. The settings
 * page and the log window share this object and its Log. ApplyProperties saves the settings and
 * re-arms the timer.
 */
using System;
using System.Text;
using Valmebex.Utilities;
using System.Threading;
using DalleRex.CommonLib;
using DalleRex.CommonData;
using DalleRex.PlugIn;
using System.IO;

namespace DalleRex.DataBaseLibrary
{
	public class Backup : IPlugBI
	{
		public const string BACKUP_DIRECTORY = @"C:\valmebex\Database\Backup";
		/// <summary>
		/// Timer interval in milliseconds: 60000 ms gives one tick per minute.
		/// </summary>
		private const int ONE_MINUTE_INTERVAL = 60000;

		private enum FormID
		{
			BackUpLog = 0
		}

		private IHostBI m_objHost;
		private DataBase m_objDatabase;
		/// <summary>
		/// Default copy time of 16:00:00, used until LoadSettings finds a stored TimeOfCopy.
		/// </summary>
		private TimeSpan m_objTimeOfCopy = new TimeSpan( 0, 16, 00, 00, 000 );
		private System.Windows.Forms.Timer	m_objTimer;
		/// <summary>
		/// Starts as the load time. LoadSettings replaces it with the stored date at midnight when
		/// a stamp exists.
		/// </summary>
		private DateTime m_LastBackup = DateTime.Now;
		private string m_strBackUpDirectory = BACKUP_DIRECTORY;
		private bool m_blnEnabled;
		private AutoBackUpControl m_objAutoBackUpControl;
		private Log m_objLogFile = new Log();
		private PWMenuItem m_objAutoBackUp;
		private bool m_blnDataBaseLocationChanged = false;

		public bool Enabled
		{
			set { m_blnEnabled = value; }
			get { return m_blnEnabled; }
		}
		public string BackUpDirectory
		{
			set { m_strBackUpDirectory = value; }
			get { return m_strBackUpDirectory; }
		}
		public DateTime TimeOfCopy
		{
			// Keeps only the time of day. For example, a picker value at 09:30:15 becomes the span
			// 09:30:15, whatever its date.
			set { m_objTimeOfCopy = new TimeSpan( 0, value.Hour, value.Minute, value.Second, value.Millisecond ); }
			get 
			{ 
				DateTime objNow = DateTime.Now;
				// Rebuilds the stored time of day on today's date, so callers always receive it as
				// a time today.
				return( new DateTime( objNow.Year, objNow.Month, objNow.Day,
					m_objTimeOfCopy.Hours, m_objTimeOfCopy.Minutes, m_objTimeOfCopy.Seconds, m_objTimeOfCopy.Milliseconds ) );
			} 
		}
		private DateTime LastBackup
		{
			set { m_LastBackup = value; }
			get { return m_LastBackup; }
		}
		public System.Windows.Forms.Timer AutoBackUpTimer
		{
			set { m_objTimer = value; }
			get { return m_objTimer; }
		}
		public BackUpLogForm frmBackUpLog
		{
			// Asks the host for its form with the log-form ID. The cast yields null if the host
			// returns anything else.
			get { return ((IPlugBI)this).Host.GetPlugInForm( this, (int)FormID.BackUpLog ) as BackUpLogForm; }
		}

		public Backup()
		{
			m_objTimer = new System.Windows.Forms.Timer();
			m_objTimer.Interval = ONE_MINUTE_INTERVAL;
			m_objTimer.Tick += new EventHandler( m_objTimer_Tick );
			m_objTimer.Enabled = false;
		}

		#region IPlugBI Members

		public string PlugID { get { return( "AutomaticBackup" ); } }

		public string Name { get { return( Language.srAutomaticBackup ); } }

		public string Version { get { return( "1.0.0.0" ); } }

		public IHostBI Host
		{
			set { m_objHost = value; }
			get { return m_objHost; }
		}

		public bool Support( string Action )
		{
			return false;
		}

		public void Init()
		{
			m_objDatabase = m_objHost.GetAppInfo().Database as DataBase;
			// Loading the settings and starting the timer are deferred to the build-finished event
			// rather than done here.
			m_objDatabase.OnBuildDatabaseFinishEventHandler += new BuildDatabaseFinishEventHandler( m_objDatabase_OnBuildDatabaseFinishEventHandler ); 
			// The log raises this event to enable or disable the log menu item.
			m_objLogFile.OnLogFileInformationEventHandler += new LogFileInformationEventHandler( m_objLogFile_OnLogFileInformationEventHandler );
			// Created here, so PropertyPages normally only repopulates the existing control.
			m_objAutoBackUpControl = new AutoBackUpControl( this, m_objDatabase.DataBaseLocation);
		}

		public void Term()
		{
			if( m_objDatabase != null )
				m_objDatabase.OnBuildDatabaseFinishEventHandler -= new BuildDatabaseFinishEventHandler( m_objDatabase_OnBuildDatabaseFinishEventHandler );
			if( m_objLogFile != null )
				m_objLogFile.OnLogFileInformationEventHandler -= new LogFileInformationEventHandler( m_objLogFile_OnLogFileInformationEventHandler );
			// No copy is started once the plug-in has ended.
			m_objTimer.Stop();
		}

		/// <summary>
		/// Unknown commands leave ArgOut untouched and return false.
		/// </summary>
		public bool Exec( PlugCmd a_objCmd )
		{
			bool blnReturn = false;
			switch( a_objCmd.Cmd )
			{
				case "updatedatabaselocation":
					// Only a flag is stored here. The new location is read from the database the
					// next time PropertyPages is fetched.
					m_blnDataBaseLocationChanged = (Boolean)a_objCmd.ArgIn;
					blnReturn = true;
					break;
				case "getbackuppath":
					a_objCmd.ArgOut = m_strBackUpDirectory;
					blnReturn = true;
					break;
			}
			return( blnReturn );
		}

		public IPlugInForm CreateForm( int iPlugInFormID, object objData )
		{
			IPlugInForm iPlugInForm = null;

			if( iPlugInFormID == (int)FormID.BackUpLog )
				iPlugInForm = new BackUpLogForm( this, m_objLogFile );

			return iPlugInForm;
		}

		public void ApplyProperties( object sender, PlugInPropertiesEventArgs e )
		{
			// Saving first lets the copy thread, which rereads Enabled from the config file, see
			// the value just applied.
			SaveSettings();
			ActivateAutoBackup();
		}

		public PWStatusBarPanel[] StatusBarPanels { get { return( null ); } }

		public PWToolBar[] ToolBars { get { return( null ); } }

		public PWMenuItem[] MenuItems 
		{
			get
			{
				// A new menu item is built on each read, and the log event handler updates
				// whichever item was built last.
				m_objAutoBackUp = new PWMenuItem( Language.srBackUpLog + "...", Language.srDataBase, this );
				m_objAutoBackUp.Click += new EventHandler( m_objAutoBackUp_Click );
				m_objAutoBackUp.Enabled = m_objLogFile.LogEmpty();
				return( new PWMenuItem[] { m_objAutoBackUp } ); 
			}
		}

		public PWContextMenuItem[] ContextMenuItems( string a_strLoggerFamily, PWObject objPWObject )
		{
			return( null ); 
		}

		public PWTabPage[] PropertyPages { get 
											 {

												PWTabPage[] objProperties = new PWTabPage[ 1 ];
												if (m_objAutoBackUpControl == null) 
												{
													m_objAutoBackUpControl = new AutoBackUpControl( this, m_objDatabase.DataBaseLocation);
												} 
												else 
												{
													// After a location change, the control receives the
													// new database path, which it uses to reject that
													// folder as a backup target. Both branches reload
													// every field and stop the timer.
													if (m_blnDataBaseLocationChanged) 
													{
														m_objAutoBackUpControl.PopulateControl(m_objDatabase.DataBaseLocation);
														m_blnDataBaseLocationChanged = false;
													} else 
													{
														m_objAutoBackUpControl.PopulateControl();
													}
												}
												objProperties[ 0 ] = new PWTabPage( Language.srAutomaticBackup, this, m_objAutoBackUpControl );
												return( objProperties );
											 } 
										 }

		#endregion

		//
		// Event generated by the database connection after all files first loaded.
		//
		private void m_objDatabase_OnBuildDatabaseFinishEventHandler( object sender, DataBaseBuildEventArgs e )
		{
			LoadSettings();
			if (m_blnEnabled) 
			{
				// The timer is started only when backups are enabled; otherwise it stays off, as
				// the constructor left it.
				m_objTimer.Enabled = m_blnEnabled;
				m_objTimer.Start();
			}
		}

		//
		// Timer event (1 minute intervals)
		//
		private void m_objTimer_Tick(object sender, System.EventArgs e)
		{
			// Runs once per minute while the timer is enabled, and copies once the day after the
			// last backup has reached the copy time, as the catch-up in LoadSettings does.
			DateTime	dtNow = DateTime.Now;
			if( m_LastBackup.Date.AddDays( 1 ).Add( m_objTimeOfCopy ) < dtNow )
				BackUpDir();
		}

		/**
		 * The following code backs up the Database.
		 * Backup solution very simplistic and opened to concurrency issues.
		 * */
		private void BackUpDir() 
		{
			// The copy runs off the UI thread, so the window keeps responding during a long copy.
			Thread BackUpThread = new Thread(new ThreadStart(BackUpDirThread));
			BackUpThread.Start();
		}

		private void BackUpDirThread() 
		{
			try 
			{
				ConfigFile objFile = new ConfigFile();

				//
				// Check if AutoBackup is Enabled or not:
				//
				m_blnEnabled = objFile.GetBoolean("AutoBackUp", "Enabled", m_blnEnabled);
				// The flag is reread from the config file, so a run started after backups were
				// turned off and saved does nothing and leaves the timer as it is.
				if (!m_blnEnabled)
					return;

				//
				// Stop the timer to prevent backup from happening again until
				// this backup is finished:
				//
				m_objHost.MainForm.BeginInvoke( (System.Windows.Forms.MethodInvoker)delegate { m_objTimer.Enabled = false; } );

				//
				// Do the backup:
				// Important -- Manual file copy. Code is sensitive to errors, concurrency issues and timimg variations.
				//

				lock (this) 
				{
					m_objHost.MainForm.BeginInvoke( (System.Windows.Forms.MethodInvoker)delegate { m_objTimer.Enabled = false; } );
					CopyDirectory(m_objDatabase.DataBaseLocation, m_strBackUpDirectory);
					// Success is logged and LastBackup is advanced only after CopyDirectory
					// returns. If the copy throws, the stamp keeps its old value.
					m_objLogFile.Write(true);
					LastBackup = DateTime.Now;
					SaveSettings();
				}

			} 
			catch
			{
				// On any failure the copy time moves later: 16:00:00 becomes 16:10:00, and each
				// further failure adds another ten minutes. The change is held in memory and is
				// written only by a later SaveSettings.
				ModelessMessageBox.Show(Language.srFailedDatabaseBackup);

				//
				//Add ten minutes on to the time to try and perform the backup
				//next.
				//
				m_objTimeOfCopy = m_objTimeOfCopy.Add( new TimeSpan( 0, 0, 10, 0, 0 ) );
				m_objLogFile.Write( false, String.Format( "{0} {1}", Language.srProblemsBackingUp, m_strBackUpDirectory ) );
			}
	
			//
			// Start the scheduler for next time to backup:
			//
			m_objHost.MainForm.BeginInvoke( (System.Windows.Forms.MethodInvoker)delegate { m_objTimer.Enabled = true; } );
		}

		private void m_objAutoBackUp_Click(object sender, EventArgs e)
		{
			// Opens the log window through the host, which builds it by calling CreateForm.
			if( sender != null )
				m_objHost.CreatePlugInForm( this, (int)FormID.BackUpLog, null, PlugInFormFlags.Default );
		}

		private void m_objLogFile_OnLogFileInformationEventHandler(object sender, LogFileInformationEventArgs e)
		{
			// Relies on MenuItems having been read first, since the item is created there.
			m_objAutoBackUp.Enabled = e.Enable;
		}

		/// <summary>
		/// Method to load all the information for the auto back up from the Configuration file.
		/// </summary>
		/// <returns></returns>
		public bool LoadSettings()
		{
			bool blnSuccess = false;
			string strTime = "";

			try
			{
				ConfigFile objFile = new ConfigFile();

				// Each read falls back to the current field value when the key is absent.
				m_blnEnabled = objFile.GetBoolean( "AutoBackUp", "Enabled", m_blnEnabled );
				m_strBackUpDirectory = objFile.GetString( "AutoBackUp", "Directory", m_strBackUpDirectory );
				strTime = objFile.GetString( "AutoBackUp", "TimeOfCopy", strTime );
				string strLastBackup = objFile.GetString( "AutoBackUp", "LastBackup", "" );
				// An empty stored time leaves the 16:00 default or the earlier value in place.
				if ( strTime.Length > 0 )
					m_objTimeOfCopy = TimeSpan.Parse( strTime );

				if (strLastBackup.Length > 0) 
				{
					// Expects the day/month/year layout that SaveSettings writes. Only the date
					// part before the space is used, so the time of the last backup is dropped and
					// the stamp becomes that day at midnight.
					string[] strDate = strLastBackup.Split(' ');
					if (strDate.Length > 0) 
					{
						string[] strDatePart = strDate[0].Split('/');
						if (strDatePart.Length >= 2) 
						{
							m_LastBackup = new DateTime(int.Parse(strDatePart[2]), int.Parse(strDatePart[1]), int.Parse(strDatePart[0]), 0, 0, 0);
						}
					}
				}

				blnSuccess = true;

				//
				// Perform the Backup if it has not happened today and the system was down
				// over the backup time:
				//
				if (m_blnEnabled) 
				{
					// Catch-up rule: the next due run is the day after the last backup, at the
					// copy time. With a 16:00 copy time, a backup on one day is next due at 16:00
					// on the following day; if the current time is later than that, a copy starts
					// at once.
					DateTime objBackupRunTime = m_LastBackup.Date.AddDays(1);
					objBackupRunTime = objBackupRunTime.Add(m_objTimeOfCopy);
					if (objBackupRunTime < DateTime.Now)
						BackUpDir();
				}

			}
			catch( Exception exc )
			{
				ModelessMessageBox.Show( exc.Message );
			}

			return( blnSuccess );
		}

		/// <summary>
		/// Method to save all the information for the auto back up to the Configuration file.
		/// </summary>
		/// <returns></returns>
		private bool SaveSettings()
		{
			bool blnSuccess = false;

			try
			{
				ConfigFile objFile = new ConfigFile();

				// The three main values are written as attributes of one AutoBackUp element.
				// TimeOfCopy is stored as TimeSpan.ToString text, which TimeSpan.Parse in
				// LoadSettings reads back.
				System.Xml.XmlNode objNode = objFile.CreateElement( "AutoBackUp" );

				objNode.Attributes.Append( objFile.CreateAttribute( "Enabled" ) ).Value = m_blnEnabled.ToString();
				objNode.Attributes.Append( objFile.CreateAttribute( "Directory" ) ).Value = m_strBackUpDirectory;
				objNode.Attributes.Append( objFile.CreateAttribute( "TimeOfCopy" ) ).Value = m_objTimeOfCopy.ToString();

				objFile.SetXMLElement( objNode as System.Xml.XmlElement );
				// Invariant culture fixes the slashes and the digit order whatever the user's
				// locale is, and the split in LoadSettings depends on that layout.
				objFile.SetString( "AutoBackUp", "LastBackup", m_LastBackup.ToString( "dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture ) );
				blnSuccess = true;
			}
			catch( Exception exc )
			{
				ModelessMessageBox.Show( exc.Message );
			}

			return( blnSuccess );
		}

		/// <summary>
		/// Set the timer for the autoback up running.
		/// </summary>
		public void ActivateAutoBackup()
		{
			if( m_blnEnabled )
			{
				m_objTimer.Enabled = true;
				m_objTimer.Start();
			}
			else
			{
				m_objTimer.Enabled = false;
				m_objTimer.Stop();
			}
		}

		/// <summary>
		/// Recursive function that copies the current database to the chosen backup directory
		///*Note* this function does no error checking:
		///*		if a backup of a .SAV or .QBK file is done while the locking is in effect
		///*		the file will NOT be backed up among other things
		/// </summary>
		/// <param name="src">Path location of database</param>
		/// <param name="dst">Path location of where the backup will go</param>
		public void CopyDirectory(string src, string dst)
		{
			// dst must be non-empty, because its last character is read. A trailing separator is
			// added so that entry names can be appended directly.
			if (dst[dst.Length - 1] != Path.DirectorySeparatorChar)
				dst += Path.DirectorySeparatorChar;

			if (!Directory.Exists(dst))
				Directory.CreateDirectory(dst);

			// Subfolders are copied recursively into matching subfolders. Files that already exist
			// in the target are overwritten, and target files that no longer exist in the source
			// are left in place.
			foreach (string file_or_dir in Directory.GetFileSystemEntries(src))
			{
				if (Directory.Exists(file_or_dir))
					CopyDirectory(file_or_dir, dst + Path.GetFileName(file_or_dir));
				else
					File.Copy(file_or_dir, dst + Path.GetFileName(file_or_dir), true);
			}
		}
	}
}
