/*
 * A Windows Forms dialog that drives one DICOM download job through DicomDownloaderService. The
 * Start button moves through start, pause and continue, and once the job is finished it saves a
 * text report through DicomDownloaderReportCreator. The service raises total and per-file progress
 * events. Their handlers move the bars and update the labels, and from the job state they carry
 * they set the _isPaused, _isFinished and _isDownloadingProcess flags, which the button handlers
 * read to decide what the next click does. Pausing cancels the current token, and continuing
 * restarts the service with the previous state kept, using a fresh token source.
 */
using System.Windows.Forms;
using TelemedicineDicomListener.DAL;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models.Downloader;
using TelemedicineDicomListener.Utils;

namespace TelemedicineDicomListener.Forms;

public class DownloadingProgressForm : Form
{
    private const int WINDOW_HEIGHT_DEFAULT = 360;
    private const int WINDOW_HEIGHT_FILE_PROGRESS = 540;
    /// <summary>
    /// Used as the Maximum of both progress bars, so progress values are treated as percentages.
    /// </summary>
    private const int MAX_PROGRESS = 100;

    private const string DYNAMIC_LABEL_DEFAULT_VAL = "N/A";

    private const bool REMOVE_JOB = false;
    /// <summary>
    /// Passed to the service and also decides whether the per-file handler is registered and the
    /// file group box is enabled.
    /// </summary>
    private const bool SHOW_FILE_PROGRESS = true;

    // Downloaded bytes info for current file
    private bool _isStarted;
    private bool _isPaused;
    private bool _isFinished;
    /// <summary>
    /// Time and byte count of the last speed sample for the current file; the speed shown is
    /// measured from these.
    /// </summary>
    private DateTime _lastUpdate;
    private long _lastBytes;
    /// <summary>
    /// Size of the file being tracked; a change here marks a new file and resets the speed
    /// baseline.
    /// </summary>
    private long _totalBytes;
    /// <summary>
    /// Set once the service reports StudyChunksSaved or DownloadingFiles; the IsStarted and
    /// IsPaused setters use it to choose between the running layout and the start or finish
    /// layouts.
    /// </summary>
    private bool _isDownloadingProcess;

    private DicomDownloaderService _service;
    private DicomDownloaderReportCreator _reportCreator;
    private CancellationTokenSource _cancellationTokenSource;

    private ProgressBar totalProgressBar;
    private Button closeBtn;
    private Label staticStatusLabel;
    private Label dynamicStatusLabel;
    private Label mainLabel;
    private ProgressBar fileProgressBar;
    private Label staticReceivedBytesLabel;
    private Label staticTotalBytesLabel;
    private Label staticSpeedLabel;
    private Label dynamicReceivedBytesLabel;
    private Label dynamicTotalBytesLabel;
    private Label dynamicSpeedLabel;
    private Button startBtn;
    private GroupBox generalGroupBox;
    private GroupBox downloadFileGroupBox;
    private SaveFileDialog saveFileDialog;
    private Button pauseBtn;
    private CheckBox ignorePreviousStateBox;
    private CheckBox skipErrorsBox;
    private System.ComponentModel.IContainer components = null;

    public DownloadingProgressForm(string path)
    {
        Path = path;

        // InitializeComponent must run first because it creates every control that InitUI and the
        // Maximum assignments touch.
        InitializeComponent();
        InitUI();
        totalProgressBar.Maximum = MAX_PROGRESS;
        fileProgressBar.Maximum = MAX_PROGRESS;

        // The service exists before RegisterProgressHandlers subscribes to its events.
        _service = new DicomDownloaderService(Path, SHOW_FILE_PROGRESS);
        _reportCreator = new DicomDownloaderReportCreator();
        _cancellationTokenSource = new CancellationTokenSource();
        _isDownloadingProcess = false;

        RegisterProgressHandlers();

        // Disables the file group box that InitUI just enabled; ChangeFileProgress enables it
        // again on the first file update.
        StateBeforeStart();
    }

    #region Properties

