namespace TelemedicineDicomListener.Forms
{
    partial class PdfReportsSettingsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            label1 = new Label();
            txtScanFolder = new TextBox();
            btnBrowse = new Button();
            btnSave = new Button();
            folderBrowserDialog1 = new FolderBrowserDialog();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(190, 21);
            label1.TabIndex = 0;
            label1.Text = "Scan folder for PDF reports:";
            // 
            // txtScanFolder
            // 
            txtScanFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtScanFolder.Location = new Point(12, 33);
            txtScanFolder.Name = "txtScanFolder";
            txtScanFolder.Size = new Size(379, 29);
            txtScanFolder.TabIndex = 1;
            // 
            // btnBrowse
            // 
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Location = new Point(397, 29);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new Size(120, 36);
            btnBrowse.TabIndex = 2;
            btnBrowse.Text = "Browse...";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += btnBrowse_Click;
            // 
            // btnSave
            // 
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Location = new Point(390, 80);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(127, 38);
            btnSave.TabIndex = 3;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // PdfReportsSettingsForm
            // 
            AcceptButton = btnSave;
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(529, 126);
            Controls.Add(label1);
            Controls.Add(txtScanFolder);
            Controls.Add(btnBrowse);
            Controls.Add(btnSave);
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            Name = "PdfReportsSettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "PDF Reports Settings";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Label label1;
        private TextBox txtScanFolder;
        private Button btnBrowse;
        private Button btnSave;
        private FolderBrowserDialog folderBrowserDialog1;
    }
}
