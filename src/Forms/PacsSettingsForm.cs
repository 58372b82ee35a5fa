/*
 * Lists the stored PACS servers and lets the user add them, edit them by double click, or delete
 * them. Each change is written to the settings first, and the list is then rebuilt from
 * Properties.Settings.Default.PacsServers. Add and edit open PacsServerForm modally and rebuild
 * the list only when it returns OK, so a cancelled dialog leaves the list as it was.
 */
using PacsServer = TelemedicineDicomListener.Properties.Settings.PacsServer;

namespace TelemedicineDicomListener.Forms
{
    public partial class PacsSettingsForm : Form
    {
        public PacsSettingsForm()
        {
            InitializeComponent();
        }

        private void PacsSettingsForm_Load(object sender, EventArgs e)
        {
            Enabled = false;
            RefreshListBox();
            Enabled = true;
        }
        private void btnSave_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void RefreshListBox()
        {
            listBox1.SuspendLayout();
            listBox1.Items.Clear();

            // Items are the PacsServer objects themselves, shown through their ToString, so the
            // edit and delete handlers can cast SelectedItem back to PacsServer.
            foreach (var pacsServer in Properties.Settings.Default.PacsServers.Values)
            {
                listBox1.Items.Add(pacsServer);
            }

            listBox1.ResumeLayout();
        }

        private void btnAddPacsServer_Click(object sender, EventArgs e)
        {
            PacsServerForm form = new PacsServerForm();

            DialogResult result = form.ShowDialog(this);

            if (result != DialogResult.OK)
            {
                return;
            }

            RefreshListBox();
        }
        private void listBox1_DoubleClick(object sender, EventArgs e)
        {
            // Nothing happens when no item is selected.
            var pacsServer = listBox1.SelectedItem as PacsServer;

            if (pacsServer == null)
            {
                return;
            }

            // The selected object itself is passed in, so PacsServerForm changes it in place when
            // saved.
            PacsServerForm form = new PacsServerForm(pacsServer);

            DialogResult result = form.ShowDialog(this);

            if (result != DialogResult.OK)
            {
                return;
            }

            RefreshListBox();
        }

        private void btnDeletePacsServer_Click(object sender, EventArgs e)
        {
            var pacsServer = listBox1.SelectedItem as PacsServer;

            if (pacsServer == null)
            {
                return;
            }

            var result = MessageBox.Show(this, "Are you sure?", "Delete PACS Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
            {
                return;
            }

            // Removal is keyed on Id, not on the position in the list.
            Properties.Settings.Default.DeletePacsServer(pacsServer.Id);
            RefreshListBox();
        }
    }
}
