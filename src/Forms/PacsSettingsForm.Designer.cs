namespace TelemedicineDicomListener.Forms
{
    partial class PacsSettingsForm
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
            btnSave = new Button();
            label8 = new Label();
            btnAddPacsServer = new Button();
            btnDeletePacsServer = new Button();
            listBox1 = new ListBox();
            label9 = new Label();
            cbEnablePacsClient = new CheckBox();
            SuspendLayout();
            // 
            // btnSave
            // 
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Font = new Font("Segoe UI", 12F);
            btnSave.Location = new Point(332, 375);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(120, 34);
            btnSave.TabIndex = 8;
            btnSave.Text = "Close";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Font = new Font("Segoe UI", 12F);
            label8.Location = new Point(11, 9);
            label8.Name = "label8";
            label8.Size = new Size(106, 21);
            label8.TabIndex = 15;
            label8.Text = "PACS Servers:";
            // 
            // btnAddPacsServer
            // 
            btnAddPacsServer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnAddPacsServer.Location = new Point(377, 64);
            btnAddPacsServer.Name = "btnAddPacsServer";
            btnAddPacsServer.Size = new Size(75, 23);
            btnAddPacsServer.TabIndex = 17;
            btnAddPacsServer.Text = "Add";
            btnAddPacsServer.UseVisualStyleBackColor = true;
            btnAddPacsServer.Click += btnAddPacsServer_Click;
            // 
            // btnDeletePacsServer
            // 
            btnDeletePacsServer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnDeletePacsServer.Location = new Point(377, 93);
            btnDeletePacsServer.Name = "btnDeletePacsServer";
            btnDeletePacsServer.Size = new Size(75, 23);
            btnDeletePacsServer.TabIndex = 18;
            btnDeletePacsServer.Text = "Delete";
            btnDeletePacsServer.UseVisualStyleBackColor = true;
            btnDeletePacsServer.Click += btnDeletePacsServer_Click;
            // 
            // listBox1
            // 
            listBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listBox1.Font = new Font("Segoe UI", 12F);
            listBox1.FormattingEnabled = true;
            listBox1.ItemHeight = 21;
            listBox1.Location = new Point(12, 33);
            listBox1.Name = "listBox1";
            listBox1.Size = new Size(359, 319);
            listBox1.TabIndex = 19;
            listBox1.DoubleClick += listBox1_DoubleClick;
            // 
            // label9
            // 
            label9.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label9.AutoSize = true;
            label9.Font = new Font("Segoe UI", 8.25F);
            label9.Location = new Point(11, 356);
            label9.Name = "label9";
            label9.Size = new Size(107, 13);
            label9.TabIndex = 20;
            label9.Text = "Double click to edit";
            // 
            // cbEnablePacsClient
            // 
            cbEnablePacsClient.AutoSize = true;
            cbEnablePacsClient.Font = new Font("Segoe UI", 12F);
            cbEnablePacsClient.Location = new Point(11, 384);
            cbEnablePacsClient.Name = "cbEnablePacsClient";
            cbEnablePacsClient.Size = new Size(169, 25);
            cbEnablePacsClient.TabIndex = 14;
            cbEnablePacsClient.Text = "PACS Client Enabled";
            cbEnablePacsClient.UseVisualStyleBackColor = true;
            cbEnablePacsClient.Visible = false;
            // 
            // PacsSettingsForm
            // 
            AcceptButton = btnSave;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(464, 421);
            Controls.Add(label9);
            Controls.Add(listBox1);
            Controls.Add(btnDeletePacsServer);
            Controls.Add(btnAddPacsServer);
            Controls.Add(label8);
            Controls.Add(cbEnablePacsClient);
            Controls.Add(btnSave);
            Font = new Font("Segoe UI", 8.25F);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PacsSettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "PACS Settings";
            Load += PacsSettingsForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Button btnSave;
        private Label label8;
        private Button btnAddPacsServer;
        private Button btnDeletePacsServer;
        private ListBox listBox1;
        private Label label9;
        private CheckBox cbEnablePacsClient;
    }
}
