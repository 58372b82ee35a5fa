/*
 * Runs a polling loop on a background thread that uploads PDF study reports from a configured
 * folder and its subfolders, one file at a time. Each pass parses every PDF with
 * StudyReportPdfFile.FromFile and skips files that yield null. On success it stores the returned
 * study instance UID, marks the report Finished, raises OnUploadingSuccess and deletes the file.
 * On failure it marks the report Error with the exception message, raises OnUploadingError and
 * keeps the file, so the next pass picks it up again.
 */
using System;
using System.ComponentModel;
using System.IO;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Services
{
    public class PdfReportsUploaderWorker : BackgroundWorker
    {
        public event CollectionChangeEventHandler OnUploadingSuccess;
        public event CollectionChangeEventHandler OnUploadingError;

        private static string StateDescription_StorageUpload = "Storage Upload";

        private static PdfReportsUploaderWorker _instance = null;
        /// <summary>
        /// Creates the single worker on first access.
        /// </summary>
        public static PdfReportsUploaderWorker Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PdfReportsUploaderWorker();
                }
                return _instance;
            }
        }

        private PdfReportsUploaderWorker()
        {
            // Without this, CancelAsync throws InvalidOperationException instead of setting the
            // CancellationPending flag that the loop checks.
            WorkerSupportsCancellation = true;
        }

        public static TimeSpan CheckFrequency => TimeSpan.FromSeconds(15.0);

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            while (!CancellationPending)
            {
                // A missing scan folder ends the worker for good rather than waiting for the
                // folder to appear.
                if (!Directory.Exists(Settings.Default.PdfReports_ScanFolder))
                {
                    break;
                }

                string[] pdfFiles = Directory.GetFiles(Settings.Default.PdfReports_ScanFolder, "*.pdf", SearchOption.AllDirectories);
                foreach (string pdfFile in pdfFiles)
                {
                    var studyReport = StudyReportPdfFile.FromFile(pdfFile);
                    if (studyReport == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Blocks on the async call, so uploads run one after another.
                        var apiResult = ApiService.UploadStudyPdfReport(studyReport.FileReference, studyReport.PatientId, studyReport.StudyDate).GetAwaiter().GetResult();
                        if (!apiResult.Success)
                        {
                            // A 404 becomes "Study Not Found", which is shown as the report's
                            // state description.
                            if (apiResult.StatusCode == 404)
                            {
                                throw new Exception("Study Not Found");
                            }
                            throw new Exception(apiResult.Message);
                        }

                        var study = (StudyPdfReportUploadResponse)apiResult.Data;
                        studyReport.StudyInstanceUid = study.StudyInstanceUid;
                        studyReport.State = StudyReportPdfFile.FileState.Finished;
                        studyReport.StateDescription = StateDescription_StorageUpload;

                        OnUploadingSuccess?.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, studyReport));

                        studyReport.FileReference.Delete();
                    }
                    catch (Exception ex)
                    {
                        studyReport.State = StudyReportPdfFile.FileState.Error;
                        studyReport.StateDescription = ex.Message;

                        OnUploadingError?.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, studyReport));
                    }
                }

                // Cancellation is only seen between passes, so stopping can take up to 15 seconds
                // plus the current pass.
                System.Threading.Thread.Sleep(CheckFrequency);
            }
        }
    }
}
