using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Extensions.Logging;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Server;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models;
using TelemedicineDicomListener.Utils;


namespace TelemedicineDicomListener.Forms
{
    public partial class MainForm : Form
    {
        private readonly ILogger _logger;
        private readonly ToolStripSeparator _exchangeGroupMenuSeparator;
        private readonly ToolStripMenuItem _exchangeGroupMenuRefresh;
        private MWL_MainForm _modalityWorklistForm;

        public enum FormStatus
        {
            Ok,
            AuthRequired,
            Error,
            Uploading
        }

        public MainForm()
        {
            InitializeComponent();
            mnuManualUpload.DropDown.Opening += mnuManualUpload_DropDown_Opening;
            _logger = Program.LoggerFactory.CreateLogger("MainForm");
            _exchangeGroupMenuSeparator = new ToolStripSeparator();
            // Kept in fields so the same separator and refresh item survive DropDownItems.Clear()
            // and can be appended again after each rebuild.
            _exchangeGroupMenuRefresh = new ToolStripMenuItem("Refresh...", null,
                async (s, e) => { await UpdateExchangeGroupSelectMenu();});

            // The designer sets Value to 33. The bar starts empty and hidden until the first file
            // is enqueued.
            tsmiFailedUploadings.Visible = false;
            prbarUploading.Value = 0;
            prbarUploading.Minimum = 0;
            prbarUploading.Maximum = 0;
            prbarUploading.Visible = false;
        }

        /// <summary>
        /// Order matters here. Hub and API error handlers are attached before connecting.
        /// Authentication comes before the menu rebuild and SignalR connect, because both use
        /// ApiService.UserInfo. Worker handlers are attached before RunWorkerAsync, so no early
        /// event is missed.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            listView1.Items.Clear();

            tsmiChangeDestination.Text = "Destination: Loading...";
            tsmiChangeDestination.Enabled = false;

            ApiService.OnRequestError += ApiService_OnRequestError;

            SetSignalrClientStatus(ConnectionState.Disconnected);

            SignalrPacsClient.OnHubConnectionStateChange += HubConnection_StateChanged;

            SetStripStatus(FormStatus.AuthRequired, "Authenticating...");

            Log.WriteLineWithDate("MainForm_Load");

            await IpHelper.GetMyGlobalIpAsync();

            // Without saved credentials the sign-in dialog is shown instead of a token request.
            if (!LogicHelper.IsReadyForAuthentication())
            {
                MenuLogin_Click(this, new EventArgs());
            }
            else
            {
                var password = Properties.Settings.Default.GetApiPassword();

                var updateTokenResult = await ApiService.UpdateToken(Properties.Settings.Default.ApiUsername, password);

                if (!updateTokenResult.Success)
                {
                    SetStripStatus(FormStatus.AuthRequired,
                        updateTokenResult.Message);

                    Show();
                    MenuLogin_Click(this, new EventArgs());
                }
                else
                {
                    await RefreshAndApplyDoctorLightClientSettings();
                    // ConfigureAwait(true) keeps the continuation on the UI thread, because the
                    // code that follows touches controls.
                    await UpdateExchangeGroupSelectMenu().ConfigureAwait(true);
                    await SignalrPacsClient.Connect(ApiService.GetHttpClientBaseAddress(), ApiService.UserInfo.Id);
                }
            }

            if (!LogicHelper.IsReadyForDicomListening())
            {
                MenuDicomListenerSettings_Click(this, new EventArgs());
            }
            else
            {
                try
                {
                    // A port that cannot be bound throws. The error is shown on the strip and the
                    // listener settings are opened so the port can be changed.
                    ServerHelper.StartDicomServer(Properties.Settings.Default.DicomListener_Port, _logger);
                }
                catch (Exception ex)
                {
                    SetStripStatus(FormStatus.Error, ex.Message);
                    Show();
                    MenuDicomListenerSettings_Click(this, new EventArgs());
                }
            }

            UploadWorker.Instance.OnEnqueue += UploadWorker_OnEnqueue;
            UploadWorker.Instance.OnUploadingSuccess += UploadWorker_OnSuccess;
            UploadWorker.Instance.OnUploadingError += UploadWorker_OnError;
            UploadWorker.Instance.OnUploadingSuspend += UploadWorker_OnSuspend;
            UploadWorker.Instance.RunWorkerAsync();

            PdfReportsUploaderWorker.Instance.OnUploadingSuccess += PdfReportsUploaderWorker_OnSuccess;
            PdfReportsUploaderWorker.Instance.OnUploadingError += PdfReportsUploaderWorker_OnSuccess;
            PdfReportsUploaderWorker.Instance.RunWorkerAsync();

            CheckIfNewVersionAvailable();
            SetTimerForNewVersionCheck();

            SetStripStatusWithCurrentState();
        }

        /// <summary>
        /// Only 401 is handled. Uploads are cancelled, a new token is requested with the stored
        /// credentials, and on success the menu is rebuilt and failed items are requeued. If the
        /// token request fails, nothing is restarted here.
        /// </summary>
        private async void ApiService_OnRequestError(object sender, ApiResult e)
        {
            if(e.StatusCode == 401)
            {
                if (UploadWorker.Instance.IsBusy)
                {
                    UploadWorker.Instance.CancelAsync();
                }
                
                var password = Properties.Settings.Default.GetApiPassword();

                var updateTokenResult = await ApiService.UpdateToken(Properties.Settings.Default.ApiUsername, password);

                if(updateTokenResult.Success)
                {
                    SetStripStatusWithCurrentState();
                    await UpdateExchangeGroupSelectMenu();
                    // Sender and args are unused by the handler. Calling it also restarts the
                    // upload worker if the cancellation above stopped it.
                    OnRetryFailedUploadings_Click(null, null);
                }
            }

        }

        private void HubConnection_StateChanged(StateChange stateChange)
        {
            SetSignalrClientStatus(stateChange.NewState);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Log.WriteLineWithDate("MainForm_FormClosing");
            // Only a user close is turned into hiding to the tray. Application.Exit, shutdown and
            // other reasons close the form and reach MainForm_FormClosed.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Log.WriteLineWithDate("MainForm_FormClosed");
            
            if (_modalityWorklistForm != null)
            {
                _modalityWorklistForm.Close();
            }

            // Cancellation is requested before Dispose so the worker sees it while it still
            // exists.
            UploadWorker.Instance.CancelAsync();
            UploadWorker.Instance.Dispose();
            SignalrPacsClient.Connection?.Stop(new TimeSpan(1000L));
            
        }


