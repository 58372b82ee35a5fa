/*
 * Unlocks manual uploading after checking a password. Only an exact match with the stored API
 * password sets the unlock flag, saves it and closes the dialog with OK.
 */
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Forms
{
    public partial class ManualUploadingUnlockForm : Form
    {
        public ManualUploadingUnlockForm()
        {
            InitializeComponent();
            lblError.Text = string.Empty;
        }

        private void btnUnlock_Click(object sender, EventArgs e)
        {
            // The length check stops an empty entry from matching an empty stored password. On
            // failure the dialog stays open with the text selected for retyping.
            if (txtPassword.Text.Length == 0 || txtPassword.Text != Settings.Default.GetApiPassword())
            {
                lblError.Text = "Wrong password";
                txtPassword.SelectAll();
                return;
            }

            Settings.Default.UploadImported_IsUnlocked = true;
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
