/*
 * Edits the settings for this program's query/retrieve DICOM SCP: its own AE title and port, plus
 * the list of query servers shown in the list box. The constructor fills the inputs from
 * Settings.Default. Save rejects an AE title or port that clashes with the listener settings;
 * otherwise it persists both, rewrites each query server's calling AE and asks PacsScpServer to
 * reload. Add, double-click and Remove go through QueryServerForm or DeleteQueryServer, then
 * rebuild the list from Settings.Default.QueryServers.
 */
using System;
using System.Windows.Forms;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Forms
{
    public partial class PacsScpServerForm : Form
    {
        public PacsScpServerForm()
        {
            InitializeComponent();
            textBox1.Text = Settings.Default.PACSScpAETitle;
            // The stored port must lie within the control's 1 to 65000 range, or setting Value
            // throws.
            numericUpDown1.Value = Settings.Default.PACSScpPort;
            AETitleErrorLabel.Visible = false;
            PortErrorLabel.Visible = false;
        }

        private void btnSaveAETitle_Click(object sender, EventArgs e)
        {
            bool isAeTitleInUse = false;
            var listenerAe = Settings.Default.DicomListener_AeTitle;
            var wmlListenerAe = Settings.Default.WML_DicomListener_AeTitle;
            // The two listener titles are compared with ordinal, case-sensitive equality, so "ABC"
            // does not clash with "abc".
            if(textBox1.Text == listenerAe || textBox1.Text == wmlListenerAe || Settings.Default.ApiSecondaryAeTitles.ContainsKey(textBox1.Text)) isAeTitleInUse = true;
            
            bool isPortInUse = false;
            var listenerPort = Settings.Default.DicomListener_Port;
            var wmlListenerPort = Settings.Default.WML_DicomListener_Port;
            var port = (int) numericUpDown1.Value;
            if(port == listenerPort || port == wmlListenerPort) isPortInUse = true;
            
            // Both labels are set before the early return, so both errors can show at once and an
            // earlier error clears on a valid retry.
            AETitleErrorLabel.Visible = isAeTitleInUse;
            PortErrorLabel.Visible = isPortInUse;
            
            if (isAeTitleInUse || isPortInUse) return;
            
            Settings.Default.PACSScpAETitle = textBox1.Text;
            Settings.Default.PACSScpPort = port;
            Settings.Default.Save();
            
            // Update the query/retrieve servers
            foreach (var qs in Settings.Default.QueryServers.Values)
            {
                // Every saved query server is given the new title as its calling AE.
                qs.CallingAe = textBox1.Text;
                Settings.Default.SaveQueryServer(qs);
            }

            // Runs only after the settings are saved, so the server reloads the new title and
            // port.
            PacsScpServer.RefreshConfiguration();
            MessageBox.Show(this, "Query/Retrieve setting saved", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void PacsScpServerForm_Load(object sender, EventArgs e)
        {
            Enabled = false;
            RefreshListBox();
            Enabled = true;
        }

        private void RefreshListBox()
        {
            listBox1.SuspendLayout();
            listBox1.Items.Clear();
            foreach (var item in Settings.Default.QueryServers.Values)
            {
                listBox1.Items.Add(item);
            }

            listBox1.ResumeLayout();
        }

        private void btnRemoveQueryServer_Click(object sender, EventArgs e)
        {
            // With no selection the button does nothing.
            if (listBox1.SelectedItem is not Settings.PacsServer server) return;
            var result = MessageBox.Show(this, "Are you sure?", "Delete PACS Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            Settings.Default.DeleteQueryServer(server.Id);
            RefreshListBox();
        }

        private void listBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (listBox1.SelectedItem is not Settings.PacsServer server)
            {
                return;

            }

            var result = new QueryServerForm(server).ShowDialog(this);
            // The list is rebuilt only when the editor returns OK; a cancel leaves it untouched.
            if (result != DialogResult.OK) return;
            RefreshListBox();
        }

        private void btnAddQueryServer_Click(object sender, EventArgs e)
        {
            var result = new QueryServerForm(null).ShowDialog(this);
            if (result != DialogResult.OK) return;
            RefreshListBox();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;
        }
    }
}
