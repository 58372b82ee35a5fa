/*
 * Shows a borderless progress dialog that downloads an application update and then starts it
 * through Program.ApplicationUpdateService, reporting the outcome through DialogResult. Load runs
 * both steps with one cancellation token, which is shared with the Cancel button and the
 * FormClosed handler. Cancellation gives Cancel. Any other failure is logged and shown to the
 * user, then gives Abort.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace TelemedicineDicomListener.Forms;

public partial class ApplicationUpdateForm : Form
{
    private readonly Uri _downloadUri;
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public ApplicationUpdateForm(Uri downloadUri, bool isMandatory)
    {
        _downloadUri = downloadUri ?? throw new ArgumentNullException(nameof(downloadUri));

        InitializeComponent();

        progressBar1.Value = 0;
        // A mandatory update hides Cancel, so the user cannot skip the update from this dialog.
        btnCancel.Visible = !isMandatory;

        // The token source lives exactly as long as the form, so it is cancelled before it is
        // disposed when the form closes.
        FormClosed += (_, _) => { _cancellationTokenSource.Cancel(); _cancellationTokenSource.Dispose(); };
    }

    private async void ApplicationUpdateForm_Load(object sender, EventArgs e)
    {
        try
        {
            await Program.ApplicationUpdateService.DownloadLatestVersionAsync(
                _downloadUri,
                new ProgressChangedEventHandler((_, progress) =>
                {
                    // Progress can still arrive after the form has closed and been disposed, so
                    // the check keeps the control from being touched then. The clamp keeps Value
                    // inside the bar's range (0–100 by default), so -5 becomes 0 and 120 becomes
                    // 100, because an out-of-range Value would throw.
                    if (IsDisposed == false)
                        progressBar1.Value = Math.Max(progressBar1.Minimum, Math.Min(progressBar1.Maximum, progress.ProgressPercentage));
                }),
                _cancellationTokenSource.Token);

            // Starts only after the whole download has completed, and uses the same token, so
            // Cancel still applies.
            await Program.ApplicationUpdateService.StartUpdatingAsync(_cancellationTokenSource.Token);

            DialogResult = DialogResult.OK;
        }
        catch (OperationCanceledException)
        {
            // Reached when the token is cancelled, either by the Cancel button or by the form
            // closing.
            DialogResult = DialogResult.Cancel;
        }
        catch (Exception exception)
        {
            Log.WriteLineWithDate($"Application update failed: {exception}");

            MessageBox.Show(
                this,
                "The application update could not be downloaded or started.\r\n\r\n" + exception.Message,
                "Application update failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            DialogResult = DialogResult.Abort;
        }
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
        _cancellationTokenSource.Cancel();
        DialogResult = DialogResult.Cancel;
    }
}
