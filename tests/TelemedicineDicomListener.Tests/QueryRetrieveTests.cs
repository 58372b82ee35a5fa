/*
 * Drives the listener's own query/retrieve SCP, PacsScpServer, from outside with dcmtk
 * command-line tools. Configure signs in, writes the SCP's AE title and a fresh port into
 * Settings, replaces every query server with a single VIEWER entry, and restarts the SCP. Retrieve
 * also runs storescp as VIEWER, so files pushed for C-MOVE or C-GET land in a temp directory and
 * are compared with the seed files by their dumped datasets. The port sits in a static field that
 * Configure sets before each use.
 */
using System.Diagnostics;
using TelemedicineDicomListener.Pacs;
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class QueryRetrieveTests(CloudFixture cloud)
{
    /// <summary>
    /// Scp is the title the SCP answers to; Viewer is both the calling title of every tool and the
    /// only configured query server.
    /// </summary>
    const string Scp = "TELEMED_QR", Viewer = "VIEWER", Study1 = "2.25.180390130404947896868665674720502637356";
    static int _port;

    /// <summary>Saves the SCP's title and a fresh port, one query server (VIEWER at storePort), and starts the SCP.</summary>
    async Task Configure(int storePort)
    {
        await cloud.SignInAsync();
        var s = Settings.Default;
        s.PACSScpAETitle = Scp;
        s.PACSScpPort = _port = CloudFixture.FreePort();
        foreach (var id in s.QueryServers.Keys)
            s.DeleteQueryServer(id);
        // The single query server: VIEWER at storePort, where storescp listens during Retrieve, so
        // pushes from the SCP reach it.
        s.SaveQueryServer(new Settings.PacsServer { Id = Guid.NewGuid(), Name = "Viewer", CalledAe = Viewer, CallingAe = Scp, Domain = "127.0.0.1", Port = storePort });
        // Stop, refresh, start, so the running server is replaced by one that reads the new title
        // and port.
        PacsScpServer.StopServer();
        PacsScpServer.RefreshConfiguration();
        PacsScpServer.StartServer();
    }

    static string Run(string tool, string args, int seconds = 60)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Both streams are read asynchronously so a full pipe cannot block the tool; on timeout
        // the tool is killed and whatever it wrote is still returned.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(seconds * 1000))
            p.Kill();
        return output.Result + error.Result;
    }

    static Process StoreScp(int port, string dir)
        => Process.Start(new ProcessStartInfo("storescp", $"-aet {Viewer} -od \"{dir}\" {port}") { UseShellExecute = false });

    static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qr-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Keeps only dcmdump element lines outside group 0002, so two files compare equal when their
    /// datasets match even if their file meta headers differ.
    /// </summary>
    static string Dataset(string file) => string.Join("\n", Run("dcmdump", $"\"{file}\"").Split('\n').Where(l => l.StartsWith("(") && !l.StartsWith("(0002")));

    /// <summary>Runs a retrieve tool while storescp listens at the configured VIEWER address; returns its output and the files that arrived.</summary>
    async Task<(string output, string[] files)> Retrieve(string tool, string args)
    {
        int storePort = CloudFixture.FreePort();
        await Configure(storePort);
        var dir = NewDir();
        using var storescp = StoreScp(storePort, dir);
        try
        {
            // Study-root (-S) retrieve of Study1 at STUDY level from the SCP on its configured
            // port, calling as VIEWER.
            var output = Run(tool, $"-v -d -S -aet {Viewer} -aec {Scp} {args} 127.0.0.1 {_port} -k QueryRetrieveLevel=STUDY -k StudyInstanceUID={Study1}");
            // Waits up to 10 seconds for both files of the study; the caller checks the count.
            CloudFixture.WaitFor(() => Directory.GetFiles(dir).Length >= 2, 10);
            return (output, Directory.GetFiles(dir));
        }
        finally
        {
            storescp.Kill();
        }
    }

    static void AssertStudy1Arrived(string[] files)
    {
        Assert.Equal(2, files.Length);
        // Compared as sorted lists of dumps, so arrival order and file names do not matter.
        var sent = new[] { "s1_1.dcm", "s1_2.dcm" }.Select(n => Dataset(CloudFixture.SeedFile(n).FullName)).OrderBy(d => d);
        Assert.Equal(sent, files.Select(Dataset).OrderBy(d => d));
    }

    [Fact]
    public async Task FindScu_GetsTheStudiesMatchingNameAndDates()
    {
        await Configure(CloudFixture.FreePort());
        string Find(string keys) => Run("findscu", $"-v -S -aet {Viewer} -aec {Scp} 127.0.0.1 {_port} -k QueryRetrieveLevel=STUDY -k PatientID -k StudyInstanceUID {keys}");
        // Asserts that one patient ID appears and the other does not; each StudyDate range is open
        // at one end so the two seeded studies fall on opposite sides.
        static void Only(string found, string yes, string no) { Assert.Contains(yes, found); Assert.DoesNotContain(no, found); }
        var found = Find("-k PatientName=DOE* -k StudyDate=20240101-20240331");
        Only(found, "PID001", "PID002");
        Assert.Contains(Study1, found);
        Only(Find("-k StudyDate=20240401-"), "PID002", "PID001");
        Only(Find("-k StudyDate=-20240331"), "PID001", "PID002");
    }

    [Fact]
    public async Task MoveScu_PushesTheStudysFilesToTheNamedQueryServer()
    {
        var (output, files) = await Retrieve("movescu", $"-aem {Viewer}");
        AssertStudy1Arrived(files);
        Assert.Contains("Pending", output);
        Assert.Matches(@"Completed Suboperations *: 1", output);
    }

    [Fact]
    public async Task GetScu_IsAnsweredByPushingToTheCallersConfiguredAddress()
    {
        // getscu's own -od directory only absorbs anything sent back to it; the files are expected
        // at storescp, because the SCP answers C-GET by pushing to VIEWER's configured address.
        var (output, files) = await Retrieve("getscu", $"-od \"{NewDir()}\"");
        AssertStudy1Arrived(files);
        Assert.Matches(@"Completed Suboperations *: 1", output);
    }

    [Fact]
    public async Task UnknownCallingAe_WrongCalledAe_AndUnknownDestination_AreRefused()
    {
        await Configure(CloudFixture.FreePort());
        Assert.Contains("Calling AE Title Not Recognized", Run("echoscu", $"-aet STRANGER -aec {Scp} 127.0.0.1 {_port}"));
        Assert.Contains("Called AE Title Not Recognized", Run("echoscu", $"-aet {Viewer} -aec OTHER 127.0.0.1 {_port}"));
        // NOWHERE is not a configured query server, so the move has no destination.
        var move = Run("movescu", $"-v -S -aet {Viewer} -aec {Scp} -aem NOWHERE 127.0.0.1 {_port} -k QueryRetrieveLevel=STUDY -k StudyInstanceUID={Study1}");
        Assert.Contains("Refused: MoveDestinationUnknown", move);
    }

    [Fact]
    public async Task Echo_FollowsTheTitleAndPortThatRefreshConfigurationReads()
    {
        await Configure(CloudFixture.FreePort());
        string Echo(string title, int port) => Run("echoscu", $"-v -aet {Viewer} -aec {title} 127.0.0.1 {port}");
        Assert.Contains("Echo Response (Success)", Echo(Scp, _port));

        // RefreshConfiguration applies the new title to the running server without a restart, and
        // the old title stops being accepted.
        Settings.Default.PACSScpAETitle = "QR_RENAMED";
        PacsScpServer.RefreshConfiguration();
        Assert.Contains("Echo Response (Success)", Echo("QR_RENAMED", _port));
        Assert.Contains("Called AE Title Not Recognized", Echo(Scp, _port));

        int port = Settings.Default.PACSScpPort = CloudFixture.FreePort();
        PacsScpServer.RefreshConfiguration();
        Assert.Contains("Echo Response (Success)", Echo("QR_RENAMED", port));
        // The old port must no longer answer; echoscu prints an F: line when it fails.
        Assert.Contains("F:", Echo("QR_RENAMED", _port));
    }
}
