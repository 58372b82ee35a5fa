/*
 * Builds MainForm as start-up would, with a saved account and free ports, and reaches its private
 * controls and click handlers through reflection by name. Start cancels upload workers left over
 * from an earlier test. Exit calls the tray exit handler and then strips this form's handlers from
 * the delegate fields of the workers and ApiService, so each test begins as a fresh process would.
 * Message boxes are answered by a timer that scans the open forms and collects their text for
 * assertions. The update test changes the served application settings and runs a message loop
 * until the program ends. It checks that the installer was downloaded and handed to msiexec
 * through the tools placed first on PATH.
 */
using System.Reflection;
using System.Windows.Forms;
using TelemedicineDicomListener.Forms;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Server;
using TelemedicineDicomListener.Services;

namespace TelemedicineDicomListener.Tests;

/// <summary>
/// The main window as Program.Main opens it, with the account saved by an earlier sign-in.
/// </summary>
[Collection("cloud")]
public class MainFormTests(CloudFixture cloud)
{
    /// <summary>
    /// Response template for admin/applicationsettings: %V, %T and %U are replaced with the
    /// version, the update type number and the download link.
    /// </summary>
    private const string Settings_ = "{\"version\":{\"latestVersion\":\"%V\",\"updateType\":%T,\"isMandatory\":false,\"downloadUrl\":\"%U\"}}";

