/*
 * Edits one PACS server entry. The constructor fills the fields either from an existing entry or
 * with defaults for a new one. Save copies the fields back into that entry and stores it through
 * the settings. The test button sends a C-ECHO using whatever values are currently typed, saved or
 * not. Because the entry passed in is the one changed on save, the caller sees the edits on the
 * same object. Save sets DialogResult to OK, which closes the modal dialog and tells the caller to
 * reload its list.
 */
using TelemedicineDicomListener.Pacs;
using PacsServer = TelemedicineDicomListener.Properties.Settings.PacsServer;

namespace TelemedicineDicomListener.Forms
{
    public partial class PacsServerForm : Form
    {
        /// <summary>
        /// Null until Save when the form is opened for a new entry; otherwise the caller's own
        /// entry, which is written to only in btnSave_Click.
        /// </summary>
        PacsServer? _pacsServer;

        public PacsServerForm(PacsServer? pacsServer = null)
        {
            InitializeComponent();

            lblTestConnectionResult.Text = string.Empty;

            if (pacsServer != null)
            {
                _pacsServer = pacsServer;

                txtName.Text = _pacsServer.Name;
                txtDomain.Text = _pacsServer.Domain;
                // The designer limits the spinner to 1–65000, so a stored port outside that range
                // makes this assignment throw.
                txtPort.Value = _pacsServer.Port;
                txtCalledAe.Text = _pacsServer.CalledAe;
                txtCallingAe.Text = _pacsServer.CallingAe;

                cbUseTls.Checked = _pacsServer.UseTls;
            }
            else
            {
                txtDomain.Text = "localhost";
                txtPort.Value = 11112;
                txtCalledAe.Text = "DCMQRSCP";
                txtCallingAe.Text = Properties.Settings.Default.DicomListener_AeTitle;
            }
        }

        private void PacsServerForm_Load(object sender, EventArgs e)
        {

        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (_pacsServer == null)
            {
                // A new entry gets its Id once, here; later saves of the same entry keep it.
                _pacsServer = new PacsServer { Id = Guid.NewGuid() };
            }

            _pacsServer.Name = txtName.Text;
            _pacsServer.Domain = txtDomain.Text;
            _pacsServer.Port = (int)txtPort.Value;
            _pacsServer.CalledAe = txtCalledAe.Text;
            _pacsServer.CallingAe = txtCallingAe.Text;
            _pacsServer.UseTls = cbUseTls.Checked;
            // Replaced on every save, even when no field changed.
            _pacsServer.VersionId = Guid.NewGuid();

            Properties.Settings.Default.SavePacsServer(_pacsServer);

            PacsScpServer.RefreshConfiguration();

            this.DialogResult = DialogResult.OK;
        }

        private async void btnTestConnection_Click(object sender, EventArgs e)
        {
            // Disabled while the echo runs so a second click cannot start an overlapping test; it
            // is enabled again once a result is shown.
            btnTestConnection.Enabled = false;

            lblTestConnectionResult.Text = "Connecting...";
            lblTestConnectionResult.ForeColor = Color.Black;

            // Built from the unsaved field values and never stored, so a test leaves _pacsServer
            // and the saved settings untouched.
            var testPacsServer = new PacsServer
            {
                Domain = txtDomain.Text,
                Port = (int)txtPort.Value,
                CalledAe = txtCalledAe.Text,
                CallingAe = txtCallingAe.Text,
                UseTls = cbUseTls.Checked,
            };

            PacsClient pacsClient = PacsClient.ForPacsServer(testPacsServer);

            bool isSuccess = await pacsClient.CEchoTestConnection();

            if (isSuccess)
            {
                lblTestConnectionResult.Text = "Connection Succeeded";
                lblTestConnectionResult.ForeColor = Color.Green;
            }
            else
            {
                lblTestConnectionResult.Text = "Connection Failed";
                lblTestConnectionResult.ForeColor = Color.Red;
            }

            btnTestConnection.Enabled = true;
        }
    }
}
