/*
 * Runs the main window of a DICOM modality worklist: it starts the worklist server, pulls
 * appointments from LKCloud into the local database, and lists stored appointments from today
 * onward, grouped by day. SyncWithLKCloud writes new patients and appointments through its own
 * AppDbContext. UpdateWMLList then reads them back through the form's long-lived _dbContext and
 * tags each ListViewItem with a ModalityWorklistItem. The edit, copy and delete handlers act on
 * the selected row's tag and rebuild the whole list afterwards. A one-minute timer triggers the
 * daily sync at the configured time, and the server's state-change callback patches a single row
 * in place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FellowOakDicom;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Extensions;
using TelemedicineDicomListener.DAL;
using TelemedicineDicomListener.Server;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using static TelemedicineDicomListener.Server.DicomWorklistService;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Services.LKCloud;

namespace TelemedicineDicomListener.Forms
{
    public partial class MWL_MainForm : Form
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Ticks every minute, but only while both LKCloud_Enabled and LKCloud_UpdateEnabled are
        /// set; each tick decides whether the daily sync is due.
        /// </summary>
        private System.Windows.Forms.Timer lkCloudSyncTimer;
        /// <summary>
        /// Kept so the same callbacks can be handed to the server again when the settings dialog
        /// restarts it.
        /// </summary>
        private DicomWorklistServerCallbacks dicomWorklistServerCallbacks;
        /// <summary>
        /// Shared by the list refresh and deletes for the form's whole lifetime, and disposed only
        /// when the form really closes; the LKCloud sync uses a separate context.
        /// </summary>
        public AppDbContext _dbContext = new AppDbContext();

        public MWL_MainForm()
        {
            InitializeComponent();

            // Replaces the designer's placeholder menu text with the saved sync state before any
            // sync has run.
            UpdateLKCloudSyncMenuItem(tsmiLKCloudUpdate);

            _logger = Program.LoggerFactory.CreateLogger("MWL_MainForm");

            // Credentials have to be in place before the first LKCloud request, which the sync
            // started from Load makes.
            LKCloudService.SetAuth(Settings.Default.LKCloud_SubscriberKey, Settings.Default.LKCloud_SiteServiceKey);

            dicomWorklistServerCallbacks = new DicomWorklistServerCallbacks()
            {
                OnWorklistItemStateChange = OnWorklistItemStateChange,
            };
            // The server reports row state changes back through OnWorklistItemStateChange; its
            // status reaches the status bar once Load runs.
            ServerHelper.StartDicomWorklistServer(Settings.Default.WML_DicomListener_Port, _logger, dicomWorklistServerCallbacks);


            lkCloudSyncTimer = new System.Windows.Forms.Timer()
            {
                Interval = 1000 * 60 // every 60 sec
            };
            lkCloudSyncTimer.Tick += LkCloudSyncTimer_Tick;
            // Decides whether the timer starts at all; the same call runs again after the settings
            // dialog closes with OK.
            UpdateLKCloudSyncTimerState(lkCloudSyncTimer);
        }

        /// <summary>
        /// Passing the form as sender skips the branch that opens settings when LKCloud is
        /// disabled; the sync then returns early and the local list is still loaded.
        /// </summary>
        private void MWL_MainForm_Load(object sender, EventArgs e)
        {
            // initial data loading
            tsmiLKCloudUpdate_Click(sender, e);

            // status bar
            UpdateMWLServerStatusLabel(lblMWLServerStatus);
        }

        private void ModalityWorklistForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close only hides the window, so the server and timer keep running; the timer
            // is stopped and the context disposed only for other close reasons, such as
            // application exit or shutdown.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                lkCloudSyncTimer.Stop();
                _dbContext.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the whole list from the database on each call, so selection is lost. It awaits
        /// nothing, so it runs to completion on the calling UI thread, and callers discard the
        /// task.
        /// </summary>
        private async Task UpdateWMLList()
        {
            // No-tracking with identity resolution lets this long-lived context return fresh rows
            // written by the sync's own context, while appointments of one patient share one
            // Patient object. StartsAt > Today keeps everything after midnight today, including
            // earlier hours of today.
            var appointments = _dbContext.Appointments
                .AsNoTrackingWithIdentityResolution()
                .Include(x => x.Patient)
                .Where(x => x.StartsAt > DateTime.Today)
                .OrderBy(x => x.StartsAt)
                .ToList();

            listWorklist.SuspendLayout();

            listWorklist.Items.Clear();
            listWorklist.Groups.Clear();

            foreach (var appointment in appointments)
            {
                var modWorklistItem = ModalityWorklistItem.FromDbAppointment(appointment);

                var appointmentStartDate = modWorklistItem.StudyStartTime.Date.ToShortDateString();

                // Groups are found by the short date string used as their Name, so each calendar
                // day gets exactly one group, created when its first appointment appears.
                var group = listWorklist.Groups[appointmentStartDate];
                if (group is null)
                {
                    group = new ListViewGroup
                    {
                        Name = appointmentStartDate,
                        Header = appointmentStartDate,
                        CollapsedState = ListViewGroupCollapsedState.Default,
                    };
                    listWorklist.Groups.Add(group);
                }

                // Name is the appointment Id, which OnWorklistItemStateChange uses as the key to
                // find this row later; Text fills the first column, Study Date, as abbreviated
                // month and day.
                var item = new ListViewItem
                {
                    Name = modWorklistItem.Id,
                    Text = modWorklistItem.StudyStartTime.ToString("MMM d"),
                    Group = group,
                    Tag = modWorklistItem,
                };

                if (modWorklistItem.Source == EntitySource.LKCloud)
                {
                    // Index 0 is the cloud image in imageList1, marking rows that came from
                    // LKCloud.
                    item.ImageIndex = 0;
                }

                // Sub-items must follow the column order: time, MRN, name, birth date, type,
                // state. State lands at index 6, matching the clmnState.Index that
                // OnWorklistItemStateChange writes to.
                item.SubItems.Add(modWorklistItem.StudyStartTime.ToString("t"));
                item.SubItems.Add(modWorklistItem.Patient.MRN);
                item.SubItems.Add($"{modWorklistItem.Patient.FirstName} {modWorklistItem.Patient.LastName} {modWorklistItem.Patient.Sex}");
                item.SubItems.Add(modWorklistItem.Patient.DateOfBirth.ToShortDateString());
                item.SubItems.Add(modWorklistItem.Type);
                item.SubItems.Add(modWorklistItem.State.ToString());

                listWorklist.Items.Add(item);
            }

            listWorklist.ResumeLayout();
        }

        /// <summary>
        /// Only adds appointments not yet stored. Appointments already present by Id are left
        /// unchanged, and nothing is removed locally.
        /// </summary>
        private async static Task SyncWithLKCloud()
        {
            using var dbContext = new AppDbContext();

            // sync appointments
            if (!Settings.Default.LKCloud_Enabled)
            {
                Log.WriteLineWithDate("[SyncWithLKCloud] Synchronization canceled due LKCloud_Enabled = false");
                return;
            }

            // The requested window runs from yesterday to three days ahead of today.
            var lkCloudAppointments = await LKCloudService.GetAppointments(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(3));
            foreach (var lkCloudAppointment in lkCloudAppointments)
            {
                // check if it's already synced
                var dbAppointment = dbContext.Appointments.SingleOrDefault(x => x.Id == lkCloudAppointment.Id);
                if (dbAppointment == null)
                {
                    // check if appointment patient already synced
                    var dbPatient = dbContext.Patients.SingleOrDefault(x => lkCloudAppointment.PatientId == x.Id);
                    // The patient is fetched from LKCloud only when it is not stored yet, and it
                    // is saved before the appointment that refers to it.
                    if (dbPatient == null)
                    {
                        var lkCloudPatient = await LKCloudService.GetPatient(lkCloudAppointment.PatientId);
                        // A patient without a birth date makes .Value throw, which ends the sync
                        // at this point; patients and appointments saved before it stay in the
                        // database.
                        dbPatient = new Patient
                        {
                            Id = lkCloudAppointment.PatientId,
                            Source = EntitySource.LKCloud,
                            FirstName = lkCloudPatient.FirstName,
                            LastName = lkCloudPatient.LastName,
                            DateOfBirth = lkCloudPatient.PatientDateOfBirth!.Value,
                            MRN = lkCloudPatient.ChartNumber,
                            Sex = lkCloudPatient.Sex,
                        };
                        dbContext.Patients.Add(dbPatient);
                        dbContext.SaveChanges();
                        Log.WriteLineWithDate($"[SyncWithLKCloud] New patient {dbPatient.Id}: {dbPatient.FirstName}^{dbPatient.LastName} [MRN: {dbPatient.MRN}]");
                    }

                    // add new appointment
                    dbAppointment = new Appointment
                    {
                        Id = lkCloudAppointment.Id,
                        Source = EntitySource.LKCloud,
                        PatientId = lkCloudAppointment.PatientId,
                        StartsAt = lkCloudAppointment.Start,
                        Type = lkCloudAppointment.Type,
                        DurationMin = (int)(lkCloudAppointment.Duration?.TotalMinutes ?? 1),
                        StudyInstanceUid = DicomUIDGenerator.GenerateDerivedFromUUID().UID,
                    };
                    // DurationMin keeps whole minutes and falls back to 1 when LKCloud sends no
                    // duration, so 45.7 minutes stores 45. The Study Instance UID is generated
                    // only here, on first insert.
                    dbContext.Appointments.Add(dbAppointment);
                    dbContext.SaveChanges();
                    Log.WriteLineWithDate($"[SyncWithLKCloud] New appointment {dbAppointment.Id}; PatientId={dbAppointment.PatientId}; Starts={lkCloudAppointment.Start:s};");
                }
            }
            // end of sync LKCloud appointments

            // set sync timestamp
            Settings.Default.LKCloud_LastUpdatedAt = DateTime.Now;
            // The timestamp is written only after the loop completes, so a sync that throws leaves
            // the old value and the next timer tick sees the sync as still due.
            Settings.Default.Save();
        }

        /// <summary>
        /// On OK the server is restarted with the possibly changed port, and the menu item, status
        /// label and timer are re-read from settings.
        /// </summary>
        private void dMWLSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (var mwlSettings = new MWL_SettingsForm())
            {
                if (mwlSettings.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    UpdateLKCloudSyncMenuItem(tsmiLKCloudUpdate);
                    ServerHelper.StartDicomWorklistServer(Settings.Default.WML_DicomListener_Port, _logger, dicomWorklistServerCallbacks);
                    UpdateMWLServerStatusLabel(lblMWLServerStatus);
                    UpdateLKCloudSyncTimerState(lkCloudSyncTimer);
                }
            }
        }

        private void tsmiAddWorklistItem_Click(object sender, EventArgs e)
        {
            using (var wmlWorklistItemForm = new MWL_WorklistItemForm())
            {
                if (wmlWorklistItemForm.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    _ = UpdateWMLList();
                }
            }
        }

        /// <summary>
        /// Called from the menu, from Load and from the timer tick. Only a menu click while LKCloud
        /// is disabled opens settings instead of syncing.
        /// </summary>
        private async void tsmiLKCloudUpdate_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate(nameof(tsmiLKCloudUpdate_Click));

            if (!Settings.Default.LKCloud_Enabled && sender == tsmiLKCloudUpdate)
            {
                dMWLSettingsToolStripMenuItem_Click(sender, e);
                return;
            }

            // ui update
            tsmiLKCloudUpdate.Enabled = false;
            // The item stays disabled until the end, so a menu click cannot start a second sync
            // while one is running.
            tsmiLKCloudUpdate.Text = "LKCloud Updating...";

            try
            {
                await SyncWithLKCloud();
                // On success this also restores the green color and enabled state after an earlier
                // red error display.
                UpdateLKCloudSyncMenuItem(tsmiLKCloudUpdate);
            }
            catch (Exception ex)
            {
                // Any failure, from LKCloud or the database, is shown on the menu item instead of
                // escaping this async void handler.
                Log.WriteLineWithDate($"[SyncWithLKCloud] Failed: {ex.Message}");
                tsmiLKCloudUpdate.Text = "LKCloud sync error";
                tsmiLKCloudUpdate.ForeColor = System.Drawing.Color.Red;
			}

            // the local list is shown whether or not the sync succeeded
            _ = UpdateWMLList();

            // ui update
            tsmiLKCloudUpdate.Enabled = true;
        }

        /// <summary>
        /// MultiSelect is off, so SelectedItems holds at most one row; an empty selection does
        /// nothing.
        /// </summary>
        private void listWorklist_DoubleClick(object sender, EventArgs e)
        {
            if (listWorklist.SelectedItems.Count == 0)
            {
                return;
            }

            var modWorklistItem = (ModalityWorklistItem)listWorklist.SelectedItems[0].Tag;

            using (var wmlWorklistItemForm = new MWL_WorklistItemForm(modWorklistItem))
            {
                if (wmlWorklistItemForm.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    _ = UpdateWMLList();
                }
            }
        }

        private void listWorklist_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Both branches re-enable the item. The tooltip holds the exact last-sync time in sortable
        /// form, while the text shows it relative to now.
        /// </summary>
        private static void UpdateLKCloudSyncMenuItem(ToolStripMenuItem menuItem)
        {
            if (Settings.Default.LKCloud_Enabled)
            {
                menuItem.ForeColor = Color.Green;
                menuItem.Enabled = true;
                menuItem.Text = $"LKCloud: Last sync {Settings.Default.LKCloud_LastUpdatedAt.ToTimeAgoString()}";
                menuItem.ToolTipText = Settings.Default.LKCloud_LastUpdatedAt.ToString("s");
            }
            else
            {
                menuItem.ForeColor = Color.DarkOrange;
                menuItem.Enabled = true;
                menuItem.Text = "LKCloud: Disabled";
                menuItem.ToolTipText = null;
            }
        }

        /// <summary>
        /// Falls back to the server's exception message when the server is missing or not
        /// listening; that part is empty when no exception was recorded.
        /// </summary>
        private static void UpdateMWLServerStatusLabel(ToolStripLabel toolStripLabel)
        {
            var text = string.Empty;
            if (ServerHelper.DicomWorklistServer == null || !ServerHelper.DicomWorklistServer.IsListening)
            {
                text = $"WML Server is not active. {ServerHelper.DicomWorklistServer?.Exception?.Message}";
            }
            else
            {
                text = $"WML Server: {Settings.Default.WML_DicomListener_AeTitle}@{ServerHelper.DicomWorklistServer.IPAddress}:{ServerHelper.DicomWorklistServer.Port}";
            }
            toolStripLabel.Text = text;
        }

        private static void UpdateLKCloudSyncTimerState(System.Windows.Forms.Timer timer)
        {
            timer.Enabled = Settings.Default.LKCloud_Enabled && Settings.Default.LKCloud_UpdateEnabled;
        }

        /// <summary>
        /// Syncs once a day after LKCloud_UpdateTime. With an update time of 06:00 and a last sync
        /// yesterday evening, the first tick at or after 06:00 today passes both checks and syncs.
        /// That moves LastUpdatedAt past 06:00, so later ticks today only refresh the relative-time
        /// text. A manual sync at 05:00 still leaves the 06:00 run due.
        /// </summary>
        private void LkCloudSyncTimer_Tick(object sender, EventArgs e)
        {
            var lastUpdate = Settings.Default.LKCloud_LastUpdatedAt;
			var updateTime = DateTime.Today + Settings.Default.LKCloud_UpdateTime;
			if (lastUpdate <= updateTime && updateTime <= DateTime.Now)
            {
                tsmiLKCloudUpdate_Click(sender, e);
            }
            else
            {
                UpdateLKCloudSyncMenuItem(tsmiLKCloudUpdate);
            }
        }

        /// <summary>
        /// Refreshes the relative sync time and server status whenever the window regains focus,
        /// for example when it is shown again after being hidden on close.
        /// </summary>
        private void MWL_MainForm_Activated(object sender, EventArgs e)
        {
            UpdateLKCloudSyncMenuItem(tsmiLKCloudUpdate);
            UpdateMWLServerStatusLabel(lblMWLServerStatus);
        }

        /// <summary>
        /// The menu opens only over a row that carries a ModalityWorklistItem. Its handlers act on
        /// the selected row, which HoverSelection sets to the row under the pointer.
        /// </summary>
        private void listWorklist_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                if (sender is ListView listView)
                {
                    var hitTestInfo = listView.HitTest(e.Location);
                    if (hitTestInfo.Item != null && hitTestInfo.Item.Tag as ModalityWorklistItem != null)
                    {
                        cmnuWorklistItem.Show(listView, e.Location);
                    }
                }
            }
        }

        private void cmnuWorklistItem_Copy_Click(object sender, EventArgs e)
        {
            if(listWorklist.SelectedItems.Count > 0)
            {
                if(listWorklist.SelectedItems[0].Tag is ModalityWorklistItem worklistItem)
                {
                    // A copy needs its own Study Instance UID, separate from the source entry: the
                    // dialog takes the new one, and the source entry keeps its own.
                    var sourceStudyInstanceUid = worklistItem.StudyInstanceUid;
                    worklistItem.StudyInstanceUid = DicomUIDGenerator.GenerateDerivedFromUUID().UID;
					// The swap must wrap the constructor: the new UID is in place while the dialog
					// is built from the item, and restoring it right after keeps the listed
					// entry's UID unchanged whatever the dialog returns.
					using (var wmlWorklistItemForm = new MWL_WorklistItemForm(worklistItem))
					{
                        worklistItem.StudyInstanceUid = sourceStudyInstanceUid;
                        wmlWorklistItemForm.ModalityWorklistItem = null; // clear item id
						if (wmlWorklistItemForm.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
						{
							_ = UpdateWMLList();
						}
					}
				}
            }
        }

        private void cmnuWorklistItem_Delete_Click(object sender, EventArgs e)
        {
			if (listWorklist.SelectedItems.Count > 0)
			{
				if (listWorklist.SelectedItems[0].Tag is ModalityWorklistItem worklistItem)
				{
					// Only Yes deletes; No and Cancel both leave the appointment in place.
					var result = MessageBox.Show(this, $"Are you sure?", "Delete Modality Worklist Item", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
					if(result == DialogResult.Yes)
					{
						// Deletes through the form's long-lived context, then rebuilds the list so
						// the row disappears.
						_dbContext.RemoveAppointmentById(worklistItem.Id);
                        _ = UpdateWMLList();
                    }					
				}
			}
		}

        private void listWorklist_KeyUp(object sender, KeyEventArgs e)
        {
            // The Delete key goes through the same selection check and confirmation as the menu
            // item.
            if(e.KeyCode == Keys.Delete)
            {
                cmnuWorklistItem_Delete_Click(sender, EventArgs.Empty);
			}
        }

        /// <summary>
        /// Does the same as a double-click, but is reached from the context menu.
        /// </summary>
        private void cmnuWorklistItem_Edit_Click(object sender, EventArgs e)
        {
			if (listWorklist.SelectedItems.Count > 0)
			{
				if (listWorklist.SelectedItems[0].Tag is ModalityWorklistItem worklistItem)
				{
					using (var wmlWorklistItemForm = new MWL_WorklistItemForm(worklistItem))
					{
						if (wmlWorklistItemForm.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
						{
							_ = UpdateWMLList();
						}
					}
				}
			}
		}

        /// <summary>
        /// Runs as the worklist server's callback, so Invoke moves the work onto the UI thread and
        /// waits for it before returning.
        /// </summary>
        private async ValueTask OnWorklistItemStateChange(Appointment appointment)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                if (appointment == null)
                {
                    return;
                }

                // Looks the row up by key, the appointment Id set as the item Name. An appointment
                // that is not currently listed, such as one from before today, is ignored.
                var listViewItem = listWorklist.Items[appointment.Id];
                if (listViewItem == null)
                {
                    return;
                }

                listViewItem.SubItems[clmnState.Index].Text = appointment.State.ToString();
                // The tag is replaced too, so a later edit or copy starts from the new state.
                listViewItem.Tag = ModalityWorklistItem.FromDbAppointment(appointment);
            }));
        }
    }
}