    /// <summary>
    /// GetField returns null when no private instance field has this name, and the GetValue call
    /// then throws, so renaming a field breaks the test here.
    /// </summary>
    internal static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    /// <summary>
    /// Calls a private handler the way an event would, with the form as sender and empty event
    /// arguments.
    /// </summary>
    internal static void Invoke(MainForm form, string handler) => typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, [form, EventArgs.Empty]);

    internal static MainForm Start()
    {
        // As in a new process: the workers that an earlier start ran are stopped first.
        UploadWorker.Instance.CancelAsync();
        PdfReportsUploaderWorker.Instance.CancelAsync();
        // CancelAsync only requests a stop; waiting up to 30 seconds ensures neither worker is
        // still busy before a new form is made.
        Assert.True(CloudFixture.WaitFor(() => !UploadWorker.Instance.IsBusy && !PdfReportsUploaderWorker.Instance.IsBusy, 30));
        Settings.Default.ApiUsername = CloudFixture.Email;
        Settings.Default.SetApiPassword(CloudFixture.Password);
        // Fresh free ports on every start, so the listeners of successive forms bind to different
        // ports.
        Settings.Default.DicomListener_Port = CloudFixture.FreePort();
        Settings.Default.PACSScpPort = CloudFixture.FreePort();
        var form = new MainForm();
        form.Show();
        return form;
    }

    /// <summary>
    /// Tray Exit, then the closed window's handlers leave the program's singletons (the process would end here).
    /// </summary>
    internal static void Exit(MainForm form)
    {
        // DoEvents processes the messages queued by the exit handler before any handlers are
        // removed.
        Invoke(form, "TrayExit_Click");
        Application.DoEvents();
        // null stands for ApiService's static fields: owner?.GetType() falls back to
        // typeof(ApiService), and GetValue/SetValue with a null target read and write static
        // fields.
        foreach (var owner in new object[] { UploadWorker.Instance, PdfReportsUploaderWorker.Instance, null })
            foreach (var field in (owner?.GetType() ?? typeof(ApiService)).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
            {
                var handlers = (Delegate)field.GetValue(owner);
                // Removes only delegates whose target is this form, so other subscribers stay; an
                // unset field yields null, which ?? [] turns into nothing to remove.
                foreach (var handler in handlers?.GetInvocationList().Where(h => h.Target == form) ?? [])
                    handlers = Delegate.Remove(handlers, handler);
                field.SetValue(owner, handlers);
            }
    }

    /// <summary>
    /// The status bar text, which serves as the sign-in and listening signal.
    /// </summary>
    internal static string Status(MainForm form) => Field<ToolStripStatusLabel>(form, "stripStatusText").Text;

    /// <summary>Answers every message box (Mono's is a form of its own) with the given button while the body runs.</summary>
    private static void AnsweringMessageBoxes(DialogResult answer, Action<List<string>> body)
    {
        var texts = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Boxes are matched by type name because each one is a form. ToList copies the
            // collection first, since setting DialogResult closes the box and changes OpenForms.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
            {
                var fields = box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(string));
                // Records the title plus every private string field, so assertions can match the
                // message text without knowing the field names.
                texts.Add(box.Text + ": " + string.Join(" ", fields.Select(f => f.GetValue(box))));
                box.DialogResult = answer;
            }
        };
        timer.Start();
        // The timer ticks on this thread only while the body pumps messages, e.g. inside WaitFor
        // or a modal box's own loop.
        try { body(texts); }
        finally { timer.Dispose(); }
    }

    [Fact]
    public void Start_SignsInWithTheSavedAccount_ListsDestinations_AndHidesToTheTray()
    {
        CloudFixture.OnUiThread(() =>
        {
            var form = Start();
            // Allows up to 20 seconds for the saved-account sign-in and the listener start; the
            // status text becomes the failure message.
            Assert.True(CloudFixture.WaitFor(() => Status(form).StartsWith("Logged in as doctor@example.test. Listening: TELEMED@"), 20), Status(form));
            Assert.EndsWith(":" + Settings.Default.DicomListener_Port, Status(form));
            // The connect item is hidden once the hub connection is up.
            Assert.True(CloudFixture.WaitFor(() => !Field<ToolStripMenuItem>(form, "tsmiSignalrConnect").Visible), "hub not connected");

            // Only items with CheckOnClick are destination choices; the dropdown's other entries
            // are ignored.
            var destinations = Field<ToolStripMenuItem>(form, "tsmiChangeDestination").DropDownItems.OfType<ToolStripMenuItem>().Where(i => i.CheckOnClick).ToList();
            Assert.Equal(["User Storage", "Radiology Group", "Clinic Corporate"], destinations.Select(i => i.Text));
            // Clicking the third choice saves its group id and sets the corporate flag.
            destinations[2].PerformClick();
            Assert.Equal(Guid.Parse("8a1e2f30-0000-4000-8000-000000000102"), Settings.Default.ApiUploadExchangeGroupId);
            Assert.True(Settings.Default.ApiUploadExchangeGroupCorporate);

            // Closing only hides the window to the tray rather than disposing it, as the Visible
            // checks show.
            form.Close();
            Assert.False(form.Visible);
            Invoke(form, "TrayOpen_Click");
            Assert.True(form.Visible);
            Exit(form);
            Assert.True(form.IsDisposed || !form.Visible);
            // Clears the chosen destination so later tests start without one.
            Settings.Default.ApiUploadExchangeGroupId = Guid.Empty;
        });
    }

    [Fact]
    public void History_ClearsFinishedRowsAndOpensTheLogsFolder()
    {
        var log = Path.GetTempFileName();
        // The windows folder goes first on PATH so that explorer and msiexec resolve there, with
        // their command lines logged to the file named by WINDOWS_STANDIN_LOG.
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN_LOG", log);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(CloudFixture.RepoRoot, "stubs", "windows") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        CloudFixture.OnUiThread(() =>
        {
            var form = Start();
            var list = Field<ListView>(form, "listView1");
            // Builds a received file from the seed DICOM in the given state, so the list can hold
            // rows of each kind.
            ReceivedDicomFile Seed(ReceivedDicomFile.FileStates state)
            {
                var file = ReceivedDicomFile.FromFile(CloudFixture.SeedFile("s1_1.dcm").FullName);
                file.State = state;
                return file;
            }
            list.Items.Add(new ListViewItem("done") { Tag = Seed(ReceivedDicomFile.FileStates.Finished) });
            list.Items.Add(new ListViewItem("queued") { Tag = Seed(ReceivedDicomFile.FileStates.Received) });
            list.Items.Add(new ListViewItem("report") { Tag = new StudyReportPdfFile { State = StudyReportPdfFile.FileState.Error } });
            // Clearing keeps only rows still in progress: the finished file and the errored report
            // go, and the received file stays.
            Invoke(form, "OnClearLog_Click");
            Assert.Equal(["queued"], list.Items.Cast<ListViewItem>().Select(i => i.Text));

            Invoke(form, "OpenLogFolder_Click");
            // The open-folder action is confirmed by the logged explorer command naming the logs
            // directory.
            Assert.True(CloudFixture.WaitFor(() => File.ReadAllText(log).Contains("explorer " + Program.LogsDirectoryInfo.FullName)));
            Exit(form);
        });
    }

    [Fact]
    public void Update_OffersANewerMinorVersion_RefusesABadLink_AndAnUpdateTakenEndsTheProgram()
    {
        var log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN_LOG", log);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(CloudFixture.RepoRoot, "stubs", "windows") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        try
        {
            CloudFixture.OnUiThread(() => AnsweringMessageBoxes(DialogResult.Yes, boxes =>
            {
                // A newer version with update type 1 and an ftp link: the prompt appears, but
                // starting the update must be refused over the link.
                cloud.Put("admin/applicationsettings", Settings_.Replace("%V", "99.1.0").Replace("%T", "1").Replace("%U", "ftp://example.test/setup.exe"));
                var form = Start();
                Assert.True(CloudFixture.WaitFor(() => boxes.Any(b => b.Contains("New Light Client version available")), 20), string.Join("|", boxes));
                Assert.Equal("Update 99.1.0 Available", Field<ToolStripMenuItem>(form, "tsmiAppUpdate").Text);
                Invoke(form, "tsmiAppUpdateStart_Click");
                Assert.Contains(boxes, b => b.Contains("link is missing or invalid"));
                Exit(form);

                // A minor update taken from the start-up prompt, then a major one: each ends the program as Program.Main runs it.
                foreach (var type in new[] { "1", "0" })
                {
                    // A download link on the portal, tried with update type 1 and then 0.
                    cloud.Put("admin/applicationsettings", Settings_.Replace("%V", "98.0.0").Replace("%T", type).Replace("%U", "/installer/TelemedicineDicomListener-1.0.0.msi"));
                    // Emptied so the msiexec check sees only this round's launch.
                    File.WriteAllText(log, "");
                    form = Start();
                    var stillRunning = false;
                    // Application.Run pumps until the program calls Application.Exit; if nothing
                    // does within 60 seconds, the watchdog exits instead and sets the flag.
                    using var watchdog = new System.Windows.Forms.Timer { Interval = 60000 };
                    watchdog.Tick += (_, _) => { stillRunning = true; Application.Exit(); };
                    watchdog.Start();
                    Application.Run();
                    // A WindowsFormsSynchronizationContext is installed again after the loop ends,
                    // so awaits in later form code keep resuming on this thread.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    Assert.False(stillRunning, string.Join("|", boxes));
                    // The installer must reach msiexec within 30 seconds, and the copy saved in
                    // the updates folder must match the served file byte for byte.
                    Assert.True(CloudFixture.WaitFor(() => File.ReadAllText(log).Contains("msiexec"), 30), string.Join("|", boxes));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(CloudFixture.RepoRoot, "stubs", "CloudStandIn", "seed", "installer", "TelemedicineDicomListener-1.0.0.msi")),
                        File.ReadAllBytes(Path.Combine(Program.UpdatesDirectoryInfo.FullName, "TelemedicineDicomListener.Setup.msi")));
                    Assert.DoesNotContain(boxes, b => b.Contains("cannot continue"));
                    // MainForm_Load went no further: the query/retrieve server was not started.
                    Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", Settings.Default.PACSScpPort).Dispose());
                }
                // At least one of the two rounds must have shown the required-update prompt.
                Assert.Contains(boxes, b => b.Contains("Required Light Client update"));
            }));
        }
        finally
        {
            // Restores the served settings to the baseline version entry so later tests start from
            // it.
            cloud.Put("admin/applicationsettings", Settings_.Replace("%V", "1.0.0").Replace("%T", "2").Replace("%U", "/installer/TelemedicineDicomListener-1.0.0.msi"));
        }
    }

    [Fact]
    public void StorageDownload_IsRefusedWhileOneRunsAndWhenTheProbeIsDenied()
    {
        try
        {
            CloudFixture.OnUiThread(() => AnsweringMessageBoxes(DialogResult.OK, boxes =>
            {
                using var form = new MainForm();
                // Marks a download as running, so the menu handler must refuse to start another.
                LogicHelper.SetDownloaderRunning(true);
                Invoke(form, "downloadStorageToolStripMenuItem_Click");
                Assert.True(CloudFixture.WaitFor(() => boxes.Any(b => b.Contains("The downloader is already running."))), string.Join("|", boxes));

                LogicHelper.SetDownloaderRunning(false);
                // With the blob probe denied, the handler must show the not-available box instead
                // of starting a download.
                cloud.Put("admin/blobaccess?allowed=false");
                Invoke(form, "downloadStorageToolStripMenuItem_Click");
                Assert.True(CloudFixture.WaitFor(() => boxes.Any(b => b.Contains("Download Not Available")), 20), string.Join("|", boxes));
                // The refused attempt must leave the running flag off.
                Assert.False(LogicHelper.IsDownloaderRunning());
            }));
        }
        finally
        {
            // Reset in finally so that a failed assertion leaves neither the running flag nor the
            // denied probe behind for later tests.
            LogicHelper.SetDownloaderRunning(false);
            cloud.Put("admin/blobaccess?allowed=true");
        }
    }
}