        /// <summary>
        /// Worker events arrive off the UI thread, so list updates go through Invoke.
        /// Items[item.Id] finds the row by the Name set in UploadWorker_OnEnqueue, so that event
        /// must have run for the same Id first, or the lookup returns null.
        /// </summary>
        private void UploadWorker_OnSuccess(object sender, CollectionChangeEventArgs e, ApiResult apiResult)
        {
            var item = (ReceivedDicomFile)e.Element;
            Invoke((MethodInvoker)(() =>
            {
                listView1.Items[item.Id].SubItems[clmnStatus.Index].Text = item.StateToString();
                listView1.Items[item.Id].Group.TitleImageKey = "success.png";
                // Both success and error count one finished file, so a run with failures still
                // completes and resets the bar.
                UpdateUploadProgressBar(0, 1);
                tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
            }));
            Log.WriteLineWithDate($"Uploading Success: {item}");
        }

        private void UploadWorker_OnSuspend(object sender, CollectionChangeEventArgs e)
        {
            var item = (ReceivedDicomFile)e.Element;
            Invoke((MethodInvoker)(() =>
            {
                listView1.Items[item.Id].SubItems[clmnStatus.Index].Text = item.StateToString();
                // Remove means the file was paused and leaves the run. Add means it resumed and
                // joins it again.
                if (e.Action == CollectionChangeAction.Remove)
                {
                    UpdateUploadProgressBar(-1, 0);
                    listView1.Items[item.Id].Group.TitleImageKey = "clock.png";
                    Log.WriteLineWithDate($"Uploading Paused: {item}");
                }
                else if (e.Action == CollectionChangeAction.Add)
                {
                    UpdateUploadProgressBar(1, 0);
                    Log.WriteLineWithDate($"Uploading Resumed: {item}");
                }
            }));
        }

        private void UploadWorker_OnError(object sender, CollectionChangeEventArgs e, ApiResult apiResult)
        {
            var item = (ReceivedDicomFile)e.Element;
           
            Invoke((MethodInvoker)(() =>
            {
                listView1.Items[item.Id].SubItems[clmnStatus.Index].Text = item.StateToString();
                listView1.Items[item.Id].Group.TitleImageKey = "error.png";
                SetStripStatus(FormStatus.AuthRequired, item.StateDescription);
                UpdateUploadProgressBar(0, 1);
                tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
            }));
            Log.WriteLineWithDate($"Uploading Error: {item}");
        }

        private void UploadWorker_OnEnqueue(object sender, CollectionChangeEventArgs e)
        {
            var item = (ReceivedDicomFile)e.Element;
            Invoke(
                (MethodInvoker) (() =>
                {
                    // Groups are keyed by StudyInstanceUid, so every instance of a study shares
                    // one group. A new study is inserted at index 0 so that the latest appears
                    // first.
                    ListViewGroup group = listView1.Groups[item.StudyInstanceUid];
                    if (group == null)
                    {
                        group = new ListViewGroup()
                        {
                            Name = item.StudyInstanceUid,
                            Header = $"{item.StudyDescription} - {item.StudyDate:d}",
                            Subtitle = $"Patient: {item.PatientName}; DOB: {item.PatientBirthDate:d}",
                            CollapsedState = ListViewGroupCollapsedState.Collapsed
                        };
                        listView1.Groups.Insert(0, group);
                    }

                    // Rows are keyed by item.Id. Enqueuing the same Id again only refreshes its
                    // status, so no duplicate row is created.
                    ListViewItem viewItem = listView1.Items[item.Id];
                    if (viewItem == null)
                    {
                        viewItem = new ListViewItem()
                        {
                            Name = item.Id,
                            Text = item.SOPInstanceUID,
                            Group = group,
                            Tag = item
                        };
                        viewItem.SubItems.Add(item.ReceivedAt.ToString("g"));
                        viewItem.SubItems.Add(item.StateToString());
                        listView1.Items.Add(viewItem);
                        Log.WriteLineWithDate($"Enqueue: {item}");
                    }
                    else
                    {
                        viewItem.SubItems[clmnStatus.Index].Text = item.StateToString();
                        Log.WriteLineWithDate($"Enqueue Update: {item}");
                    }


                    // Only Imported and Received states add to the run total. Paused only marks
                    // the group, and other states leave the bar unchanged.
                    if (item.State == ReceivedDicomFile.FileStates.Imported ||
                        item.State == ReceivedDicomFile.FileStates.Received)
                    {
                        UpdateUploadProgressBar(1, 0);
                    }
                    else if (item.State == ReceivedDicomFile.FileStates.Paused)
                    {
                        group.TitleImageKey = "clock.png";
                    }
                }
                ));
        }

