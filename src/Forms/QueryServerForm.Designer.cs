namespace TelemedicineDicomListener.Forms
{
    partial class QueryServerForm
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
            txtName = new TextBox();
            label2 = new Label();
            txtDomain = new TextBox();
            label3 = new Label();
            txtPort = new NumericUpDown();
            label4 = new Label();
            txtCalledAe = new TextBox();
            btnSave = new Button();
            ((System.ComponentModel.ISupportInitialize)txtPort).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(55, 21);
            label1.TabIndex = 0;
            label1.Text = "Name:";
            // 
            // txtName
            // 
            txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtName.Location = new Point(12, 33);
            txtName.MaxLength = 128;
            txtName.Name = "txtName";
            txtName.Size = new Size(505, 29);
            txtName.TabIndex = 1;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(12, 65);
            label2.Name = "label2";
            label2.Size = new Size(69, 21);
            label2.TabIndex = 2;
            label2.Text = "Address:";
            // 
            // txtDomain
            // 
            txtDomain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtDomain.Location = new Point(12, 89);
            txtDomain.MaxLength = 128;
            txtDomain.Name = "txtDomain";
            txtDomain.Size = new Size(379, 29);
            txtDomain.TabIndex = 3;
            // 
            // label3
            // 
            label3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            label3.AutoSize = true;
            label3.Location = new Point(397, 65);
            label3.Name = "label3";
            label3.Size = new Size(41, 21);
            label3.TabIndex = 4;
            label3.Text = "Port:";
            // 
            // txtPort
            // 
            txtPort.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            txtPort.Location = new Point(397, 89);
            txtPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            txtPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            txtPort.Name = "txtPort";
            txtPort.Size = new Size(120, 29);
            txtPort.TabIndex = 5;
            txtPort.Value = new decimal(new int[] { 11112, 0, 0, 0 });
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 121);
            label4.Name = "label4";
            label4.Size = new Size(67, 21);
            label4.TabIndex = 6;
            label4.Text = "AE Title:";
            // 
            // txtCalledAe
            // 
            txtCalledAe.Location = new Point(12, 145);
            txtCalledAe.MaxLength = 16;
            txtCalledAe.Name = "txtCalledAe";
            txtCalledAe.Size = new Size(255, 29);
            txtCalledAe.TabIndex = 7;
            // 
            // btnSave
            // 
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Location = new Point(390, 190);
            btnSave.Margin = new Padding(4);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(127, 38);
            btnSave.TabIndex = 8;
            btnSave.Text = "Save";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // QueryServerForm
            // 
            AcceptButton = btnSave;
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(529, 236);
            Controls.Add(label1);
            Controls.Add(txtName);
            Controls.Add(label2);
            Controls.Add(txtDomain);
            Controls.Add(label3);
            Controls.Add(txtPort);
            Controls.Add(label4);
            Controls.Add(txtCalledAe);
            Controls.Add(btnSave);
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            Name = "QueryServerForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Query/Retrieve Destination";
            ((System.ComponentModel.ISupportInitialize)txtPort).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Label label1;
        private TextBox txtName;
        private Label label2;
        private TextBox txtDomain;
        private Label label3;
        private NumericUpDown txtPort;
        private Label label4;
        private TextBox txtCalledAe;
        private Button btnSave;
    }
}
