/*
 * Runs one download job in three stages. StartDownloadingAsync picks or creates the job, then
 * saves the study list, the chunk list of each study, and each file. Every stage commits to the
 * database before the next one starts. Progress goes out through TotalProgressChanged via Report
 * and SetState, and per-file progress optionally goes through DownloadFileProgressChanged. The
 * instance owns one context, downloader and logger, which all its methods share and Dispose
 * releases.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Serilog.Core;
using TelemedicineDicomListener.DAL;
using TelemedicineDicomListener.Extensions;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services.Models;
using TelemedicineDicomListener.Services.Models.Downloader;
using TelemedicineDicomListener.Utils;

namespace TelemedicineDicomListener.Services;

/// <summary>
/// Downloads the signed-in user's studies from cloud storage into a folder. The job, its study list, chunk
/// list and each chunk's outcome are kept in the database, so a paused or stopped job continues where it
/// stopped. Total progress: study list 0-10, chunk lists 10-20, files 20-100. The database calls are
/// synchronous: EF Core 3.1's async calls fail under Mono (its ValueTask differs from Mono's).
/// </summary>
public class DicomDownloaderService : IDisposable
{
    /// <summary>
    /// Page size for both the study list and each study's chunk list; it is also the divisor passed
    /// to TotalPages.
    /// </summary>
    private const int PER_PAGE = 30;

    private readonly string _directory;
    /// <summary>
    /// A single context for the instance's lifetime. Entities it loads stay tracked, so direct
    /// edits to a job, study or chunk are persisted by the next SaveChanges anywhere.
    /// </summary>
    private readonly AppDbContext _db = new();
    private readonly DownloadHelper _downloader = new();
    private readonly Logger _log = LoggerCreator.CreateSingleLoggerForInstance();
    /// <summary>
    /// Last per-file percent raised. It is reset to -1 before each file so that the file's first
    /// report is raised even if it repeats the previous file's last value.
    /// </summary>
    private int _lastFilePercent;

    /// <param name="reportFileProgress">Raise DownloadFileProgressChanged while a file downloads.</param>
    public DicomDownloaderService(string directory, bool reportFileProgress)
    {
        _directory = directory;
        if (reportFileProgress)
        {
            // Without this hook OnFileProgress never runs and DownloadFileProgressChanged never
            // fires.
            _downloader.DownloadProgressChanged += OnFileProgress;
        }
    }

    public event Action<DownloadProgress> TotalProgressChanged;

    public event Action<DownloadFileProgress> DownloadFileProgressChanged;

    /// <summary>
    /// Set before any stage runs, so it holds the job's id even when the job then fails.
    /// </summary>
    public Guid JobId { get; private set; }

    /// <summary>
    /// Jobs with their studies and chunks loaded, so removing a job removes them too (SQLite foreign keys are not enforced).
    /// </summary>
    private IQueryable<DownloadJobEntity> WithChildren => _db.DownloadJobs.Include(x => x.Studies).Include(x => x.Chunks);

    /// <summary>
    /// Removes finished jobs with their studies and chunks; unfinished ones stay to be continued.
    /// </summary>
    public Task ClearOldJobsAsync()
    {
        // WithChildren loads studies and chunks so that RemoveRange marks them deleted along with
        // each finished job. Jobs finished with errors count as finished and are removed too.
        _db.DownloadJobs.RemoveRange(WithChildren.Where(x => x.IsFinished));
        _db.SaveChanges();
        return Task.CompletedTask;
    }

    /// <summary>
    /// usePreviousState continues the latest unfinished job of this user and folder (chunks already
    /// downloaded are kept); otherwise those jobs are dropped and a new one starts. Without skipErrors the
    /// first failed file stops the job in the Error state. Cancellation leaves the job to be continued.
    /// </summary>
    public async Task StartDownloadingAsync(bool usePreviousState, bool skipErrors, CancellationToken token)
    {
        var job = GetJob(usePreviousState);
        JobId = job.Id;
        _log.Information("Job {JobId} in {Directory}, state {State}", job.Id, job.Directory, job.State);
        try
        {
            // An Error job refetches its study list; SaveStudiesAsync skips studies already
            // stored. Chunk saving and file downloading always run and resume by their own flags.
            if (job.State == JobState.Created || job.State == JobState.Error)
            {
                await SaveStudiesAsync(job, token);
            }
            await SaveChunksAsync(job, token);
            await DownloadFilesAsync(job, skipErrors, token);
        }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            // Cancellation is filtered out above, so a cancelled job keeps its last state and
            // stays resumable. Any other failure is recorded as Error and rethrown to the caller.
            _log.Error(e, "Job {JobId} failed", job.Id);
            SetState(job, JobState.Error, 0, e.Message);
            throw;
        }
    }

    private DownloadJobEntity GetJob(bool usePreviousState)
    {
        var userId = ApiService.UserInfo?.Id ?? Guid.Empty;
        // Jobs match by user and folder, so a job is never resumed under another account or into
        // another folder.
        var unfinished = WithChildren
            .Where(x => !x.IsFinished && x.UserId == userId && x.Directory == _directory)
            .OrderByDescending(x => x.StartedAt)
            .ToList();
        // The newest unfinished job is resumed; older unfinished ones for the same user and folder
        // stay as they are.
        if (usePreviousState && unfinished.Count > 0)
        {
            return unfinished[0];
        }

        // Starting fresh discards every unfinished job for this user and folder together with its
        // studies and chunks. The removal commits in the same SaveChanges that adds the new job,
        // while files already on disk remain.
        _db.DownloadJobs.RemoveRange(unfinished);
        var job = new DownloadJobEntity
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Username = Settings.Default.ApiUsername,
            Directory = _directory,
            StartedAt = DateTime.Now,
            State = JobState.Created,
        };
        _db.DownloadJobs.Add(job);
        _db.SaveChanges();
        return job;
    }

    private async Task SaveStudiesAsync(DownloadJobEntity job, CancellationToken token)
    {
        // RemoteIds already stored for this job. HashSet.Add returns false for these and for
        // repeats across pages, so each remote study is stored once.
        var saved = _db.StudyInfos.Where(x => x.DownloadJobId == job.Id).Select(x => x.RemoteId).ToHashSet();
        // Starts at 1 so the first page is requested; each response then replaces it with the real
        // page count.
        long pages = 1;
        for (int page = 1; page <= pages; page++)
        {
            var result = Checked(await ApiService.GetStudiesToDownloadAsync(page, PER_PAGE, token));
            pages = PaginationHelper.TotalPages(result.Total, PER_PAGE);
            // saved.Add runs as AddRange enumerates, so ids are marked as saved before
            // SaveChanges; if that save throws, those studies are refetched only on a later run
            // with a new set.
            _db.StudyInfos.AddRange(result.Items.Where(x => saved.Add(x.Id)).Select(x => new StudyInfoEntity
            {
                Id = Guid.NewGuid(),
                RemoteId = x.Id,
                DownloadJobId = job.Id,
                PatientName = x.PatientName,
                PatientId = x.PatientId,
                StudyInstanceUid = x.StudyInstanceUid,
                StudyDate = x.StudyDate,
            }));
            _db.SaveChanges();
            // Math.Max keeps the divisor at least 1 when Total yields zero pages; this stage spans
            // 0 to 10 percent.
            Report(null, PercentageHelper.GetPercentageOfPart(page, (int)Math.Max(pages, 1), 10), $"Study list: page {page} of {pages}");
        }

        SetState(job, JobState.StudyInfoSaved, 10, $"Study list saved: {saved.Count} studies");
    }

    /// <summary>
    /// A study's chunks are saved together with its ChunksSaved mark, so an interrupted study is fetched again whole.
    /// </summary>
    private async Task SaveChunksAsync(DownloadJobEntity job, CancellationToken token)
    {
        // Only studies not yet listed, so on resume fully listed studies are skipped.
        var studies = _db.StudyInfos.Where(x => x.DownloadJobId == job.Id && !x.ChunksSaved).ToList();
        for (int i = 0; i < studies.Count; i++)
        {
            // An exception on any page leaves the loop before this study's chunks reach the
            // context, so none of them are committed.
            var chunks = new List<StudyChunkEntity>();
            var filter = new StudyChunkFilter { StudyId = studies[i].RemoteId, PerPage = PER_PAGE };
            for (long pages = 1; filter.Page <= pages; filter.Page++)
            {
                var result = Checked(await ApiService.GetStudyChunksToDownloadAsync(filter, token));
                // The loop bound is refreshed from every response, so the last response's Total
                // decides when listing stops.
                pages = PaginationHelper.TotalPages(result.Total, PER_PAGE);
                chunks.AddRange(result.Items.Select(x => new StudyChunkEntity
                {
                    Id = Guid.NewGuid(),
                    RemoteId = x.Id,
                    DownloadJobId = job.Id,
                    StudyInfoId = studies[i].Id,
                    Filename = x.Filename,
                    Url = x.Url,
                    Size = x.Size,
                }));
            }

            _db.StudyChunks.AddRange(chunks);
            studies[i].ChunksSaved = true;
            _db.SaveChanges();
            // This stage spans 10 to 20 percent. With no studies left the loop is skipped and the
            // stage reports 20 directly.
            Report(null, 10 + PercentageHelper.GetPercentageOfPart(i + 1, studies.Count, 10), $"File list: study {i + 1} of {studies.Count}");
        }

        SetState(job, JobState.StudyChunksSaved, 20, "File list saved");
    }

    private async Task DownloadFilesAsync(DownloadJobEntity job, bool skipErrors, CancellationToken token)
    {
        // Loads all of this job's chunks, including ones done earlier. Sorting by patient name,
        // then file name, keeps the order and the i-of-n numbering the same across resumes while
        // the data is unchanged.
        var chunks = _db.StudyChunks.Include(x => x.StudyInfo).Where(x => x.DownloadJobId == job.Id)
            .OrderBy(x => x.StudyInfo.PatientName).ThenBy(x => x.Filename).ToList();
        SetState(job, JobState.DownloadingFiles, 20, $"Downloading {chunks.Count} files");
        for (int i = 0; i < chunks.Count; i++)
        {
            var chunk = chunks[i];
            // Skipped chunks still advance i, so after a resume progress starts near where the
            // earlier run stopped.
            if (chunk.DownloadStatus == DownloadStatus.Downloaded)
            {
                continue;
            }

            // Progress before this file: 20 plus its positional share of 80.
            double progress = 20 + PercentageHelper.GetPercentageOfPart(i, chunks.Count, 80);
            Report(JobState.DownloadingFiles, progress, $"File {i + 1} of {chunks.Count}: {chunk.Filename} ({chunk.StudyInfo.PatientName})");
            var failure = await DownloadChunkAsync(chunk, token);
            // Only Downloaded chunks are skipped, so Failed ones are tried again on the next run.
            chunk.DownloadStatus = failure == null ? DownloadStatus.Downloaded : DownloadStatus.Failed;
            chunk.DownloadError = failure?.Error;
            if (failure != null && !skipErrors)
            {
                // Set before SaveChanges so the Error state and the chunk's status commit
                // together. On resume the Error state makes StartDownloadingAsync refetch the
                // study list.
                job.State = JobState.Error;
            }
            _db.SaveChanges();
            if (failure is { } f)
            {
                var message = $"File {chunk.Filename} ({chunk.StudyInfo.PatientName}) failed: {f.Error}";
                _log.Warning("{Message}", message);
                Report(f.State, progress, message);
                if (!skipErrors)
                {
                    return;
                }
            }
        }

        // Counts statuses across all chunks. With skipErrors, any Failed file makes the result
        // FinishedWithError, yet the job is still marked finished and will not be resumed.
        int failed = chunks.Count(x => x.DownloadStatus == DownloadStatus.Failed);
        job.IsFinished = true;
        job.FinishedAt = DateTime.Now;
        SetState(job, failed > 0 ? JobState.FinishedWithError : JobState.Finished, 100,
            failed > 0 ? $"Finished with errors: {failed} of {chunks.Count} files not downloaded" : $"Finished: {chunks.Count} files downloaded");
    }

    /// <summary>
    /// Asks for the chunk again for a current address, then downloads it beside its target and moves it in
    /// place. Returns null on success, else SkippedNotFound (404) or Error with the reason.
    /// </summary>
    private async Task<(JobState State, string Error)?> DownloadChunkAsync(StudyChunkEntity chunk, CancellationToken token)
    {
        var study = chunk.StudyInfo;
        // The layout is directory, then PatientName_PatientId, then StudyInstanceUid (or the
        // remote study id when it is null), then the file name, with each part passed through
        // SanitizeFilename. For example, name "A" and id "7" give a folder "A_7".
        var folder = Path.Combine(_directory, $"{study.PatientName}_{study.PatientId}".SanitizeFilename(), (study.StudyInstanceUid ?? study.RemoteId.ToString()).SanitizeFilename());
        var file = Path.Combine(folder, chunk.Filename.SanitizeFilename());
        // Because the download goes to a .part file first, the final name only ever holds a
        // complete file. The move overwrites any existing target.
        var part = file + ".part";
        try
        {
            var result = await ApiService.GetStudyChunkToDownloadAsync(chunk.RemoteId, token);
            if (!result.Success)
            {
                // A 404 maps to SkippedNotFound and any other failure to Error; the caller marks
                // both as Failed.
                return (result.StatusCode == 404 ? JobState.SkippedNotFound : JobState.Error, $"{result.StatusCode} {result.Message}");
            }

            // The fresh Url replaces the stored one on the tracked chunk and is saved by the
            // caller's SaveChanges.
            chunk.Url = result.GetData<StudyChunk>().Url;
            Directory.CreateDirectory(folder);
            _lastFilePercent = -1;
            await _downloader.DownloadFileAsync(chunk.Url, part, token);
            File.Move(part, file, true);
            return null;
        }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            // Cancellation is not caught, so it propagates to the caller, and the finally block
            // still removes the partial file.
            return (e is HttpRequestException h && h.StatusCode == HttpStatusCode.NotFound ? JobState.SkippedNotFound : JobState.Error, e.Message);
        }
        finally
        {
            // After a successful move the .part path no longer exists, so this only removes what
            // failures or cancellation left behind.
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    /// <summary>
    /// Turns an unsuccessful list request into an exception, which StartDownloadingAsync records as
    /// the job's Error state.
    /// </summary>
    private static T Checked<T>(T result) where T : ApiResult
        => result.Success ? result : throw new InvalidOperationException($"Cloud request failed: {result.StatusCode} {result.Message}");

    private void OnFileProgress(object sender, DownloadFileProgressChangedEventArgs e)
    {
        // A percent equal to the last one raised is dropped, so listeners get one event per change
        // in value.
        int percent = PercentageHelper.NormalizePercent(e.ProgressPercentage);
        if (percent == _lastFilePercent)
        {
            return;
        }

        _lastFilePercent = percent;
        DownloadFileProgressChanged?.Invoke(new DownloadFileProgress { Progress = percent, BytesReceived = e.BytesReceived, TotalBytesToReceive = e.TotalBytesToReceive });
    }

    /// <summary>
    /// Stores the state and commits all pending entity changes before reporting.
    /// </summary>
    private void SetState(DownloadJobEntity job, JobState state, double progress, string message)
    {
        job.State = state;
        _db.SaveChanges();
        Report(state, progress, message);
    }

    /// <summary>
    /// The study and chunk listing stages pass a null state; SetState and the file reports pass
    /// one.
    /// </summary>
    private void Report(JobState? state, double progress, string message)
    {
        _log.Information("{State} {Progress}% {Message}", state, progress, message);
        TotalProgressChanged?.Invoke(new DownloadProgress { State = state, Progress = progress, Message = message });
    }

    public void Dispose()
    {
        _downloader.Dispose();
        _db.Dispose();
        _log.Dispose();
    }
}
