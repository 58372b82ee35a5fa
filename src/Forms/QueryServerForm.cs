/*
 * Adds or edits one query/retrieve destination. Save copies the fields into the given server, or
 * into a new one with a fresh Id, stores it and calls RefreshConfiguration.
 */
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Properties;
using PacsServer = TelemedicineDicomListener.Properties.Settings.PacsServer;

namespace TelemedicineDicomListener.Forms
{
    public partial class QueryServerForm : Form
    {
        /// <summary>
        /// When editing, this is the caller's own instance, so Save changes that object in place.
        /// </summary>
        private PacsServer? _server;

        public QueryServerForm(PacsServer? server)
        {
            InitializeComponent();
            _server = server;
            if (server == null)
            {
                txtDomain.Text = "localhost";
                return;
            }
            txtName.Text = server.Name;
            txtDomain.Text = server.Domain;
            // NumericUpDown.Value throws if the stored port is outside the control's 1..65535
            // range.
            txtPort.Value = server.Port;
            txtCalledAe.Text = server.CalledAe;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // A Guid is made only on the first save, so saving twice from one form reuses the same
            // object and Id.
            _server ??= new PacsServer { Id = Guid.NewGuid() };
            _server.Name = txtName.Text;
            _server.Domain = txtDomain.Text;
            _server.Port = (int)txtPort.Value;
            _server.CalledAe = txtCalledAe.Text;
            // The calling AE title always comes from the local SCP setting, never from the form.
            _server.CallingAe = Settings.Default.PACSScpAETitle;
            Settings.Default.SaveQueryServer(_server);
            PacsScpServer.RefreshConfiguration();
            DialogResult = DialogResult.OK;
        }
    }
}
