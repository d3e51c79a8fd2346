/*
 * WinForms user control for editing database settings: a folder path, default flow, depth and
 * totalizer units, and a site ID mask. The path lives in the public DatabaseLocation field, which
 * the text box, the browse dialog and the Load handler keep in step. Each unit combo box is bound
 * to a list of DataUnitsType objects. The unit properties read and write through SelectedValue,
 * and a selection change shows that unit's long description beside it. Editing the mask text
 * retargets a test box, and whether that box is filled colours a result panel.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using DalleRex.CommonData;

namespace DalleRex.DataBaseLibrary
{
	/// <summary>
	/// Summary description for DatabasePropertiesControl.
	/// </summary>
	public class DatabasePropertiesControl : System.Windows.Forms.UserControl
	{
		System.Windows.Forms.Button btnBrowse;
		System.ComponentModel.Container components;
		System.Windows.Forms.TextBox txtPath;
		System.Windows.Forms.Label lblDatabasePath;
		System.Windows.Forms.Label lblFlowUnits;
		System.Windows.Forms.Label lblPressureUnits;
		System.Windows.Forms.ComboBox cmbDefaultPressureUnits;
		System.Windows.Forms.ComboBox cmbDefaultFlowUnits;
		System.Windows.Forms.Label lblFlowDesc;
		System.Windows.Forms.Label lblDefaultPressureUnits;
		System.Windows.Forms.GroupBox grpDefaultUnits;
		System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		System.Windows.Forms.ComboBox cmbDefaultTotalUnits;
		System.Windows.Forms.Label lblTotalUnits;
		System.Windows.Forms.Label lblTotalDesc;
		System.Windows.Forms.GroupBox groupBox_SiteID;
		System.Windows.Forms.Label label_TestMask;
		System.Windows.Forms.MaskedTextBox maskedTextBox_TestMask;
		System.Windows.Forms.Label label_Mask;
		System.Windows.Forms.TextBox textBox_Mask;
		System.Windows.Forms.CheckBox checkBox_UseMasking;
		System.Windows.Forms.ListView listLegend;
		System.Windows.Forms.ColumnHeader columnHeader1;
		System.Windows.Forms.ColumnHeader columnHeader2;
		System.Windows.Forms.Label label1;
		System.Windows.Forms.Panel panel_MaskTestResult;

		/// <summary>
		/// Path shown in txtPath. Set it before the control loads, since the Load handler copies it
		/// into the text box; later edits flow back here through TextChanged.
		/// </summary>
		public string DatabaseLocation = "";

		#region Properties

		/// <summary>
		/// Works through SelectedValue because the constructor sets ValueMember to the items'
		/// DataUnitsEnum member; PressureUnits and TotalUnits follow the same pattern.
		/// </summary>
		public DalleRex.CommonData.DataUnitsEnum FlowUnits
		{
			get
			{
				return (DalleRex.CommonData.DataUnitsEnum)cmbDefaultFlowUnits.SelectedValue;
			}
			set
			{
				cmbDefaultFlowUnits.SelectedValue = value;
			}
		}

		public DalleRex.CommonData.DataUnitsEnum PressureUnits
		{
			get
			{
				return (DalleRex.CommonData.DataUnitsEnum)cmbDefaultPressureUnits.SelectedValue;
			}
			set
			{
				cmbDefaultPressureUnits.SelectedValue = value;
			}
		}

		public DalleRex.CommonData.DataUnitsEnum TotalUnits
		{
			get
			{
				return (DalleRex.CommonData.DataUnitsEnum)cmbDefaultTotalUnits.SelectedValue;
			}
			set
			{
				cmbDefaultTotalUnits.SelectedValue = value;
			}
		}

		/// <summary>
		/// Setting this raises TextChanged on textBox_Mask, which applies the text as the test box
		/// mask and recolours the result panel.
		/// </summary>
		public string SiteIDMask
		{
			get
			{
				return textBox_Mask.Text;
			}
			set
			{
				textBox_Mask.Text = value;
			}
		}

		public bool IsSiteIDMaskEnabled
		{
			get
			{
				return checkBox_UseMasking.Checked;
			}
			set
			{
				checkBox_UseMasking.Checked = value;
			}
		}


		#endregion

		public DatabasePropertiesControl()
		{
			// Added to allow control to draw itself in the correct language
			System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;

			// Runs after the UI culture is set, so that ApplyResources inside it picks the texts
			// and layout for that culture.
			InitializeComponent();

			// Initialize Flow Unit Combobox
			cmbDefaultFlowUnits.DataSource = DalleRex.CommonData.DataUnitsType.GetConvertableUnits(LoggingFunctionEnum.Flow, DataUnitsEnum.CFS);
			// Binding the list fires SelectedIndexChanged, which fills the description label at
			// once. DisplayMember shows the short name, while ValueMember makes SelectedValue an
			// enum that the unit properties can cast.
			cmbDefaultFlowUnits.DisplayMember = "ShortDescription";
			cmbDefaultFlowUnits.ValueMember = "DataUnitsEnum";

			// Initialize Depth Unit Combobox
			cmbDefaultPressureUnits.DataSource = DalleRex.CommonData.DataUnitsType.GetConvertableUnits(LoggingFunctionEnum.Depth, DataUnitsEnum.Inches);
			// This depth list backs the PressureUnits property and its description label.
			cmbDefaultPressureUnits.DisplayMember = "ShortDescription";
			cmbDefaultPressureUnits.ValueMember = "DataUnitsEnum";

			// Initialize Totalizer Unit Combobox
			cmbDefaultTotalUnits.DataSource = DalleRex.CommonData.DataUnitsType.GetConvertableUnits(LoggingFunctionEnum.InstantaneousFlowTotalizer, DataUnitsEnum.CFM);
			cmbDefaultTotalUnits.DisplayMember = "ShortDescription";
			cmbDefaultTotalUnits.ValueMember = "DataUnitsEnum";

			// Legend rows pair each MaskedTextBox mask character with its localized meaning,
			// ending with a catch-all row for the remaining characters.
			ListViewItem[] lvi = new ListViewItem[]{
				new ListViewItem(new string[]{"0", Language.sr0_Description}, 0),
				new ListViewItem(new string[]{"9", Language.sr9_Description}, 0),
				new ListViewItem(new string[]{"#", Language.srHash_Description}, 0),
				new ListViewItem(new string[]{"L", Language.srL_Description}, 0),
				new ListViewItem(new string[]{"?", Language.srQuestionMark_Description}, 0),
				new ListViewItem(new string[]{"&", Language.srAmpersand_Description}, 0),
				new ListViewItem(new string[]{"A", Language.srA_Description}, 0),
				new ListViewItem(new string[]{"a", Language.srSmallA_Description}, 0),
				new ListViewItem(new string[]{".", Language.srFullStop_Description}, 0),
				new ListViewItem(new string[]{",", Language.srComma_Description}, 0),
				new ListViewItem(new string[]{":", Language.srColon_Description}, 0),
				new ListViewItem(new string[]{"/", Language.srDateSeperator_Description}, 0),
				new ListViewItem(new string[]{"$", Language.srDollar_Description}, 0),
				new ListViewItem(new string[]{"<", Language.srLessThan_Description}, 0),
				new ListViewItem(new string[]{">", Language.srGreaterThan_Description}, 0),
				new ListViewItem(new string[]{"|", Language.srBar_Description}, 0),
				new ListViewItem(new string[]{"\\", Language.srEscape_Description}, 0),
				new ListViewItem(new string[]{Language.srOthers_Name, Language.srOthers_Description}, 0)
			};
			listLegend.Items.AddRange(lvi);

			// Initialize 
			EvaluateMaskMatch();
			
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DatabasePropertiesControl));
			this.txtPath = new System.Windows.Forms.TextBox();
			this.lblDatabasePath = new System.Windows.Forms.Label();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.lblDefaultPressureUnits = new System.Windows.Forms.Label();
			this.lblFlowDesc = new System.Windows.Forms.Label();
			this.cmbDefaultFlowUnits = new System.Windows.Forms.ComboBox();
			this.lblPressureUnits = new System.Windows.Forms.Label();
			this.cmbDefaultPressureUnits = new System.Windows.Forms.ComboBox();
			this.lblFlowUnits = new System.Windows.Forms.Label();
			this.grpDefaultUnits = new System.Windows.Forms.GroupBox();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.cmbDefaultTotalUnits = new System.Windows.Forms.ComboBox();
			this.lblTotalUnits = new System.Windows.Forms.Label();
			this.lblTotalDesc = new System.Windows.Forms.Label();
			this.groupBox_SiteID = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.listLegend = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.label_TestMask = new System.Windows.Forms.Label();
			this.maskedTextBox_TestMask = new System.Windows.Forms.MaskedTextBox();
			this.label_Mask = new System.Windows.Forms.Label();
			this.textBox_Mask = new System.Windows.Forms.TextBox();
			this.checkBox_UseMasking = new System.Windows.Forms.CheckBox();
			this.panel_MaskTestResult = new System.Windows.Forms.Panel();
			this.grpDefaultUnits.SuspendLayout();
			this.tableLayoutPanel1.SuspendLayout();
			this.groupBox_SiteID.SuspendLayout();
			this.SuspendLayout();
			// 
			// txtPath
			// 
			resources.ApplyResources(this.txtPath, "txtPath");
			this.txtPath.Name = "txtPath";
			this.txtPath.TextChanged += new System.EventHandler(this.textBox_txtPath_TextChanged);
			// 
			// lblDatabasePath
			// 
			resources.ApplyResources(this.lblDatabasePath, "lblDatabasePath");
			this.lblDatabasePath.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lblDatabasePath.Name = "lblDatabasePath";
			// 
			// btnBrowse
			// 
			resources.ApplyResources(this.btnBrowse, "btnBrowse");
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// lblDefaultPressureUnits
			// 
			resources.ApplyResources(this.lblDefaultPressureUnits, "lblDefaultPressureUnits");
			this.lblDefaultPressureUnits.Name = "lblDefaultPressureUnits";
			// 
			// lblFlowDesc
			// 
			resources.ApplyResources(this.lblFlowDesc, "lblFlowDesc");
			this.lblFlowDesc.Name = "lblFlowDesc";
			// 
			// cmbDefaultFlowUnits
			// 
			resources.ApplyResources(this.cmbDefaultFlowUnits, "cmbDefaultFlowUnits");
			this.cmbDefaultFlowUnits.Name = "cmbDefaultFlowUnits";
			this.cmbDefaultFlowUnits.SelectedIndexChanged += new System.EventHandler(this.cmbDefaultFlowUnits_SelectedIndexChanged);
			// 
			// lblPressureUnits
			// 
			resources.ApplyResources(this.lblPressureUnits, "lblPressureUnits");
			this.lblPressureUnits.Name = "lblPressureUnits";
			// 
			// cmbDefaultPressureUnits
			// 
			resources.ApplyResources(this.cmbDefaultPressureUnits, "cmbDefaultPressureUnits");
			this.cmbDefaultPressureUnits.Name = "cmbDefaultPressureUnits";
			this.cmbDefaultPressureUnits.SelectedIndexChanged += new System.EventHandler(this.cmbDefaultPressureUnits_SelectedIndexChanged);
			// 
			// lblFlowUnits
			// 
			resources.ApplyResources(this.lblFlowUnits, "lblFlowUnits");
			this.lblFlowUnits.Name = "lblFlowUnits";
			// 
			// grpDefaultUnits
			// 
			resources.ApplyResources(this.grpDefaultUnits, "grpDefaultUnits");
			this.grpDefaultUnits.Controls.Add(this.tableLayoutPanel1);
			this.grpDefaultUnits.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.grpDefaultUnits.Name = "grpDefaultUnits";
			this.grpDefaultUnits.TabStop = false;
			// 
			// tableLayoutPanel1
			// 
			resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
			this.tableLayoutPanel1.Controls.Add(this.lblFlowDesc, 2, 0);
			this.tableLayoutPanel1.Controls.Add(this.cmbDefaultTotalUnits, 1, 2);
			this.tableLayoutPanel1.Controls.Add(this.lblTotalUnits, 0, 2);
			this.tableLayoutPanel1.Controls.Add(this.lblPressureUnits, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this.cmbDefaultFlowUnits, 1, 0);
			this.tableLayoutPanel1.Controls.Add(this.cmbDefaultPressureUnits, 1, 1);
			this.tableLayoutPanel1.Controls.Add(this.lblDefaultPressureUnits, 2, 1);
			this.tableLayoutPanel1.Controls.Add(this.lblTotalDesc, 2, 2);
			this.tableLayoutPanel1.Controls.Add(this.lblFlowUnits, 0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			// 
			// cmbDefaultTotalUnits
			// 
			resources.ApplyResources(this.cmbDefaultTotalUnits, "cmbDefaultTotalUnits");
			this.cmbDefaultTotalUnits.Name = "cmbDefaultTotalUnits";
			this.cmbDefaultTotalUnits.SelectedIndexChanged += new System.EventHandler(this.cmbDefaultTotalUnits_SelectedIndexChanged);
			// 
			// lblTotalUnits
			// 
			resources.ApplyResources(this.lblTotalUnits, "lblTotalUnits");
			this.lblTotalUnits.Name = "lblTotalUnits";
			// 
			// lblTotalDesc
			// 
			resources.ApplyResources(this.lblTotalDesc, "lblTotalDesc");
			this.lblTotalDesc.Name = "lblTotalDesc";
			// 
			// groupBox_SiteID
			// 
			resources.ApplyResources(this.groupBox_SiteID, "groupBox_SiteID");
			this.groupBox_SiteID.Controls.Add(this.label1);
			this.groupBox_SiteID.Controls.Add(this.listLegend);
			this.groupBox_SiteID.Controls.Add(this.label_TestMask);
			this.groupBox_SiteID.Controls.Add(this.maskedTextBox_TestMask);
			this.groupBox_SiteID.Controls.Add(this.label_Mask);
			this.groupBox_SiteID.Controls.Add(this.textBox_Mask);
			this.groupBox_SiteID.Controls.Add(this.checkBox_UseMasking);
			this.groupBox_SiteID.Controls.Add(this.panel_MaskTestResult);
			this.groupBox_SiteID.Name = "groupBox_SiteID";
			this.groupBox_SiteID.TabStop = false;
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// listLegend
			// 
			resources.ApplyResources(this.listLegend, "listLegend");
			this.listLegend.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
			this.listLegend.HideSelection = false;
			this.listLegend.Name = "listLegend";
			this.listLegend.UseCompatibleStateImageBehavior = false;
			this.listLegend.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			resources.ApplyResources(this.columnHeader1, "columnHeader1");
			// 
			// columnHeader2
			// 
			resources.ApplyResources(this.columnHeader2, "columnHeader2");
			// 
			// label_TestMask
			// 
			resources.ApplyResources(this.label_TestMask, "label_TestMask");
			this.label_TestMask.Name = "label_TestMask";
			// 
			// maskedTextBox_TestMask
			// 
			resources.ApplyResources(this.maskedTextBox_TestMask, "maskedTextBox_TestMask");
			this.maskedTextBox_TestMask.Name = "maskedTextBox_TestMask";
			this.maskedTextBox_TestMask.ResetOnSpace = false;
			this.maskedTextBox_TestMask.TextChanged += new System.EventHandler(this.maskedTextBox_TestMask_TextChanged);
			// 
			// label_Mask
			// 
			resources.ApplyResources(this.label_Mask, "label_Mask");
			this.label_Mask.Name = "label_Mask";
			// 
			// textBox_Mask
			// 
			resources.ApplyResources(this.textBox_Mask, "textBox_Mask");
			this.textBox_Mask.Name = "textBox_Mask";
			this.textBox_Mask.TextChanged += new System.EventHandler(this.textBox_Mask_TextChanged);
			// 
			// checkBox_UseMasking
			// 
			resources.ApplyResources(this.checkBox_UseMasking, "checkBox_UseMasking");
			this.checkBox_UseMasking.Name = "checkBox_UseMasking";
			this.checkBox_UseMasking.UseVisualStyleBackColor = true;
			// 
			// panel_MaskTestResult
			// 
			resources.ApplyResources(this.panel_MaskTestResult, "panel_MaskTestResult");
			this.panel_MaskTestResult.BackColor = System.Drawing.SystemColors.Control;
			this.panel_MaskTestResult.Name = "panel_MaskTestResult";
			// 
			// DatabasePropertiesControl
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.groupBox_SiteID);
			this.Controls.Add(this.txtPath);
			this.Controls.Add(this.grpDefaultUnits);
			this.Controls.Add(this.btnBrowse);
			this.Controls.Add(this.lblDatabasePath);
			this.Name = "DatabasePropertiesControl";
			this.Load += new System.EventHandler(this.DatabasePropertiesControl_Load);
			this.grpDefaultUnits.ResumeLayout(false);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.groupBox_SiteID.ResumeLayout(false);
			this.groupBox_SiteID.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// Keeps DatabaseLocation equal to the typed text; it also fires when the browse handler or
		/// Load sets the text.
		/// </summary>
		private void textBox_txtPath_TextChanged(object sender, System.EventArgs e)
		{
			DatabaseLocation = txtPath.Text;
		}

		/// <summary>
		/// MaskCompleted turns true once every required mask position is filled. With mask 000, the
		/// text 12 turns the panel red and 123 turns it green. It is called at construction and
		/// after each change to the mask or the test text.
		/// </summary>
		private void EvaluateMaskMatch()
		{
			if (this.maskedTextBox_TestMask.MaskCompleted)
				panel_MaskTestResult.BackColor = Color.Green;
			else
				panel_MaskTestResult.BackColor = Color.Red;
			
		}

		/// <summary>
		/// Only hides the units group; the unit properties still read and write the hidden combo
		/// boxes.
		/// </summary>
		public void HideUnits()
		{
			grpDefaultUnits.Visible = false;
		}
		
		/// <summary>
		/// The dialog opens at the current location. On OK, both the field and the text box take
		/// the chosen folder; on cancel nothing changes.
		/// </summary>
		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			using (FolderBrowserDialog dialog = new FolderBrowserDialog())
			{
				dialog.SelectedPath = DatabaseLocation;

				if ( dialog.ShowDialog() == DialogResult.OK )
				{
					DatabaseLocation = dialog.SelectedPath;
					txtPath.Text = DatabaseLocation;
				}
			}
		}

		/// <summary>
		/// Pushes a location assigned before display into the text box, whose TextChanged handler
		/// writes the same value back.
		/// </summary>
		private void DatabasePropertiesControl_Load(object sender, System.EventArgs e)
		{
			txtPath.Text = DatabaseLocation;
		}

		/// <summary>
		/// SelectedItem is the bound DataUnitsType, so its long Description goes into the label
		/// beside the combo box; the pressure and totalizer handlers do the same for their rows.
		/// </summary>
		private void cmbDefaultFlowUnits_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			DalleRex.CommonData.DataUnitsType unit = (DalleRex.CommonData.DataUnitsType)cmbDefaultFlowUnits.SelectedItem;
			lblFlowDesc.Text = unit.Description;
		}

		private void cmbDefaultPressureUnits_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			DalleRex.CommonData.DataUnitsType unit = (DalleRex.CommonData.DataUnitsType)cmbDefaultPressureUnits.SelectedItem;
			lblDefaultPressureUnits.Text = unit.Description;	
		}

		private void cmbDefaultTotalUnits_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			DalleRex.CommonData.DataUnitsType unit = (DalleRex.CommonData.DataUnitsType)cmbDefaultTotalUnits.SelectedItem;
			lblTotalDesc.Text = unit.Description;
		}

		

		private void textBox_Mask_TextChanged(object sender, EventArgs e)
		{
			// The panel is recoloured here, so it reflects the new mask even when the test text
			// itself does not change.
			this.maskedTextBox_TestMask.Mask = this.textBox_Mask.Text;
			this.EvaluateMaskMatch();
		}

		private void maskedTextBox_TestMask_TextChanged(object sender, EventArgs e)
		{
			this.EvaluateMaskMatch();
		}

	}
}
