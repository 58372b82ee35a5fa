/*
 * Exercises the PDF report uploader worker end to end against the shared cloud fixture. It signs
 * in and seeds a temporary scan folder with two files in the Rep_<id>_final pattern and one that
 * is not. It then points the settings at that folder and collects every success or error event the
 * shared worker raises. The worker is started and cancelled on the fixture's UI thread. Afterwards
 * the test checks which report was matched and removed from the folder, which one failed as not
 * found, and that the oddly named file is untouched.
 */
using System.ComponentModel;
using System.Windows.Forms;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class UpdateAndReportsTests(CloudFixture cloud)
{
    [Fact]
    public async Task PdfReports_UploadKnownPatientsAndReportUnknownOnes()
    {
        await cloud.SignInAsync();
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "reports-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "Rep_PID001_final.pdf"), "%PDF-1.4");
        File.WriteAllText(Path.Combine(folder, "Rep_NOBODY_final.pdf"), "%PDF-1.4");
        File.WriteAllText(Path.Combine(folder, "notes.pdf"), "%PDF-1.4");
        Settings.Default.PdfReports_ScanFolder = folder;
        var done = new List<StudyReportPdfFile>();
        // Success and error events share one list under a lock, because they may arrive off the
        // test thread; the wait below needs one outcome for each patterned file.
        CollectionChangeEventHandler handler = (_, e) => { lock (done) done.Add((StudyReportPdfFile)e.Element); };
        PdfReportsUploaderWorker.Instance.OnUploadingSuccess += handler;
        PdfReportsUploaderWorker.Instance.OnUploadingError += handler;
        try
        {
            CloudFixture.OnUiThread(() =>
            {
                // The worker is one shared instance, so the test waits for any earlier run to
                // finish before starting it again.
                Assert.True(CloudFixture.WaitFor(() => !PdfReportsUploaderWorker.Instance.IsBusy, 30));
                PdfReportsUploaderWorker.Instance.RunWorkerAsync();
                Assert.True(CloudFixture.WaitFor(() => { lock (done) return done.Count >= 2; }, 20));
                // The worker runs on between passes until it is cancelled, then stops.
                Application.DoEvents();
                Assert.True(PdfReportsUploaderWorker.Instance.IsBusy);
                // CancelAsync only requests a stop; the following wait confirms the worker has
                // actually gone idle.
                PdfReportsUploaderWorker.Instance.CancelAsync();
                Assert.True(CloudFixture.WaitFor(() => !PdfReportsUploaderWorker.Instance.IsBusy, 30));
            });
            var finished = done.Single(r => r.PatientId == "PID001");
            Assert.Equal(StudyReportPdfFile.FileState.Finished, finished.State);
            Assert.Equal("2.25.180390130404947896868665674720502637356", finished.StudyInstanceUid);
            Assert.Equal("Study Not Found", done.Single(r => r.PatientId == "NOBODY").StateDescription);
            // Only the matched report leaves the folder, so the unmatched patient's file and the
            // file outside the naming pattern remain, compared in ordinal order.
            Assert.Equal(["Rep_NOBODY_final.pdf", "notes.pdf"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }
        finally
        {
            // The handlers are detached because the shared worker outlives this test and would
            // otherwise keep adding to a finished list.
            PdfReportsUploaderWorker.Instance.OnUploadingSuccess -= handler;
            PdfReportsUploaderWorker.Instance.OnUploadingError -= handler;
            Settings.Default.PdfReports_ScanFolder = "";
        }
    }
}
