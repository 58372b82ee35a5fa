using System.ComponentModel;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Services;

/// <summary>
/// Polls the scan folder, including subfolders, every 15 seconds and uploads each PDF it can parse.
/// A file is deleted only after a successful upload.
/// </summary>
public class PdfReportsUploaderWorker : BackgroundWorker
{
    static string StateDescription_StorageUpload = "Storage Upload";

    static PdfReportsUploaderWorker? _instance = null;
    public static PdfReportsUploaderWorker Instance
    {
        get
        {
            if(_instance == null)
            {
                _instance = new PdfReportsUploaderWorker();
            }
            return _instance!;
        }
    }

    public static TimeSpan CheckFrequency => TimeSpan.FromSeconds(15);

    private PdfReportsUploaderWorker()
    {
        WorkerSupportsCancellation = true;
    }

    public event CollectionChangeEventHandler? OnUploadingSuccess;
    public event CollectionChangeEventHandler? OnUploadingError;

    protected override async void OnDoWork(DoWorkEventArgs e)
    {
        while (!e.Cancel)
        {
            // A missing folder ends the loop, and with it the worker, rather than waiting for the
            // folder to appear.
            if (!Directory.Exists(Settings.Default.PdfReports_ScanFolder))
            {
                break;
            }

            var pdfFiles = Directory.GetFiles(Settings.Default.PdfReports_ScanFolder, "*.pdf", SearchOption.AllDirectories);
            foreach (var pdfFile in pdfFiles)
            {
                var studyReport = StudyReportPdfFile.FromFile(pdfFile);
                // Unparsed and failed files stay in the folder and are tried again on every pass.
                if (studyReport == null) continue;

                try
                {
                    var apiResult = await ApiService.UploadStudyPdfReport(studyReport.FileReference, studyReport.PatientId, studyReport.StudyDate)!;

                    if (!apiResult.Success)
                    {
                        if (apiResult.StatusCode == 404)
                        {
                            throw new Exception("Study Not Found");
                        }
                        throw new Exception(apiResult.Message);
                    }

                    studyReport.StudyInstanceUid = ((StudyPdfReportUploadResponse) apiResult.Data!).StudyInstanceUid;
                    studyReport.State = StudyReportPdfFile.FileState.Finished;
                    studyReport.StateDescription = StateDescription_StorageUpload;
                    
                    // Success is raised before the delete. If the delete throws, the same report
                    // is then marked Error and raised again as a failure.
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

            Thread.Sleep(CheckFrequency);
        }
    }
}
