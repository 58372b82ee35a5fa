/*
 * Edits the DICOM listener's AE title, port and timeout plus secondary AE titles, each with an
 * auto-exchange flag and a set of destination ids. Secondary-title edits go straight into the
 * dictionary taken from settings, and btnSave_Click assigns it back and calls Save. Destinations
 * arrive from ApiService during Load, so the checked list stays empty until that refresh ends.
 */
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Forms
{
    public partial class DicomListenerSettingsForm : Form
    {
        private readonly Dictionary<string, Settings.SecondaryAeTitle> _secondaryAeTitles = Settings.Default.ApiSecondaryAeTitles;

        public DicomListenerSettingsForm()
        {
            InitializeComponent();
            txtAeTitle.Text = Settings.Default.DicomListener_AeTitle;
            numPort.Value = Settings.Default.DicomListener_Port;
            numTimeout.Value = Settings.Default.DicomListener_Timeout;
            lstSecondaryAeTitles.Items.AddRange(_secondaryAeTitles.Keys.ToArray());
            // Runs before any title is selected, so this disables the auto-exchange controls.
            ShowSelectedSecondaryAeTitle();
        }

        private Settings.SecondaryAeTitle? SelectedSecondaryAeTitle
            => lstSecondaryAeTitles.SelectedItem is string title ? _secondaryAeTitles[title] : null;

        private async void DicomListenerSettingsForm_Load(object sender, EventArgs e)
        {
            try
            {
                await ApiService.RefreshDestinations();
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[EXCEPTION] RefreshDestinations: {ex.Message}");
            }
            // The form may have been closed while the refresh was awaited; a failed refresh is
            // only logged, and the list is still filled from ApiService.Destinations.
            if (IsDisposed)
            {
                return;
            }
            clbDestinations.Items.AddRange(ApiService.Destinations.Values.ToArray());
            // Run again so the newly added destinations get the selected title's checks.
            ShowSelectedSecondaryAeTitle();
        }

        private void ShowSelectedSecondaryAeTitle()
        {
            var entry = SelectedSecondaryAeTitle;
            cbAutoExchange.Enabled = clbDestinations.Enabled = btnDeleteSecondaryAeTitle.Enabled = entry != null;
            // Setting Checked here and SetItemChecked below fire CheckedChanged and ItemCheck,
            // which write the same values back into the selected entry, so showing an entry leaves
            // it unchanged.
            cbAutoExchange.Checked = entry?.IsAutoExchangeEnabled == true;
            for (int i = 0; i < clbDestinations.Items.Count; i++)
            {
                clbDestinations.SetItemChecked(i, entry?.AutoExchangeDestinations.Contains(((Destination)clbDestinations.Items[i]).Id) == true);
            }
        }

        private void lstSecondaryAeTitles_SelectedIndexChanged(object sender, EventArgs e) => ShowSelectedSecondaryAeTitle();

        private void btnAddSecondaryAeTitle_Click(object sender, EventArgs e)
        {
            var title = txtNewAeTitle.Text.Trim();
            // Rejects an empty title, the primary AE title and one already present.
            if (title.Length == 0 || title == txtAeTitle.Text.Trim() || _secondaryAeTitles.ContainsKey(title))
            {
                return;
            }
            _secondaryAeTitles[title] = new Settings.SecondaryAeTitle();
            // Items.Add returns the new index; selecting it fires SelectedIndexChanged, which
            // shows the new entry.
            lstSecondaryAeTitles.SelectedIndex = lstSecondaryAeTitles.Items.Add(title);
            txtNewAeTitle.Clear();
        }

        private void btnDeleteSecondaryAeTitle_Click(object sender, EventArgs e)
        {
            if (lstSecondaryAeTitles.SelectedItem is not string title)
            {
                return;
            }
            _secondaryAeTitles.Remove(title);
            lstSecondaryAeTitles.Items.Remove(title);
            // After removal nothing is selected, so this disables the destination controls.
            ShowSelectedSecondaryAeTitle();
        }

        private void cbAutoExchange_CheckedChanged(object sender, EventArgs e)
        {
            if (SelectedSecondaryAeTitle is { } entry)
            {
                entry.IsAutoExchangeEnabled = cbAutoExchange.Checked;
            }
        }

        private void clbDestinations_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (SelectedSecondaryAeTitle is not { } entry)
            {
                return;
            }
            // ItemCheck fires before the item's state changes, so e.NewValue gives the state being
            // set; the id is always removed and added back only when it becomes checked.
            var id = ((Destination)clbDestinations.Items[e.Index]).Id;
            entry.AutoExchangeDestinations.Remove(id);
            if (e.NewValue == CheckState.Checked)
            {
                entry.AutoExchangeDestinations.Add(id);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            Settings.Default.DicomListener_AeTitle = txtAeTitle.Text.Trim();
            // The designer limits keep both casts in int range: port 1 to 65535, timeout 100 to
            // 600000 ms.
            Settings.Default.DicomListener_Port = (int)numPort.Value;
            Settings.Default.DicomListener_Timeout = (int)numTimeout.Value;
            Settings.Default.ApiSecondaryAeTitles = _secondaryAeTitles;
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
        }
    }
}
