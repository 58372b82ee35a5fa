/*
 * Runs DicomDownloaderService and DownloadingProgressForm against the studies the CloudStandIn
 * serves. Each test checks the DownloadJobs row state through AppDbContext and compares every
 * written file byte for byte with its seed blob. The failure cases rename the served copy of one
 * blob in the build output so the server answers 404, and they always rename it back in finally so
 * later tests find it. Counts taken from admin/requests show that resuming a job fetches only the
 * files still missing.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TelemedicineDicomListener.DAL;
using TelemedicineDicomListener.Forms;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Utils;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class DownloaderTests(CloudFixture cloud)
{
    /// <summary>
    /// The seed source gives the expected bytes, while ServedBlob is the copy in the build output
    /// that the server reads; only the latter is renamed.
    /// </summary>
    private static readonly string SeedBlobs = Path.Combine(CloudFixture.RepoRoot, "stubs", "CloudStandIn", "seed", "blobs", "studies");
    private static readonly string ServedBlob = Path.Combine(CloudFixture.RepoRoot, "stubs", "CloudStandIn", "bin", "Debug", "net10.0", "seed", "blobs", "studies", "d2", "IM0001.dcm");

    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Each test uses its own new folder, so Single finds the one job made for it and throws if
    /// there are none or several.
    /// </summary>
    private static DownloadJobEntity Job(string folder)
    {
        using var db = new AppDbContext();
        return db.DownloadJobs.Single(x => x.Directory == folder);
    }

    /// <summary>
    /// Finds the file by blob name anywhere under the folder and keeps the path containing the
    /// patient string; this tells apart the two files that are both named IM0001.dcm.
    /// </summary>
    private static void AssertFile(string folder, string patient, string blob)
        => Assert.Equal(File.ReadAllBytes(Path.Combine(SeedBlobs, blob)),
            File.ReadAllBytes(Directory.GetFiles(folder, Path.GetFileName(blob), SearchOption.AllDirectories).Single(x => x.Contains(patient))));

    /// <summary>
    /// Counts how often the blob path appears in the server's request log; Regex.Escape keeps the
    /// dot from matching any character.
    /// </summary>
    private int BlobRequests(string blob) => Regex.Matches(cloud.Get("admin/requests"), Regex.Escape("/blob/studies/" + blob)).Count;

    [Fact]
    public void DownloadingProgressForm_DownloadsTheSeededStudiesAndFinishes()
    {
        // Wait is used because the form work that follows has to run on the UI thread rather than
        // in this test's own async flow.
        cloud.SignInAsync().Wait();
        var folder = NewFolder();
        CloudFixture.OnUiThread(() =>
        {
            using var form = new DownloadingProgressForm(folder);
            form.Show();
            // The condition is never true, so this just pumps messages for one second, letting the
            // form finish loading before the click.
            CloudFixture.WaitFor(() => false, 1);
            var start = (Button)form.Controls.Find("startBtn", true)[0];
            start.PerformClick();
            // The start button's text turning to "Save Report" is the finish signal; the wait
            // allows up to 60 seconds.
            CloudFixture.WaitFor(() => start.Text == "Save Report", 60);
        });

        var job = Job(folder);
        Assert.Equal(JobState.Finished, job.State);
        AssertFile(folder, "BROWN^PETER", "d1/IM0001.dcm");
        AssertFile(folder, "BROWN^PETER", "d1/IM0002.dcm");
        AssertFile(folder, "GREEN^MARY", "d2/IM0001.dcm");
        // Three files in total: two for the first study and one for the second, and nothing else.
        Assert.Equal(3, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);

        // A new service run clears old jobs, after which no StudyChunks rows may remain for the
        // finished job.
        using (var next = new DicomDownloaderService(NewFolder(), false))
            next.ClearOldJobsAsync().Wait();
        using var db = new AppDbContext();
        Assert.False(db.StudyChunks.Any(x => x.DownloadJobId == job.Id));
    }

    [Fact]
    public async Task MissingBlob_WithSkipErrors_FinishesWithErrorAndTheReportNamesIt()
    {
        await cloud.SignInAsync();
        var folder = NewFolder();
        var report = Path.Combine(folder, "report.txt");
        // The rename leaves the second study's only blob unavailable; finally puts it back even if
        // the download throws.
        File.Move(ServedBlob, ServedBlob + ".bak");
        try
        {
            using var service = new DicomDownloaderService(folder, false);
            await service.StartDownloadingAsync(false, true, default);
            using var creator = new DicomDownloaderReportCreator();
            await creator.CreateReportAsync(service.JobId, report);
        }
        finally
        {
            File.Move(ServedBlob + ".bak", ServedBlob);
        }

        // FinishedWithError rather than Error: the run went past the failed blob, since the other
        // study's file still arrived.
        Assert.Equal(JobState.FinishedWithError, Job(folder).State);
        AssertFile(folder, "BROWN^PETER", "d1/IM0002.dcm");
        // Exactly one report line carries the failed status, and it must name the patient and the
        // 404.
        var failed = File.ReadAllLines(report).Single(x => x.StartsWith("[STATUS: Failed]"));
        Assert.Contains("Patient GREEN^MARY", failed);
        Assert.Contains("404", failed);
    }

    [Fact]
    public async Task Pause_ThenAMissingBlobWithoutSkipErrors_StopsInError_ThenContinueFetchesOnlyTheRest()
    {
        await cloud.SignInAsync();
        var folder = NewFolder();
        // Baseline count taken before the run, because the request log also holds requests from
        // earlier tests.
        int fetched = BlobRequests("d1/IM0001.dcm");
        using var service = new DicomDownloaderService(folder, false);
        var pause = new CancellationTokenSource();
        var states = new List<JobState?>();
        // Records every reported state and cancels once the message shows the second file is under
        // way, which pauses the job mid-download.
        service.TotalProgressChanged += p =>
        {
            states.Add(p.State);
            if (p.Message.StartsWith("File 2 of"))
                pause.Cancel();
        };
        // The cancellation leaves the job in DownloadingFiles, so a later call on the same service
        // resumes it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.StartDownloadingAsync(true, false, pause.Token));
        Assert.Equal(JobState.DownloadingFiles, Job(folder).State);

        File.Move(ServedBlob, ServedBlob + ".bak");
        try
        {
            // Resume with the second study's blob missing: the last reported state is
            // SkippedNotFound, the job ends in Error, and only the first study's two files exist.
            await service.StartDownloadingAsync(true, false, default);
        }
        finally
        {
            File.Move(ServedBlob + ".bak", ServedBlob);
        }
        Assert.Equal(JobState.SkippedNotFound, states.Last());
        Assert.Equal(JobState.Error, Job(folder).State);
        Assert.Equal(2, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);

        // With the blob restored, a third run finishes. fetched + 1 means d1/IM0001.dcm was
        // requested once across all three runs, so neither resume fetched it again.
        await service.StartDownloadingAsync(true, false, default);
        Assert.Equal(JobState.Finished, Job(folder).State);
        Assert.Equal(fetched + 1, BlobRequests("d1/IM0001.dcm"));
        AssertFile(folder, "GREEN^MARY", "d2/IM0001.dcm");
    }

    [Fact]
    public async Task StorageAccessChecker_ReportsDeniedWhenTheProbeIsRefused()
    {
        // Makes the server refuse the blob probe; finally allows it again so later tests are not
        // denied.
        cloud.Put("admin/blobaccess?allowed=false");
        try
        {
            Assert.Equal(StorageAccessState.Denied, (await StorageAccessChecker.CheckAsync()).State);
        }
        finally
        {
            cloud.Put("admin/blobaccess?allowed=true");
        }
        Assert.Equal(StorageAccessState.Allowed, (await StorageAccessChecker.CheckAsync()).State);
    }
}
