/*
 * Shows the worklist listener and LKCloud settings and, on Save, writes them back with text fields
 * trimmed. It then hands the saved subscriber and site service keys to LKCloudService.SetAuth and
 * closes with OK.
 */
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services.LKCloud;

namespace TelemedicineDicomListener.Forms
{
    public partial class MWL_SettingsForm : Form
    {
        public MWL_SettingsForm()
        {
            InitializeComponent();

            var settings = Settings.Default;
            txtAeTitle.Text = settings.WML_DicomListener_AeTitle;
            // The port box allows 1 to 65000, so a stored value outside that makes this assignment
            // throw ArgumentOutOfRangeException.
            txtPort.Value = settings.WML_DicomListener_Port;
            txtModality.Text = settings.WML_Modality;
            cbLKCloudEnabled.Checked = settings.LKCloud_Enabled;
            txtSubscriberKey.Text = settings.LKCloud_SubscriberKey;
            txtSiteServiceKey.Text = settings.LKCloud_SiteServiceKey;
            cbLKCloudUpdateEnabled.Checked = settings.LKCloud_UpdateEnabled;
            // The stored TimeSpan is added to today's date to give the picker a DateTime, of which
            // only hour and minute are shown.
            dtpUpdateTime.Value = DateTime.Today + settings.LKCloud_UpdateTime;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            var settings = Settings.Default;
            settings.WML_DicomListener_AeTitle = txtAeTitle.Text.Trim();
            settings.WML_DicomListener_Port = (int)txtPort.Value;
            settings.WML_Modality = txtModality.Text.Trim();
            settings.LKCloud_Enabled = cbLKCloudEnabled.Checked;
            settings.LKCloud_SubscriberKey = txtSubscriberKey.Text.Trim();
            settings.LKCloud_SiteServiceKey = txtSiteServiceKey.Text.Trim();
            settings.LKCloud_UpdateEnabled = cbLKCloudUpdateEnabled.Checked;
            // Seconds are set to zero, so a picked 07:30 is stored as 07:30:00.
            settings.LKCloud_UpdateTime = new TimeSpan(dtpUpdateTime.Value.Hour, dtpUpdateTime.Value.Minute, 0);
            settings.Save();

            LKCloudService.SetAuth(settings.LKCloud_SubscriberKey, settings.LKCloud_SiteServiceKey);

            this.DialogResult = DialogResult.OK;
        }
    }
}