    /// <summary>
    /// Hands out a source that is never cancelled: a cancelled one is disposed and replaced on the
    /// next read. Pause cancels the current source this way, so the later ContinueAsync call reads
    /// a fresh token.
    /// </summary>
    protected CancellationTokenSource CancellationTokenSource
    {
        get
        {
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }

            if (_cancellationTokenSource.IsCancellationRequested == true)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            return _cancellationTokenSource;
        }
    }

    public string Path { get; }

    /// <summary>
    /// Setting true shows the running layout when resuming a paused download, or the "preparing"
    /// layout otherwise; setting false shows the finish layout.
    /// </summary>
    public bool IsStarted
    {
        get => _isStarted;
        set
        {
            _isStarted = value;

            if (_isStarted == true)
            {
                // If pause button was pressed
                if (_isDownloadingProcess == true && _isPaused == true)
                {
                    StateAfterContinue();
                }
                else
                {
                    StateAfterStart();
                }
            }
            else
            {
                StateAfterFinish();
            }
        }
    }
    /// <summary>
    /// Setting true shows the pause layout. Setting false shows the running layout only if a
    /// download has started and is under way, and the finish layout otherwise.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            _isPaused = value;

            if (_isPaused == true)
            {
                StateAfterPause();
            }
            else
            {
                if ((_isDownloadingProcess == true) && (_isStarted == true))
                {
                    StateAfterContinue();
                }
                else
                {
                    StateAfterFinish();
                }
            }
        }
    }

    #endregion

    public void InitUI()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        downloadFileGroupBox.Enabled = SHOW_FILE_PROGRESS;
        // Keeps the current width and sets the height that leaves room for the file progress
        // group.
        Size = new Size(Size.Width, WINDOW_HEIGHT_FILE_PROGRESS);
    }

    /// <summary>
    /// ClearOldJobsAsync runs here, once the form is shown, rather than in the load handler,
    /// because the job and database calls deadlock when started from load on the UI thread.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Here we have UI thread, but in this func we need simultaneously to create new jobs and create DB connections
        // Those stuff will be cause deadlock if to call it in the load func (so this jobs will use same UI thread)
        // Points:
        // - CreateJobAsync called UpdateInterval - it will be cause deadlock 
        await _service.ClearOldJobsAsync();
    }

    /// <summary>
    /// A download that is running, not paused and not finished is cancelled before the base close
    /// handling.
    /// </summary>
    protected override async void OnFormClosed(FormClosedEventArgs e)
    {
        if (IsStarted == true
            && _isPaused == false
            && _isFinished == false
            && CancellationTokenSource.IsCancellationRequested == false)
        {
            CancellationTokenSource.Cancel();
        }

        LogicHelper.SetDownloaderRunning(false);
        base.OnFormClosed(e);
    }

    protected void RegisterProgressHandlers()
    {
        _service.TotalProgressChanged += ChangeTotalProgress;
        if (SHOW_FILE_PROGRESS == true)
        {
            _service.DownloadFileProgressChanged += ChangeFileProgress;
        }
    }

    /// <summary>
    /// Unsubscribes from the same events that RegisterProgressHandlers subscribed to; Dispose calls
    /// this before disposing the service.
    /// </summary>
    protected void UnregisterProgressHandlers()
    {
        _service.TotalProgressChanged -= ChangeTotalProgress;
        if (SHOW_FILE_PROGRESS == true)
        {
            _service.DownloadFileProgressChanged -= ChangeFileProgress;
        }
    }

    /// <summary>
    /// Cancels the running download's token, then shows the Continue layout. _isStarted is set
    /// through the field so the IsStarted setter does not switch the layout again.
    /// </summary>
    public void Pause()
    {
        CancellationTokenSource.Cancel();
        IsPaused = true;

        _isStarted = true;
        _isFinished = false;
    }

    /// <summary>
    /// IsStarted is set before awaiting, so the button shows the disabled "preparing" layout until
    /// ChangeTotalProgress reports a downloading state. The token is read once here and is the one
    /// that Pause or Close later cancels.
    /// </summary>
    public async Task StartAsync(bool usePreviousDownloadState, bool skipErrors)
    {
        try
        {
            IsStarted = true;
            await _service.StartDownloadingAsync(usePreviousDownloadState, skipErrors, CancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancel also sets _isPaused, together with _isFinished, which Pause clears.
            if (_isPaused == true && _isFinished == false)
            {
                dynamicStatusLabel.Text = $"Paused: {dynamicStatusLabel.Text}";
            }
            else
            {
                dynamicStatusLabel.Text = "Canceled";
                IsStarted = false;
            }
        }
        catch (Exception e)
        {
            // Other errors leave the state flags as they were; with skip errors on they pass
            // without any message.
            if (skipErrors == false)
            {
                MessageBox.Show(e.Message, "Error Downloading Process", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Resumes by restarting the service with the previous download state kept, reading the
    /// skip-errors checkbox again on each call.
    /// </summary>
    public async Task ContinueAsync()
    {
        bool skipErrors = skipErrorsBox.Checked;

        try
        {
            // Switches to the running layout before the download restarts, provided a download was
            // already under way.
            IsPaused = false;
            await _service.StartDownloadingAsync(true, skipErrors, CancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            if (_isPaused == true)
            {
                dynamicStatusLabel.Text = $"Paused: {dynamicStatusLabel.Text}";
            }
            else
            {
                dynamicStatusLabel.Text = "Canceled";
                IsPaused = false;
            }
        }
        catch (Exception e)
        {
            if (skipErrors == false)
            {
                MessageBox.Show(e.Message, "Error Downloading Process",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Sets the field rather than the property, so no layout change happens after the call
            // ends.
            _isStarted = true;
        }
    }

    public async Task CreateReportAsync()
    {
        saveFileDialog.DefaultExt = "txt";
        // The suggested file name includes the service's job id, and the report is built for that
        // id.
        saveFileDialog.FileName = $"report_{_service.JobId}.txt";
        saveFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";

        // If the dialog is dismissed, no report is written.
        if (saveFileDialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        try
        {
            await _reportCreator.CreateReportAsync(_service.JobId, saveFileDialog.FileName);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message, "Error during Report creation",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    #region UI Handlers

    /// <summary>
    /// Maps the job state from each total-progress event onto the buttons and flags. After that the
    /// bar and status text always take the event's values, even when no state is present.
    /// </summary>
    private void ChangeTotalProgress(DownloadProgress progress)
    {
        bool skipErrors = skipErrorsBox.Checked;

        if (progress.State.HasValue == true)
        {
            // These states mean files are being fetched, so the Start button becomes "Pause" and
            // later flags resume rather than restart.
            if (progress.State.Value == JobState.StudyChunksSaved 
                || progress.State.Value == JobState.DownloadingFiles)
            {
                StateAfterContinue();
                _isDownloadingProcess = true;
                _isPaused = false;
            }      

            if (_isDownloadingProcess == true 
                && (progress.State.Value == JobState.Error 
                    || progress.State.Value == JobState.SkippedNotFound))
            {
                // Without skip errors, an error cancels the download and marks it paused, so the
                // next Start click goes to ContinueAsync.
                if (skipErrors == false)
                {
                    CancellationTokenSource.Cancel();
                    StateAfterError();
                    _isPaused = true;
                }
                else
                {
                    _isPaused = false;
                }
            }

            // Both finished states set _isFinished and _isPaused, so the Start button saves a
            // report and the Close button just closes.
            if (progress.State.Value == JobState.FinishedWithError)
            {
                StateAfterFinishWithError();
                _isFinished = true;
                _isPaused = true;
            } 
          
            if (progress.State.Value == JobState.Finished)
            {
                StateAfterFinish();
                _isFinished = true;
                _isPaused = true;
            }
        }

        // ProgressBar throws if Value falls outside 0 to 100, the Maximum set in the constructor.
        totalProgressBar.Value = (int)progress.Progress;
        dynamicStatusLabel.Text = progress.Message;
    }

    /// <summary>
    /// Moves the file bar on every event, but the byte and speed labels only change once at least a
    /// second has passed since the last sample.
    /// </summary>
    private void ChangeFileProgress(DownloadFileProgress progress)
    {
        // Here to display updates when start second certain download process after do it in first one
        if (downloadFileGroupBox.Enabled == false)
        {
            downloadFileGroupBox.Enabled = true;
        }

        fileProgressBar.Value = progress.Progress;

        // The baseline resets when none is taken yet or when the total size differs, which is
        // taken as a new file; no labels change on that event.
        if (_lastBytes == 0 || _totalBytes != progress.TotalBytesToReceive)
        {
            _lastUpdate = DateTime.Now;
            _lastBytes = progress.BytesReceived;
            _totalBytes = progress.TotalBytesToReceive;
        }
        else
        {
            DateTime newTime = DateTime.Now;
            var takenTime = newTime - _lastUpdate;
            // Math.Abs keeps the byte difference positive when the received count drops below the
            // baseline.
            long fetchedBytes = Math.Abs(progress.BytesReceived - _lastBytes);

            // Updates less than a second apart are skipped, and the baseline is kept so the bytes
            // build up until a whole second has passed. This also prevents division by zero.
            if (takenTime.TotalSeconds < 1)
            {
                return;
            }

            // Bytes per second over the whole elapsed time. For example, 3,000,000 bytes over 1.5
            // seconds gives 2,000,000.
            long currentSpeed = (long)(fetchedBytes / takenTime.TotalSeconds);
            // Converted from bytes per second by NetworkHelper; the label shows it with the F
            // format and "Mbit/s".
            decimal currentSpeedMbs = NetworkHelper.ToMegabitsPerSecond(currentSpeed);
            _lastBytes = progress.BytesReceived;
            _lastUpdate = newTime;

            dynamicReceivedBytesLabel.Text = $"{progress.BytesReceived} bytes";
            dynamicTotalBytesLabel.Text = $"{progress.TotalBytesToReceive} bytes";
            dynamicSpeedLabel.Text = $"{currentSpeedMbs:F} Mbit/s";
        }
    }

    #endregion

    #region UI State

    /// <summary>
    /// Initial layout: empty status, bars at zero, file labels at "N/A" and the Start button
    /// enabled.
    /// </summary>
    private void StateBeforeStart()
    {
        dynamicStatusLabel.Text = string.Empty;
        downloadFileGroupBox.Enabled = false;
        totalProgressBar.Value = 0;
        fileProgressBar.Value = 0;
        dynamicReceivedBytesLabel.Text = DYNAMIC_LABEL_DEFAULT_VAL;
        dynamicTotalBytesLabel.Text = DYNAMIC_LABEL_DEFAULT_VAL;
        dynamicSpeedLabel.Text = DYNAMIC_LABEL_DEFAULT_VAL;

        dynamicStatusLabel.Text = string.Empty;
        startBtn.Text = "Start";
        startBtn.Enabled = true;
        closeBtn.Text = "Close";
    }

    /// <summary>
    /// The Start button stays disabled until ChangeTotalProgress switches to the running layout.
    /// </summary>
    private void StateAfterStart()
    {
        startBtn.Text = "Prepering...";
        startBtn.Enabled = false;
        closeBtn.Text = "Cancel";

        ignorePreviousStateBox.Enabled = false;
        skipErrorsBox.Enabled = false;
    }

    /// <summary>
    /// Running layout: the Start button becomes Pause and the Close button becomes Cancel. It also
    /// restores the black status colour after an error.
    /// </summary>
    private void StateAfterContinue()
    {
        dynamicStatusLabel.ForeColor = System.Drawing.Color.Black;
        startBtn.Text = "Pause";
        startBtn.Enabled = true;
        closeBtn.Text = "Cancel";

        ignorePreviousStateBox.Enabled = false;
        skipErrorsBox.Enabled = false;
    }

    private void StateAfterPause()
    {
        startBtn.Text = "Continue";
        startBtn.Enabled = true;
        closeBtn.Text = "Close";

        ignorePreviousStateBox.Enabled = false;
        skipErrorsBox.Enabled = false;
    }

    /// <summary>
    /// Red status text and a Continue button; Close closes here because _isPaused is set along with
    /// this layout.
    /// </summary>
    private void StateAfterError()
    {
        dynamicStatusLabel.ForeColor = System.Drawing.Color.Red;
        startBtn.Text = "Continue After Error";
        startBtn.Enabled = true;
        closeBtn.Text = "Close";

        ignorePreviousStateBox.Enabled = false;
        skipErrorsBox.Enabled = false;
    }

    /// <summary>
    /// Both finish layouts turn the Start button into Save Report; they differ only in the status
    /// colour.
    /// </summary>
    private void StateAfterFinish()
    {
        dynamicStatusLabel.ForeColor = System.Drawing.Color.Black;
        startBtn.Text = "Save Report";
        startBtn.Enabled = true;
        closeBtn.Text = "Close";

        ignorePreviousStateBox.Enabled = false;
        skipErrorsBox.Enabled = false;
    }

    private void StateAfterFinishWithError()
    {
        dynamicStatusLabel.ForeColor = System.Drawing.Color.Red;
        startBtn.Text = "Save Report";
        startBtn.Enabled = true;
        closeBtn.Text = "Close";

        ignorePreviousStateBox.Enabled = false;
        skipErrorsBox.Enabled = false;
    }

    #endregion

    #region Buttons

    /// <summary>
    /// With a download running and not paused, the first click cancels it, shows the finish layout
    /// and marks it paused and finished, so a second click closes the form. In any other state the
    /// form closes at once.
    /// </summary>
    private void closeBtn_Click(object sender, EventArgs e)
    {
        if (IsStarted == true)
        {
            if (_isPaused == false)
            {
                // Cancel operation if it is active
                CancellationTokenSource.Cancel();
                StateAfterFinish();

                _isPaused = true;
                _isFinished = true;
            }
            else
            {
                Close();
            }
        }
        else
        {
            Close();
        }
    }

    /// <summary>
    /// Picks what a click does from the flags, checked in this order: finished saves a report, not
    /// started starts, paused continues, otherwise pauses.
    /// </summary>
    private async void startBtn_Click(object sender, EventArgs e)
    {
        if (_isFinished == true)
        {
            // Current process is finished and we offer to create report
            await CreateReportAsync();
        }
        else
        {
            if (IsStarted == false)
            {
                // The checkbox means "ignore", so it is inverted to get whether to use the
                // previous state.
                bool usePreviousDownloadState = !ignorePreviousStateBox.Checked;
                bool skipErrorsState = skipErrorsBox.Checked;
                await StartAsync(usePreviousDownloadState, skipErrorsState);
            }
            else
            {
                if (_isPaused == true)
                {
                    await ContinueAsync();
                }
                else
                {
                    Pause();
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Handlers are removed before the service is disposed, and each field is nulled after disposal
    /// so a second call does nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing == true)
        {
            if (components != null)
            {
                components.Dispose();
            }

            UnregisterProgressHandlers();

            _service?.Dispose();
            _service = null;

            _reportCreator?.Dispose();
            _reportCreator = null;

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }

        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Designer layout: creates every control, places the progress parts in two group boxes and
    /// wires the Start and Close click handlers.
    /// </summary>
    private void InitializeComponent()
    {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadingProgressForm));
            totalProgressBar = new ProgressBar();
            closeBtn = new Button();
            staticStatusLabel = new Label();
            dynamicStatusLabel = new Label();
            mainLabel = new Label();
            fileProgressBar = new ProgressBar();
            staticReceivedBytesLabel = new Label();
            staticTotalBytesLabel = new Label();
            staticSpeedLabel = new Label();
            dynamicReceivedBytesLabel = new Label();
            dynamicTotalBytesLabel = new Label();
            dynamicSpeedLabel = new Label();
            startBtn = new Button();
            generalGroupBox = new GroupBox();
            ignorePreviousStateBox = new CheckBox();
            downloadFileGroupBox = new GroupBox();
            saveFileDialog = new SaveFileDialog();
            skipErrorsBox = new CheckBox();
            generalGroupBox.SuspendLayout();
            downloadFileGroupBox.SuspendLayout();
            SuspendLayout();
            // 
            // totalProgressBar
            // 
            totalProgressBar.Location = new System.Drawing.Point(28, 56);
            totalProgressBar.Margin = new Padding(3, 2, 3, 2);
            totalProgressBar.Name = "totalProgressBar";
            totalProgressBar.Size = new System.Drawing.Size(641, 35);
            totalProgressBar.TabIndex = 0;
            // 
            // closeBtn
            // 
            closeBtn.Location = new System.Drawing.Point(382, 158);
            closeBtn.Margin = new Padding(3, 2, 3, 2);
            closeBtn.Name = "closeBtn";
            closeBtn.Size = new System.Drawing.Size(137, 26);
            closeBtn.TabIndex = 13;
            closeBtn.Text = "Close";
            closeBtn.UseVisualStyleBackColor = true;
            closeBtn.Click += closeBtn_Click;
            // 
            // staticStatusLabel
            // 
            staticStatusLabel.AutoSize = true;
            staticStatusLabel.Location = new System.Drawing.Point(28, 105);
            staticStatusLabel.Name = "staticStatusLabel";
            staticStatusLabel.Size = new System.Drawing.Size(42, 15);
            staticStatusLabel.TabIndex = 2;
            staticStatusLabel.Text = "Status:";
            // 
            // dynamicStatusLabel
            // 
            dynamicStatusLabel.AutoSize = true;
            dynamicStatusLabel.Location = new System.Drawing.Point(79, 105);
            dynamicStatusLabel.Name = "dynamicStatusLabel";
            dynamicStatusLabel.Size = new System.Drawing.Size(0, 15);
            dynamicStatusLabel.TabIndex = 3;
            // 
            // mainLabel
            // 
            mainLabel.AutoSize = true;
            mainLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            mainLabel.Location = new System.Drawing.Point(247, 23);
            mainLabel.Name = "mainLabel";
            mainLabel.Size = new System.Drawing.Size(197, 15);
            mainLabel.TabIndex = 4;
            mainLabel.Text = "Downloading Storage DICOM Files";
            // 
            // fileProgressBar
            // 
            fileProgressBar.Location = new System.Drawing.Point(30, 35);
            fileProgressBar.Margin = new Padding(3, 2, 3, 2);
            fileProgressBar.Name = "fileProgressBar";
            fileProgressBar.Size = new System.Drawing.Size(641, 22);
            fileProgressBar.TabIndex = 5;
            // 
            // staticReceivedBytesLabel
            // 
            staticReceivedBytesLabel.AutoSize = true;
            staticReceivedBytesLabel.Location = new System.Drawing.Point(30, 71);
            staticReceivedBytesLabel.Name = "staticReceivedBytesLabel";
            staticReceivedBytesLabel.Size = new System.Drawing.Size(88, 15);
            staticReceivedBytesLabel.TabIndex = 6;
            staticReceivedBytesLabel.Text = "Received Bytes:";
            // 
            // staticTotalBytesLabel
            // 
            staticTotalBytesLabel.AutoSize = true;
            staticTotalBytesLabel.Location = new System.Drawing.Point(30, 94);
            staticTotalBytesLabel.Name = "staticTotalBytesLabel";
            staticTotalBytesLabel.Size = new System.Drawing.Size(67, 15);
            staticTotalBytesLabel.TabIndex = 7;
            staticTotalBytesLabel.Text = "Total Bytes:";
            // 
            // staticSpeedLabel
            // 
            staticSpeedLabel.AutoSize = true;
            staticSpeedLabel.Location = new System.Drawing.Point(30, 117);
            staticSpeedLabel.Name = "staticSpeedLabel";
            staticSpeedLabel.Size = new System.Drawing.Size(116, 15);
            staticSpeedLabel.TabIndex = 8;
            staticSpeedLabel.Text = "Downloading Speed:";
            // 
            // dynamicReceivedBytesLabel
            // 
            dynamicReceivedBytesLabel.AutoSize = true;
            dynamicReceivedBytesLabel.Location = new System.Drawing.Point(174, 71);
            dynamicReceivedBytesLabel.Name = "dynamicReceivedBytesLabel";
            dynamicReceivedBytesLabel.Size = new System.Drawing.Size(0, 15);
            dynamicReceivedBytesLabel.TabIndex = 9;
            // 
            // dynamicTotalBytesLabel
            // 
            dynamicTotalBytesLabel.AutoSize = true;
            dynamicTotalBytesLabel.Location = new System.Drawing.Point(174, 94);
            dynamicTotalBytesLabel.Name = "dynamicTotalBytesLabel";
            dynamicTotalBytesLabel.Size = new System.Drawing.Size(0, 15);
            dynamicTotalBytesLabel.TabIndex = 10;
            // 
            // dynamicSpeedLabel
            // 
            dynamicSpeedLabel.AutoSize = true;
            dynamicSpeedLabel.Location = new System.Drawing.Point(174, 117);
            dynamicSpeedLabel.Name = "dynamicSpeedLabel";
            dynamicSpeedLabel.Size = new System.Drawing.Size(0, 15);
            dynamicSpeedLabel.TabIndex = 11;
            // 
            // startBtn
            // 
            startBtn.Location = new System.Drawing.Point(161, 158);
            startBtn.Margin = new Padding(3, 2, 3, 2);
            startBtn.Name = "startBtn";
            startBtn.Size = new System.Drawing.Size(137, 26);
            startBtn.TabIndex = 1;
            startBtn.Text = "Start";
            startBtn.UseVisualStyleBackColor = true;
            startBtn.Click += startBtn_Click;
            // 
            // generalGroupBox
            // 
            generalGroupBox.Controls.Add(skipErrorsBox);
            generalGroupBox.Controls.Add(ignorePreviousStateBox);
            generalGroupBox.Controls.Add(totalProgressBar);
            generalGroupBox.Controls.Add(closeBtn);
            generalGroupBox.Controls.Add(startBtn);
            generalGroupBox.Controls.Add(staticStatusLabel);
            generalGroupBox.Controls.Add(dynamicStatusLabel);
            generalGroupBox.Controls.Add(mainLabel);
            generalGroupBox.Location = new System.Drawing.Point(10, 9);
            generalGroupBox.Margin = new Padding(3, 2, 3, 2);
            generalGroupBox.Name = "generalGroupBox";
            generalGroupBox.Padding = new Padding(3, 2, 3, 2);
            generalGroupBox.Size = new System.Drawing.Size(698, 203);
            generalGroupBox.TabIndex = 14;
            generalGroupBox.TabStop = false;
            generalGroupBox.Text = "Downloading Process";
            // 
            // ignorePreviousStateBox
            // 
            ignorePreviousStateBox.AutoSize = true;
            ignorePreviousStateBox.Location = new System.Drawing.Point(477, 125);
            ignorePreviousStateBox.Name = "ignorePreviousStateBox";
            ignorePreviousStateBox.Size = new System.Drawing.Size(192, 19);
            ignorePreviousStateBox.TabIndex = 14;
            ignorePreviousStateBox.Text = "Ignore previous download state";
            ignorePreviousStateBox.UseVisualStyleBackColor = true;
            // 
            // downloadFileGroupBox
            // 
            downloadFileGroupBox.Controls.Add(fileProgressBar);
            downloadFileGroupBox.Controls.Add(staticReceivedBytesLabel);
            downloadFileGroupBox.Controls.Add(dynamicSpeedLabel);
            downloadFileGroupBox.Controls.Add(staticTotalBytesLabel);
            downloadFileGroupBox.Controls.Add(dynamicTotalBytesLabel);
            downloadFileGroupBox.Controls.Add(staticSpeedLabel);
            downloadFileGroupBox.Controls.Add(dynamicReceivedBytesLabel);
            downloadFileGroupBox.Location = new System.Drawing.Point(10, 225);
            downloadFileGroupBox.Margin = new Padding(3, 2, 3, 2);
            downloadFileGroupBox.Name = "downloadFileGroupBox";
            downloadFileGroupBox.Padding = new Padding(3, 2, 3, 2);
            downloadFileGroupBox.Size = new System.Drawing.Size(698, 143);
            downloadFileGroupBox.TabIndex = 15;
            downloadFileGroupBox.TabStop = false;
            downloadFileGroupBox.Text = "Downloading File Progress";
            // 
            // skipErrorsBox
            // 
            skipErrorsBox.AutoSize = true;
            skipErrorsBox.Location = new System.Drawing.Point(363, 125);
            skipErrorsBox.Name = "skipErrorsBox";
            skipErrorsBox.Size = new System.Drawing.Size(81, 19);
            skipErrorsBox.TabIndex = 15;
            skipErrorsBox.Text = "Skip errors";
            skipErrorsBox.UseVisualStyleBackColor = true;
            // 
            // DownloadingProgressForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(720, 382);
            Controls.Add(downloadFileGroupBox);
            Controls.Add(generalGroupBox);
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            Margin = new Padding(3, 2, 3, 2);
            Name = "DownloadingProgressForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Download files";
            generalGroupBox.ResumeLayout(false);
            generalGroupBox.PerformLayout();
            downloadFileGroupBox.ResumeLayout(false);
            downloadFileGroupBox.PerformLayout();
            ResumeLayout(false);
    }
    #endregion
}
