/*
 * Window that shows the backup log passed in by the plug-in and lets the user clear it. The
 * constructor reads the log once into a read-only text box, so entries written while the window is
 * open do not appear. Clear deletes the log and empties the box only when the delete succeeds.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using DalleRex.PlugIn;

namespace DalleRex.DataBaseLibrary
{
	public class BackUpLogForm : Form, IPlugInForm
	{
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button m_btnClear;
		private System.Windows.Forms.Button m_btnClose;
		private System.Windows.Forms.RichTextBox m_objRichTextBox;
		private Log m_objLogFile;
		private IPlugBI m_objSourcePlugIn;

		#region IPlugInForm Members

		/// <summary>
		/// Left empty because this window has no property pages.
		/// </summary>
		void IPlugInForm.ApplyProperties( object sender, PlugInPropertiesEventArgs e )
		{

		}

		IPlugBI IPlugInForm.SourcePlugIn { get{ return( m_objSourcePlugIn ); } }

		bool IPlugInForm.CloseAfterCreate { get{ return( false ); } }

		PWStatusBarPanel[] IPlugInForm.StatusBarPanels { get { return( null ); } }

		PWToolBar[] IPlugInForm.ToolBars { get { return( null ); } }

		PWTabPage[] IPlugInForm.PropertyPages { get { return( null ); } }

		#endregion

		public BackUpLogForm( IPlugBI a_objSourcePlugIn, Log a_objLogFile )
		{
			m_objSourcePlugIn = a_objSourcePlugIn;
			m_objLogFile = a_objLogFile;
			InitializeComponent();
			// A null result from Read leaves the box empty. Entries are appended exactly as
			// returned, with no separator added, so any line breaks must come from the log itself.
			string[] strLog = m_objLogFile.Read();
			if( strLog != null )
			{
				for( int i=0; i<strLog.Length; i++ )
					m_objRichTextBox.Text += strLog[i];
			}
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(BackUpLogForm));
			this.m_objRichTextBox = new System.Windows.Forms.RichTextBox();
			this.m_btnClear = new System.Windows.Forms.Button();
			this.m_btnClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// m_objRichTextBox
			// 
			this.m_objRichTextBox.AccessibleDescription = resources.GetString("m_objRichTextBox.AccessibleDescription");
			this.m_objRichTextBox.AccessibleName = resources.GetString("m_objRichTextBox.AccessibleName");
			this.m_objRichTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("m_objRichTextBox.Anchor")));
			this.m_objRichTextBox.AutoSize = ((bool)(resources.GetObject("m_objRichTextBox.AutoSize")));
			this.m_objRichTextBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("m_objRichTextBox.BackgroundImage")));
			this.m_objRichTextBox.BulletIndent = ((int)(resources.GetObject("m_objRichTextBox.BulletIndent")));
			this.m_objRichTextBox.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("m_objRichTextBox.Dock")));
			this.m_objRichTextBox.Enabled = ((bool)(resources.GetObject("m_objRichTextBox.Enabled")));
			this.m_objRichTextBox.Font = ((System.Drawing.Font)(resources.GetObject("m_objRichTextBox.Font")));
			this.m_objRichTextBox.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("m_objRichTextBox.ImeMode")));
			this.m_objRichTextBox.Location = ((System.Drawing.Point)(resources.GetObject("m_objRichTextBox.Location")));
			this.m_objRichTextBox.MaxLength = ((int)(resources.GetObject("m_objRichTextBox.MaxLength")));
			this.m_objRichTextBox.Multiline = ((bool)(resources.GetObject("m_objRichTextBox.Multiline")));
			this.m_objRichTextBox.Name = "m_objRichTextBox";
			this.m_objRichTextBox.ReadOnly = true;
			this.m_objRichTextBox.RightMargin = ((int)(resources.GetObject("m_objRichTextBox.RightMargin")));
			this.m_objRichTextBox.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("m_objRichTextBox.RightToLeft")));
			this.m_objRichTextBox.ScrollBars = ((System.Windows.Forms.RichTextBoxScrollBars)(resources.GetObject("m_objRichTextBox.ScrollBars")));
			this.m_objRichTextBox.Size = ((System.Drawing.Size)(resources.GetObject("m_objRichTextBox.Size")));
			this.m_objRichTextBox.TabIndex = ((int)(resources.GetObject("m_objRichTextBox.TabIndex")));
			this.m_objRichTextBox.Text = resources.GetString("m_objRichTextBox.Text");
			this.m_objRichTextBox.Visible = ((bool)(resources.GetObject("m_objRichTextBox.Visible")));
			this.m_objRichTextBox.WordWrap = ((bool)(resources.GetObject("m_objRichTextBox.WordWrap")));
			this.m_objRichTextBox.ZoomFactor = ((float)(resources.GetObject("m_objRichTextBox.ZoomFactor")));
			// 
			// m_btnClear
			// 
			this.m_btnClear.AccessibleDescription = resources.GetString("m_btnClear.AccessibleDescription");
			this.m_btnClear.AccessibleName = resources.GetString("m_btnClear.AccessibleName");
			this.m_btnClear.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("m_btnClear.Anchor")));
			this.m_btnClear.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("m_btnClear.BackgroundImage")));
			this.m_btnClear.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("m_btnClear.Dock")));
			this.m_btnClear.Enabled = ((bool)(resources.GetObject("m_btnClear.Enabled")));
			this.m_btnClear.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("m_btnClear.FlatStyle")));
			this.m_btnClear.Font = ((System.Drawing.Font)(resources.GetObject("m_btnClear.Font")));
			this.m_btnClear.Image = ((System.Drawing.Image)(resources.GetObject("m_btnClear.Image")));
			this.m_btnClear.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_btnClear.ImageAlign")));
			this.m_btnClear.ImageIndex = ((int)(resources.GetObject("m_btnClear.ImageIndex")));
			this.m_btnClear.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("m_btnClear.ImeMode")));
			this.m_btnClear.Location = ((System.Drawing.Point)(resources.GetObject("m_btnClear.Location")));
			this.m_btnClear.Name = "m_btnClear";
			this.m_btnClear.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("m_btnClear.RightToLeft")));
			this.m_btnClear.Size = ((System.Drawing.Size)(resources.GetObject("m_btnClear.Size")));
			this.m_btnClear.TabIndex = ((int)(resources.GetObject("m_btnClear.TabIndex")));
			this.m_btnClear.Text = resources.GetString("m_btnClear.Text");
			this.m_btnClear.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_btnClear.TextAlign")));
			this.m_btnClear.Visible = ((bool)(resources.GetObject("m_btnClear.Visible")));
			this.m_btnClear.Click += new System.EventHandler(this.m_btnClear_Click);
			// 
			// m_btnClose
			// 
			this.m_btnClose.AccessibleDescription = resources.GetString("m_btnClose.AccessibleDescription");
			this.m_btnClose.AccessibleName = resources.GetString("m_btnClose.AccessibleName");
			this.m_btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("m_btnClose.Anchor")));
			this.m_btnClose.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("m_btnClose.BackgroundImage")));
			this.m_btnClose.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("m_btnClose.Dock")));
			this.m_btnClose.Enabled = ((bool)(resources.GetObject("m_btnClose.Enabled")));
			this.m_btnClose.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("m_btnClose.FlatStyle")));
			this.m_btnClose.Font = ((System.Drawing.Font)(resources.GetObject("m_btnClose.Font")));
			this.m_btnClose.Image = ((System.Drawing.Image)(resources.GetObject("m_btnClose.Image")));
			this.m_btnClose.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_btnClose.ImageAlign")));
			this.m_btnClose.ImageIndex = ((int)(resources.GetObject("m_btnClose.ImageIndex")));
			this.m_btnClose.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("m_btnClose.ImeMode")));
			this.m_btnClose.Location = ((System.Drawing.Point)(resources.GetObject("m_btnClose.Location")));
			this.m_btnClose.Name = "m_btnClose";
			this.m_btnClose.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("m_btnClose.RightToLeft")));
			this.m_btnClose.Size = ((System.Drawing.Size)(resources.GetObject("m_btnClose.Size")));
			this.m_btnClose.TabIndex = ((int)(resources.GetObject("m_btnClose.TabIndex")));
			this.m_btnClose.Text = resources.GetString("m_btnClose.Text");
			this.m_btnClose.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("m_btnClose.TextAlign")));
			this.m_btnClose.Visible = ((bool)(resources.GetObject("m_btnClose.Visible")));
			this.m_btnClose.Click += new System.EventHandler(this.m_btnClose_Click);
			// 
			// BackUpLogForm
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.m_btnClose);
			this.Controls.Add(this.m_btnClear);
			this.Controls.Add(this.m_objRichTextBox);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "BackUpLogForm";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Event to clear the contents of the log file.
		/// </summary>
		private void m_btnClear_Click(object sender, System.EventArgs e)
		{
			// The box is cleared only after the log reports a successful delete, so after a
			// failure the window still matches the log.
			if( m_objLogFile.Delete() )
				m_objRichTextBox.Clear();
		}

		private void m_btnClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
