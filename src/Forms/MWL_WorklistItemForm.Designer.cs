namespace TelemedicineDicomListener.Forms
{
    partial class MWL_WorklistItemForm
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
            txtFirstName = new TextBox();
            label2 = new Label();
            txtLastName = new TextBox();
            label3 = new Label();
            txtMRN = new TextBox();
            label4 = new Label();
            cmbSex = new ComboBox();
            label5 = new Label();
            dtpBirthDate = new DateTimePicker();
            label6 = new Label();
            dtpStart = new DateTimePicker();
            label7 = new Label();
            txtDuration = new NumericUpDown();
            label8 = new Label();
            txtModality = new TextBox();
            label9 = new Label();
            txtType = new TextBox();
            label10 = new Label();
            cmbState = new ComboBox();
            btnSave = new Button();
            ((System.ComponentModel.ISupportInitialize)txtDuration).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Text = "First Name:";
            // 
            // txtFirstName
            // 
            txtFirstName.Location = new Point(12, 33);
            txtFirstName.MaxLength = 64;
            txtFirstName.Name = "txtFirstName";
            txtFirstName.Size = new Size(255, 29);
            txtFirstName.TabIndex = 0;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(273, 9);
            label2.Name = "label2";
            label2.Text = "Last Name:";
            // 
            // txtLastName
            // 
            txtLastName.Location = new Point(273, 33);
            txtLastName.MaxLength = 64;
            txtLastName.Name = "txtLastName";
            txtLastName.Size = new Size(244, 29);
            txtLastName.TabIndex = 1;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(12, 69);
            label3.Name = "label3";
            label3.Text = "MRN:";
            // 
            // txtMRN
            // 
            txtMRN.Location = new Point(12, 93);
            txtMRN.MaxLength = 64;
            txtMRN.Name = "txtMRN";
            txtMRN.Size = new Size(255, 29);
            txtMRN.TabIndex = 2;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(273, 69);
            label4.Name = "label4";
            label4.Text = "Sex:";
            // 
            // cmbSex
            // 
            cmbSex.Items.AddRange(new object[] { "M", "F", "O" });
            cmbSex.Location = new Point(273, 93);
            cmbSex.Name = "cmbSex";
            cmbSex.Size = new Size(80, 29);
            cmbSex.TabIndex = 3;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(359, 69);
            label5.Name = "label5";
            label5.Text = "Birth Date:";
            // 
            // dtpBirthDate
            // 
            dtpBirthDate.Format = DateTimePickerFormat.Short;
            dtpBirthDate.Location = new Point(359, 93);
            dtpBirthDate.Name = "dtpBirthDate";
            dtpBirthDate.ShowCheckBox = true;
            dtpBirthDate.Size = new Size(158, 29);
            dtpBirthDate.TabIndex = 4;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(12, 129);
            label6.Name = "label6";
            label6.Text = "Start:";
            // 
            // dtpStart
            // 
            dtpStart.CustomFormat = "yyyy-MM-dd HH:mm";
            dtpStart.Format = DateTimePickerFormat.Custom;
            dtpStart.Location = new Point(12, 153);
            dtpStart.Name = "dtpStart";
            dtpStart.Size = new Size(255, 29);
            dtpStart.TabIndex = 5;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(273, 129);
            label7.Name = "label7";
            label7.Text = "Duration (min):";
            // 
            // txtDuration
            // 
            txtDuration.Location = new Point(273, 153);
            txtDuration.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            txtDuration.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            txtDuration.Name = "txtDuration";
            txtDuration.Size = new Size(120, 29);
            txtDuration.TabIndex = 6;
            txtDuration.Value = new decimal(new int[] { 30, 0, 0, 0 });
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(399, 129);
            label8.Name = "label8";
            label8.Text = "Modality:";
            // 
            // txtModality
            // 
            txtModality.Location = new Point(399, 153);
            txtModality.MaxLength = 16;
            txtModality.Name = "txtModality";
            txtModality.Size = new Size(118, 29);
            txtModality.TabIndex = 7;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new Point(12, 189);
            label9.Name = "label9";
            label9.Text = "Study Type:";
            // 
            // txtType
            // 
            txtType.Location = new Point(12, 213);
            txtType.MaxLength = 64;
            txtType.Name = "txtType";
            txtType.Size = new Size(341, 29);
            txtType.TabIndex = 8;
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new Point(359, 189);
            label10.Name = "label10";
            label10.Text = "State:";
            // 
            // cmbState
            // 
            cmbState.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbState.Location = new Point(359, 213);
            cmbState.Name = "cmbState";
            cmbState.Size = new Size(158, 29);
            cmbState.TabIndex = 9;
            // 
            // btnSave
            // 
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Font = new Font("Segoe UI", 12F);
            btnSave.Location = new Point(390, 258);
            btnSave.Margin = new Padding(4);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(127, 38);
            btnSave.TabIndex = 10;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // MWL_WorklistItemForm
            // 
            AcceptButton = btnSave;
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(529, 304);
            Controls.Add(label1);
            Controls.Add(txtFirstName);
            Controls.Add(label2);
            Controls.Add(txtLastName);
            Controls.Add(label3);
            Controls.Add(txtMRN);
            Controls.Add(label4);
            Controls.Add(cmbSex);
            Controls.Add(label5);
            Controls.Add(dtpBirthDate);
            Controls.Add(label6);
            Controls.Add(dtpStart);
            Controls.Add(label7);
            Controls.Add(txtDuration);
            Controls.Add(label8);
            Controls.Add(txtModality);
            Controls.Add(label9);
            Controls.Add(txtType);
            Controls.Add(label10);
            Controls.Add(cmbState);
            Controls.Add(btnSave);
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            Name = "MWL_WorklistItemForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Modality Worklist Item";
            ((System.ComponentModel.ISupportInitialize)txtDuration).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Label label1;
        private TextBox txtFirstName;
        private Label label2;
        private TextBox txtLastName;
        private Label label3;
        private TextBox txtMRN;
        private Label label4;
        private ComboBox cmbSex;
        private Label label5;
        private DateTimePicker dtpBirthDate;
        private Label label6;
        private DateTimePicker dtpStart;
        private Label label7;
        private NumericUpDown txtDuration;
        private Label label8;
        private TextBox txtModality;
        private Label label9;
        private TextBox txtType;
        private Label label10;
        private ComboBox cmbState;
        private Button btnSave;
    }
}
