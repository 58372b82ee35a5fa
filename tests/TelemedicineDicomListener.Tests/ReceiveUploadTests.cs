/*
 * Checks the path of an image from arrival to upload. dcmtk tools send to the listener that
 * StartAsync starts; files land in Program.ReceivedDirectoryInfo named by SOP Instance UID and get
 * JSON entries in the queue directory (the journal). UploadWorker uploads them to the cloud
 * fixture, whose admin/uploads endpoint lists each upload's kind, files and hashes. Tests compare
 * hashes of what was sent with what arrived and wait until received files and journal entries are
 * gone. Settings, the listener and the worker are static and shared, so each test resets the
 * settings it depends on.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelemedicineDicomListener.Forms;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Server;
using TelemedicineDicomListener.Services;
using static TelemedicineDicomListener.Models.ReceivedDicomFile;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class ReceiveUploadTests(CloudFixture cloud)
{
    /// <summary>
    /// Fixed Ids: Group becomes the upload exchange group and Destination a secondary title's
    /// auto-exchange destination.
    /// </summary>
    private static readonly Guid Group = Guid.Parse("8a1e2f30-0000-4000-8000-000000000101");
    private static readonly Guid Destination = Guid.Parse("d3571a70-0000-4000-8000-000000000201");

    /// <summary>The listener and the upload worker as MainForm_Load starts them, with the given destination settings.</summary>
    private async Task StartAsync(Guid group = default, Dictionary<string, Settings.SecondaryAeTitle> secondary = null)
    {
        var s = Settings.Default;
        s.DicomListener_Timeout = 100;
        s.ApiUploadExchangeGroupId = group;
        s.ApiSecondaryAeTitles = secondary ?? [];
        s.UploadImportedTimeRestrictionEnabled = false;
        // The listener is reused across tests; a new port is chosen only when it is not already
        // listening, so the saved port always names the running server.
        if (ServerHelper.DicomServer is not { IsListening: true })
            s.DicomListener_Port = CloudFixture.FreePort();
        ServerHelper.StartDicomServer(s.DicomListener_Port, Program.LoggerFactory.CreateLogger("listener"));
        RunUploadWorker();
        await cloud.SignInAsync();
        (await cloud.Http.DeleteAsync("admin/uploads")).EnsureSuccessStatusCode();
    }

    /// <summary>Runs the upload worker on the window's thread, as MainForm_Load does, once a cancelled run has stopped.</summary>
    internal static void RunUploadWorker() => CloudFixture.OnUiThread(() =>
    {
        // A cancelled worker may still be busy; wait until it has either stopped or runs with no
        // cancel pending, then start it only if it stopped, so a running worker is never started
        // twice.
        Assert.True(CloudFixture.WaitFor(() => !UploadWorker.Instance.IsBusy || !UploadWorker.Instance.CancellationPending, 30));
        if (!UploadWorker.Instance.IsBusy)
            UploadWorker.Instance.RunWorkerAsync();
    });

    private static (int Code, string Output) Dcmtk(string tool, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and block the tool.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    private static string Store(string calledAe, params string[] seeds)
        => $"-aec {calledAe} 127.0.0.1 {Settings.Default.DicomListener_Port} " + string.Join(" ", seeds.Select(n => $"\"{CloudFixture.SeedFile(n).FullName}\""));

    /// <summary>Every file the stand-in holds for uploads of the kind: name to sha256.</summary>
    private Dictionary<string, string> Uploaded(string kind)
        => JsonDocument.Parse(cloud.Get("admin/uploads")).RootElement.EnumerateArray()
            .Where(u => u.GetProperty("kind").GetString() == kind)
            .SelectMany(u => u.GetProperty("files").EnumerateArray())
            .ToDictionary(f => f.GetProperty("name").GetString(), f => f.GetProperty("sha256").GetString().ToUpperInvariant());

    private static string[] Journal() => Program.QueueDirectoryInfo.GetFiles("*.json").Select(f => f.FullName).ToArray();

    private static string SopUid(string seed) => ReceivedDicomFile.FromFile(CloudFixture.SeedFile(seed)).SOPInstanceUID;

    /// <summary>
    /// Where the listener writes a received file: the received directory, named by its SOP Instance
    /// UID.
    /// </summary>
    private static FileInfo Received(string seed) => new(Path.Combine(Program.ReceivedDirectoryInfo.FullName, SopUid(seed) + ".dcm"));

    /// <summary>MainForm.ImportDicomFile, as Manual Upload > Upload File / Upload Folder call it for each file.</summary>
    private static ReceivedDicomFile Import(string path)
        => (ReceivedDicomFile)typeof(MainForm).GetMethod("ImportDicomFile", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [path]);

    private static string CopySeeds(params string[] seeds)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var seed in seeds)
            File.Copy(CloudFixture.SeedFile(seed).FullName, Path.Combine(dir, seed));
        return dir;
    }

    [Fact]
    public async Task Listener_AcceptsEchoAndStoresThenUploadsToPersonalStorage()
    {
        await StartAsync();
        Assert.Equal(0, Dcmtk("echoscu", $"-aec {Settings.Default.DicomListener_AeTitle} 127.0.0.1 {Settings.Default.DicomListener_Port}").Code);
        var wrong = Dcmtk("echoscu", $"-aec WRONG_AE 127.0.0.1 {Settings.Default.DicomListener_Port}");
        Assert.NotEqual(0, wrong.Code);
        Assert.Contains("Called AE Title Not Recognized", wrong.Output);

        string[] seeds = ["s1_1.dcm", "s1_2.dcm", "s2_1.dcm", "s2_2.dcm"];
        // Four files of two studies in one association.
        var stored = Dcmtk("storescu", Store(Settings.Default.DicomListener_AeTitle, seeds));
        Assert.True(stored.Code == 0, stored.Output);
        var hashes = new Dictionary<string, string>();
        foreach (var seed in seeds)
        {
            var file = Received(seed);
            Assert.Equal(0, Dcmtk("dcmdump", $"\"{file.FullName}\"").Code);
            Assert.Equal(SopUid(seed), ReceivedDicomFile.FromFile(file).SOPInstanceUID);
            hashes[file.Name] = CloudFixture.Sha256(file);
        }

        Assert.True(CloudFixture.WaitFor(() => Uploaded("personal").Count == 4, 30));
        Assert.Equal(hashes.OrderBy(h => h.Key), Uploaded("personal").OrderBy(h => h.Key));
        // After upload the received files are deleted and their journal entries removed.
        Assert.True(CloudFixture.WaitFor(() => seeds.All(s => !Received(s).Exists) && Journal().Length == 0));

        // The worker runs on between passes until it is cancelled, then stops.
        CloudFixture.OnUiThread(() =>
        {
            // DoEvents runs pending callbacks on this thread before IsBusy is read.
            Application.DoEvents();
            Assert.True(UploadWorker.Instance.IsBusy);
            UploadWorker.Instance.CancelAsync();
            Assert.True(CloudFixture.WaitFor(() => !UploadWorker.Instance.IsBusy, 30));
        });
    }

    [Fact]
    public async Task Listener_SendsToTheChosenGroupAndASecondaryTitlesDestinations()
    {
        // The primary title uploads to Group; TELEMED_X is a secondary title that auto-exchanges
        // to Destination.
        await StartAsync(Group, new() { ["TELEMED_X"] = new() { IsAutoExchangeEnabled = true, AutoExchangeDestinations = [Destination] } });
        Assert.Equal(0, Dcmtk("storescu", Store(Settings.Default.DicomListener_AeTitle, "s1_1.dcm")).Code);
        Assert.Equal(0, Dcmtk("storescu", Store("TELEMED_X", "s2_1.dcm", "s2_2.dcm")).Code);

        List<JsonElement> uploads = null;
        // Waits for an exchange upload, a cloudexchangesends record and two cloudexchange files,
        // the two images stored under TELEMED_X.
        Assert.True(CloudFixture.WaitFor(() => (uploads = JsonDocument.Parse(cloud.Get("admin/uploads")).RootElement.EnumerateArray().ToList())
            .Select(u => u.GetProperty("kind").GetString()).Intersect(["exchange", "cloudexchangesends"]).Count() == 2 && Uploaded("cloudexchange").Count == 2, 30));
        var exchange = Assert.Single(uploads, u => u.GetProperty("kind").GetString() == "exchange");
        Assert.Equal(SopUid("s1_1.dcm") + ".dcm", Assert.Single(exchange.GetProperty("files").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(Group.ToString(), exchange.GetProperty("data").GetProperty("exchangeGroupId").GetString());
        Assert.Equal(2, Uploaded("cloudexchange").Count);
        // Every send names the secondary title's destination (two upload passes may split the batch).
        Assert.All(uploads.Where(u => u.GetProperty("kind").GetString() == "cloudexchangesends"), u => Assert.Contains(Destination.ToString(), u.GetProperty("body").ToString()));
        Assert.True(CloudFixture.WaitFor(() => Program.ReceivedDirectoryInfo.GetFiles().Length == 0 && Journal().Length == 0));
    }

    [Fact]
    public async Task Listener_RefusesAndDeletesAFileWithoutStudyInstanceUid()
    {
        await StartAsync();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // A dump holding only SOP Class and SOP Instance UID, with no StudyInstanceUID; dump2dcm
        // turns it into a DICOM file.
        File.WriteAllText(path + ".txt", "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [1.2.826.0.1.3680043.2.1143.77]\n");
        Assert.Equal(0, Dcmtk("dump2dcm", $"\"{path}.txt\" \"{path}.dcm\"").Code);
        // storescu exits non-zero because the listener refuses the store, and nothing may be kept
        // or journaled.
        Assert.NotEqual(0, Dcmtk("storescu", $"-aec {Settings.Default.DicomListener_AeTitle} 127.0.0.1 {Settings.Default.DicomListener_Port} \"{path}.dcm\"").Code);
        Assert.Empty(Program.ReceivedDirectoryInfo.GetFiles());
        Assert.Empty(Journal());
    }

    [Fact]
    public async Task ManualImport_SkipsNonDicomAndWaitsForTheUploadWindow()
    {
        await StartAsync();
        var dir = CopySeeds("s1_1.dcm", "s2_1.dcm");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a DICOM file");
        var s = Settings.Default;
        // The window opens an hour from now, so imported files must wait. For example, at 10:00
        // the window is 11:00 to 12:00.
        s.UploadImportedTimeFrom = DateTime.Now.AddHours(1);
        s.UploadImportedTimeTo = s.UploadImportedTimeFrom.AddHours(1);
        s.UploadImportedTimeRestrictionEnabled = true;

        var files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories).Select(Import).ToList();
        // Exactly one result is null: notes.txt is skipped.
        Assert.Single(files, f => f == null);
        files.RemoveAll(f => f == null);
        Assert.All(files, f => Assert.Equal($"Paused: Until {s.UploadImportedTimeFrom:hh:mm tt} -> Storage", f.StateToString()));
        Assert.Equal(2, Journal().Length);
        // A second with nothing uploaded shows the closed window holds the files back.
        Thread.Sleep(1000);
        Assert.Empty(Uploaded("personal"));

        // Moving the start an hour into the past opens the window, since the end stays an hour
        // after the old start: at 10:00 it becomes 09:00 to 12:00.
        s.UploadImportedTimeFrom = DateTime.Now.AddHours(-1);
        Assert.True(CloudFixture.WaitFor(() => files.All(f => f.State == FileStates.Finished), 30));
        Assert.Equal(files.ToDictionary(f => f.FileReference.Name, f => CloudFixture.Sha256(f.FileReference)).OrderBy(h => h.Key), Uploaded("personal").OrderBy(h => h.Key));
        // Imported originals stay where they were after upload, unlike received files.
        Assert.True(files.All(f => f.FileReference.Exists));
        Assert.Empty(Journal());
    }

    [Fact]
    public async Task Restart_WithAFailureInTheJournal_UploadsNewImages_RetriesItOnRequest_AndClearsANewFailure()
    {
        // No StartAsync here: MainFormTests.Start starts the listener and worker as the
        // application does, after these settings and the journal entry are in place.
        var s = Settings.Default;
        s.DicomListener_Timeout = 100;
        s.ApiUploadExchangeGroupId = default;
        s.ApiSecondaryAeTitles = [];
        s.UploadImportedTimeRestrictionEnabled = false;
        (await cloud.Http.DeleteAsync("admin/uploads")).EnsureSuccessStatusCode();
        // The failure a previous run left in the journal.
        var failed = ReceivedDicomFile.FromFile(Path.Combine(CopySeeds("s2_1.dcm"), "s2_1.dcm"));
        // Saved as Error before startup, as a failed upload of a previous run would be.
        failed.State = FileStates.Error;
        UploadJournal.Save(failed);

        try
        {
            CloudFixture.OnUiThread(() =>
            {
                var form = MainFormTests.Start();
                var failedMenu = MainFormTests.Field<ToolStripMenuItem>(form, "tsmiFailedUploadings");
                // The failed-uploads menu appears once startup restores the Error entry; the
                // form's status is the failure message.
                Assert.True(CloudFixture.WaitFor(() => failedMenu.Visible, 20), MainFormTests.Status(form));
                // The upload worker runs: a new image is uploaded.
                var received = Task.Run(() => Dcmtk("storescu", Store(s.DicomListener_AeTitle, "s1_1.dcm")));
                Assert.True(CloudFixture.WaitFor(() => Uploaded("personal").ContainsKey(SopUid("s1_1.dcm") + ".dcm"), 30));
                Assert.Equal(0, received.Result.Code);

                MainFormTests.Invoke(form, "OnRetryFailedUploadings_Click");
                Assert.False(failedMenu.Visible);
                // Retry uploads the restored file under its own name and clears its journal entry.
                Assert.True(CloudFixture.WaitFor(() => Uploaded("personal").ContainsKey("s2_1.dcm") && Journal().Length == 0, 30));

                // An expired token: the 401 signs in again with the saved password, and the upload worker stopped for it runs again.
                cloud.Http.PostAsync("admin/tokens/revoke", null).Result.EnsureSuccessStatusCode();
                var again = Task.Run(() => Dcmtk("storescu", Store(s.DicomListener_AeTitle, "s1_2.dcm")));
                Assert.True(CloudFixture.WaitFor(() => Uploaded("personal").ContainsKey(SopUid("s1_2.dcm") + ".dcm") && Journal().Length == 0, 60));
                Assert.Equal(0, again.Result.Code);

                // Signed out with a password that no longer works: a new image fails until Clear drops it.
                s.SetApiPassword("wrong");
                cloud.Http.PostAsync("admin/tokens/revoke", null).Result.EnsureSuccessStatusCode();
                // With the saved password wrong, signing in again fails, so this image ends in
                // Error and its journal entry stays.
                var store = Task.Run(() => Dcmtk("storescu", Store(s.DicomListener_AeTitle, "s2_2.dcm")));
                Assert.True(CloudFixture.WaitFor(() => failedMenu.Visible, 30));
                Assert.Equal(0, store.Result.Code);
                Assert.Single(Journal());
                MainFormTests.Invoke(form, "OnClearFailedUploadings_Click");
                Assert.False(failedMenu.Visible);
                // Clear removes the Error items from the list along with their journal entries.
                Assert.DoesNotContain(MainFormTests.Field<ListView>(form, "listView1").Items.Cast<ListViewItem>(), i => (i.Tag as ReceivedDicomFile)?.State == FileStates.Error);
                Assert.Empty(Journal());
                // The received file left by the failure is deleted so later tests start with an
                // empty received directory.
                Array.ForEach(Program.ReceivedDirectoryInfo.GetFiles(), f => f.Delete());
                MainFormTests.Exit(form);
            });
        }
        finally
        {
            // Restores the shared password, hub connection state and sign-in for later tests, even
            // after a failed assertion.
            s.SetApiPassword(CloudFixture.Password);
            await SignalrPacsClient.StopAsync();
            await cloud.SignInAsync();
        }
    }

    [Fact]
    public async Task RestorePending_UploadsWhatThePreviousRunLeftQueued()
    {
        await StartAsync();
        var dir = CopySeeds("s1_1.dcm", "s2_1.dcm");
        // Paths are sorted before zipping, so s1_1 is journaled as Received and s2_1 as Imported.
        foreach (var (path, state) in Directory.GetFiles(dir).OrderBy(p => p).Zip([FileStates.Received, FileStates.Imported], (p, st) => (p, st)))
        {
            var file = ReceivedDicomFile.FromFile(path);
            file.State = state;
            UploadJournal.Save(file);
        }

        UploadWorker.Instance.RestorePending();
        Assert.True(CloudFixture.WaitFor(() => Uploaded("personal").Count == 2, 30));
        Assert.True(CloudFixture.WaitFor(() => Journal().Length == 0));
        // Only the imported original remains: the received copy was deleted after upload, the
        // imported one was kept.
        Assert.Equal([Path.Combine(dir, "s2_1.dcm")], Directory.GetFiles(dir));
    }

    [Fact]
    public void JournalRestore_StopsAFileThatInterruptedTwoUploadsAndDropsMissingFiles()
    {
        var dir = CopySeeds("s1_1.dcm", "s1_2.dcm");
        // crashing is marked in flight as if an upload began and the process died; gone is
        // journaled and then its file deleted.
        var crashing = ReceivedDicomFile.FromFile(Path.Combine(dir, "s1_1.dcm"));
        crashing.State = FileStates.Received;
        UploadJournal.MarkInFlight([crashing]);
        var gone = ReceivedDicomFile.FromFile(Path.Combine(dir, "s1_2.dcm"));
        UploadJournal.Save(gone);
        File.Delete(gone.FileReference.FullName);

        // Restore drops the entry whose file is missing, so only crashing comes back and one
        // journal file remains.
        var first = Assert.Single(UploadJournal.Restore());
        Assert.Equal(FileStates.Received, first.State);
        // One interrupted upload only marks the file suspect; it stays Received, and restoring
        // again keeps it so.
        Assert.True(UploadJournal.IsSuspect(first));
        Assert.Single(Journal());
        Assert.Equal(FileStates.Received, Assert.Single(UploadJournal.Restore()).State);

        // A second interruption exceeds the limit: the file comes back as Error with
        // CrashLimitMessage, and Remove deletes its entry.
        UploadJournal.MarkInFlight([first]);
        var second = Assert.Single(UploadJournal.Restore());
        Assert.Equal(FileStates.Error, second.State);
        Assert.Equal(UploadJournal.CrashLimitMessage, second.StateDescription);
        UploadJournal.Remove(second);
        Assert.Empty(Journal());
    }
}
