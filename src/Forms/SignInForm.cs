/*
 * Signs the user in. The button handler sends the trimmed user name and the raw password to
 * ApiService.UpdateToken and shows any failure or exception in the red label. Only when sign-in
 * succeeds does it store the name and the protected password in the user settings, save them, and
 * close the dialog with OK.
 */
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services;

namespace TelemedicineDicomListener.Forms
{
    public partial class SignInForm : Form
    {
        public SignInForm()
        {
            InitializeComponent();
            // Prefills the last saved user name; the password box starts empty.
            txtUsername.Text = Settings.Default.ApiUsername;
            lblError.Text = string.Empty;
        }

        private async void btnSignIn_Click(object sender, EventArgs e)
        {
            btnSignIn.Enabled = false;
            lblError.Text = string.Empty;
            try
            {
                var result = await ApiService.UpdateToken(txtUsername.Text.Trim(), txtPassword.Text);
                if (!result.Success)
                {
                    lblError.Text = result.Message ?? $"Sign in failed ({result.StatusCode})";
                    return;
                }
            }
            catch (Exception ex)
            {
                lblError.Text = ex.Message;
                return;
            }
            finally
            {
                // Runs on every path, so the button is usable again after a failure; the returns
                // in the try and catch also skip the saving below.
                btnSignIn.Enabled = true;
            }

            Settings.Default.ApiUsername = txtUsername.Text.Trim();
            Settings.Default.SetApiPassword(txtPassword.Text);
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
