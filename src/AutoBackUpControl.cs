/*
 * Settings page that edits a Backup object directly: each control's change handler writes straight
 * into the Backup's Enabled, BackUpDirectory or TimeOfCopy property, and PopulateControl copies
 * those values back into the controls. PopulateControl also stops the backup timer, so scheduling
 * stays off while the page is shown until the host applies the properties and the Backup starts it
 * again. A flag set during population keeps the time picker from writing its freshly loaded value
 * back.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace DalleRex.DataBaseLibrary
{
	public class AutoBackUpControl : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.DateTimePicker m_objDateTimePicker;
		private System.Windows.Forms.FolderBrowserDialog m_objFolderBrowserDialog;
		private System.Windows.Forms.TextBox m_txtDirectory;
		private System.Windows.Forms.Button m_btnChangeDirectory;
		private System.Windows.Forms.CheckBox m_chkEnabled;
		private System.Windows.Forms.Label m_lblTimeOfCopy;
		private System.Windows.Forms.Label m_lblDirectory;
		private Backup m_objBackUp;
		private string m_strDatabaseLocation = "";
		/// <summary>
		/// True only inside PopulateControl, so the ValueChanged raised while the picker is being
		/// loaded is ignored.
		/// </summary>
		private bool m_blnInitialising;
		
		public AutoBackUpControl(Backup a_objBackUp, string a_strDatabaseLocation)
		{
			InitializeComponent();

			m_objBackUp = a_objBackUp;
			m_strDatabaseLocation = a_strDatabaseLocation;
			PopulateControl();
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AutoBackUpControl));
			this.m_objDateTimePicker = new System.Windows.Forms.DateTimePicker();
			this.m_objFolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.m_txtDirectory = new System.Windows.Forms.TextBox();
			this.m_btnChangeDirectory = new System.Windows.Forms.Button();
			this.m_chkEnabled = new System.Windows.Forms.CheckBox();
			this.m_lblTimeOfCopy = new System.Windows.Forms.Label();
			this.m_lblDirectory = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// m_objDateTimePicker
			// 
			resources.ApplyResources(this.m_objDateTimePicker, "m_objDateTimePicker");
			this.m_objDateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.m_objDateTimePicker.Name = "m_objDateTimePicker";
			this.m_objDateTimePicker.ShowUpDown = true;
			this.m_objDateTimePicker.ValueChanged += new System.EventHandler(this.m_objDateTimePicker_ValueChanged);
			// 
			// m_objFolderBrowserDialog
			// 
			resources.ApplyResources(this.m_objFolderBrowserDialog, "m_objFolderBrowserDialog");
			// 
			// m_txtDirectory
			// 
			resources.ApplyResources(this.m_txtDirectory, "m_txtDirectory");
			this.m_txtDirectory.Name = "m_txtDirectory";
			this.m_txtDirectory.ReadOnly = true;
			// 
			// m_btnChangeDirectory
			// 
			resources.ApplyResources(this.m_btnChangeDirectory, "m_btnChangeDirectory");
			this.m_btnChangeDirectory.Name = "m_btnChangeDirectory";
			this.m_btnChangeDirectory.Click += new System.EventHandler(this.m_btnChangeDirectory_Click);
			// 
			// m_chkEnabled
			// 
			resources.ApplyResources(this.m_chkEnabled, "m_chkEnabled");
			this.m_chkEnabled.Name = "m_chkEnabled";
			this.m_chkEnabled.CheckedChanged += new System.EventHandler(this.m_chkEnabled_CheckedChanged);
			// 
			// m_lblTimeOfCopy
			// 
			resources.ApplyResources(this.m_lblTimeOfCopy, "m_lblTimeOfCopy");
			this.m_lblTimeOfCopy.Name = "m_lblTimeOfCopy";
			// 
			// m_lblDirectory
			// 
			resources.ApplyResources(this.m_lblDirectory, "m_lblDirectory");
			this.m_lblDirectory.Name = "m_lblDirectory";
			// 
			// AutoBackUpControl
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.m_lblDirectory);
			this.Controls.Add(this.m_lblTimeOfCopy);
			this.Controls.Add(this.m_chkEnabled);
			this.Controls.Add(this.m_btnChangeDirectory);
			this.Controls.Add(this.m_txtDirectory);
			this.Controls.Add(this.m_objDateTimePicker);
			this.Name = "AutoBackUpControl";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		//
		// Event to change the time that the copy starts each day.
		// 
		private void m_objDateTimePicker_ValueChanged(object sender, System.EventArgs e)
		{
			// The TimeOfCopy setter keeps only the time of day, so the date part of the picker's
			// value is dropped.
			if (m_blnInitialising == false)
				m_objBackUp.TimeOfCopy = m_objDateTimePicker.Value;

		}

		//
		// Event to change the directory to copy to.
		//
		private void m_btnChangeDirectory_Click(object sender, System.EventArgs e)
		{
			m_objFolderBrowserDialog.SelectedPath = m_objBackUp.BackUpDirectory;
			if (m_objFolderBrowserDialog.ShowDialog() == DialogResult.OK)
			{
				// The chosen folder must differ from the database folder. The comparison is an
				// exact, case-sensitive string match, so the same folder spelled differently is
				// accepted.
				if (m_objFolderBrowserDialog.SelectedPath != m_strDatabaseLocation)
					m_txtDirectory.Text = m_objBackUp.BackUpDirectory = m_objFolderBrowserDialog.SelectedPath;
				else
					System.Windows.Forms.MessageBox.Show(Language.srUnableToUseDirectory, Language.srAutoBackUpError,
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation,
						System.Windows.Forms.MessageBoxDefaultButton.Button1);
			}
		}

		//
		// Event to activate/deactivate the auto backup timer.
		//
		private void m_chkEnabled_CheckedChanged(object sender, System.EventArgs e)
		{
			// Setting Checked in PopulateControl also raises this event, which writes back the
			// value just read and refreshes the enabled state of the controls.
			m_objBackUp.Enabled = m_chkEnabled.Checked;
			SetBackupOptions();
		}


		//
		// Update status of controls.
		//
		private void SetBackupOptions()
		{
			if (m_chkEnabled.Checked)
			{
				m_objDateTimePicker.Enabled = true;
				m_txtDirectory.Enabled = true;
				m_btnChangeDirectory.Enabled = true;
			}
			else
			{
				m_objDateTimePicker.Enabled = false;
				m_txtDirectory.Enabled = false;
				m_btnChangeDirectory.Enabled = false;
			}
		}

		public void PopulateControl(string a_strDatabaseLocation)
		{
			m_strDatabaseLocation = a_strDatabaseLocation;
			PopulateControl();
		}

		public void PopulateControl()
		{		
			m_blnInitialising = true;
			// The timer is stopped here. ActivateAutoBackup, called when the host applies the
			// properties, starts it again if backups are enabled.
			m_objBackUp.AutoBackUpTimer.Stop();
			m_txtDirectory.Text = m_objBackUp.BackUpDirectory;
			m_chkEnabled.Checked = m_objBackUp.Enabled;
			m_objDateTimePicker.Value = m_objBackUp.TimeOfCopy;
			// The dialog's starting path is reset to the fixed default; the change-directory
			// handler replaces it with the current backup folder before showing the dialog.
			m_objFolderBrowserDialog.SelectedPath = Backup.BACKUP_DIRECTORY;
			SetBackupOptions();
			m_blnInitialising = false;
		}
	}
}