        private void OnRetryFailedUploadings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("OnRetryFailedUploadings_Click");
            if (!UploadWorker.Instance.IsBusy) UploadWorker.Instance.RunWorkerAsync();
            UploadWorker.Instance.RequeueFailed();
            tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
        }

        private void OnClearFailedUploadings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("OnClearFailedUploadings_Click");
            // Rows are collected first and removed after the loop, so the foreach enumerates a
            // collection that does not change. The worker's failed queue is cleared afterwards.
            var remove = new List<ListViewItem>();
            foreach (ListViewItem item in listView1.Items)
            {
                if (item.Tag is ReceivedDicomFile receivedFile)
                {
                    if (receivedFile.State == ReceivedDicomFile.FileStates.Error)
                    {
                        remove.Add(item);
                        item.Tag = null;
                    }
                }
            }

            remove.ForEach(i => i.Remove());
            remove.Clear();
            UploadWorker.Instance.ClearFailedQueue();
            tsmiFailedUploadings.Visible = UploadWorker.Instance.HasFailedUploadings;
        }

        /// <summary>
        /// A report joins its study's group when that group exists; otherwise it joins a shared
        /// "StudyReports" group, created once and appended last. On later events the report moves
        /// into its study group as soon as that group appears.
        /// </summary>
        private void PdfReportsUploaderWorker_OnSuccess(object sender, CollectionChangeEventArgs e)
        {
            var studyReportFile = (StudyReportPdfFile)e.Element;
            Invoke((MethodInvoker)(() =>
            {
                ListViewGroup group = listView1.Groups[studyReportFile.StudyInstanceUid];
                if (group == null)
                {
                    group = listView1.Groups["StudyReports"];
                }

                if (group == null)
                {
                    group = new ListViewGroup()
                    {
                        Name = "StudyReports",
                        Header = "Study Reports",
                        CollapsedState = ListViewGroupCollapsedState.Expanded
                    };
                    listView1.Groups.Add(group);
                }

                var viewItem = listView1.Items[studyReportFile.Id];
                if (viewItem == null)
                {
                    viewItem = new ListViewItem()
                    {
                        Name = studyReportFile.Id,
                        Text = studyReportFile.FileReference.Name,
                        Group = group,
                        Tag = studyReportFile
                    };
                    viewItem.SubItems.Add(studyReportFile.FoundAt.ToString("g"));
                    viewItem.SubItems.Add(studyReportFile.StateToString());
                    listView1.Items.Add(viewItem);
                    Log.WriteLineWithDate($"Study Report Found: {studyReportFile}");
                }
                else
                {
                    var currentState = studyReportFile.StateToString();
                    if (studyReportFile.StudyInstanceUid != null && viewItem.Group.Name != studyReportFile.StudyInstanceUid)
                    {
                        group = listView1.Groups[studyReportFile.StudyInstanceUid];
                        if (group != null)
                        {
                            // The item is detached from its current group before being added to
                            // the new one, so it belongs to only one group.
                            viewItem.Group = null;
                            group.Items.Add(viewItem);
                        }
                    }

                    // The status and log line are written only when the state text changes, so
                    // repeated identical events add nothing to the log.
                    if (viewItem.SubItems[clmnStatus.Index].Text != currentState)
                    {
                        viewItem.SubItems[clmnStatus.Index].Text = studyReportFile.StateToString();
                        Log.WriteLineWithDate($"Study Report Update: {studyReportFile}");
                    }

                    viewItem.Tag = studyReportFile;
                }
            }));
            
        }

        private void TrayOpen_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("TrayOpen_Click");
            Show();
        }

        private void TrayExit_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("TrayExit_Click");
            Environment.ExitCode = 0;
            Application.Exit();
        }

        /// <summary>
        /// Maximum counts files in the current run and Value counts the ones that are done. When
        /// the two meet, both go back to zero and the destination and settings menus are enabled
        /// again. For example, three enqueued files give Maximum 3. Two results give Value 2, and
        /// the third gives 3 == 3, which resets the bar. A pause passes total -1 to drop a file
        /// from the run, and a resume passes +1.
        /// </summary>
        private void UpdateUploadProgressBar(Int32 total, Int32 current)
        {
            prbarUploading.Minimum = 0;
            // Maximum is raised before Value so that Value never goes past Maximum; a ProgressBar
            // throws when Value is set above Maximum.
            prbarUploading.Maximum += total;
            prbarUploading.Value += current;
            prbarUploading.Visible = true;
            tsmiChangeDestination.Enabled = false;
            tsmiSettings.Enabled = false;
            // Destination and settings stay disabled for as long as any counted file is
            // unfinished, so neither can change in the middle of a run.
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
        /// The icon is always Ok here. Only the message reflects whether the user is signed in and
        /// whether the listener is running.
        /// </summary>
        private void SetStripStatusWithCurrentState()
        {
            var stateStatus = FormStatus.Ok;
            var authMessage = ApiService.UserInfo == null
                ? "Authorization failed."
                : $"Logged in as {ApiService.UserInfo.Email}.";

            var listenerMessage = (ServerHelper.DicomServer == null || !ServerHelper.DicomServer.IsListening)
                ? $"DICOM listener is not active. {ServerHelper.DicomServer?.Exception?.Message}"
                : $"Listening: {Properties.Settings.Default.DicomListener_AeTitle}@{ServerHelper.DicomServer.IPAddress}:{ServerHelper.DicomServer.Port}";
            SetStripStatus(stateStatus, authMessage + " " + listenerMessage);
        }

        private void SetStripStatus(FormStatus status, string message)
        {
            Log.WriteLineWithDate($"SetStripStatus: {status} {message}");
            switch (status)
            {
                case FormStatus.Ok:
                    stripStatusIcon.Image = Properties.Resources.ok;
                    stripStatusText.Text = message;
                    break;
                case FormStatus.AuthRequired:
                    stripStatusIcon.Image = Properties.Resources.user;
                    stripStatusText.Text = message;
                    break;
                case FormStatus.Uploading:
                    stripStatusIcon.Image = Properties.Resources.cloud0;
                    stripStatusText.Text = message;
                    break;
                case FormStatus.Error:
                    stripStatusIcon.Image = Properties.Resources.error;
                    stripStatusText.Text = message;
                    break;
            }
        }

        private async Task UpdateExchangeGroupSelectMenu()
        {
            Log.WriteLineWithDate("UpdateExchangeGroupSelectMenu: Current group id " + Properties.Settings.Default.ApiUploadExchangeGroupId);

            tsmiChangeDestination.Text = "Loading...";
            // Clear also removes the cached separator and refresh item; they are added back at the
            // end. If the refresh fails, the early return leaves the drop-down empty.
            tsmiChangeDestination.DropDownItems.Clear();
            var refreshExchangeGroupsResult = await ApiService.RefreshExchangeGroups().ConfigureAwait(true);

            if (!refreshExchangeGroupsResult.Success)
            {
                SetStripStatus(FormStatus.Error,
                            refreshExchangeGroupsResult.Message);
                Show();
                return;
            }

            // A stored id that the server no longer returns is reset to Guid.Empty without saving.
            // ImportDicomFile reads Guid.Empty as no group selected.
            if (!ApiService.ExchangeGroups.ContainsKey(Properties.Settings.Default.ApiUploadExchangeGroupId))
            {
                Properties.Settings.Default.ApiUploadExchangeGroupId = new Guid();
            }

            foreach (var exchangeGroup in ApiService.ExchangeGroups)
            {
                var item = new ToolStripMenuItem(exchangeGroup.Value.Name);
                item.CheckOnClick = true;
                item.Tag = exchangeGroup.Value;
                item.CheckedChanged += OnExchangeGroupSelect;
                // CheckedChanged is already attached, so checking the stored group here runs
                // OnExchangeGroupSelect. That handler sets "Destination: name" and saves again. If
                // no group matches, the text stays "Loading...".
                item.Checked = (Properties.Settings.Default.ApiUploadExchangeGroupId == exchangeGroup.Key);
                tsmiChangeDestination.DropDownItems.Add(item);
            }

            tsmiChangeDestination.DropDownItems.Add(_exchangeGroupMenuSeparator);
            tsmiChangeDestination.DropDownItems.Add(_exchangeGroupMenuRefresh);
        }

        /// <summary>
        /// With CheckOnClick, a click toggles the item. Checking one saves it and unchecks the
        /// others. Their CheckedChanged then lands in the else branch, and it does nothing there
        /// because their ids differ from the saved one.
        /// </summary>
        private void OnExchangeGroupSelect(object sender, EventArgs e)
        {
            var item = sender as ToolStripMenuItem;
            if (item != null)
            {
                if (item.CheckState == CheckState.Checked)
                {
                    tsmiChangeDestination.Enabled = false;
                    Log.WriteLineWithDate($"OnExchangeGroupSelect: {item.Tag} {item.Text}");
                    tsmiChangeDestination.Text = "Destination: " + item.Text;
                    Properties.Settings.Default.ApiUploadExchangeGroupId =
                        (item.Tag as ExchangeGroup).Id;
                    Properties.Settings.Default.ApiUploadExchangeGroupCorporate =
                        (item.Tag as ExchangeGroup).IsCorporate;
                    Properties.Settings.Default.Save();
                    foreach (var innerItem in tsmiChangeDestination.DropDownItems)
                    {
                        var innerItem2 = innerItem as ToolStripMenuItem;
                        if (innerItem2 == null) continue;
                        if (innerItem2.CheckState == CheckState.Checked && innerItem2 != item)
                        {
                            innerItem2.CheckState = CheckState.Unchecked;
                        }
                    }
                    tsmiChangeDestination.Enabled = true;
                }
                else if (Properties.Settings.Default.ApiUploadExchangeGroupId == (item.Tag as ExchangeGroup).Id)
                {
                    item.CheckState = CheckState.Checked;
                }
            }
        }
        
        /// <summary>
        /// The worklist form is created once and reused while the feature is on, and disposed when
        /// it is turned off, so tsmiDMWL_Click only shows an existing form.
        /// </summary>
        private async Task RefreshAndApplyDoctorLightClientSettings()
        {
            Log.WriteLineWithDate("Refresh And Apply Doctor Light Client Settings");

            await ApiService.RefreshDoctorLightClientSettings();

            if (ApiService.LightClientSettings.IsModalityWorklistEnabled)
            {
                if (_modalityWorklistForm == null)
                {
                    _modalityWorklistForm = new MWL_MainForm();
                }

                tsmiDMWL.Visible = ApiService.LightClientSettings.IsModalityWorklistEnabled;
                tsmiDMWL.Enabled = ApiService.LightClientSettings.IsModalityWorklistEnabled;
            }
            else
            {
                if (_modalityWorklistForm != null)
                {
                    _modalityWorklistForm.Dispose();
                    _modalityWorklistForm = null;
                }

                tsmiDMWL.Visible = false;
                tsmiDMWL.Enabled = false;
            }

            Log.WriteLineWithDate(System.Text.Json.JsonSerializer.Serialize(ApiService.LightClientSettings));
        }

        private void MenuLogin_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("MenuLogin_Click");
            using (var loginForm = new SignInForm())
            {
                // The dialog is modal. Settings and the menu are refreshed only when sign-in
                // returns OK.
                var result = loginForm.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    RefreshAndApplyDoctorLightClientSettings();
                    UpdateExchangeGroupSelectMenu();
                    SetStripStatusWithCurrentState();
                }
            }
        }

        private void MenuDicomListenerSettings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("MenuDicomListenerSettings_Click");


            using (var dicomListenerSettings = new DicomListenerSettingsForm())
            {
                var result = dicomListenerSettings.ShowDialog(this);
                // The listener is restarted only on OK, using the port saved by the dialog.
                if (result == DialogResult.OK)
                {
                    ServerHelper.StartDicomServer(Properties.Settings.Default.DicomListener_Port, _logger);
                    SetStripStatusWithCurrentState();
                }
            }
        }

        private void OnClearLog_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("OnClearLog_Click");
            // Only finished uploads, plus finished or failed reports, are removed. Pending and
            // failed uploads stay visible.
            var remove = new List<ListViewItem>();
            foreach (ListViewItem item in listView1.Items)
            {
                if (item.Tag is ReceivedDicomFile receivedFile)
                {
                    if (receivedFile.State == ReceivedDicomFile.FileStates.Finished)
                    {
                        remove.Add(item);
                        item.Tag = null;
                    }
                }

                if (item.Tag is StudyReportPdfFile studyReportFile)
                {
                    if (
                        studyReportFile.State == StudyReportPdfFile.FileState.Finished ||
                        studyReportFile.State == StudyReportPdfFile.FileState.Error)
                    {
                        remove.Add(item);
                        item.Tag = null;
                    }
                }
            }

            remove.ForEach(i => i.Remove());
            remove.Clear();
        }

        private void OpenLogFolder_Click(object sender, EventArgs e)
        {
            var psi = new ProcessStartInfo
            {
                Arguments = Program.LogsDirectoryInfo.FullName,
                FileName = "explorer"
            };
            Process.Start(psi);
        }

        /// <summary>
        /// The Manual Upload drop-down opens only when uploading is unlocked or the unlock dialog
        /// returns OK; otherwise the opening is cancelled.
        /// </summary>
        private void mnuManualUpload_DropDown_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Properties.Settings.Default.UploadImported_IsUnlocked) return;

            using (var risForm = new ManualUploadingUnlockForm())
            {
                var result = risForm.ShowDialog(this);
                e.Cancel = result != DialogResult.OK;
            }
        }

        private void SelectFileForManualUploading(object sender, EventArgs e)
        {
            DialogResult result = openFileDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            var filenames = openFileDialog1.FileNames;
            foreach (var filename in filenames)
            {
                ImportDicomFile(filename);
                // DoEvents between files lets the list and bar repaint while a large selection is
                // imported on the UI thread.
                Application.DoEvents();
            }
        }

        private void SelectFolderForManualUploading(object sender, EventArgs e)
        {
            var result = folderBrowserDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            // Every file under the folder and its subfolders is tried, whatever the extension.
            // Files for which FromFile returns null are skipped.
            var filenames =
                System.IO.Directory.GetFiles(folderBrowserDialog1.SelectedPath, "*.*",
                    System.IO.SearchOption.AllDirectories);
            foreach (var filename in filenames)
            {
                ImportDicomFile(filename);
                Application.DoEvents();
            }
        }

        private static ReceivedDicomFile ImportDicomFile(string path)
        {
            var receivedFile = ReceivedDicomFile.FromFile(path);
            if (receivedFile == null) return null;
            receivedFile.State = ReceivedDicomFile.FileStates.Imported;
            receivedFile.FromAeTitle = Properties.Settings.Default.DicomListener_AeTitle;

            // Guid.Empty means no destination group, so the file falls back to plain storage. Both
            // actions leave ExchangeDestinations null.
            if (Properties.Settings.Default.ApiUploadExchangeGroupId != default(Guid))
            {
                receivedFile.Action = ReceivedDicomFile.FileActions.StorageGroup;
                receivedFile.ExchangeDestinations = null;
            }
            else
            {
                receivedFile.Action = ReceivedDicomFile.FileActions.Storage;
                receivedFile.ExchangeDestinations = null;
            }

            UploadWorker.Instance.Enqueue(receivedFile);
            return receivedFile;
        }

        private void ManualUploadingSettings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("ManualUploadingSettings_Click");
            var formManualUploadSettings = new ManualUploadingSettingsForm();
            var result = formManualUploadSettings.ShowDialog(this);
        }

        private void tsmiPACSSettings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("tsmiPACSSettings_Click");
            var settingsForm = new PacsSettingsForm();
            var result = settingsForm.ShowDialog(this);
        }

        /// <summary>
        /// Hub state changes come from the SignalR client's thread, so the update goes through
        /// Invoke. "Connect..." is offered only while Disconnected.
        /// </summary>
        private void SetSignalrClientStatus(ConnectionState state)
        {
            Invoke((MethodInvoker) (() =>
            {
                if (state == ConnectionState.Connected)
                {
                    stripSignalrPacsClientStatus.Image = Properties.Resources.server;
                }
                else if (state == ConnectionState.Connecting || state == ConnectionState.Reconnecting)
                {
                    stripSignalrPacsClientStatus.Image = Properties.Resources.server_error;
                }
                else if (state == ConnectionState.Disconnected)
                {
                    stripSignalrPacsClientStatus.Image = Properties.Resources.server_delete;
                }

                tsmiSignalrConnect.Visible = (state == ConnectionState.Disconnected);
            }));
        }

        private async void tsmiSignalrConnect_Click(object sender, EventArgs e)
        {
            await SignalrPacsClient.Connect(ApiService.GetHttpClientBaseAddress(), ApiService.UserInfo.Id);
        }

        private void tsmiPdfReportsSettings_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("tsmiPdfReportsSettings_Click");

            var formPDFReportsSettings = new PdfReportsSettingsForm();
            var result = formPDFReportsSettings.ShowDialog(this);
            if(result != DialogResult.OK)
            {
                return;
            }

            if(!PdfReportsUploaderWorker.Instance.IsBusy)
            {
                PdfReportsUploaderWorker.Instance.RunWorkerAsync();
            }

        }
        
        /// <summary>
        /// 15 minutes gives an interval of 900000 ms. System.Timers.Timer raises Elapsed on a
        /// thread-pool thread, not on the UI thread.
        /// </summary>
        private System.Timers.Timer SetTimerForNewVersionCheck()
        {
            var timer = new System.Timers.Timer(TimeSpan.FromMinutes(15).TotalMilliseconds)
            {
                Enabled = true,
                AutoReset = true
            };
            timer.Elapsed += async (object o, System.Timers.ElapsedEventArgs e) => 
            {
                await CheckIfNewVersionAvailable();
            };

            return timer;
        }

        private async Task CheckIfNewVersionAvailable()
        {
            tsmiAppUpdate.Visible = false;
        }

        private void tsmiDMWL_Click(object sender, EventArgs e)
        {
            if (_modalityWorklistForm != null)
            {
                _modalityWorklistForm.Show();
            }
        }


        /// <summary>
        /// A second download is refused while the flag is set. The flag is set only after a folder
        /// is picked, so cancelling a dialog leaves it clear.
        /// </summary>
        private async void downloadStorageToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LogicHelper.IsDownloaderRunning())
            {
                MessageBox.Show("The downloader is already running.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var message = "Please make sure that your IP address is whitelisted by Bridalio team on the DICOM storage servers. Do you want to continue?";
            var ipAddress = await IpHelper.GetMyGlobalIpAsync();
            message = "Your IP address is " + ipAddress + ". " + message;
            if (MessageBox.Show(message, "Whitelist your IP", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
                return;

            var result = folderBrowserDialog1.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }
            var path = folderBrowserDialog1.SelectedPath;
            DownloadingProgressForm downloadingForm = new DownloadingProgressForm(path);
            downloadingForm.Show();
            LogicHelper.SetDownloaderRunning(true);
        }

        private void webSCPSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Log.WriteLineWithDate("webSCPSettingsToolStripMenuItem_Click");
            var settingsForm = new PacsScpServerForm();
            var result = settingsForm.ShowDialog(this);
        }

        private StatusStrip statusStrip1;
        private NotifyIcon iconTray;
        private ContextMenuStrip cmnuTray;
        private ToolStripMenuItem cmnuTrayItem_Open;
        private ToolStripSeparator cmnuTrayItem_Separator1;
        private ToolStripMenuItem cmnuTrayItem_Exit;
        private ToolStripStatusLabel stripStatusIcon;
        private ToolStripStatusLabel stripStatusText;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem tsmiSettings;
        private ToolStripMenuItem toolStripMenuItem4;
        private ToolStripMenuItem mnuLogin;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem toolStripMenuItem2;
        private ToolStripMenuItem mnuDLSettings;
        private ListView listView1;
        private ColumnHeader clmnFileName;
        private ToolStripMenuItem mnuManualUpload;
        private OpenFileDialog openFileDialog1;
        private ToolStripMenuItem tsmiLogs;
        private ToolStripMenuItem tsmiSelectFile;
        private ToolStripMenuItem tsmiSelectFolder;
        private FolderBrowserDialog folderBrowserDialog1;
        private ToolStripProgressBar prbarUploading;
        private ColumnHeader clmnReceivedAt;
        private ColumnHeader clmnStatus;
        private ToolStripMenuItem tsmiClearLog;
        private ToolStripMenuItem tsmiOpenLogFolder;
        private ToolStripMenuItem tsmiChangeDestination;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem tsmiRefresh;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem tsmiManulUploadingSettings;
        private ImageList imageList1;
        private ToolStripMenuItem tsmiPdfReportsSettings;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem tsmiPACSSettings;
        private ToolStripMenuItem tsmiFailedUploadings;
        private ToolStripMenuItem tsmiRetryFailedUploadings;
        private ToolStripMenuItem tsmiClearFailedUploadings;
        private ToolStripDropDownButton stripSignalrPacsClientStatus;
        private ToolStripMenuItem tsmiSignalrConnect;
        private ToolStripMenuItem tsmiAppUpdate;
        private ToolStripMenuItem tsmiAppUpdateStart;
        private ToolStripMenuItem tsmiDMWL;
        private ToolStripMenuItem downloadMenuItem;
        private ToolStripMenuItem downloadStorageToolStripMenuItem;
        private ToolStripMenuItem webSCPSettingsToolStripMenuItem;
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ColumnHeader clmnFileName;
            ColumnHeader clmnReceivedAt;
            var resources = new ComponentResourceManager(typeof(MainForm));
            var listViewGroup1 = new ListViewGroup("ListViewGroup", HorizontalAlignment.Left);
            var listViewItem1 = new ListViewItem(new string[] { "", "1", "2" }, -1);
            var listViewItem2 = new ListViewItem(new string[] { "", "2" }, -1);
            statusStrip1 = new StatusStrip();
            stripStatusIcon = new ToolStripStatusLabel();
            stripStatusText = new ToolStripStatusLabel();
            stripSignalrPacsClientStatus = new ToolStripDropDownButton();
            tsmiSignalrConnect = new ToolStripMenuItem();
            prbarUploading = new ToolStripProgressBar();
            iconTray = new NotifyIcon(components);
            cmnuTray = new ContextMenuStrip(components);
            cmnuTrayItem_Open = new ToolStripMenuItem();
            cmnuTrayItem_Separator1 = new ToolStripSeparator();
            cmnuTrayItem_Exit = new ToolStripMenuItem();
            menuStrip1 = new MenuStrip();
            tsmiAppUpdate = new ToolStripMenuItem();
            tsmiAppUpdateStart = new ToolStripMenuItem();
            tsmiSettings = new ToolStripMenuItem();
            toolStripMenuItem4 = new ToolStripMenuItem();
            mnuLogin = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            toolStripMenuItem2 = new ToolStripMenuItem();
            mnuDLSettings = new ToolStripMenuItem();
            tsmiPdfReportsSettings = new ToolStripMenuItem();
            toolStripSeparator4 = new ToolStripSeparator();
            tsmiPACSSettings = new ToolStripMenuItem();
            webSCPSettingsToolStripMenuItem = new ToolStripMenuItem();
            mnuManualUpload = new ToolStripMenuItem();
            tsmiSelectFile = new ToolStripMenuItem();
            tsmiSelectFolder = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            tsmiManulUploadingSettings = new ToolStripMenuItem();
            tsmiLogs = new ToolStripMenuItem();
            tsmiClearLog = new ToolStripMenuItem();
            tsmiOpenLogFolder = new ToolStripMenuItem();
            tsmiChangeDestination = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            tsmiRefresh = new ToolStripMenuItem();
            tsmiFailedUploadings = new ToolStripMenuItem();
            tsmiRetryFailedUploadings = new ToolStripMenuItem();
            tsmiClearFailedUploadings = new ToolStripMenuItem();
            tsmiDMWL = new ToolStripMenuItem();
            downloadMenuItem = new ToolStripMenuItem();
            downloadStorageToolStripMenuItem = new ToolStripMenuItem();
            listView1 = new ListView();
            clmnStatus = new ColumnHeader();
            imageList1 = new ImageList(components);
            openFileDialog1 = new OpenFileDialog();
            folderBrowserDialog1 = new FolderBrowserDialog();
            clmnFileName = new ColumnHeader();
            clmnReceivedAt = new ColumnHeader();
            statusStrip1.SuspendLayout();
            cmnuTray.SuspendLayout();
            menuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // clmnFileName
            // 
            clmnFileName.Text = "Image File Name";
            clmnFileName.Width = 400;
            // 
            // clmnReceivedAt
            // 
            clmnReceivedAt.Text = "Received At";
            clmnReceivedAt.TextAlign = HorizontalAlignment.Center;
            clmnReceivedAt.Width = 200;
            // 
            // statusStrip1
            // 
            statusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            statusStrip1.Items.AddRange(new ToolStripItem[] { stripStatusIcon, stripStatusText, stripSignalrPacsClientStatus, prbarUploading });
            statusStrip1.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            statusStrip1.Location = new System.Drawing.Point(0, 493);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.RenderMode = ToolStripRenderMode.Professional;
            statusStrip1.Size = new System.Drawing.Size(1034, 25);
            statusStrip1.TabIndex = 0;
            // 
            // stripStatusIcon
            // 
            stripStatusIcon.Image = Properties.Resources.ok;
            stripStatusIcon.Name = "stripStatusIcon";
            stripStatusIcon.Size = new System.Drawing.Size(20, 20);
            // 
            // stripStatusText
            // 
            stripStatusText.Name = "stripStatusText";
            stripStatusText.Size = new System.Drawing.Size(59, 20);
            stripStatusText.Text = "TEST TEXT";
            // 
            // stripSignalrPacsClientStatus
            // 
            stripSignalrPacsClientStatus.Alignment = ToolStripItemAlignment.Right;
            stripSignalrPacsClientStatus.DisplayStyle = ToolStripItemDisplayStyle.Image;
            stripSignalrPacsClientStatus.DropDownItems.AddRange(new ToolStripItem[] { tsmiSignalrConnect });
            stripSignalrPacsClientStatus.Image = Properties.Resources.server;
            stripSignalrPacsClientStatus.ImageTransparentColor = System.Drawing.Color.Magenta;
            stripSignalrPacsClientStatus.Margin = new Padding(0);
            stripSignalrPacsClientStatus.Name = "stripSignalrPacsClientStatus";
            stripSignalrPacsClientStatus.ShowDropDownArrow = false;
            stripSignalrPacsClientStatus.Size = new System.Drawing.Size(24, 25);
            stripSignalrPacsClientStatus.Text = "toolStripDropDownButton1";
            stripSignalrPacsClientStatus.ToolTipText = "Ready to receive queries from Web UI";
            // 
            // tsmiSignalrConnect
            // 
            tsmiSignalrConnect.Name = "tsmiSignalrConnect";
            tsmiSignalrConnect.Size = new System.Drawing.Size(128, 22);
            tsmiSignalrConnect.Text = "Connect...";
            tsmiSignalrConnect.Click += tsmiSignalrConnect_Click;
            // 
            // prbarUploading
            // 
            prbarUploading.Alignment = ToolStripItemAlignment.Right;
            prbarUploading.BackColor = System.Drawing.SystemColors.Control;
            prbarUploading.Name = "prbarUploading";
            prbarUploading.Overflow = ToolStripItemOverflow.Never;
            prbarUploading.Padding = new Padding(15, 0, 0, 0);
            prbarUploading.RightToLeft = RightToLeft.No;
            prbarUploading.Size = new System.Drawing.Size(87, 19);
            prbarUploading.Style = ProgressBarStyle.Continuous;
            prbarUploading.Value = 33;
            // 
            // iconTray
            // 
            iconTray.ContextMenuStrip = cmnuTray;
            iconTray.Icon = (System.Drawing.Icon)resources.GetObject("iconTray.Icon");
            iconTray.Text = "Bridalio DICOM Sync Tool";
            iconTray.Visible = true;
            iconTray.DoubleClick += TrayOpen_Click;
            // 
            // cmnuTray
            // 
            cmnuTray.ImageScalingSize = new System.Drawing.Size(20, 20);
            cmnuTray.Items.AddRange(new ToolStripItem[] { cmnuTrayItem_Open, cmnuTrayItem_Separator1, cmnuTrayItem_Exit });
            cmnuTray.Name = "cmnuTray";
            cmnuTray.Size = new System.Drawing.Size(104, 54);
            // 
            // cmnuTrayItem_Open
            // 
            cmnuTrayItem_Open.Name = "cmnuTrayItem_Open";
            cmnuTrayItem_Open.Size = new System.Drawing.Size(103, 22);
            cmnuTrayItem_Open.Text = "Open";
            cmnuTrayItem_Open.Click += TrayOpen_Click;
            // 
            // cmnuTrayItem_Separator1
            // 
            cmnuTrayItem_Separator1.Name = "cmnuTrayItem_Separator1";
            cmnuTrayItem_Separator1.Size = new System.Drawing.Size(100, 6);
            // 
            // cmnuTrayItem_Exit
            // 
            cmnuTrayItem_Exit.Name = "cmnuTrayItem_Exit";
            cmnuTrayItem_Exit.Size = new System.Drawing.Size(103, 22);
            cmnuTrayItem_Exit.Text = "Exit";
            cmnuTrayItem_Exit.Click += TrayExit_Click;
            // 
            // menuStrip1
            // 
            menuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            menuStrip1.Items.AddRange(new ToolStripItem[] { tsmiAppUpdate, tsmiSettings, mnuManualUpload, tsmiLogs, tsmiChangeDestination, tsmiFailedUploadings, tsmiDMWL, downloadMenuItem });
            menuStrip1.Location = new System.Drawing.Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.RenderMode = ToolStripRenderMode.System;
            menuStrip1.Size = new System.Drawing.Size(1034, 28);
            menuStrip1.TabIndex = 2;
            menuStrip1.Text = "menuStrip1";
            // 
            // tsmiAppUpdate
            // 
            tsmiAppUpdate.Alignment = ToolStripItemAlignment.Right;
            tsmiAppUpdate.DropDownItems.AddRange(new ToolStripItem[] { tsmiAppUpdateStart });
            tsmiAppUpdate.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            tsmiAppUpdate.ForeColor = System.Drawing.Color.Green;
            tsmiAppUpdate.Image = (System.Drawing.Image)resources.GetObject("tsmiAppUpdate.Image");
            tsmiAppUpdate.Name = "tsmiAppUpdate";
            tsmiAppUpdate.Size = new System.Drawing.Size(128, 24);
            tsmiAppUpdate.Text = "Update Available";
            // 
            // tsmiAppUpdateStart
            // 
            tsmiAppUpdateStart.Name = "tsmiAppUpdateStart";
            tsmiAppUpdateStart.Size = new System.Drawing.Size(201, 22);
            tsmiAppUpdateStart.Text = "Download and Update...";
            tsmiAppUpdateStart.Click += tsmiAppUpdateStart_Click;
            // 
            // tsmiSettings
            // 
            tsmiSettings.Alignment = ToolStripItemAlignment.Right;
            tsmiSettings.DropDownItems.AddRange(new ToolStripItem[] { toolStripMenuItem4, mnuLogin, toolStripSeparator1, toolStripMenuItem2, mnuDLSettings, tsmiPdfReportsSettings, toolStripSeparator4, tsmiPACSSettings, webSCPSettingsToolStripMenuItem });
            tsmiSettings.Name = "tsmiSettings";
            tsmiSettings.Size = new System.Drawing.Size(61, 24);
            tsmiSettings.Text = "Settings";
            // 
            // toolStripMenuItem4
            // 
            toolStripMenuItem4.Enabled = false;
            toolStripMenuItem4.Name = "toolStripMenuItem4";
            toolStripMenuItem4.Size = new System.Drawing.Size(237, 26);
            toolStripMenuItem4.Text = "Account:";
            // 
            // mnuLogin
            // 
            mnuLogin.Image = Properties.Resources.user;
            mnuLogin.Name = "mnuLogin";
            mnuLogin.Size = new System.Drawing.Size(237, 26);
            mnuLogin.Text = "Sign In";
            mnuLogin.Click += MenuLogin_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(234, 6);
            // 
            // toolStripMenuItem2
            // 
            toolStripMenuItem2.Enabled = false;
            toolStripMenuItem2.Name = "toolStripMenuItem2";
            toolStripMenuItem2.Size = new System.Drawing.Size(237, 26);
            toolStripMenuItem2.Text = "Dicom Listener:";
            // 
            // mnuDLSettings
            // 
            mnuDLSettings.Image = Properties.Resources.cloud0;
            mnuDLSettings.Name = "mnuDLSettings";
            mnuDLSettings.Size = new System.Drawing.Size(237, 26);
            mnuDLSettings.Text = "Dicom Listener Settings";
            mnuDLSettings.Click += MenuDicomListenerSettings_Click;
            // 
            // tsmiPdfReportsSettings
            // 
            tsmiPdfReportsSettings.Name = "tsmiPdfReportsSettings";
            tsmiPdfReportsSettings.Size = new System.Drawing.Size(237, 26);
            tsmiPdfReportsSettings.Text = "PDF Reports Settings";
            tsmiPdfReportsSettings.Click += tsmiPdfReportsSettings_Click;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new System.Drawing.Size(234, 6);
            // 
            // tsmiPACSSettings
            // 
            tsmiPACSSettings.Name = "tsmiPACSSettings";
            tsmiPACSSettings.Size = new System.Drawing.Size(237, 26);
            tsmiPACSSettings.Text = "PACS Settings";
            tsmiPACSSettings.Click += tsmiPACSSettings_Click;
            // 
            // webSCPSettingsToolStripMenuItem
            // 
            webSCPSettingsToolStripMenuItem.Name = "webSCPSettingsToolStripMenuItem";
            webSCPSettingsToolStripMenuItem.Size = new System.Drawing.Size(237, 26);
            webSCPSettingsToolStripMenuItem.Text = "Query/Retrieve Server Settings";
            webSCPSettingsToolStripMenuItem.Click += webSCPSettingsToolStripMenuItem_Click;
            // 
            // mnuManualUpload
            // 
            mnuManualUpload.DropDownItems.AddRange(new ToolStripItem[] { tsmiSelectFile, tsmiSelectFolder, toolStripSeparator3, tsmiManulUploadingSettings });
            mnuManualUpload.Name = "mnuManualUpload";
            mnuManualUpload.Size = new System.Drawing.Size(100, 24);
            mnuManualUpload.Text = "Manual Upload";
            // 
            // tsmiSelectFile
            // 
            tsmiSelectFile.Image = Properties.Resources.@file;
            tsmiSelectFile.Name = "tsmiSelectFile";
            tsmiSelectFile.Size = new System.Drawing.Size(148, 22);
            tsmiSelectFile.Text = "Upload File";
            tsmiSelectFile.Click += SelectFileForManualUploading;
            // 
            // tsmiSelectFolder
            // 
            tsmiSelectFolder.Image = Properties.Resources.folder;
            tsmiSelectFolder.Name = "tsmiSelectFolder";
            tsmiSelectFolder.Size = new System.Drawing.Size(148, 22);
            tsmiSelectFolder.Text = "Upload Folder";
            tsmiSelectFolder.Click += SelectFolderForManualUploading;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new System.Drawing.Size(145, 6);
            // 
            // tsmiManulUploadingSettings
            // 
            tsmiManulUploadingSettings.Name = "tsmiManulUploadingSettings";
            tsmiManulUploadingSettings.Size = new System.Drawing.Size(148, 22);
            tsmiManulUploadingSettings.Text = "Settings";
            tsmiManulUploadingSettings.Click += ManualUploadingSettings_Click;
            // 
            // tsmiLogs
            // 
            tsmiLogs.Alignment = ToolStripItemAlignment.Right;
            tsmiLogs.DropDownItems.AddRange(new ToolStripItem[] { tsmiClearLog, tsmiOpenLogFolder });
            tsmiLogs.Name = "tsmiLogs";
            tsmiLogs.Size = new System.Drawing.Size(57, 24);
            tsmiLogs.Text = "History";
            // 
            // tsmiClearLog
            // 
            tsmiClearLog.Name = "tsmiClearLog";
            tsmiClearLog.Size = new System.Drawing.Size(171, 22);
            tsmiClearLog.Text = "Clear Log Window";
            tsmiClearLog.Click += OnClearLog_Click;
            // 
            // tsmiOpenLogFolder
            // 
            tsmiOpenLogFolder.Name = "tsmiOpenLogFolder";
            tsmiOpenLogFolder.Size = new System.Drawing.Size(171, 22);
            tsmiOpenLogFolder.Text = "Open Logs Folder";
            tsmiOpenLogFolder.Click += OpenLogFolder_Click;
            // 
            // tsmiChangeDestination
            // 
            tsmiChangeDestination.Alignment = ToolStripItemAlignment.Right;
            tsmiChangeDestination.DropDownItems.AddRange(new ToolStripItem[] { toolStripSeparator2, tsmiRefresh });
            tsmiChangeDestination.Name = "tsmiChangeDestination";
            tsmiChangeDestination.Size = new System.Drawing.Size(99, 24);
            tsmiChangeDestination.Text = "Destination: {0}";
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new System.Drawing.Size(119, 6);
            // 
            // tsmiRefresh
            // 
            tsmiRefresh.Name = "tsmiRefresh";
            tsmiRefresh.Size = new System.Drawing.Size(122, 22);
            tsmiRefresh.Text = "Refresh...";
            // 
            // tsmiFailedUploadings
            // 
            tsmiFailedUploadings.DropDownItems.AddRange(new ToolStripItem[] { tsmiRetryFailedUploadings, tsmiClearFailedUploadings });
            tsmiFailedUploadings.Image = Properties.Resources.error;
            tsmiFailedUploadings.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            tsmiFailedUploadings.Name = "tsmiFailedUploadings";
            tsmiFailedUploadings.Size = new System.Drawing.Size(133, 24);
            tsmiFailedUploadings.Text = "Failed Uploadings";
            // 
            // tsmiRetryFailedUploadings
            // 
            tsmiRetryFailedUploadings.Name = "tsmiRetryFailedUploadings";
            tsmiRetryFailedUploadings.Size = new System.Drawing.Size(135, 22);
            tsmiRetryFailedUploadings.Text = "Retry...";
            tsmiRetryFailedUploadings.Click += OnRetryFailedUploadings_Click;
            // 
            // tsmiClearFailedUploadings
            // 
            tsmiClearFailedUploadings.Name = "tsmiClearFailedUploadings";
            tsmiClearFailedUploadings.Size = new System.Drawing.Size(135, 22);
            tsmiClearFailedUploadings.Text = "Clear Failed";
            tsmiClearFailedUploadings.Click += OnClearFailedUploadings_Click;
            // 
            // tsmiDMWL
            // 
            tsmiDMWL.Name = "tsmiDMWL";
            tsmiDMWL.Size = new System.Drawing.Size(154, 24);
            tsmiDMWL.Text = "DICOM Modality Worklist";
            tsmiDMWL.Click += tsmiDMWL_Click;
            // 
            // downloadMenuItem
            // 
            downloadMenuItem.DropDownItems.AddRange(new ToolStripItem[] { downloadStorageToolStripMenuItem });
            downloadMenuItem.Name = "downloadMenuItem";
            downloadMenuItem.Size = new System.Drawing.Size(78, 24);
            downloadMenuItem.Text = "Downloads";
            // 
            // downloadStorageToolStripMenuItem
            // 
            downloadStorageToolStripMenuItem.Name = "downloadStorageToolStripMenuItem";
            downloadStorageToolStripMenuItem.Size = new System.Drawing.Size(247, 22);
            downloadStorageToolStripMenuItem.Text = "Download DICOMs from Storage";
            downloadStorageToolStripMenuItem.Click += downloadStorageToolStripMenuItem_Click;
            // 
            // listView1
            // 
            listView1.Columns.AddRange(new ColumnHeader[] { clmnFileName, clmnReceivedAt, clmnStatus });
            listView1.Dock = DockStyle.Fill;
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.GroupImageList = imageList1;
            listViewGroup1.Header = "ListViewGroup";
            listViewGroup1.Name = "listViewGroup1";
            listView1.Groups.AddRange(new ListViewGroup[] { listViewGroup1 });
            listView1.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listView1.Items.AddRange(new ListViewItem[] { listViewItem1, listViewItem2 });
            listView1.LabelWrap = false;
            listView1.Location = new System.Drawing.Point(0, 28);
            listView1.Name = "listView1";
            listView1.Size = new System.Drawing.Size(1034, 465);
            listView1.TabIndex = 3;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Details;
            // 
            // clmnStatus
            // 
            clmnStatus.Text = "Status";
            clmnStatus.Width = 200;
            // 
            // imageList1
            // 
            imageList1.ColorDepth = ColorDepth.Depth32Bit;
            imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            imageList1.TransparentColor = System.Drawing.Color.Transparent;
            imageList1.Images.SetKeyName(0, "cloud.png");
            imageList1.Images.SetKeyName(1, "clock.png");
            imageList1.Images.SetKeyName(2, "success.png");
            imageList1.Images.SetKeyName(3, "error.png");
            // 
            // openFileDialog1
            // 
            openFileDialog1.DefaultExt = "dcm";
            openFileDialog1.Filter = "DICOM files|*.dcm|All files|*.*";
            openFileDialog1.Multiselect = true;
            openFileDialog1.Title = "Select DICOM files to upload";
            // 
            // folderBrowserDialog1
            // 
            folderBrowserDialog1.Description = "Select Folder with DICOM files";
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1034, 518);
            Controls.Add(listView1);
            Controls.Add(statusStrip1);
            Controls.Add(menuStrip1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MainMenuStrip = menuStrip1;
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Bridalio DICOM Listener";
            FormClosing += MainForm_FormClosing;
            FormClosed += MainForm_FormClosed;
            Load += MainForm_Load;
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            cmnuTray.ResumeLayout(false);
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
