/*
 * Writes a plain-text report for one download job: a header with the job id and a sentence
 * describing its state, then one line per study chunk of that job. The class opens its own
 * database context in the constructor and releases it through the dispose pattern, so reports must
 * be created before disposal.
 */
using System.Collections.Immutable;
using System.Text;
using Microsoft.EntityFrameworkCore;
using TelemedicineDicomListener.DAL;

namespace TelemedicineDicomListener.Services;

public class DicomDownloaderReportCreator : IDisposable
{
    private AppDbContext? _dbContext;
    private bool _disposed;

    public DicomDownloaderReportCreator()
    {
        _dbContext = new AppDbContext();
    }

    /// <summary>
    /// Gives the header sentence for each job state; a state without an entry here would make the
    /// header lookup throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<JobState, string> StateToText = new Dictionary<JobState, string>
    {
        { JobState.Created, "Job created but hasn't started fetching metadata and downloading files." },
        { JobState.StudyInfoSaved, "Study info saved partially. Some study metadata may not have been downloaded." },
        { JobState.StudyChunksSaved, "Study chunks saved partially. Some chunks of study metadata may not have been downloaded." },
        { JobState.DownloadingFiles, "Downloading files partially. It appears that some files haven't been downloaded." },
        { JobState.Finished, "Job completed successfully." },
        { JobState.FinishedWithError, "Job completed with errors. Some files were not downloaded." },
        { JobState.Error, "A critical error occurred." }
    }.ToImmutableDictionary();

    public async Task CreateReportAsync(Guid jobId, string filePath)
    {
        // The id must belong to a stored job, since the result is used without a null check.
        var job = _dbContext!.DownloadJobs.FirstOrDefault(x => x.Id == jobId);

        var builder = new StringBuilder();

        builder.AppendLine($"Job ID: {job!.Id}. {StateToText[job.State]}");

        // Include loads each chunk's study info because CreateLine reads the patient name from it.
        var chunks = _dbContext.StudyChunks.Where(x => x.StudyInfo.DownloadJobId == jobId).Include(x => x.StudyInfo).ToList();

        foreach (var chunk in chunks)
        {
            builder.AppendLine(CreateLine(chunk));
        }

        await File.WriteAllTextAsync(filePath, builder.ToString(), Encoding.UTF8);
    }

    private string CreateLine(StudyChunkEntity chunk)
    {
        // Only failed chunks get " Error: " and their stored message appended.
        return $"[STATUS: {chunk.DownloadStatus}] ID: {chunk.Id}. Filename: {chunk.Filename}. Patient {chunk.StudyInfo.PatientName}." + (chunk.DownloadStatus == DownloadStatus.Failed ? " Error: " + chunk.DownloadError : string.Empty);
    }

    #region IDisposable implementation

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            // The context is released only on explicit disposal; the finalizer path skips managed
            // objects.
            _dbContext?.Dispose();
            _dbContext = null;
        }

        _disposed = true;
    }

    ~DicomDownloaderReportCreator()
    {
        Dispose(false);
    }

    #endregion
}
