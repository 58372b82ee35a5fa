using System.Drawing;
using System.Windows.Forms;

namespace TelemedicineDicomListener.Forms;

partial class ApplicationUpdateForm
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        label1 = new Label();
        progressBar1 = new ProgressBar();
        btnCancel = new Button();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(12, 9);
        label1.Name = "label1";
        label1.Size = new Size(205, 15);
        label1.TabIndex = 0;
        label1.Text = "Downloading the new version setup...";
        // 
        // progressBar1
        // 
        progressBar1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        progressBar1.Location = new Point(12, 27);
        progressBar1.Name = "progressBar1";
        progressBar1.Size = new Size(588, 23);
        progressBar1.TabIndex = 1;
        // 
        // btnCancel
        // 
        btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnCancel.Location = new Point(525, 58);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(75, 23);
        btnCancel.TabIndex = 2;
        btnCancel.Text = "Cancel";
        btnCancel.UseVisualStyleBackColor = true;
        btnCancel.Click += btnCancel_Click;
        // 
        // ApplicationUpdateForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(612, 93);
        ControlBox = false;
        Controls.Add(btnCancel);
        Controls.Add(progressBar1);
        Controls.Add(label1);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "ApplicationUpdateForm";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Application Update";
        Load += ApplicationUpdateForm_Load;
        ResumeLayout(false);
        PerformLayout();
    }

    private Label label1;
    private ProgressBar progressBar1;
    private Button btnCancel;
}
