namespace TelemedicineDicomListener.Forms
{
    partial class MWL_MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MWL_MainForm));
            System.Windows.Forms.ColumnHeader clmnStudyDateTime = new System.Windows.Forms.ColumnHeader();
            System.Windows.Forms.ColumnHeader clmnPatientName = new System.Windows.Forms.ColumnHeader();
            System.Windows.Forms.ColumnHeader clmnPatientBirthDate = new System.Windows.Forms.ColumnHeader();
            System.Windows.Forms.ColumnHeader clmnPatientId = new System.Windows.Forms.ColumnHeader();
            System.Windows.Forms.ColumnHeader clmnStudyDate = new System.Windows.Forms.ColumnHeader();
            System.Windows.Forms.ColumnHeader clmnStudyType = new System.Windows.Forms.ColumnHeader();
            this.clmnState = new System.Windows.Forms.ColumnHeader();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.tsmiMWLSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiAddWorklistItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiLKCloudUpdate = new System.Windows.Forms.ToolStripMenuItem();
            this.listWorklist = new System.Windows.Forms.ListView();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.cmnuWorklistItem = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.cmnuWorklistItem_Edit = new System.Windows.Forms.ToolStripMenuItem();
            this.cmnuWorklistItem_Copy = new System.Windows.Forms.ToolStripMenuItem();
            this.cmnuWorklistItem_Delete = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.lblMWLServerStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1.SuspendLayout();
            this.cmnuWorklistItem.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // clmnStudyDateTime
            // 
            clmnStudyDateTime.Text = "Study Time";
            clmnStudyDateTime.Width = 100;
            // 
            // clmnPatientName
            // 
            clmnPatientName.Text = "Patient Name";
            clmnPatientName.Width = 250;
            // 
            // clmnPatientBirthDate
            // 
            clmnPatientBirthDate.Text = "Patient DOB";
            clmnPatientBirthDate.Width = 100;
            // 
            // clmnPatientId
            // 
            clmnPatientId.Text = "MRN";
            clmnPatientId.Width = 100;
            // 
            // clmnStudyDate
            // 
            clmnStudyDate.Text = "Study Date";
            clmnStudyDate.Width = 120;
            // 
            // clmnStudyType
            // 
            clmnStudyType.Text = "Study Type";
            clmnStudyType.Width = 200;
            // 
            // clmnState
            // 
            this.clmnState.Text = "State";
            this.clmnState.Width = 120;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiMWLSettings,
            this.tsmiAddWorklistItem,
            this.tsmiLKCloudUpdate});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1001, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // tsmiMWLSettings
            // 
            this.tsmiMWLSettings.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsmiMWLSettings.Name = "tsmiMWLSettings";
            this.tsmiMWLSettings.Size = new System.Drawing.Size(100, 20);
            this.tsmiMWLSettings.Text = "DMWL Settings";
            this.tsmiMWLSettings.Click += new System.EventHandler(this.dMWLSettingsToolStripMenuItem_Click);
            // 
            // tsmiAddWorklistItem
            // 
            this.tsmiAddWorklistItem.Name = "tsmiAddWorklistItem";
            this.tsmiAddWorklistItem.Size = new System.Drawing.Size(125, 20);
            this.tsmiAddWorklistItem.Text = "+ Add Worklist Item";
            this.tsmiAddWorklistItem.Click += new System.EventHandler(this.tsmiAddWorklistItem_Click);
            // 
            // tsmiLKCloudUpdate
            // 
            this.tsmiLKCloudUpdate.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsmiLKCloudUpdate.Name = "tsmiLKCloudUpdate";
            this.tsmiLKCloudUpdate.Size = new System.Drawing.Size(176, 20);
            this.tsmiLKCloudUpdate.Text = "LKCloud: last sync 15 min ago";
            this.tsmiLKCloudUpdate.Click += new System.EventHandler(this.tsmiLKCloudUpdate_Click);
            // 
            // listWorklist
            // 
            this.listWorklist.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.listWorklist.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listWorklist.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listWorklist.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            clmnStudyDate,
            clmnStudyDateTime,
            clmnPatientId,
            clmnPatientName,
            clmnPatientBirthDate,
            clmnStudyType,
            this.clmnState});
            this.listWorklist.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.listWorklist.FullRowSelect = true;
            this.listWorklist.HideSelection = false;
            this.listWorklist.HoverSelection = true;
            this.listWorklist.Location = new System.Drawing.Point(0, 25);
            this.listWorklist.MultiSelect = false;
            this.listWorklist.Name = "listWorklist";
            this.listWorklist.Size = new System.Drawing.Size(1001, 522);
            this.listWorklist.SmallImageList = this.imageList1;
            this.listWorklist.TabIndex = 1;
            this.listWorklist.UseCompatibleStateImageBehavior = false;
            this.listWorklist.View = System.Windows.Forms.View.Details;
            this.listWorklist.SelectedIndexChanged += new System.EventHandler(this.listWorklist_SelectedIndexChanged);
            this.listWorklist.DoubleClick += new System.EventHandler(this.listWorklist_DoubleClick);
            this.listWorklist.KeyUp += new System.Windows.Forms.KeyEventHandler(this.listWorklist_KeyUp);
            this.listWorklist.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listWorklist_MouseClick);
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "cloud.png");
            // 
            // cmnuWorklistItem
            // 
            this.cmnuWorklistItem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmnuWorklistItem_Edit,
            this.cmnuWorklistItem_Copy,
            this.cmnuWorklistItem_Delete});
            this.cmnuWorklistItem.Name = "cmnuWorklistItem";
            this.cmnuWorklistItem.Size = new System.Drawing.Size(140, 70);
            // 
            // cmnuWorklistItem_Edit
            // 
            this.cmnuWorklistItem_Edit.Name = "cmnuWorklistItem_Edit";
            this.cmnuWorklistItem_Edit.Size = new System.Drawing.Size(139, 22);
            this.cmnuWorklistItem_Edit.Text = "Edit";
            this.cmnuWorklistItem_Edit.Click += new System.EventHandler(this.cmnuWorklistItem_Edit_Click);
            // 
            // cmnuWorklistItem_Copy
            // 
            this.cmnuWorklistItem_Copy.Name = "cmnuWorklistItem_Copy";
            this.cmnuWorklistItem_Copy.Size = new System.Drawing.Size(139, 22);
            this.cmnuWorklistItem_Copy.Text = "Create Copy";
            this.cmnuWorklistItem_Copy.Click += new System.EventHandler(this.cmnuWorklistItem_Copy_Click);
            // 
            // cmnuWorklistItem_Delete
            // 
            this.cmnuWorklistItem_Delete.Name = "cmnuWorklistItem_Delete";
            this.cmnuWorklistItem_Delete.Size = new System.Drawing.Size(139, 22);
            this.cmnuWorklistItem_Delete.Text = "Delete";
            this.cmnuWorklistItem_Delete.Click += new System.EventHandler(this.cmnuWorklistItem_Delete_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblMWLServerStatus});
            this.statusStrip1.Location = new System.Drawing.Point(0, 524);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1001, 22);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // lblMWLServerStatus
            // 
            this.lblMWLServerStatus.Name = "lblMWLServerStatus";
            this.lblMWLServerStatus.Size = new System.Drawing.Size(112, 17);
            this.lblMWLServerStatus.Text = "lblMWLServerStatus";
            // 
            // MWL_MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1001, 546);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.listWorklist);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MWL_MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DICOM Modality Worklist";
            this.Activated += new System.EventHandler(this.MWL_MainForm_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ModalityWorklistForm_FormClosing);
            this.Load += new System.EventHandler(this.MWL_MainForm_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.cmnuWorklistItem.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem tsmiMWLSettings;
        private System.Windows.Forms.ListView listWorklist;
        private System.Windows.Forms.ToolStripMenuItem tsmiAddWorklistItem;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ToolStripMenuItem tsmiLKCloudUpdate;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel lblMWLServerStatus;
        private System.Windows.Forms.ContextMenuStrip cmnuWorklistItem;
        private System.Windows.Forms.ToolStripMenuItem cmnuWorklistItem_Copy;
        private System.Windows.Forms.ToolStripMenuItem cmnuWorklistItem_Delete;
        private System.Windows.Forms.ToolStripMenuItem cmnuWorklistItem_Edit;
        private System.Windows.Forms.ColumnHeader clmnState;
    }
}
