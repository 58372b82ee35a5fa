/*
 * Runs the archive-facing parts of the listener against a real dcmqrscp process. The fixture
 * starts dcmqrscp on a free port, loads the seed DICOM files into it with storescu, and saves it
 * as a PACS server setting that every test here uses. Direct tests call PacsClient C-FIND and
 * C-GET against it. UI tests drive PacsServerForm and PacsSettingsForm by finding controls by name
 * and answering modal dialogs from a timer. Hub tests need ConnectHub first: they post requests
 * through the cloud fixture's webui endpoints and poll its replies endpoint until an expected
 * reply appears, then always stop the SignalR client.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using FellowOakDicom;
using Microsoft.AspNetCore.SignalR.Client;
using TelemedicineDicomListener.Forms;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services;

namespace TelemedicineDicomListener.Tests;

/// <summary>dcmtk's dcmqrscp as the archive "ARCHIVE" on a free port, loaded with the stand-in's two seed studies and saved as an archive setting.</summary>
public sealed class DcmqrscpFixture : IDisposable
{
    /// <summary>
    /// StudyInstanceUID of the seeded study that the C-GET and hub tests retrieve;
    /// QueryRetrieveTests repeats the same value for its own checks.
    /// </summary>
    public const string Study1 = "2.25.180390130404947896868665674720502637356";
    private readonly Process _process;

    /// <summary>
    /// One archive setting per fixture instance, with fresh Id and VersionId. CalledAe must match
    /// the ARCHIVE entry written into the AETable below, and the hub test checks the Name and Id
    /// that come back in the archive list.
    /// </summary>
    public Settings.PacsServer Server { get; } = new() { Id = Guid.NewGuid(), Name = "Archive", Domain = "127.0.0.1", Port = CloudFixture.FreePort(), CalledAe = "ARCHIVE", CallingAe = "LISTENER", VersionId = Guid.NewGuid() };

    public DcmqrscpFixture()
    {
        // Creates a unique temp directory with a db subdirectory and keeps the parent's path. The
        // config points ARCHIVE's storage area at dir/db, so that subdirectory must exist before
        // dcmqrscp starts.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dcmqrscp-" + Guid.NewGuid().ToString("N"))).CreateSubdirectory("db").Parent.FullName;
        var cfg = Path.Combine(dir, "dcmqrscp.cfg");
        // Minimal dcmqrscp configuration: empty host and vendor tables and one AETable entry for
        // ARCHIVE that is read-write, limited to 10 studies of 1024mb each, and open to any peer.
        File.WriteAllText(cfg, $"NetworkTCPPort = {Server.Port}\nMaxPDUSize = 16384\nMaxAssociations = 16\nHostTable BEGIN\nHostTable END\n" +
            $"VendorTable BEGIN\nVendorTable END\nAETable BEGIN\nARCHIVE {dir}/db RW (10, 1024mb) ANY\nAETable END\n");
        // The handle is kept so Dispose can kill the archive when the test class is done.
        _process = Process.Start(new ProcessStartInfo("dcmqrscp", $"-q -c \"{cfg}\"") { UseShellExecute = false });
        var seed = Directory.GetFiles(Path.Combine(CloudFixture.RepoRoot, "stubs", "CloudStandIn", "seed", "dicom"), "*.dcm");
        // dcmqrscp may not be listening yet right after Process.Start, so storescu is retried
        // until it exits with 0. This both proves the archive is up and loads the seeds; a timeout
        // fails the fixture.
        Assert.True(CloudFixture.WaitFor(() =>
        {
            using var store = Process.Start(new ProcessStartInfo("storescu", $"-q -aec ARCHIVE 127.0.0.1 {Server.Port} " + string.Join(" ", seed)) { UseShellExecute = false });
            store.WaitForExit();
            return store.ExitCode == 0;
        }));
        // Reached only after seeding succeeded, because a failed assertion throws first; the saved
        // settings therefore name only a loaded archive.
        Settings.Default.SavePacsServer(Server);
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; ignoring it
        // lets Dispose still release the handle.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>
/// Joins the cloud collection, so it runs one at a time with the other cloud tests, and gets one
/// DcmqrscpFixture shared by all its tests.
/// </summary>
[Collection("cloud")]
public class PacsTests(CloudFixture cloud, DcmqrscpFixture archive) : IClassFixture<DcmqrscpFixture>
{
    /// <summary>
    /// The port was free when chosen and nothing is started on it, so connections to this server
    /// are expected to fail.
    /// </summary>
    private static Settings.PacsServer ClosedPort() => new() { Domain = "127.0.0.1", Port = CloudFixture.FreePort(), CalledAe = "ARCHIVE", CallingAe = "LISTENER" };

    /// <summary>
    /// Searches nested containers as well; Single throws when the name is missing or repeated,
    /// which fails the test.
    /// </summary>
    private static T C<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    /// <summary>Runs the action on the next modal form of type T that opens (from within its ShowDialog loop).</summary>
    private static void OnDialog<T>(Action<T> action) where T : Form
    {
        // A WinForms timer ticks on the thread running the message loop, so it keeps firing while
        // ShowDialog blocks the caller and can act on the dialog from inside that loop. It must be
        // started before the click that opens the dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Keeps ticking until a visible modal form of type T exists; LastOrDefault takes the
            // one opened most recently.
            if (Application.OpenForms.OfType<T>().LastOrDefault(f => f.Modal && f.Visible) is not { } dialog)
                return;
            // Disposed before the action runs so the action fires once, even if it opens or closes
            // further forms.
            timer.Dispose();
            action(dialog);
        };
        timer.Start();
    }

    [Fact]
    public async Task PacsClient_CFind_PassesOnNoMoreThanTheLimit()
    {
        var found = new List<DicomDataset>();
        // Both seeded studies match the wildcard, so a limit of 1 must stop the callback after the
        // first result.
        await PacsClient.ForPacsServer(archive.Server).CFindRequest(found.Add, patientName: "*", limit: 1);
        Assert.Single(found);
    }

    [Fact]
    public async Task PacsClient_CGet_ServesTheStudyAgainAfterACallerStoppedEarly()
    {
        // The first enumeration breaks after one file, abandoning the retrieve mid-study; the
        // second one on the same client must still deliver the study.
        var client = PacsClient.ForPacsServer(archive.Server);
        await foreach (var file in client.CGetRequest(DcmqrscpFixture.Study1))
            break;
        var files = new List<FileInfo>();
        await foreach (var file in client.CGetRequest(DcmqrscpFixture.Study1))
            files.Add(file);
        // Both files of the study; the first retrieve may still hand over the one it had left.
        Assert.InRange(files.Count, 2, 3);
    }

    [Fact]
    public void PacsServerForm_TestConnection_SucceedsOnTheArchiveAndFailsOnAClosedPort()
    {
        // Forms are created, shown and clicked on the UI thread that CloudFixture.OnUiThread
        // provides.
        CloudFixture.OnUiThread(() =>
        {
            using var form = new PacsServerForm(archive.Server);
            form.Show();
            // The connection test completes asynchronously, so the result label is polled until it
            // shows a result rather than read right after the click.
            string Test()
            {
                var label = C<Label>(form, "lblTestConnectionResult");
                C<Button>(form, "btnTestConnection").PerformClick();
                Assert.True(CloudFixture.WaitFor(() => label.Text.StartsWith("Connection ")));
                return label.Text;
            }
            Assert.Equal("Connection Succeeded", Test());
            // Only the control changes, not the saved setting, so the second result shows the form
            // testing its edited values.
            C<NumericUpDown>(form, "txtPort").Value = ClosedPort().Port;
            Assert.Equal("Connection Failed", Test());
        });
    }

    [Fact]
    public void PacsSettingsForm_AddsEditsAndDeletesArchivesThroughPacsServerForm()
    {
        CloudFixture.OnUiThread(() =>
        {
            using var form = new PacsSettingsForm();
            form.Show();
            var list = C<ListBox>(form, "listBox1");
            // The fixture saved the archive before any test ran, so the list must show it as soon
            // as the form opens.
            Assert.Contains(list.Items.Cast<Settings.PacsServer>(), s => s.Id == archive.Server.Id);

            // Registered before the click, because PerformClick on Add shows PacsServerForm
            // modally and returns only after btnSave closes it.
            OnDialog<PacsServerForm>(d =>
            {
                C<TextBox>(d, "txtName").Text = "Added";
                C<NumericUpDown>(d, "txtPort").Value = 4242;
                C<Button>(d, "btnSave").PerformClick();
            });
            C<Button>(form, "btnAddPacsServer").PerformClick();
            // Looked up in the saved settings, so this also checks that Save persisted the new
            // entry with the edited port.
            var added = Settings.Default.PacsServers.Values.Single(s => s.Name == "Added");
            Assert.Equal(4242, added.Port);

            // The double-click edits the selected entry, so the added one is selected first.
            list.SelectedItem = list.Items.Cast<Settings.PacsServer>().Single(s => s.Id == added.Id);
            OnDialog<PacsServerForm>(d =>
            {
                C<TextBox>(d, "txtName").Text = "Edited";
                C<Button>(d, "btnSave").PerformClick();
            });
            // OnDoubleClick is protected, so reflection raises the list's DoubleClick event as a
            // user's double-click would.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, [EventArgs.Empty]);
            Assert.Equal("Edited", Settings.Default.PacsServers[added.Id].Name);
            // Checks that the list refreshed after the edit, not only the stored settings.
            Assert.Contains(list.Items.Cast<Settings.PacsServer>(), s => s.Name == "Edited");

            list.SelectedItem = list.Items.Cast<Settings.PacsServer>().Single(s => s.Id == added.Id);
            // Delete asks for confirmation in a modal form; setting DialogResult to Yes closes it
            // as if Yes were chosen. Any modal form matches, so the confirmation must be the only
            // dialog that opens.
            OnDialog<Form>(d => d.DialogResult = DialogResult.Yes);
            C<Button>(form, "btnDeletePacsServer").PerformClick();
            Assert.False(Settings.Default.PacsServers.ContainsKey(added.Id));
            Assert.DoesNotContain(list.Items.Cast<Settings.PacsServer>(), s => s.Id == added.Id);
        });
    }

    /// <summary>
    /// Posts the arguments as a JSON array to webui/send for the named hub method; query can widen
    /// the target, as to=all does. .Result blocks, and a non-success status throws.
    /// </summary>
    private void Send(string method, object[] args, string query = "")
        => cloud.Http.PostAsync($"webui/send/{method}{query}", new StringContent(JsonSerializer.Serialize(args), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    /// <summary>The hub's replies to a request (each {method, args}), once one matches done, or when the time is up.</summary>
    private JsonElement[] Replies(Guid requestId, Func<JsonElement, bool> done, int seconds = 20)
    {
        JsonElement[] replies = [];
        // Each poll replaces replies with the whole list so far. WaitFor ends when any reply
        // satisfies done or the seconds run out, and the last list read is returned either way, so
        // done returning false collects everything that arrived in the window.
        CloudFixture.WaitFor(() => (replies = JsonDocument.Parse(cloud.Get($"webui/replies?requestId={requestId}")).RootElement.EnumerateArray().ToArray()).Any(done), seconds);
        return replies;
    }

    private static bool Is(JsonElement reply, string method) => reply.GetProperty("method").GetString() == method;

    /// <summary>Signs in and connects the hub client; returns the connection states it raised.</summary>
    private async Task<List<HubConnectionState>> ConnectHub()
    {
        // Sign-in comes first because Connect takes ApiService's base address and the signed-in
        // user's Id.
        await cloud.SignInAsync();
        var states = new List<HubConnectionState>();
        // State changes may be raised on another thread, hence the lock; the handler is removed
        // once Connect returns, so only the states raised while connecting are recorded.
        Action<HubConnectionState> record = s => { lock (states) states.Add(s); };
        SignalrPacsClient.OnHubConnectionStateChange += record;
        await SignalrPacsClient.Connect(ApiService.GetHttpClientBaseAddress(), ApiService.UserInfo.Id);
        SignalrPacsClient.OnHubConnectionStateChange -= record;
        // Connect returning does not show that the cloud side has mapped the connection to the
        // user, so requests wait until webui/connections reports a mapped one.
        Assert.True(CloudFixture.WaitFor(() => JsonDocument.Parse(cloud.Get("webui/connections")).RootElement.EnumerateArray().Any(c => c.GetProperty("mapped").GetBoolean())));
        return states;
    }

    [Fact]
    public async Task Hub_AnswersListEchoAndFindForItsUserOnly()
    {
        var states = await ConnectHub();
        try
        {
            Assert.Equal([HubConnectionState.Connecting, HubConnectionState.Connected], states);
            var user = CloudFixture.UserId;
            // list, echo and find expect answers; foreign goes to all connections under a random
            // user Id, and unknown names an archive Id that does not exist, so neither may get a
            // reply.
            Guid list = Guid.NewGuid(), echo = Guid.NewGuid(), find = Guid.NewGuid(), foreign = Guid.NewGuid(), unknown = Guid.NewGuid();
            Send("PacsListRequest", [user, list]);
            Send("CEchoRequest", [user, archive.Server.Id, echo]);
            var echoed = Replies(echo, r => Is(r, "CEchoResponse"));
            // The studyDateTime range is meant to match only Study1 of the two seeded studies.
            Send("CFindRequest", [user, archive.Server.Id, find, new { patientName = "*", studyDateTime = new { minimum = new DateTime(2024, 3, 1), maximum = new DateTime(2024, 3, 31) } }]);
            Send("PacsListRequest", [Guid.NewGuid(), foreign], "?to=all");
            Send("CEchoRequest", [user, Guid.NewGuid(), unknown]);

            var archives = Replies(list, r => Is(r, "PacsListResponse")).Single().GetProperty("args")[0];
            Assert.Contains(archives.EnumerateArray(), a => a.GetProperty("id").GetGuid() == archive.Server.Id && a.GetProperty("name").GetString() == "Archive");
            Assert.True(echoed.Single().GetProperty("args")[0].GetBoolean());
            // Reads until the reply whose first argument is null; the result holds each study
            // found and then that null terminator, here two entries.
            var studies = Replies(find, r => r.GetProperty("args")[0].ValueKind == JsonValueKind.Null).Select(r => r.GetProperty("args")[0]).ToArray();
            Assert.Equal(2, studies.Length);
            Assert.Equal(DcmqrscpFixture.Study1, studies[0].GetProperty("studyInstanceUID").GetString());
            Assert.Equal("DOE^JOHN", studies[0].GetProperty("patientName").GetString());
            Assert.Equal(JsonValueKind.Null, studies[1].ValueKind);
            // One-second windows: no reply may arrive for the other user's request or for the
            // unknown archive.
            Assert.Empty(Replies(foreign, _ => false, 1));
            Assert.Empty(Replies(unknown, _ => false, 1));
        }
        finally
        {
            // Always stopped so the next test that connects the client starts disconnected, even
            // after a failed assertion.
            await SignalrPacsClient.StopAsync();
        }
    }

    [Fact]
    public async Task Hub_CGetRequests_RetrieveTheStudyAndUploadItByTheRouteEachNames()
    {
        await ConnectHub();
        try
        {
            // The C-GET routes hand their files to the upload worker, which must be running for
            // the uploads to arrive.
            ReceiveUploadTests.RunUploadWorker();
            // Loads the signed-in user's destinations; the first one is named in the exchange
            // request and later searched for in the send bodies.
            await ApiService.RefreshDestinations();
            var destination = ApiService.Destinations.Keys.First();
            JsonElement[] Uploads() => JsonDocument.Parse(cloud.Get("admin/uploads")).RootElement.EnumerateArray().ToArray();
            // Upload records carry a running number n; only records numbered above the highest
            // seen now count as this test's. DefaultIfEmpty(0) covers an empty list.
            var before = Uploads().Select(u => u.GetProperty("n").GetInt32()).DefaultIfEmpty(0).Max();

            // Each entry is a hub method name followed by its extra arguments, which are appended
            // after user, archive, request Id and study UID.
            object[][] requests = [["CGetStoreRequest"], ["CGetViewRequest"], ["CGetExchangeRequest", new[] { destination }],
                ["CGetExchangeInviteRequest", "invited@example.test"], ["CGetExchangePatientRequest", "patient@example.test", true],
                ["CGetExchangePatientRequest", "newpatient@example.test", false]];
            foreach (var request in requests)
            {
                var requestId = Guid.NewGuid();
                Send((string)request[0], [CloudFixture.UserId, archive.Server.Id, requestId, DcmqrscpFixture.Study1, .. request.Skip(1)]);
                var replies = Replies(requestId, r => Is(r, "CGetResponse"), 30);
                // Each route must reset the caller's timeout twice before its final CGetResponse,
                // whose first argument reports success.
                Assert.Equal(["ResetTimeout", "ResetTimeout", "CGetResponse"], replies.Select(r => r.GetProperty("method").GetString()));
                Assert.True(replies.Last().GetProperty("args")[0].GetBoolean());
            }

            JsonElement[] uploads = [];
            // The kinds the six requests should produce in total, counted as a multiset; order
            // does not matter.
            string[] expected = ["cloudexchange", "cloudexchange", "cloudexchange", "cloudexchange", "cloudexchangeinvitesends", "cloudexchangeinvitesends",
                "cloudexchangepatientsends", "cloudexchangesends", "personal", "viewload", "viewupload", "viewupload"];
            // Other uploads (the queue that an earlier start restored) may come between; each route must have its own.
            bool AllArrived()
            {
                // Keeps uploads newer than before and checks each kind occurs at least as often as
                // in expected; for example, cloudexchangeinvitesends must appear at least twice,
                // and extra uploads are allowed.
                var kinds = (uploads = Uploads().Where(u => u.GetProperty("n").GetInt32() > before).ToArray()).Select(u => u.GetProperty("kind").GetString()).ToList();
                return expected.GroupBy(k => k).All(g => kinds.Count(k => k == g.Key) >= g.Count());
            }
            // On timeout the message lists the kinds that did arrive.
            Assert.True(CloudFixture.WaitFor(AllArrived, 60), string.Join(",", uploads.Select(u => u.GetProperty("kind").GetString())));
            // Joins the bodies of every upload of one kind, so an address or destination found in
            // any of them counts.
            string Body(string kind) => string.Join("|", uploads.Where(u => u.GetProperty("kind").GetString() == kind).Select(u => u.GetProperty("body").ToString()));
            Assert.Contains(destination.ToString(), Body("cloudexchangesends"));
            Assert.Contains("patient@example.test", Body("cloudexchangepatientsends"));
            Assert.Contains("invited@example.test", Body("cloudexchangeinvitesends"));
            Assert.Contains("newpatient@example.test", Body("cloudexchangeinvitesends"));
            // The four exchange routes each uploaded the study's two files (a batch may be split between upload passes).
            Assert.Equal(8, uploads.Where(u => u.GetProperty("kind").GetString() == "cloudexchange").Sum(u => u.GetProperty("files").GetArrayLength()));
        }
        finally
        {
            await SignalrPacsClient.StopAsync();
        }
    }
}
