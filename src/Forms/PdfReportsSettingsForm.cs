/*
 * Edits the folder scanned for PDF reports. The text box starts with the saved setting, Browse
 * opens a folder picker at that path, and Save stores the trimmed text and closes with OK.
 */
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Forms
{
    public partial class PdfReportsSettingsForm : Form
    {
        public PdfReportsSettingsForm()
        {
            InitializeComponent();
            txtScanFolder.Text = Settings.Default.PdfReports_ScanFolder;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // If the picker is cancelled, the text box keeps its old value.
            folderBrowserDialog1.SelectedPath = txtScanFolder.Text;
            if (folderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
            {
                txtScanFolder.Text = folderBrowserDialog1.SelectedPath;
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Trimming drops stray spaces, so " D:\Scans " is stored as "D:\Scans".
            Settings.Default.PdfReports_ScanFolder = txtScanFolder.Text.Trim();
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
