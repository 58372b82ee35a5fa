using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TelemedicineDicomListener.Forms
{
    partial class PacsScpServerForm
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
            label1 = new Label();
            label2 = new Label();
            textBox1 = new TextBox();
            numericUpDown1 = new NumericUpDown();
            btnSaveAETitle = new Button();
            AETitleErrorLabel = new Label();
            PortErrorLabel = new Label();
            listBox1 = new ListBox();
            btnAddQueryServer = new Button();
            btnRemoveQueryServer = new Button();
            label3 = new Label();
            btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)numericUpDown1).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 9);
            label1.Name = "label1";
            label1.Size = new Size(61, 21);
            label1.TabIndex = 0;
            label1.Text = "AE Title";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(276, 8);
            label2.Name = "label2";
            label2.Size = new Size(38, 21);
            label2.TabIndex = 1;
            label2.Text = "Port";
            // 
            // textBox1
            // 
            textBox1.Location = new Point(12, 33);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(257, 29);
            textBox1.TabIndex = 2;
            // 
            // numericUpDown1
            // 
            numericUpDown1.Location = new Point(276, 33);
            numericUpDown1.Margin = new Padding(4);
            numericUpDown1.Maximum = new decimal(new int[] { 65000, 0, 0, 0 });
            numericUpDown1.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numericUpDown1.Name = "numericUpDown1";
            numericUpDown1.Size = new Size(173, 29);
            numericUpDown1.TabIndex = 3;
            numericUpDown1.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // btnSaveAETitle
            // 
            btnSaveAETitle.Location = new Point(277, 99);
            btnSaveAETitle.Name = "btnSaveAETitle";
            btnSaveAETitle.Size = new Size(173, 45);
            btnSaveAETitle.TabIndex = 4;
            btnSaveAETitle.Text = "Save";
            btnSaveAETitle.UseVisualStyleBackColor = true;
            btnSaveAETitle.Click += btnSaveAETitle_Click;
            // 
            // AETitleErrorLabel
            // 
            AETitleErrorLabel.AccessibleName = "AETitleErrorLabel";
            AETitleErrorLabel.AutoSize = true;
            AETitleErrorLabel.ForeColor = Color.Red;
            AETitleErrorLabel.Location = new Point(12, 65);
            AETitleErrorLabel.Name = "AETitleErrorLabel";
            AETitleErrorLabel.Size = new Size(168, 21);
            AETitleErrorLabel.TabIndex = 5;
            AETitleErrorLabel.Text = "TITLE ALREADY IN USE";
            // 
            // PortErrorLabel
            // 
            PortErrorLabel.AccessibleName = "PortErrorLabel";
            PortErrorLabel.AutoSize = true;
            PortErrorLabel.ForeColor = Color.Red;
            PortErrorLabel.Location = new Point(276, 65);
            PortErrorLabel.Name = "PortErrorLabel";
            PortErrorLabel.Size = new Size(170, 21);
            PortErrorLabel.TabIndex = 6;
            PortErrorLabel.Text = "PORT ALREADY IN USE";
            // 
            // listBox1
            // 
            listBox1.FormattingEnabled = true;
            listBox1.ItemHeight = 21;
            listBox1.Location = new Point(14, 196);
            listBox1.Name = "listBox1";
            listBox1.Size = new Size(257, 256);
            listBox1.TabIndex = 7;
            listBox1.MouseDoubleClick += listBox1_MouseDoubleClick;
            // 
            // btnAddQueryServer
            // 
            btnAddQueryServer.Location = new Point(277, 196);
            btnAddQueryServer.Name = "btnAddQueryServer";
            btnAddQueryServer.Size = new Size(173, 45);
            btnAddQueryServer.TabIndex = 8;
            btnAddQueryServer.Text = "Add";
            btnAddQueryServer.UseVisualStyleBackColor = true;
            btnAddQueryServer.Click += btnAddQueryServer_Click;
            // 
            // btnRemoveQueryServer
            // 
            btnRemoveQueryServer.Location = new Point(276, 247);
            btnRemoveQueryServer.Name = "btnRemoveQueryServer";
            btnRemoveQueryServer.Size = new Size(173, 45);
            btnRemoveQueryServer.TabIndex = 9;
            btnRemoveQueryServer.Text = "Remove";
            btnRemoveQueryServer.UseVisualStyleBackColor = true;
            btnRemoveQueryServer.Click += btnRemoveQueryServer_Click;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(14, 172);
            label3.Name = "label3";
            label3.Size = new Size(128, 21);
            label3.TabIndex = 10;
            label3.Text = "Allowed AE Titles";
            // 
            // btnClose
            // 
            btnClose.Location = new Point(273, 475);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(173, 45);
            btnClose.TabIndex = 11;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += btnClose_Click;
            // 
            // PacsScpServerForm
            // 
            AutoScaleDimensions = new SizeF(9F, 21F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(462, 532);
            Controls.Add(btnClose);
            Controls.Add(label3);
            Controls.Add(btnRemoveQueryServer);
            Controls.Add(btnAddQueryServer);
            Controls.Add(listBox1);
            Controls.Add(PortErrorLabel);
            Controls.Add(AETitleErrorLabel);
            Controls.Add(btnSaveAETitle);
            Controls.Add(numericUpDown1);
            Controls.Add(textBox1);
            Controls.Add(label2);
            Controls.Add(label1);
            Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Margin = new Padding(4);
            Name = "PacsScpServerForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Query/Retrieve Server settings";
            Load += PacsScpServerForm_Load;
            ((System.ComponentModel.ISupportInitialize)numericUpDown1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
        private Label label1;
        private Label label2;
        private TextBox textBox1;
        private NumericUpDown numericUpDown1;
        private Button btnSaveAETitle;
        private Label AETitleErrorLabel;
        private Label PortErrorLabel;
        private ListBox listBox1;
        private Button btnAddQueryServer;
        private Button btnRemoveQueryServer;
        private Label label3;
        private Button btnClose;
    }
}
