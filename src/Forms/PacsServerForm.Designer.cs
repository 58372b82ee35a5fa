namespace TelemedicineDicomListener.Forms
{
    partial class PacsServerForm
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            btnSave = new Button();
            label1 = new Label();
            txtName = new TextBox();
            txtDomain = new TextBox();
            label2 = new Label();
            label3 = new Label();
            txtPort = new NumericUpDown();
            cbUseTls = new CheckBox();
            txtCalledAe = new TextBox();
            label4 = new Label();
            txtCallingAe = new TextBox();
            label5 = new Label();
            btnTestConnection = new Button();
            lblTestConnectionResult = new Label();
            ((System.ComponentModel.ISupportInitialize)txtPort).BeginInit();
            SuspendLayout();
            // 
            // btnSave
            // 
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Font = new Font("Segoe UI", 12F);
            btnSave.Location = new Point(390, 232);
            btnSave.Margin = new Padding(4);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(127, 38);
            btnSave.TabIndex = 13;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(55, 21);
            label1.TabIndex = 14;
            label1.Text = "Name:";
            // 
            // txtName
            // 
            txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtName.Location = new Point(12, 33);
            txtName.MaxLength = 128;
            txtName.Name = "txtName";
            txtName.Size = new Size(505, 29);
            txtName.TabIndex = 15;
            // 
            // txtDomain
            // 
            txtDomain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtDomain.Location = new Point(12, 89);
            txtDomain.MaxLength = 128;
            txtDomain.Name = "txtDomain";
            txtDomain.Size = new Size(379, 29);
            txtDomain.TabIndex = 17;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(12, 65);
            label2.Name = "label2";
            label2.Size = new Size(69, 21);
            label2.TabIndex = 16;
            label2.Text = "Address:";
            // 
            // label3
            // 
            label3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            label3.AutoSize = true;
            label3.Location = new Point(397, 65);
            label3.Name = "label3";
            label3.Size = new Size(41, 21);
            label3.TabIndex = 18;
            label3.Text = "Port:";
            // 
            // txtPort
            // 
            txtPort.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            txtPort.Location = new Point(397, 89);
            txtPort.Maximum = new decimal(new int[] { 65000, 0, 0, 0 });
            txtPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            txtPort.Name = "txtPort";
            txtPort.Size = new Size(120, 29);
            txtPort.TabIndex = 19;
            txtPort.Value = new decimal(new int[] { 11112, 0, 0, 0 });
            // 
            // cbUseTls
            // 
            cbUseTls.AutoSize = true;
            cbUseTls.Location = new Point(12, 124);
            cbUseTls.Name = "cbUseTls";
            cbUseTls.Size = new Size(84, 25);
            cbUseTls.TabIndex = 20;
            cbUseTls.Text = "Use TLS";
            cbUseTls.UseVisualStyleBackColor = true;
            // 
            // txtCalledAe
            // 
            txtCalledAe.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtCalledAe.Location = new Point(12, 176);
            txtCalledAe.MaxLength = 16;
            txtCalledAe.Name = "txtCalledAe";
            txtCalledAe.Size = new Size(255, 29);
            txtCalledAe.TabIndex = 22;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 152);
            label4.Name = "label4";
            label4.Size = new Size(78, 21);
            label4.TabIndex = 21;
            label4.Text = "Called AE:";
            // 
            // txtCallingAe
            // 
            txtCallingAe.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtCallingAe.Location = new Point(273, 176);
            txtCallingAe.MaxLength = 16;
            txtCallingAe.Name = "txtCallingAe";
            txtCallingAe.Size = new Size(244, 29);
            txtCallingAe.TabIndex = 24;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(273, 152);
            label5.Name = "label5";
            label5.Size = new Size(83, 21);
            label5.TabIndex = 23;
            label5.Text = "Calling AE:";
            // 
            // btnTestConnection
            // 
            btnTestConnection.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnTestConnection.Font = new Font("Segoe UI", 12F);
            btnTestConnection.Location = new Point(12, 232);
            btnTestConnection.Margin = new Padding(4);
            btnTestConnection.Name = "btnTestConnection";
            btnTestConnection.Size = new Size(127, 38);
            btnTestConnection.TabIndex = 25;
            btnTestConnection.Text = "C-ECHO Test";
            btnTestConnection.UseVisualStyleBackColor = true;
            btnTestConnection.Click += btnTestConnection_Click;
            // 
            // lblTestConnectionResult
            // 
            lblTestConnectionResult.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblTestConnectionResult.AutoSize = true;
            lblTestConnectionResult.Font = new Font("Segoe UI", 10F);
            lblTestConnectionResult.Location = new Point(139, 241);
            lblTestConnectionResult.Name = "lblTestConnectionResult";
            lblTestConnectionResult.Size = new Size(61, 19);
            lblTestConnectionResult.TabIndex = 26;
            lblTestConnectionResult.Text = "ASDASD";
            // 
            // PacsServerForm
            // 
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(529, 276);
            Controls.Add(label5);
            Controls.Add(txtCallingAe);
            Controls.Add(label4);
            Controls.Add(txtCalledAe);
            Controls.Add(btnTestConnection);
            Controls.Add(cbUseTls);
            Controls.Add(txtPort);
            Controls.Add(label3);
            Controls.Add(txtDomain);
            Controls.Add(label2);
            Controls.Add(txtName);
            Controls.Add(label1);
            Controls.Add(btnSave);
            Controls.Add(lblTestConnectionResult);
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            MaximumSize = new Size(5450, 315);
            MinimumSize = new Size(545, 315);
            Name = "PacsServerForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "PACS Servers";
            Load += PacsServerForm_Load;
            ((System.ComponentModel.ISupportInitialize)txtPort).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Button btnSave;
        private Label label1;
        private TextBox txtName;
        private TextBox txtDomain;
        private Label label2;
        private Label label3;
        private NumericUpDown txtPort;
        private CheckBox cbUseTls;
        private TextBox txtCalledAe;
        private Label label4;
        private TextBox txtCallingAe;
        private Label label5;
        private Button btnTestConnection;
        private Label lblTestConnectionResult;
    }
}
