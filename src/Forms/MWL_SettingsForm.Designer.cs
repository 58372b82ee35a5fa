namespace TelemedicineDicomListener.Forms
{
    partial class MWL_SettingsForm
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
            txtPort = new NumericUpDown();
            label3 = new Label();
            txtModality = new TextBox();
            cbLKCloudEnabled = new CheckBox();
            label4 = new Label();
            txtSubscriberKey = new TextBox();
            label5 = new Label();
            txtSiteServiceKey = new TextBox();
            cbLKCloudUpdateEnabled = new CheckBox();
            dtpUpdateTime = new DateTimePicker();
            btnSave = new Button();
            ((System.ComponentModel.ISupportInitialize)txtPort).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Text = "Worklist AE Title:";
            // 
            // txtAeTitle
            // 
            txtAeTitle.Location = new Point(12, 33);
            txtAeTitle.MaxLength = 16;
            txtAeTitle.Name = "txtAeTitle";
            txtAeTitle.Size = new Size(255, 29);
            txtAeTitle.TabIndex = 0;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(273, 9);
            label2.Name = "label2";
            label2.Text = "Port:";
            // 
            // txtPort
            // 
            txtPort.Location = new Point(273, 33);
            txtPort.Maximum = new decimal(new int[] { 65000, 0, 0, 0 });
            txtPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            txtPort.Name = "txtPort";
            txtPort.Size = new Size(120, 29);
            txtPort.TabIndex = 1;
            txtPort.Value = new decimal(new int[] { 11114, 0, 0, 0 });
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(399, 9);
            label3.Name = "label3";
            label3.Text = "Modality:";
            // 
            // txtModality
            // 
            txtModality.Location = new Point(399, 33);
            txtModality.MaxLength = 16;
            txtModality.Name = "txtModality";
            txtModality.Size = new Size(118, 29);
            txtModality.TabIndex = 2;
            // 
            // cbLKCloudEnabled
            // 
            cbLKCloudEnabled.AutoSize = true;
            cbLKCloudEnabled.Location = new Point(12, 77);
            cbLKCloudEnabled.Name = "cbLKCloudEnabled";
            cbLKCloudEnabled.TabIndex = 3;
            cbLKCloudEnabled.Text = "LKCloud synchronization";
            cbLKCloudEnabled.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 107);
            label4.Name = "label4";
            label4.Text = "Subscriber Key:";
            // 
            // txtSubscriberKey
            // 
            txtSubscriberKey.Location = new Point(12, 131);
            txtSubscriberKey.Name = "txtSubscriberKey";
            txtSubscriberKey.Size = new Size(505, 29);
            txtSubscriberKey.TabIndex = 4;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(12, 165);
            label5.Name = "label5";
            label5.Text = "Site Service Key:";
            // 
            // txtSiteServiceKey
            // 
            txtSiteServiceKey.Location = new Point(12, 189);
            txtSiteServiceKey.Name = "txtSiteServiceKey";
            txtSiteServiceKey.Size = new Size(505, 29);
            txtSiteServiceKey.TabIndex = 5;
            // 
            // cbLKCloudUpdateEnabled
            // 
            cbLKCloudUpdateEnabled.AutoSize = true;
            cbLKCloudUpdateEnabled.Location = new Point(12, 233);
            cbLKCloudUpdateEnabled.Name = "cbLKCloudUpdateEnabled";
            cbLKCloudUpdateEnabled.TabIndex = 6;
            cbLKCloudUpdateEnabled.Text = "Update daily at:";
            cbLKCloudUpdateEnabled.UseVisualStyleBackColor = true;
            // 
            // dtpUpdateTime
            // 
            dtpUpdateTime.CustomFormat = "HH:mm";
            dtpUpdateTime.Format = DateTimePickerFormat.Custom;
            dtpUpdateTime.Location = new Point(180, 231);
            dtpUpdateTime.Name = "dtpUpdateTime";
            dtpUpdateTime.ShowUpDown = true;
            dtpUpdateTime.Size = new Size(100, 29);
            dtpUpdateTime.TabIndex = 7;
            // 
            // btnSave
            // 
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Font = new Font("Segoe UI", 12F);
            btnSave.Location = new Point(390, 276);
            btnSave.Margin = new Padding(4);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(127, 38);
            btnSave.TabIndex = 8;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // MWL_SettingsForm
            // 
            AcceptButton = btnSave;
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(529, 320);
            Controls.Add(label1);
            Controls.Add(txtAeTitle);
            Controls.Add(label2);
            Controls.Add(txtPort);
            Controls.Add(label3);
            Controls.Add(txtModality);
            Controls.Add(cbLKCloudEnabled);
            Controls.Add(label4);
            Controls.Add(txtSubscriberKey);
            Controls.Add(label5);
            Controls.Add(txtSiteServiceKey);
            Controls.Add(cbLKCloudUpdateEnabled);
            Controls.Add(dtpUpdateTime);
            Controls.Add(btnSave);
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            Name = "MWL_SettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "DICOM Modality Worklist Settings";
            ((System.ComponentModel.ISupportInitialize)txtPort).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Label label1;
        private TextBox txtAeTitle;
        private Label label2;
        private NumericUpDown txtPort;
        private Label label3;
        private TextBox txtModality;
        private CheckBox cbLKCloudEnabled;
        private Label label4;
        private TextBox txtSubscriberKey;
        private Label label5;
        private TextBox txtSiteServiceKey;
        private CheckBox cbLKCloudUpdateEnabled;
        private DateTimePicker dtpUpdateTime;
        private Button btnSave;
    }
}
