/*
 * Main window of a tray-resident DICOM listener. On load it first checks for an application update
 * and stops there if the app is leaving to install one. Otherwise it starts the PACS SCP server,
 * signs in with stored credentials, starts the DICOM listener and connects the SignalR client. It
 * then starts the upload and PDF report workers, whose events arrive on worker threads and are
 * marshalled with Invoke into a list view grouped by study. A status-strip state in _stripStatus
 * and a progress bar, updated through total/done deltas, are shared by these handlers. Closing the
 * window only hides it; the tray Exit item or an update ends the process.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Server;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models;
using TelemedicineDicomListener.Services.UpdateService;
using TelemedicineDicomListener.Utils;

namespace TelemedicineDicomListener.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Chooses the status-strip icon. The last value is kept in _stripStatus so later handlers
        /// can tell whether an Error display may be replaced by the recomputed state.
        /// </summary>
        public enum FormStatus
        {
            Ok,
            AuthRequired,
            Error,
            Uploading,
        }

        /// <summary>
        /// Passed to ServerHelper.StartDicomServer each time the listener is (re)started.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Created once in the constructor and re-added at the end of the destination drop-down on
        /// every rebuild, because UpdateExchangeGroupSelectMenu clears all drop-down items first.
        /// </summary>
        private readonly ToolStripSeparator _exchangeGroupMenuSeparator;
        private readonly ToolStripMenuItem _exchangeGroupMenuRefresh;

        /// <summary>
        /// Exists only while the light client settings enable the modality worklist.
        /// RefreshAndApplyDoctorLightClientSettings creates or disposes it, and FormClosed closes
        /// it.
        /// </summary>
        private MWL_MainForm? _modalityWorklistForm;
        /// <summary>
        /// Created by SetTimerForNewVersionCheck at the end of Load. It is stopped when a mandatory
        /// update is found, so no further checks run.
        /// </summary>
        private System.Windows.Forms.Timer? _applicationUpdateTimer;
        /// <summary>
        /// Update found by the most recent check, or null when none is newer. Read by the two
        /// update menu items.
        /// </summary>
        private ApplicationUpdateSetting? _availableUpdate;
        /// <summary>
        /// Version last announced in the optional-update popup, so the 15-minute checks show that
        /// popup only once per version.
        /// </summary>
        private string? _lastNotifiedUpdateVersion;
        /// <summary>
        /// Guards against overlapping checks, such as a timer tick while a check's message box is
        /// still open. While it is set, a new check returns true at once without doing anything.
        /// </summary>
        private bool _updateCheckInProgress;
        /// <summary>
        /// Last status passed to SetStripStatus.
        /// </summary>
        private FormStatus _stripStatus;

        public MainForm()
        {
            // Must run first because every following line touches controls that the designer code
            // creates.
            InitializeComponent();
            // Hooked on the drop-down rather than on the menu item so the handler can cancel the
            // opening when the unlock dialog is not confirmed.
            mnuManualUpload.DropDown.Opening += mnuManualUpload_DropDown_Opening;
            _logger = Program.LoggerFactory.CreateLogger("MainForm");
            _exchangeGroupMenuSeparator = new ToolStripSeparator();
            // The Refresh item reloads the destination list through the same rebuild that Load
            // uses.
            _exchangeGroupMenuRefresh = new ToolStripMenuItem("Refresh...", null, async (s, e) => await UpdateExchangeGroupSelectMenu());
            // Both menus stay hidden until a failed upload is reported or a newer version is
            // found.
            tsmiFailedUploadings.Visible = false;
            tsmiAppUpdate.Visible = false;
            // The designer preview value of 33 is cleared. With Maximum at 0,
            // UpdateUploadProgressBar can accumulate batch totals from zero.
            prbarUploading.Value = 0;
            prbarUploading.Minimum = 0;
            prbarUploading.Maximum = 0;
            prbarUploading.Visible = false;
        }

        /// <summary>
        /// Order matters here. The update check runs before anything is started, so a mandatory
        /// update leaves no servers or workers running. Sign-in and the listener may each open a
        /// modal dialog. Worker events are subscribed before the pending queue is restored, so
        /// restored files appear in the list.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            // Removes the two sample items that the designer adds.
            listView1.Items.Clear();
            tsmiChangeDestination.Text = $"Destination: Loading...";
            tsmiChangeDestination.Enabled = false;

            // A 401 from any API request triggers a token refresh and an upload retry in
            // ApiService_OnRequestError.
            ApiService.OnRequestError += ApiService_OnRequestError;
            // Shows the disconnected icon before any hub event arrives; the window handle exists
            // by Load, so the guard in SetSignalrClientStatus passes.
            SetSignalrClientStatus(Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected);
            SignalrPacsClient.OnHubConnectionStateChange += HubConnection_StateChanged;
            SetStripStatus(FormStatus.AuthRequired, "Authenticating...");
            Log.WriteLineWithDate("MainForm_Load");

            // False means the app is exiting or restarting to install an update.
            if (!await CheckIfNewVersionAvailable())
            {
                return;
            }

            // The PACS SCP server starts whether or not sign-in succeeds.
            PacsScpServer.StartServer();
            // The returned address is not used here; the storage download check asks for it again
            // when needed.
            await IpHelper.GetMyGlobalIpAsync();
            // MenuLogin_Click shows its dialog synchronously. Load resumes once the dialog closes
            // and the handler reaches its first await, so the follow-up steps after a successful
            // sign-in may still be running while Load continues.
            if (LogicHelper.IsReadyForAuthentication() == false)
            {
                MenuLogin_Click(this, new EventArgs());
            }
            else
            {
                // Signs in silently with the saved username and password.
                var password = Settings.Default.GetApiPassword();
                var updateTokenResult = await ApiService.UpdateToken(Settings.Default.ApiUsername, password);

                // On failure the window is shown, because it may be hidden in the tray, and the
                // sign-in dialog is opened with the server's message in the strip.
                if (!updateTokenResult.Success)
                {
                    SetStripStatus(FormStatus.AuthRequired, updateTokenResult.Message);
                    Show();

                    MenuLogin_Click(this, new EventArgs());
                }
                else
                {
                    // The SignalR connection needs ApiService.UserInfo.Id, which exists only after
                    // the token update succeeds; that is why it comes last.
                    await RefreshAndApplyDoctorLightClientSettings();
                    await UpdateExchangeGroupSelectMenu();
                    // Connect to web server via SignalR
                    await SignalrPacsClient.Connect(ApiService.GetHttpClientBaseAddress(), ApiService.UserInfo.Id);

                }

            }

            // If the listener settings are incomplete, the settings dialog opens; pressing OK in
            // it starts the listener.
            if (LogicHelper.IsReadyForDicomListening() == false)
            {
                MenuDicomListenerSettings_Click(this, new EventArgs());
            }
            else
            {
                try
                {
                    // If the start throws, for example because the port cannot be bound, the error
                    // goes to the strip and the settings dialog opens so the user can correct it.
                    ServerHelper.StartDicomServer(Settings.Default.DicomListener_Port, _logger);
                }
                catch (Exception ex)
                {
                    SetStripStatus(FormStatus.Error, ex.Message);
                    Show();

                    MenuDicomListenerSettings_Click(this, new EventArgs());
                }

            }

            // Setup upload worker
            UploadWorker.Instance.OnEnqueue += UploadWorker_OnEnqueue;
            // Subscribed before RestorePending so restored files raise OnEnqueue and are counted
            // in the list and the progress bar.
            UploadWorker.Instance.OnUploadingSuccess += UploadWorker_OnSuccess;
            UploadWorker.Instance.OnUploadingError += UploadWorker_OnError;
            UploadWorker.Instance.OnUploadingSuspend += UploadWorker_OnSuspend;

            // Restore uploadings queue
            UploadWorker.Instance.RestorePending();
            // Starts processing the restored and newly received files.
            UploadWorker.Instance.RunWorkerAsync();

            // Success and error share one handler because it only mirrors the report file's
            // current state in the list.
            PdfReportsUploaderWorker.Instance.OnUploadingSuccess += PdfReportsUploaderWorker_OnUploadingDone;
            PdfReportsUploaderWorker.Instance.OnUploadingError += PdfReportsUploaderWorker_OnUploadingDone;

            PdfReportsUploaderWorker.Instance.RunWorkerAsync();

            // Periodic checks start only after the initial check has passed.
            SetTimerForNewVersionCheck();
            // Replaces the "Authenticating..." text with the combined sign-in and listener state.
            SetStripStatusWithCurrentState();
        }

        /// <summary>
        /// Handles only status 401. It cancels the running upload worker, renews the token with the
        /// stored credentials and, on success, waits for the worker to stop before retrying the
        /// failed uploads. If the renewal fails, the worker stays cancelled and this handler
        /// reports nothing.
        /// </summary>
        private async void ApiService_OnRequestError(object? sender, ApiResult e)
        {
            if (e.StatusCode == 401 /* Unauthorized */ )
            {
                // Restart upload worker to get new auth token
                if (UploadWorker.Instance.IsBusy)
                {
                    // CancelAsync only requests a stop. IsBusy stays true until the current run
                    // ends, which is why the loop below polls it.
                    UploadWorker.Instance.CancelAsync();
                }
                var password = Settings.Default.GetApiPassword();
                var updateTokenResult = await ApiService.UpdateToken(Settings.Default.ApiUsername, password);
                if (updateTokenResult.Success)
                {
                    SetStripStatusWithCurrentState();
                    await UpdateExchangeGroupSelectMenu();
                    // The retry starts the worker again once the cancelled run has stopped.
                    while (UploadWorker.Instance.IsBusy)
                        await Task.Delay(100);
                    // Both arguments are unused by the retry handler, so null is passed for each.
                    OnRetryFailedUploadings_Click(null, null);
                }
            }
        }

        /// <summary>
        /// May be raised off the UI thread; SetSignalrClientStatus marshals the change with
        /// BeginInvoke.
        /// </summary>
        private void HubConnection_StateChanged(Microsoft.AspNetCore.SignalR.Client.HubConnectionState state)
        {
            SetSignalrClientStatus(state);
        }
        /// <summary>
        /// Only the title-bar close is turned into hiding. Closes from Application.Exit or a system
        /// shutdown carry other reasons and go on to FormClosed.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Log.WriteLineWithDate("MainForm_FormClosing");
            // if user clicked on X button, run in background
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancel the Closing event from closing the form.
                e.Cancel = true;
                // Hide window
                Hide();
            }
        }

        /// <summary>
        /// Runs on real shutdown. The handler is unsubscribed before Stop so any state change
        /// raised while stopping no longer reaches this closing form.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Log.WriteLineWithDate("MainForm_FormClosed");
            if (_modalityWorklistForm != null)
            {
                _modalityWorklistForm.Close();
            }
            UploadWorker.Instance.CancelAsync();
            UploadWorker.Instance.Dispose();

            _applicationUpdateTimer?.Stop();
            _applicationUpdateTimer?.Dispose();

            SignalrPacsClient.OnHubConnectionStateChange -= HubConnection_StateChanged;
            SignalrPacsClient.Stop();
        }

        /// <summary>
        /// Invoke is synchronous, so the worker waits until the row is updated. The row is found by
        /// its key rdf.Id, which OnEnqueue set as the item Name. The progress call counts one file
        /// as done. An Error strip is cleared only once no failed uploads remain.
        /// </summary>
        private void UploadWorker_OnSuccess(object? sender, System.ComponentModel.CollectionChangeEventArgs e, ApiResult apiResult)
        {
            ReceivedDicomFile rdf = (ReceivedDicomFile)e.Element;
            Invoke(new MethodInvoker(() =>
            {
                var item = listView1.Items[rdf.Id];
                item.SubItems[clmnStatus.Index].Text = rdf.StateToString();
                item.Group.TitleImageKey = "success.png";
                UpdateUploadProgressBar(0, 1);
                tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
                if (_stripStatus == FormStatus.Error && !UploadWorker.Instance.HasFailedUploadings)
                {
                    SetStripStatusWithCurrentState();
                }
            }));
            Log.WriteLineWithDate($"Uploading Success: {rdf}");
        }

        /// <summary>
        /// A Remove action means the file was paused: it leaves the batch total so the bar can
        /// still complete. For example, with 5 total and 2 done, one pause gives Maximum 4 and
        /// Value 2. An Add action means it resumed, and the total goes back up by one.
        /// </summary>
        private void UploadWorker_OnSuspend(object? sender, System.ComponentModel.CollectionChangeEventArgs e)
        {
            ReceivedDicomFile rdf = (ReceivedDicomFile)e.Element;
            Invoke(new MethodInvoker(() =>
            {
                var item = listView1.Items[rdf.Id];

                item.SubItems[clmnStatus.Index].Text = rdf.StateToString();
                if (e.Action == System.ComponentModel.CollectionChangeAction.Remove)
                {
                    UpdateUploadProgressBar(-1, 0);
                    item.Group.TitleImageKey = "clock.png";
                    Log.WriteLineWithDate($"Uploading Paused: {rdf}");
                }
                else if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
                {
                    UpdateUploadProgressBar(1, 0);
                    Log.WriteLineWithDate($"Uploading Resumed: {rdf}");
                }
            }));

        }

        /// <summary>
        /// apiResult may be null. A 401 or 403 is shown as a sign-in problem; any other failure is
        /// shown as Error with a hint about the retry menu. Either way the file counts as done, so
        /// the progress bar can still reach its end.
        /// </summary>
        private void UploadWorker_OnError(object? sender, System.ComponentModel.CollectionChangeEventArgs e, ApiResult apiResult)
        {
            ReceivedDicomFile rdf = (ReceivedDicomFile)e.Element;
            Invoke(new MethodInvoker(() =>
            {
                var item = listView1.Items[rdf.Id];

                item.SubItems[clmnStatus.Index].Text = rdf.StateToString();
                item.Group.TitleImageKey = "error.png";

                if (apiResult is not null && (apiResult.StatusCode == 401 || apiResult.StatusCode == 403))
                {
                    SetStripStatus(FormStatus.AuthRequired, "Upload failed: authorization required. Please log in again.");
                }
                else
                {
                    SetStripStatus(FormStatus.Error, "Some uploads failed. Use Failed Uploadings > Retry to resend them.");
                }
                UpdateUploadProgressBar(0, 1);
                tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
            }));
            Log.WriteLineWithDate($"Uploading Error: {rdf}");
        }

        /// <summary>
        /// A group is keyed by StudyInstanceUid and is created collapsed at the top the first time
        /// a study appears. The item key is rdf.Id, so a second enqueue of the same file, such as a
        /// retry, only updates the status text.
        /// </summary>
        private void UploadWorker_OnEnqueue(object? sender, System.ComponentModel.CollectionChangeEventArgs e)
        {
            ReceivedDicomFile rdf = (ReceivedDicomFile)e.Element;
            Invoke(new MethodInvoker(() =>
            {
                ListViewGroup group = listView1.Groups[rdf.StudyInstanceUid];

                if (group is null)
                {
                    group = new ListViewGroup
                    {
                        Name = rdf.StudyInstanceUid,
                        Header = $"{rdf.StudyDescription} - {rdf.StudyDate:d}",
                        Subtitle = $"Patient: {rdf.PatientName}; DOB: {rdf.PatientBirthDate:d}",
                        CollapsedState = ListViewGroupCollapsedState.Collapsed,
                    };
                    listView1.Groups.Insert(0, group);
                }
                var item = listView1.Items[rdf.Id];
                if (item is null)
                {
                    item = new ListViewItem
                    {
                        Name = rdf.Id,
                        Text = rdf.SOPInstanceUID,
                        Group = group,
                        Tag = rdf,
                    };
                    item.SubItems.Add(rdf.ReceivedAt.ToString("g"));
                    item.SubItems.Add(rdf.StateToString());
                    listView1.Items.Add(item);
                    Log.WriteLineWithDate($"Enqueue: {rdf}");
                }
                else
                {
                    item.SubItems[clmnStatus.Index].Text = rdf.StateToString();
                    Log.WriteLineWithDate($"Enqueue Update: {rdf}");
                }

                // Update total count, when we receiving file or restoring a failed one (its error event counts it done)
                if (rdf.State == ReceivedDicomFile.FileStates.Imported || rdf.State == ReceivedDicomFile.FileStates.Received || rdf.State == ReceivedDicomFile.FileStates.Error)
                {
                    UpdateUploadProgressBar(1, 0);
                }
                else if (rdf.State == ReceivedDicomFile.FileStates.Paused)
                {
                    // Paused files are not counted here; the resume event adds them to the total
                    // later.
                    group.TitleImageKey = "clock.png";
                }
            }));
        }

        /// <summary>
        /// The worker is started first when it is idle, so the requeued files are picked up.
        /// </summary>
        private void OnRetryFailedUploadings_Click(object? sender, EventArgs e)
        {
            Log.WriteLineWithDate("OnRetryFailedUploadings_Click");
            if (!UploadWorker.Instance.IsBusy)
            {
                UploadWorker.Instance.RunWorkerAsync();
            }
            UploadWorker.Instance.RequeueFailed();
            tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
        }

        /// <summary>
        /// Removes rows whose DICOM file is in Error and empties the worker's failed queue. Rows
        /// are collected first because ListView.Items cannot be changed while it is being
        /// enumerated. The strip is recomputed only when it was showing Error.
        /// </summary>
        private void OnClearFailedUploadings_Click(object? sender, EventArgs e)
        {
            Log.WriteLineWithDate("OnClearFailedUploadings_Click");
            var markDeleted = new List<ListViewItem>();
            foreach (ListViewItem item in listView1.Items)
            {
                var rdf = item.Tag as ReceivedDicomFile;
                if (rdf != null)
                {
                    if (rdf.State == ReceivedDicomFile.FileStates.Error)
                    {
                        markDeleted.Add(item);
                        item.Tag = null; // gc hint
                    }
                }
            }
            markDeleted.ForEach(i => i.Remove());
            markDeleted.Clear();
            UploadWorker.Instance.ClearFailedQueue();
            tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
            if (_stripStatus == FormStatus.Error)
            {
                SetStripStatusWithCurrentState();
            }
        }

        /// <summary>
        /// Rows for PDF reports go into the study's group when a DICOM group with that
        /// StudyInstanceUid exists. Otherwise they go into a shared "Study Reports" group, which is
        /// created expanded at the end of the list. On later events a row moves into its study
        /// group once that group exists, and a log line is written only when the status text
        /// changes.
        /// </summary>
        private void PdfReportsUploaderWorker_OnUploadingDone(object? sender, System.ComponentModel.CollectionChangeEventArgs e)
        {
            StudyReportPdfFile studyReportFile = (StudyReportPdfFile)e.Element;
            Invoke(new MethodInvoker(() =>
            {
                ListViewGroup group = listView1.Groups[studyReportFile.StudyInstanceUid];
                if (group is null)
                {
                    group = listView1.Groups["StudyReports"];
                }
                if (group is null)
                {
                    group = new ListViewGroup
                    {
                        Name = "StudyReports",
                        Header = "Study Reports",
                        CollapsedState = ListViewGroupCollapsedState.Expanded,
                    };
                    listView1.Groups.Add(group);
                }

                var item = listView1.Items[studyReportFile.Id];
                if (item is null)
                {
                    item = new ListViewItem
                    {
                        Name = studyReportFile.Id,
                        Text = studyReportFile.FileReference.Name,
                        Group = group,
                        Tag = studyReportFile,
                    };
                    item.SubItems.Add(studyReportFile.FoundAt.ToString("g"));
                    item.SubItems.Add(studyReportFile.StateToString());
                    listView1.Items.Add(item);
                    Log.WriteLineWithDate($"Study Report Found: {studyReportFile}");
                }
                else
                {
                    string newState = studyReportFile.StateToString();
                    if (studyReportFile.StudyInstanceUid is not null && item.Group.Name != studyReportFile.StudyInstanceUid)
                    {
                        group = listView1.Groups[studyReportFile.StudyInstanceUid];
                        if (group is not null)
                        {
                            // The row is detached from its current group before it is added to the
                            // study group.
                            item.Group = null;
                            group.Items.Add(item);
                        }
                    }
                    if (item.SubItems[clmnStatus.Index].Text != newState)
                    {
                        item.SubItems[clmnStatus.Index].Text = studyReportFile.StateToString();
                        Log.WriteLineWithDate($"Study Report Update: {studyReportFile}");
                    }
                    // Keeps the newest report object on the row, so the clear-log handler reads
                    // its current state.
                    item.Tag = studyReportFile;
                }
            }));
        }

        /// <summary>
        /// Both the tray double-click and the Open item are wired to this handler.
        /// </summary>
        private void TrayOpen_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("TrayOpen_Click");
            Show();
        }

        /// <summary>
        /// Application.Exit closes the form with a reason other than UserClosing, so FormClosing
        /// lets it close and the FormClosed cleanup runs.
        /// </summary>
        private void TrayExit_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("TrayExit_Click");
            // Return from Application.Run
            Environment.ExitCode = 0;
            Application.Exit();
        }
        /// <summary>
        /// Works on deltas: total adds to Maximum and current adds to Value. For example, three
        /// enqueued files make Maximum 3; two successes make Value 2; a third result gives 3 == 3,
        /// so the bar resets and hides. While a batch is active, the destination and settings menus
        /// are disabled so they cannot be changed mid-upload.
        /// </summary>
        private void UpdateUploadProgressBar(int total, int current)
        {
            prbarUploading.Minimum = 0;
            prbarUploading.Maximum += total;
            prbarUploading.Value += current;
            prbarUploading.Visible = true;
            tsmiChangeDestination.Enabled = false;
            tsmiSettings.Enabled = false;
            if (prbarUploading.Maximum == prbarUploading.Value)
            {
                prbarUploading.Value = 0;
                prbarUploading.Maximum = 0;
                prbarUploading.Visible = false;
                tsmiChangeDestination.Enabled = true;
                tsmiSettings.Enabled = true;
            }
        }

        /// <summary>
        /// No signed-in user gives AuthRequired. Otherwise, a missing or non-listening DICOM server
        /// gives Error, and anything else gives Ok. The text joins both parts, for example "Logged
        /// in as {email}. Listening: {AE title}@{IP}:{port}", or the server's exception message
        /// when it is not listening.
        /// </summary>
        private void SetStripStatusWithCurrentState()
        {
            var status = ApiService.UserInfo == null ? FormStatus.AuthRequired
                : ServerHelper.DicomServer == null || !ServerHelper.DicomServer.IsListening ? FormStatus.Error : FormStatus.Ok;
            var authMessage = ApiService.UserInfo == null
                ? "Authorization failed."
                : "Logged in as " + ApiService.UserInfo.Email + ".";
            var dicomState = ServerHelper.DicomServer == null || !ServerHelper.DicomServer.IsListening
                ? "DICOM listener is not active. " + ServerHelper.DicomServer?.Exception?.Message
                : $"Listening: {Settings.Default.DicomListener_AeTitle}@{ServerHelper.DicomServer.IPAddress}:{ServerHelper.DicomServer.Port}";
            SetStripStatus(status, authMessage + " " + dicomState);
        }


        /// <summary>
        /// Every status change is logged, and the status is stored before the icon and text are
        /// updated.
        /// </summary>
        private void SetStripStatus(FormStatus status, string message)
        {
            Log.WriteLineWithDate($"SetStripStatus: {status} {message}");
            _stripStatus = status;
            if (status == FormStatus.Ok)
            {
                stripStatusIcon.Image = Resources.ok;
                stripStatusText.Text = message;
            }
            else if (status == FormStatus.AuthRequired)
            {
                stripStatusIcon.Image = Resources.user;
                stripStatusText.Text = message;
            }
            else if (status == FormStatus.Uploading)
            {
                stripStatusIcon.Image = Resources.cloud0;
                stripStatusText.Text = message;
            }
            else if (status == FormStatus.Error)
            {
                stripStatusIcon.Image = Resources.error;
                stripStatusText.Text = message;
            }
        }
        /// <summary>
        /// Rebuilds the destination drop-down from the server. The menu title and enabled state are
        /// set only when an item gets checked during the rebuild, through OnExchangeGroupSelect. If
        /// no stored group is checked, the title stays "Loading...". On a failed request the menu
        /// is left empty and the window is shown with the error.
        /// </summary>
        private async Task UpdateExchangeGroupSelectMenu()
        {
            Log.WriteLineWithDate($"UpdateExchangeGroupSelectMenu: Current group id {Settings.Default.ApiUploadExchangeGroupId}");
            tsmiChangeDestination.Text = $"Loading...";
            tsmiChangeDestination.DropDownItems.Clear();

            // Continues on the UI thread because the rest of the method changes menu items.
            var refreshExchangeGroupsResult = await ApiService.RefreshExchangeGroups().ConfigureAwait(true);

            if (!refreshExchangeGroupsResult.Success)
            {
                SetStripStatus(FormStatus.Error, refreshExchangeGroupsResult.Message);
                Show();
                return;
            }
            // Validate current group
            if (!ApiService.ExchangeGroups.ContainsKey(Settings.Default.ApiUploadExchangeGroupId))
            {
                // An unknown stored id is reset to the default Guid; ImportDicomFile treats the
                // default as "no group selected".
                Settings.Default.ApiUploadExchangeGroupId = new Guid();
            }

            foreach (var g in ApiService.ExchangeGroups)
            {
                var menuitem = new ToolStripMenuItem(g.Value.Name);
                menuitem.CheckOnClick = true;
                // The ExchangeGroup stored here is read back by OnExchangeGroupSelect.
                menuitem.Tag = g.Value;
                // Subscribed before Checked is set, so checking the stored group runs the
                // selection handler, which sets the title and enables the menu.
                menuitem.CheckedChanged += OnExchangeGroupSelect;
                menuitem.Checked = Settings.Default.ApiUploadExchangeGroupId == g.Key;
                tsmiChangeDestination.DropDownItems.Add(menuitem);
            }

            // These must be re-added after every Clear so Refresh stays at the bottom of the list.
            tsmiChangeDestination.DropDownItems.Add(_exchangeGroupMenuSeparator);
            tsmiChangeDestination.DropDownItems.Add(_exchangeGroupMenuRefresh);
        }
        /// <summary>
        /// CheckOnClick flips the check on every click. Clicking the group that is already selected
        /// unchecks it; the first branch re-checks it, which raises CheckedChanged again into the
        /// save branch. A checked item saves its id and corporate flag, then unchecks the others.
        /// Each uncheck re-enters the first branch, where the ids differ, so those items stay
        /// unchecked.
        /// </summary>
        private void OnExchangeGroupSelect(object? sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem menuitem)
            {
                if (menuitem.CheckState != CheckState.Checked)
                {
                    // Another click on this will cause CheckedChange event
                    if (Settings.Default.ApiUploadExchangeGroupId == ((ExchangeGroup)menuitem.Tag).Id)
                    {
                        // Make it checked first
                        menuitem.CheckState = CheckState.Checked;
                    }
                }
                else
                {
                    tsmiChangeDestination.Enabled = false;
                    Log.WriteLineWithDate($"OnExchangeGroupSelect: {menuitem.Tag} {menuitem.Text}");
                    tsmiChangeDestination.Text = $"Destination: " + menuitem.Text;
                    Settings.Default.ApiUploadExchangeGroupId = ((ExchangeGroup)menuitem.Tag).Id;
                    Settings.Default.ApiUploadExchangeGroupCorporate = ((ExchangeGroup)menuitem.Tag).IsCorporate;
                    Settings.Default.Save();
                    foreach (var item in tsmiChangeDestination.DropDownItems)
                    {
                        if (item is not ToolStripMenuItem) continue;
                        var destinationItem = (ToolStripMenuItem)item;
                        if (destinationItem.CheckState == CheckState.Checked && destinationItem != menuitem)
                        {
                            destinationItem.CheckState = CheckState.Unchecked;
                        }
                    }
                    tsmiChangeDestination.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Fetches the light client settings. If the modality worklist is enabled, its form is
        /// created once and the menu is shown; if not, the form is disposed and the menu is hidden.
        /// The settings are then logged as JSON.
        /// </summary>
        private async Task RefreshAndApplyDoctorLightClientSettings()
        {
            Log.WriteLineWithDate("Refresh And Apply Doctor Light Client Settings");
            await ApiService.RefreshDoctorLightClientSettings();

            if (ApiService.LightClientSettings.IsModalityWorklistEnabled)
            {
                if (this._modalityWorklistForm == null)
                {
                    _modalityWorklistForm = new MWL_MainForm();
                }
                this.tsmiDMWL.Visible = ApiService.LightClientSettings.IsModalityWorklistEnabled;
                this.tsmiDMWL.Enabled = ApiService.LightClientSettings.IsModalityWorklistEnabled;
            }
            else
            {
                if (this._modalityWorklistForm != null)
                {
                    this._modalityWorklistForm.Dispose();
                    this._modalityWorklistForm = null;
                }
                this.tsmiDMWL.Visible = false;
                this.tsmiDMWL.Enabled = false;
            }
            Log.WriteLineWithDate(System.Text.Json.JsonSerializer.Serialize(ApiService.LightClientSettings));
        }

        /// <summary>
        /// Nothing changes unless the dialog returns OK. After OK, the settings, destinations and
        /// SignalR connection are loaded in the same order as in Load, and the strip is recomputed.
        /// </summary>
        private async void MenuLogin_Click(object? sender, EventArgs e)
        {
            Log.WriteLineWithDate("MenuLogin_Click");
            using var form = new SignInForm();
            var result = form.ShowDialog(this);
            if (result == DialogResult.OK)
            {
                await RefreshAndApplyDoctorLightClientSettings();
                await UpdateExchangeGroupSelectMenu();
                await SignalrPacsClient.Connect(ApiService.GetHttpClientBaseAddress(), ApiService.UserInfo.Id);
                SetStripStatusWithCurrentState();
            }
        }

        /// <summary>
        /// After OK the listener is started again with the saved port. A failure shows the
        /// exception message in the strip instead of the combined state.
        /// </summary>
        private void MenuDicomListenerSettings_Click(object? sender, EventArgs e)
        {
            Log.WriteLineWithDate("MenuDicomListenerSettings_Click");
            using var form = new DicomListenerSettingsForm();
            var result = form.ShowDialog(this);
            if (result == DialogResult.OK)
            {
                try
                {
                    ServerHelper.StartDicomServer(Settings.Default.DicomListener_Port, _logger);
                    SetStripStatusWithCurrentState();
                }
                catch (Exception ex)
                {
                    SetStripStatus(FormStatus.Error, ex.Message);
                }
            }
        }

        /// <summary>
        /// Removes finished DICOM rows and finished or failed report rows. Failed DICOM rows stay
        /// until Clear Failed removes them. Both type checks run on each row because a Tag may hold
        /// either kind of file.
        /// </summary>
        private void OnClearLog_Click(object? sender, EventArgs e)
        {
            Log.WriteLineWithDate("OnClearLog_Click");
            var markDeleted = new List<ListViewItem>();
            foreach (ListViewItem item in listView1.Items)
            {
                var rdf = item.Tag as ReceivedDicomFile;
                if (rdf != null)
                {
                    if (rdf.State == ReceivedDicomFile.FileStates.Finished)
                    {
                        markDeleted.Add(item);
                        item.Tag = null; // gc hint
                    }
                }
                var sr = item.Tag as StudyReportPdfFile;
                if (sr != null)
                {
                    if (sr.State == StudyReportPdfFile.FileState.Finished || sr.State == StudyReportPdfFile.FileState.Error)
                    {
                        markDeleted.Add(item);
                        item.Tag = null; // gc hint
                    }
                }
            }
            markDeleted.ForEach(i => i.Remove());
            markDeleted.Clear();
        }

        private void OpenLogFolder_Click(object? sender, EventArgs e)
        {
            // Opens the logs directory in Windows Explorer.
            var startInfo = new ProcessStartInfo { Arguments = Program.LogsDirectoryInfo.FullName, FileName = "explorer" };
            Process.Start(startInfo);
        }

        /// <summary>
        /// Unless manual uploading has been unlocked in settings, the unlock dialog appears every
        /// time the menu opens. Any result other than OK cancels the opening.
        /// </summary>
        private void mnuManualUpload_DropDown_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Settings.Default.UploadImported_IsUnlocked)
            {
                return;
            }
            using var inputForm = new ManualUploadingUnlockForm();
            DialogResult result = inputForm.ShowDialog(this);
            e.Cancel = result is not DialogResult.OK;
        }



        private void SelectFileForManualUploading(object? sender, EventArgs e)
        {
            // The dialog allows multiple selection, so each chosen file is imported in turn.
            var result = openFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }
            var files = openFileDialog1.FileNames;
            foreach (var file in files)
            {
                ImportDicomFile(file);
                // Lets the window repaint and handle queued messages during a long import loop.
                Application.DoEvents();
            }
        }

        private void SelectFolderForManualUploading(object? sender, EventArgs e)
        {
            var result = folderBrowserDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }
            // Walks every file in all subfolders. Files for which FromFile returns null are
            // skipped in ImportDicomFile.
            var files = Directory.GetFiles(folderBrowserDialog1.SelectedPath, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                ImportDicomFile(file);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// The Imported state makes OnEnqueue count the file in the progress total. The action is
        /// StorageGroup when a destination group is selected, and Storage otherwise. Explicit
        /// destinations are cleared in both cases.
        /// </summary>
        private static ReceivedDicomFile ImportDicomFile(string path)
        {
            ReceivedDicomFile? file = ReceivedDicomFile.FromFile(path);
            if (file == null)
                return null;
            file.State = ReceivedDicomFile.FileStates.Imported;
            file.FromAeTitle = Settings.Default.DicomListener_AeTitle;
            if (Settings.Default.ApiUploadExchangeGroupId != default)
            {
                file.Action = ReceivedDicomFile.FileActions.StorageGroup;
                file.ExchangeDestinations = null;
            }
            else
            {
                file.Action = ReceivedDicomFile.FileActions.Storage;
                file.ExchangeDestinations = null;
            }
            UploadWorker.Instance.Enqueue(file);
            return file;
        }

        private void ManualUploadingSettings_Click(object? sender, EventArgs e)
        {
            Log.WriteLineWithDate("ManualUploadingSettings_Click");
            using var form = new ManualUploadingSettingsForm();
            // The dialog result is ignored; any changes are applied inside that form.
            form.ShowDialog(this);
        }

        private void tsmiPACSSettings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("tsmiPACSSettings_Click");
            using var form = new PacsSettingsForm();
            // The dialog result is ignored here as well.
            form.ShowDialog(this);
        }

        /// <summary>
        /// BeginInvoke needs a live window handle, so events that arrive before the handle exists
        /// or after disposal are dropped. BeginInvoke does not wait, so the hub's thread is never
        /// blocked. The Connect item is shown only while the connection is Disconnected.
        /// </summary>
        private void SetSignalrClientStatus(Microsoft.AspNetCore.SignalR.Client.HubConnectionState state)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            BeginInvoke(new MethodInvoker(() =>
            {
                if (state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected)
                {
                    this.stripSignalrPacsClientStatus.Image = Resources.server;
                }
                else if (state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Reconnecting ||
                state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connecting)
                {
                    this.stripSignalrPacsClientStatus.Image = Resources.server_error;
                }
                else if (state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected)
                {
                    this.stripSignalrPacsClientStatus.Image = Resources.server_delete;
                }
                this.tsmiSignalrConnect.Visible = state == Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected;
            }));
        }

        private async void tsmiSignalrConnect_Click(object sender, EventArgs e)
        {
            // The hub connection is made for the signed-in user; signing in connects it.
            if (ApiService.UserInfo == null)
                return;
            // Uses the same base address and user id as the sign-in path.
            await SignalrPacsClient.Connect(ApiService.GetHttpClientBaseAddress(), ApiService.UserInfo.Id);
        }

        /// <summary>
        /// After OK, the report worker is started to scan again if it is idle. A running scan
        /// continues with whatever settings it already has.
        /// </summary>
        private void tsmiPdfReportsSettings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("tsmiPdfReportsSettings_Click");
            using var form = new PdfReportsSettingsForm();
            DialogResult result = form.ShowDialog(this);
            if (result == DialogResult.OK)
            {
                // re-scan for reports
                if (!PdfReportsUploaderWorker.Instance.IsBusy)
                {
                    PdfReportsUploaderWorker.Instance.RunWorkerAsync();
                }
            }
        }

        private void SetTimerForNewVersionCheck()
        {
            // 15 minutes is 900000 ms. A Forms timer ticks on the UI thread, so the check can
            // safely show message boxes.
            _applicationUpdateTimer = new System.Windows.Forms.Timer
            {
                Interval = (int)TimeSpan.FromMinutes(15).TotalMilliseconds
            };
            // The return value is ignored on ticks. A mandatory update exits the app itself, and
            // the timer is stopped first.
            _applicationUpdateTimer.Tick += async (_, _) => await CheckIfNewVersionAvailable();
            _applicationUpdateTimer.Start();
        }

        /// <summary>
        /// Returns false only when the app is leaving to install an update. Returns true when a
        /// check is already running, the request fails, no newer version exists, or an optional
        /// update is declined or cannot start.
        /// </summary>
        private async Task<bool> CheckIfNewVersionAvailable()
        {
            if (_updateCheckInProgress)
            {
                return true;
            }

            _updateCheckInProgress = true;
            try
            {
                var result = await ApiService.GetApplicationSettingsAsync();
                if (!result.Success)
                {
                    Log.WriteLineWithDate($"Application update check skipped: {result.Message}");
                    return true;
                }

                var settings = result.GetData<ApplicationSettingResponse>();
                var update = settings?.Version;
                // Clears the menu when the server sends no version data or no newer version.
                if (update == null || !ApplicationUpdateChecker.IsUpdateAvailable(update.LatestVersion))
                {
                    _availableUpdate = null;
                    tsmiAppUpdate.Visible = false;
                    return true;
                }

                _availableUpdate = update;
                // A Major update is labelled "Required Update x"; any other type is labelled
                // "Update x Available".
                tsmiAppUpdate.Text = update.UpdateType == ApplicationUpdateType.Major
                    ? $"Required Update {update.LatestVersion}"
                    : $"Update {update.LatestVersion} Available";
                tsmiAppUpdate.Visible = true;

                var isMandatory = IsMandatoryUpdate(update);
                // For a mandatory update, the timer is stopped and the window is brought forward
                // before the notice. If the update cannot start, the app exits after the error.
                // Both paths return false, so Load starts nothing.
                if (isMandatory)
                {
                    _applicationUpdateTimer?.Stop();
                    Show();
                    Activate();
                    MessageBox.Show(this,
                        BuildUpdateMessage(update),
                        GetUpdateTitle(update),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    if (!StartApplicationUpdate(update, mandatory: true))
                    {
                        MessageBox.Show(this, "This update is mandatory. The application cannot continue until the update is installed.", "Update required", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Application.Exit();
                    }
                    return false;
                }

                // An optional update is announced once per version. Yes/No buttons are offered
                // only when the download link passes validation; otherwise the popup is just
                // informative.
                if (!string.Equals(_lastNotifiedUpdateVersion, update.LatestVersion, StringComparison.Ordinal))
                {
                    _lastNotifiedUpdateVersion = update.LatestVersion;
                    var buttons = HasValidDownloadUrl(update) ? MessageBoxButtons.YesNo : MessageBoxButtons.OK;
                    var message = BuildUpdateMessage(update);
                    if (buttons == MessageBoxButtons.YesNo)
                    {
                        message += "\r\n\r\nDownload and install the update now?";
                    }

                    var popupResult = MessageBox.Show(this,
                        message,
                        GetUpdateTitle(update),
                        buttons,
                        MessageBoxIcon.Information);
                    if (popupResult == DialogResult.Yes && StartApplicationUpdate(update, mandatory: false))
                    {
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                _updateCheckInProgress = false;
            }
        }

        private void tsmiAppUpdateStart_Click(object? sender, EventArgs e)
        {
            if (_availableUpdate == null)
            {
                return;
            }
            // Whether the update is mandatory is recomputed from the stored update, so a
            // menu-started Major update skips the pending-uploads warning.
            StartApplicationUpdate(_availableUpdate, IsMandatoryUpdate(_availableUpdate));
        }

        private void tsmiAppUpdateDownloadInstaller_Click(object? sender, EventArgs e)
        {
            if (_availableUpdate == null)
            {
                return;
            }
            OpenInstallerDownload(_availableUpdate);
        }

        /// <summary>
        /// Opens the link through the shell in the default browser. If that throws, the link is
        /// copied to the clipboard and shown instead, and true is still returned. False means only
        /// that the link was invalid.
        /// </summary>
        private bool OpenInstallerDownload(ApplicationUpdateSetting update)
        {
            if (!HasValidDownloadUrl(update))
            {
                MessageBox.Show(this,
                    "The update download link is missing or invalid. Please contact Bridalio support.",
                    "Update unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo(update.DownloadUrl!) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"Opening installer download failed: {ex}");
                Clipboard.SetText(update.DownloadUrl!);
                MessageBox.Show(this,
                    "The browser could not be opened. The installer link has been copied to the clipboard:\r\n\r\n"
                    + update.DownloadUrl,
                    "Download installer",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return true;
            }
        }
        private bool StartApplicationUpdate(ApplicationUpdateSetting update, bool mandatory)
        {
            if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var installerUri)
                || (installerUri.Scheme != Uri.UriSchemeHttp && installerUri.Scheme != Uri.UriSchemeHttps)
                || !installerUri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "The update download link is missing or invalid. Please contact Bridalio support.",
                    "Update unavailable",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            // An optional update with unfinished uploads needs confirmation, because the restart
            // clears the queues; a mandatory update skips this question.
            if (!mandatory && UploadWorker.Instance.HasNotCompletedUploadings)
            {
                var warning = MessageBox.Show(this,
                    "After downloading the new version, the application will restart and clear all uploading queues.\r\nDo you want to proceed?",
                    "Action may cause data loss",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (warning != DialogResult.Yes)
                {
                    return false;
                }
            }

            var updateForm = new ApplicationUpdateForm(installerUri, mandatory);
            try
            {
                var result = updateForm.ShowDialog(this);
                // The update service's Application.Exit closes this form too; under Mono it ends only the dialog's loop.
                var restartApplicationExit = result == DialogResult.OK || IsDisposed;
                if (restartApplicationExit)
                {
                    Environment.ExitCode = 0;
                    Application.Exit();
                }
                else if (result == DialogResult.Abort)
                {
                    var openInstaller = MessageBox.Show(this,
                        "Would you like to download the installer and run it manually instead?",
                        "Download installer",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    if (openInstaller == DialogResult.Yes)
                    {
                        OpenInstallerDownload(update);
                    }
                }

                // True tells callers that the application is exiting.
                return restartApplicationExit;
            }
            finally
            {
                updateForm.Dispose();
            }
        }

        private static bool HasValidDownloadUrl(ApplicationUpdateSetting update)
        {
            return Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var installerUri)
                   && (installerUri.Scheme == Uri.UriSchemeHttp || installerUri.Scheme == Uri.UriSchemeHttps)
                   && installerUri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// UpdateType wins when it is present: only Major is mandatory, even if IsMandatory is
        /// true. Without a type, IsMandatory decides, and null counts as false.
        /// </summary>
        private static bool IsMandatoryUpdate(ApplicationUpdateSetting update)
        {
            return update.UpdateType.HasValue
                ? update.UpdateType == ApplicationUpdateType.Major
                : update.IsMandatory == true;
        }

        /// <summary>
        /// A non-blank title from the server wins; otherwise the title is chosen by update type.
        /// </summary>
        private static string GetUpdateTitle(ApplicationUpdateSetting update)
        {
            if (!string.IsNullOrWhiteSpace(update.Title))
            {
                return update.Title;
            }

            return update.UpdateType switch
            {
                ApplicationUpdateType.Major => "Required Light Client update",
                ApplicationUpdateType.Minor => "New Light Client version available",
                ApplicationUpdateType.Patch => "Light Client patch available",
                _ => "Light Client update available"
            };
        }

        /// <summary>
        /// The Major text states that installation happens now and does not mention the current
        /// version. Non-blank release notes are appended under "What's new".
        /// </summary>
        private static string BuildUpdateMessage(ApplicationUpdateSetting update)
        {
            var currentVersion = ApplicationUpdateChecker.GetCurrentVersion();
            var message = update.UpdateType switch
            {
                ApplicationUpdateType.Major => $"A new major Light Client version {update.LatestVersion} is available. This update is required to continue using the application.\r\n\r\nThe update will be downloaded and installed now.",
                ApplicationUpdateType.Minor => $"A new Light Client version {update.LatestVersion} with new features and improvements is available. " +
                                               $"You are using version {currentVersion}.",
                ApplicationUpdateType.Patch => $"A Light Client patch {update.LatestVersion} with fixes and improvements is available. " +
                                               $"You are using version {currentVersion}.",
                _ => $"Light Client {update.LatestVersion} is available. You are using version {currentVersion}."
            };

            if (!string.IsNullOrWhiteSpace(update.ReleaseNotes))
            {
                message += "\r\n\r\nWhat's new:\r\n" + update.ReleaseNotes;
            }

            return message;
        }

        private void tsmiDMWL_Click(object sender, EventArgs e)
        {
            // The form exists only when the worklist is enabled, and it is shown without a modal
            // loop.
            if (this._modalityWorklistForm != null)
            {
                this._modalityWorklistForm.Show();
            }
        }

        /// <summary>
        /// Only one downloader may run at a time. During the storage access check the menu is
        /// disabled and the wait cursor shown, and both are restored in finally even if the check
        /// throws. Denied stops with the public IP shown; Unknown asks the user whether to
        /// continue; any other state proceeds to folder selection.
        /// </summary>
        private async void downloadStorageToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LogicHelper.IsDownloaderRunning())
            {
                MessageBox.Show("The downloader is already running.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            downloadStorageToolStripMenuItem.Enabled = false;
            UseWaitCursor = true;
            StorageAccessState accessState;
            string accessDetails;
            try
            {
                (accessState, accessDetails) = await StorageAccessChecker.CheckAsync();
            }
            finally
            {
                UseWaitCursor = false;
                downloadStorageToolStripMenuItem.Enabled = true;
            }

            Log.WriteLineWithDate($"Storage access check before download: {accessState} ({accessDetails})");

            if (accessState == StorageAccessState.Denied)
            {
                var deniedIp = await IpHelper.GetMyGlobalIpAsync();
                MessageBox.Show(
                    "Your IP address is " + deniedIp + ".\r\n\r\nYour IP address is not allowed to download files yet. Please contact support to have your IP address added, then try again.",
                    "Download Not Available", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (accessState == StorageAccessState.Unknown)
            {
                var msg = "Could not verify access to the DICOM storage servers. Please make sure that your IP address is whitelisted by Bridalio team. Do you want to continue?";
                var ipAddress = await IpHelper.GetMyGlobalIpAsync();
                msg = "Your IP address is " + ipAddress + ". " + msg;

                if (MessageBox.Show(
                    msg,
                    "Whitelist your IP",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
                    return;
            }


            var result = folderBrowserDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }
            string path = folderBrowserDialog1.SelectedPath;

            // The progress form is modeless, and the running flag is set after it is shown.
            var form = new DownloadingProgressForm(path);
            form.Show();
            LogicHelper.SetDownloaderRunning(true);
        }

        private void webSCPSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("webSCPSettingsToolStripMenuItem_Click");
            using var form = new PacsScpServerForm();
            // The dialog result is ignored; the server settings form handles its own changes.
            form.ShowDialog(this);
        }
    }
}
