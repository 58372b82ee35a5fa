/*
 * Copies a checkbox and two date-time pickers to and from three user settings. The constructor
 * fills the controls, and Save writes them back, persists them and closes the dialog with OK.
 */
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Forms
{
    public partial class ManualUploadingSettingsForm : Form
    {
        public ManualUploadingSettingsForm()
        {
            InitializeComponent();
            cbTimeRestriction.Checked = Settings.Default.UploadImportedTimeRestrictionEnabled;
            // DateTimePicker.Value throws if the stored time lies outside the picker's
            // MinDate..MaxDate range; for example, a default DateTime of year 1 is earlier than
            // the 1753 minimum.
            dtpFrom.Value = Settings.Default.UploadImportedTimeFrom;
            dtpTo.Value = Settings.Default.UploadImportedTimeTo;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            Settings.Default.UploadImportedTimeRestrictionEnabled = cbTimeRestriction.Checked;
            Settings.Default.UploadImportedTimeFrom = dtpFrom.Value;
            Settings.Default.UploadImportedTimeTo = dtpTo.Value;
            // Without Save the new values last only until the process ends.
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
