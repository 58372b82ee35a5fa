namespace TelemedicineDicomListener.Forms
{
    partial class ManualUploadingUnlockForm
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
            txtPassword = new TextBox();
            lblError = new Label();
            btnUnlock = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(336, 42);
            label1.TabIndex = 0;
            label1.Text = "Manual uploading is locked. Enter your account password:";
            // 
            // txtPassword
            // 
            txtPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtPassword.Location = new Point(12, 57);
            txtPassword.MaxLength = 256;
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new Size(336, 29);
            txtPassword.TabIndex = 1;
            txtPassword.UseSystemPasswordChar = true;
            // 
            // lblError
            // 
            lblError.Font = new Font("Segoe UI", 10F);
            lblError.ForeColor = Color.Red;
            lblError.Location = new Point(12, 92);
            lblError.Name = "lblError";
            lblError.Size = new Size(336, 21);
            lblError.TabIndex = 2;
            // 
            // btnUnlock
            // 
            btnUnlock.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnUnlock.Location = new Point(221, 119);
            btnUnlock.Name = "btnUnlock";
            btnUnlock.Size = new Size(127, 38);
            btnUnlock.TabIndex = 3;
            btnUnlock.Text = "Unlock";
            btnUnlock.UseVisualStyleBackColor = true;
            btnUnlock.Click += btnUnlock_Click;
            // 
            // ManualUploadingUnlockForm
            // 
            AcceptButton = btnUnlock;
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(360, 165);
            Controls.Add(label1);
            Controls.Add(txtPassword);
            Controls.Add(lblError);
            Controls.Add(btnUnlock);
            Font = new Font("Segoe UI", 12F);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            Name = "ManualUploadingUnlockForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Manual Upload";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private Label label1;
        private TextBox txtPassword;
        private Label lblError;
        private Button btnUnlock;
    }
}
