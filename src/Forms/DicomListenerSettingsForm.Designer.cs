namespace TelemedicineDicomListener.Forms
{
    partial class DicomListenerSettingsForm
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
            txtAeTitle = new TextBox();
            label2 = new Label();
            numPort = new NumericUpDown();
            label3 = new Label();
            numTimeout = new NumericUpDown();
            label4 = new Label();
            lstSecondaryAeTitles = new ListBox();
            txtNewAeTitle = new TextBox();
            btnAddSecondaryAeTitle = new Button();
            btnDeleteSecondaryAeTitle = new Button();
            cbAutoExchange = new CheckBox();
            clbDestinations = new CheckedListBox();
            btnSave = new Button();
            ((System.ComponentModel.ISupportInitialize)numPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numTimeout).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(67, 21);
            label1.TabIndex = 0;
            label1.Text = "AE Title:";
            // 
            // txtAeTitle
            // 
            txtAeTitle.Location = new Point(12, 33);
            txtAeTitle.MaxLength = 16;
            txtAeTitle.Name = "txtAeTitle";
            txtAeTitle.Size = new Size(255, 29);
            txtAeTitle.TabIndex = 1;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(273, 9);
            label2.Name = "label2";
            label2.Size = new Size(41, 21);
            label2.TabIndex = 2;
            label2.Text = "Port:";
            // 
            // numPort
            // 
            numPort.Location = new Point(273, 33);
            numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            numPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numPort.Name = "numPort";
            numPort.Size = new Size(110, 29);
            numPort.TabIndex = 3;
            numPort.Value = new decimal(new int[] { 11113, 0, 0, 0 });
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(389, 9);
            label3.Name = "label3";
            label3.Size = new Size(108, 21);
            label3.TabIndex = 4;
            label3.Text = "Timeout (ms):";
            // 
            // numTimeout
            // 
            numTimeout.Increment = new decimal(new int[] { 1000, 0, 0, 0 });
            numTimeout.Location = new Point(389, 33);
            numTimeout.Maximum = new decimal(new int[] { 600000, 0, 0, 0 });
            numTimeout.Minimum = new decimal(new int[] { 100, 0, 0, 0 });
            numTimeout.Name = "numTimeout";
            numTimeout.Size = new Size(128, 29);
            numTimeout.TabIndex = 5;
            numTimeout.Value = new decimal(new int[] { 5000, 0, 0, 0 });
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 72);
            label4.Name = "label4";
            label4.Size = new Size(154, 21);
            label4.TabIndex = 6;
            label4.Text = "Secondary AE titles:";
            // 
            // lstSecondaryAeTitles
            // 
            lstSecondaryAeTitles.FormattingEnabled = true;
            lstSecondaryAeTitles.ItemHeight = 21;
            lstSecondaryAeTitles.Location = new Point(12, 96);
            lstSecondaryAeTitles.Name = "lstSecondaryAeTitles";
            lstSecondaryAeTitles.Size = new Size(255, 214);
            lstSecondaryAeTitles.TabIndex = 7;
            lstSecondaryAeTitles.SelectedIndexChanged += lstSecondaryAeTitles_SelectedIndexChanged;
            // 
            // txtNewAeTitle
            // 
            txtNewAeTitle.Location = new Point(12, 316);
            txtNewAeTitle.MaxLength = 16;
            txtNewAeTitle.Name = "txtNewAeTitle";
            txtNewAeTitle.Size = new Size(255, 29);
            txtNewAeTitle.TabIndex = 8;
            // 
            // btnAddSecondaryAeTitle
            // 
            btnAddSecondaryAeTitle.Location = new Point(12, 351);
            btnAddSecondaryAeTitle.Name = "btnAddSecondaryAeTitle";
            btnAddSecondaryAeTitle.Size = new Size(120, 34);
            btnAddSecondaryAeTitle.TabIndex = 9;
            btnAddSecondaryAeTitle.Text = "Add";
            btnAddSecondaryAeTitle.UseVisualStyleBackColor = true;
            btnAddSecondaryAeTitle.Click += btnAddSecondaryAeTitle_Click;
            // 
            // btnDeleteSecondaryAeTitle
            // 
            btnDeleteSecondaryAeTitle.Location = new Point(147, 351);
            btnDeleteSecondaryAeTitle.Name = "btnDeleteSecondaryAeTitle";
            btnDeleteSecondaryAeTitle.Size = new Size(120, 34);
            btnDeleteSecondaryAeTitle.TabIndex = 10;
            btnDeleteSecondaryAeTitle.Text = "Delete";
            btnDeleteSecondaryAeTitle.UseVisualStyleBackColor = true;
            btnDeleteSecondaryAeTitle.Click += btnDeleteSecondaryAeTitle_Click;
            // 
            // cbAutoExchange
            // 
            cbAutoExchange.AutoSize = true;
            cbAutoExchange.Location = new Point(273, 96);
            cbAutoExchange.Name = "cbAutoExchange";
            cbAutoExchange.Size = new Size(159, 25);
            cbAutoExchange.TabIndex = 11;
            cbAutoExchange.Text = "Auto exchange to:";
            cbAutoExchange.UseVisualStyleBackColor = true;
            cbAutoExchange.CheckedChanged += cbAutoExchange_CheckedChanged;
            // 
            // clbDestinations
            // 
            clbDestinations.CheckOnClick = true;
            clbDestinations.FormattingEnabled = true;
            clbDestinations.Location = new Point(273, 127);
            clbDestinations.Name = "clbDestinations";
            clbDestinations.Size = new Size(244, 258);
            clbDestinations.TabIndex = 12;
            clbDestinations.ItemCheck += clbDestinations_ItemCheck;
            // 
            // btnSave
            // 
            btnSave.Location = new Point(390, 397);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(127, 38);
            btnSave.TabIndex = 13;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // DicomListenerSettingsForm
            // 
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(529, 443);
            Controls.Add(label1);
            Controls.Add(txtAeTitle);
            Controls.Add(label2);
            Controls.Add(numPort);
            Controls.Add(label3);
            Controls.Add(numTimeout);
            Controls.Add(label4);
            Controls.Add(lstSecondaryAeTitles);
            Controls.Add(txtNewAeTitle);
            Controls.Add(btnAddSecondaryAeTitle);
            Controls.Add(btnDeleteSecondaryAeTitle);
            Controls.Add(cbAutoExchange);
            Controls.Add(clbDestinations);
            Controls.Add(btnSave);
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            Name = "DicomListenerSettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "DICOM Listener Settings";
            Load += DicomListenerSettingsForm_Load;
            ((System.ComponentModel.ISupportInitialize)numPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)numTimeout).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Label label1;
        private TextBox txtAeTitle;
        private Label label2;
        private NumericUpDown numPort;
        private Label label3;
        private NumericUpDown numTimeout;
        private Label label4;
        private ListBox lstSecondaryAeTitles;
        private TextBox txtNewAeTitle;
        private Button btnAddSecondaryAeTitle;
        private Button btnDeleteSecondaryAeTitle;
        private CheckBox cbAutoExchange;
        private CheckedListBox clbDestinations;
        private Button btnSave;
    }
}
