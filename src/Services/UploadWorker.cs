using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Services.Models;
using static TelemedicineDicomListener.Models.ReceivedDicomFile;

namespace TelemedicineDicomListener.Services;

/// <summary>
/// When paused, newly received imported files go to the paused queue and wait there until the pause period ends.
/// </summary>
public class UploadWorker : BackgroundWorker
{
    public static UploadWorker Instance 
    { 
        get 
        {
            if (_instance == null)
            {
                _instance = new UploadWorker();
            }

            return _instance;
        } 
    }
    
	/// <summary>
	/// Time each coalescing round waits for more files to arrive.
	/// </summary>
	private static Int32 COALESCE_MS = 5000; // imported files discovery may take a while, wait for the rest to arrive
	private static Int32 MAX_BATCH = 1000;   // safety cap on batch size 
	private static String StateDescription_Resumed = "Resumed";
	private static String StateDescription_ExchangeUpload = "Uploaded";
	private static String StateDescription_ExchangeGroupUpload = "Uploaded";
	private static String StateDescription_StorageUpload = "Uploaded";
	private static String StateDescription_StorageUploadForView = "Uploaded For View";
	
    private ConcurrentBag<ReceivedDicomFile> _importedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();
    private ConcurrentBag<ReceivedDicomFile> _receivedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();
    private ConcurrentBag<ReceivedDicomFile> _pausedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();
    private ConcurrentBag<ReceivedDicomFile> _failedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();
    
	private static UploadWorker _instance = null;
    private volatile bool _isProcessingBatch;

    public Int32 CheckFrequency
    {
        get
        {
            return Properties.Settings.Default.DicomListener_Timeout;
        }
    }

    /// <summary>
    /// Upper bound of the imported files batch, stays well below the server side total size and item count limits.
    /// </summary>
    private const Int64 MAX_BATCH_BYTES = 25L * 1024 * 1024;

    /// <summary>
    /// Largest batch that is still auto retried, larger batches are sent only once.
    /// </summary>
    private const Int64 MAX_RETRY_BYTES = 100L * 1024 * 1024;

    public event System.ComponentModel.CollectionChangeEventHandler OnEnqueue;

    /// <summary>
    /// Raised once per finished upload - a batch of files reports the same <see cref="ApiResult"/> for all of them.
    /// </summary>
    public event Action<object, System.ComponentModel.CollectionChangeEventArgs, ApiResult> OnUploadingSuccess;

    /// <summary>
    /// Raised once per failed upload - a batch of files reports the same <see cref="ApiResult"/> for all of them.
    /// </summary>
    public event Action<object, System.ComponentModel.CollectionChangeEventArgs, ApiResult> OnUploadingError;
    public event System.ComponentModel.CollectionChangeEventHandler OnUploadingSuspend;

    private UploadWorker()
    {
        WorkerSupportsCancellation = true;
        WorkerReportsProgress = true;
    }

    /// <summary>
    /// Failed files do not count as pending; the files of the batch being collected or uploaded do.
    /// </summary>
    public bool HasNotCompletedUploadings => _isProcessingBatch ||
        !_importedDicomFiles.IsEmpty || !_receivedDicomFiles.IsEmpty || !_pausedDicomFiles.IsEmpty;

    public bool HasFailedUploadings =>
        !_failedDicomFiles.IsEmpty;

    /// <summary>
    /// Drops the failed list and its journal entries entirely.
    /// </summary>
    public void ClearFailedQueue()
    {
        // After this, the failed files are neither in memory nor in the journal and will not be
        // restored.
        while (_failedDicomFiles.TryTake(out var receivedDicomFile))
        {
            // the failed files are not uploaded again from now on, drop their journal entries too
            UploadJournal.Remove(receivedDicomFile);
        }
    }

    /// <summary>
    /// Puts back every studies file recorded as not completed by the upload journal, so files that were
    /// received or waiting for an upload when the program got shut down are uploaded again.
    /// </summary>
    public void RestorePending()
    {
        var files = UploadJournal.Restore();

        foreach (var file in files)
        {
            // Failures restored from the journal raise both events, so the list shows them as
            // added and failed.
            if (file.State == FileStates.Error)
            {
                // the failed files are re-uploaded only on an explicit Retry - keep them as ordinary failures
                _failedDicomFiles.Add(file);
                OnEnqueue?.Invoke(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Add, file));
                OnUploadingError?.Invoke(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Refresh, file), null);
            }
            else
            {
                Enqueue(file);
            }
        }

        if (files.Count > 0)
        {
            Log.WriteLineWithDate($"UploadWorker: restored {files.Count} files from the upload journal");
        }
    }

    /// <summary>
    /// Puts back every file that failed to upload.
    /// </summary>
    public void RequeueFailed()
    {
        while (_failedDicomFiles.TryTake(out var receivedDicomFile))
        {
            // A file from the received folder comes back as received, so it is deleted after upload;
            // any other comes back as imported and is subject to the pause window.
            receivedDicomFile.State = receivedDicomFile.FileReference.DirectoryName == Program.ReceivedDirectoryInfo.FullName ? FileStates.Received : FileStates.Imported;
            receivedDicomFile.StateDescription = null;

            Enqueue(receivedDicomFile);
        }
    }

    public void Enqueue(ReceivedDicomFile receivedDicomFile)
    {
        // Only imported and received files are written to the journal here. A file with another
        // state is neither journaled nor queued, but OnEnqueue is still raised.
        if (receivedDicomFile.State == FileStates.Imported || receivedDicomFile.State == FileStates.Received)
        {
            UploadJournal.Save(receivedDicomFile);
        }

        if (receivedDicomFile.State == FileStates.Received)
        {
            _receivedDicomFiles.Add(receivedDicomFile);
        }

        if (receivedDicomFile.State == FileStates.Imported)
        {
            var pausedUntil = GetImportedFilesPausedUntil();

            if (pausedUntil == null)
            {
                _importedDicomFiles.Add(receivedDicomFile);
            }
            else
            {
                receivedDicomFile.State = FileStates.Paused;
                // The pause end is a time of day, so it is shown through a DateTime built from its
                // ticks. 22:00 gives "Until 10:00 PM".
                receivedDicomFile.StateDescription = $"Until {new DateTime(pausedUntil.Value.Ticks):hh:mm tt}";

                _pausedDicomFiles.Add(receivedDicomFile);
            }
        }

        OnEnqueue?.Invoke(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Add, receivedDicomFile));
    }

    protected override void OnDoWork(System.ComponentModel.DoWorkEventArgs e)
    {
        while (!CancellationPending)
        {
            try
            {
                ProcessQueueAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"UploadWorker: unexpected failure \r\n{ex}");
            }

            // CheckFrequency is passed to Thread.Sleep as milliseconds between passes.
            Thread.Sleep(CheckFrequency);
        }
    }

    /// <summary>
    /// Resumes the paused files when the pause is over and uploads one batch of queued files.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        var batch = new List<ReceivedDicomFile>();

        try
        {
            var pausedUntil = GetImportedFilesPausedUntil();

            // The pause state is read once, so either every paused file is resumed in this pass or
            // none is.
            while (pausedUntil == null && _pausedDicomFiles.TryTake(out var receivedDicomFile))
            {
                receivedDicomFile.State = FileStates.Imported;
                receivedDicomFile.StateDescription = StateDescription_Resumed;

                _importedDicomFiles.Add(receivedDicomFile);

                OnUploadingSuspend?.Invoke(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Add, receivedDicomFile));
            }

            while (batch.Count < MAX_BATCH)
            {
                // Received files are drained before imported ones, so they take the batch slots
                // first when both queues are full.
                if (!_receivedDicomFiles.TryTake(out var receivedDicomFile) &&
                    !_importedDicomFiles.TryTake(out receivedDicomFile))
                {
                    break;
                }

                batch.Add(receivedDicomFile);
            }

            if (batch.Count > 0)
            {
                _isProcessingBatch = true;
                // give the batch a chance to grow: imported files discovery may take a while - wait while the batch is still growing
                bool isGrowing;
                do
                {
                    var lastCount = batch.Count;

                    await Task.Delay(COALESCE_MS);

                    while (batch.Count < MAX_BATCH)
                    {
                        if (!_receivedDicomFiles.TryTake(out var receivedDicomFile) &&
                            !_importedDicomFiles.TryTake(out receivedDicomFile))
                        {
                            break;
                        }

                        batch.Add(receivedDicomFile);
                    }

                    // Collecting stops when a whole delay brings nothing new or the batch reaches
                    // MAX_BATCH. Each round costs COALESCE_MS, so even a single file waits at
                    // least 5 s before upload.
                    isGrowing = batch.Count > lastCount && batch.Count < MAX_BATCH;
                }
                while (isGrowing);
            }

            if (batch.Count == 0)
            {
                return;
            }

            var readyFiles = new List<ReceivedDicomFile>();

            foreach (var file in batch)
            {
                // The coalescing delay may have crossed a window edge, so the pause is checked
                // again for each file. Only imported files are held; received files always go on.
                pausedUntil = GetImportedFilesPausedUntil();

                if (pausedUntil != null && file.State == FileStates.Imported)
                {
                    file.State = FileStates.Paused;
                    file.StateDescription = $"Until {new DateTime(pausedUntil.Value.Ticks):hh:mm tt}";

                    _pausedDicomFiles.Add(file);

                    OnUploadingSuspend?.Invoke(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Remove, file));
                }
                else
                {
                    readyFiles.Add(file);
                }
            }

            await UploadReadyAsync(readyFiles);
        }
        catch (Exception ex)
        {
            Log.WriteLineWithDate($"UploadWorker: batch failed unexpectedly \r\n{ex}");

            // still mark the files as failed, so they are not hanging in the received state forever
            foreach (var file in batch.Where(f => f.State != FileStates.Finished && f.State != FileStates.Error && f.State != FileStates.Paused))
            {
                MarkFailed(file, new ApiResult { Success = false, Message = ex.Message });
            }
        }
        finally
        {
            _isProcessingBatch = false;
        }
    }

    private async Task UploadReadyAsync(List<ReceivedDicomFile> readyFiles)
    {
        var storageFiles = readyFiles
            .Where(f => f.Action == FileActions.Storage)
            .ToList();

        // large batches are split to stay within the size limit
        var sizeQueue = new Queue<List<ReceivedDicomFile>>(SplitIntoBatchesBySize(TakeReadableFiles(storageFiles), MAX_BATCH_BYTES));

        while (sizeQueue.Count > 0)
        {
            var sizeBatch = sizeQueue.Dequeue();

            var api = await TrySendAsync(sizeBatch, () => UploadWithRetryAsync(sizeBatch.Select(f => f.FileReference)));

            if (api.Success)
            {
                Complete(sizeBatch, api, StateDescription_StorageUpload + " (batch)");
            }
            else if (IsServerUnavailable(api))
            {
                // the server does not answer - splitting into halves would only add pointless attempts,
                // fail the remaining batches as they are
                Complete(sizeBatch, api, null);

                while (sizeQueue.Count > 0)
                {
                    Complete(sizeQueue.Dequeue(), api, null);
                }
            }
            else if (sizeBatch.Count == 1)
            {
                Complete(sizeBatch, api, null);
            }
            else
            {
                // a single corrupt or refused file must not fail the whole batch of dozens of other good studies - upload the halves
                Log.WriteLineWithDate($"UploadWorker: batch of {sizeBatch.Count} files rejected (status {api.StatusCode}): {api.Message}, splitting it");

                // Odd counts give the larger half to the end: 5 files split into 2 and 3. Halves
                // go behind the batches already queued and keep splitting until single files are
                // failed on their own.
                var half = sizeBatch.Count / 2;

                sizeQueue.Enqueue(sizeBatch.GetRange(0, half));
                sizeQueue.Enqueue(sizeBatch.GetRange(half, sizeBatch.Count - half));
            }
        }

        var groupedBatches = TakeReadableFiles(readyFiles
            .Where(f => f.Action == FileActions.Exchange)
            .ToList())
            .GroupBy(f => new { DestinationKey = f.ExchangeDestinations != null && f.ExchangeDestinations.Any() ? string.Join(",", f.ExchangeDestinations.OrderBy(d => d)) : string.Empty, Email = f.SendToEmail, f.PatientExists, IsPatient = f.SendToPatient })
            .ToList();

        foreach (var group in groupedBatches)
        {
            foreach (var sizeBatch in SplitIntoBatchesBySize(group.ToList(), MAX_BATCH_BYTES))
            {
                var filesToUpload = sizeBatch.Select(f => f.FileReference);

                Func<Task<ApiResult>> send;

                if (!string.IsNullOrEmpty(group.Key.DestinationKey))
                {
                    // all files of the batch are grouped by the same exact destinations set, so the first file defines it entirely
                    var destinations = group.First().ExchangeDestinations.OrderBy(d => d);

                    send = () => ApiService.UploadExchangeStudiesBatch(filesToUpload, destinations);
                }
                else if (group.Key.IsPatient && group.Key.PatientExists)
                {
                    send = () => ApiService.UploadExchangePatientStudiesBatch(filesToUpload, group.Key.Email);
                }
                else
                {
                    send = () => ApiService.UploadExchangeInviteStudiesBatch(filesToUpload, group.Key.Email, false);
                }

                await SendAsync(sizeBatch, send, StateDescription_ExchangeUpload + " (batch)");
            }
        }

        var singles = readyFiles
            .Where(f => f.Action != FileActions.Storage && f.Action != FileActions.Exchange)
            .ToList();

        foreach (var singleFile in singles)
        {
            switch (singleFile.Action)
            {
                case FileActions.StorageGroup: // storage to exchange group
                    await SendAsync([singleFile], () => ApiService.UploadStudyToExchangeGroup(singleFile.FileReference, Properties.Settings.Default.ApiUploadExchangeGroupId), StateDescription_ExchangeGroupUpload);
                    break;
                case FileActions.View: // storage for view
                    await SendAsync([singleFile], () => ApiService.UploadStudyForView(singleFile.FileReference, singleFile.Salt), StateDescription_StorageUploadForView);
                    break;
                default:
                    MarkFailed(singleFile, new ApiResult { Success = false, Message = $"Unsupported upload action: {singleFile.Action}" });
                    break;
            }			
        }        
    }

    /// <summary>
    /// Sends a batch of files, marks all of them as uploaded or failed with a shared API result.
    /// </summary>
    private async Task SendAsync(List<ReceivedDicomFile> files, Func<Task<ApiResult>> send, String stateDescription)
    {
        Complete(files, await TrySendAsync(files, send), stateDescription);
    }

    /// <summary>
    /// Marks a batch of files as taken, performs the send and returns its result - any exception becomes a failed result.
    /// </summary>
    private static async Task<ApiResult> TrySendAsync(List<ReceivedDicomFile> files, Func<Task<ApiResult>> send)
    {
        // the journal marks the files as being sent
        UploadJournal.MarkInFlight(files);

        try
        {
            // A null result from the send counts as a failure.
            return await send() ?? new ApiResult { Success = false, Message = "Upload failed" };
        }
        catch (Exception ex)
        {
            return new ApiResult { Success = false, Message = ex.Message };
        }
    }

    private void Complete(List<ReceivedDicomFile> files, ApiResult api, String stateDescription)
    {
        foreach (var file in files)
        {
            if (api.Success)
            {
                MarkUploaded(file, api, stateDescription);
            }
            else
            {
                MarkFailed(file, api);
            }
        }
    }

    private void MarkUploaded(ReceivedDicomFile file, ApiResult api, String stateDescription)
    {
        // Only received files are deleted. Imported files stay where they were found. A failed
        // delete is logged and the file is still marked finished.
        if (file.State == FileStates.Received) // received files get deleted once uploaded
        {
            try
            {
                file.FileReference.Delete();
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"UploadWorker: could not delete {file.FileReference?.FullName}: {ex.Message}");
            }
        }

        file.State = FileStates.Finished;
        file.StateDescription = stateDescription;

        // Removing the journal entry keeps a finished file from being restored on the next start.
        UploadJournal.Remove(file);

        OnUploadingSuccess?.Invoke(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Refresh, file), api);
    }

    private void MarkFailed(ReceivedDicomFile file, ApiResult api)
    {
        file.State = FileStates.Error;
        file.StateDescription = String.IsNullOrWhiteSpace(api?.Message) ? "Upload failed" : api.Message;

        _failedDicomFiles.Add(file);

        // The journal keeps the Error state, so RestorePending puts the file back into the failed
        // list rather than the upload queues.
        UploadJournal.Save(file);

        OnUploadingError?.Invoke(this, new System.ComponentModel.CollectionChangeEventArgs(System.ComponentModel.CollectionChangeAction.Refresh, file), api);
    }

    /// <summary>
    /// Opens every file for reading - the ones that are gone or locked are failed individually instead of failing the whole batch.
    /// </summary>
    private List<ReceivedDicomFile> TakeReadableFiles(List<ReceivedDicomFile> files)
    {
        var readable = new List<ReceivedDicomFile>();

        foreach (var file in files)
        {
            try
            {
                // FileInfo caches file length if already obtained
                file.FileReference.Refresh();
                // Opening and closing at once only proves the file was readable at this moment.
                using (file.FileReference.OpenRead()) { }

                readable.Add(file);
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"UploadWorker: skipping unreadable file {file.FileReference?.FullName}: {ex.Message}");
                MarkFailed(file, new ApiResult { Success = false, Message = $"File is not readable: {ex.Message}" });
            }
        }

        return readable;
    }

    /// <summary>
    /// This decides whether splitting continues. 401 and 403 stop it just like an unreachable
    /// server, although they are not retried.
    /// </summary>
    private static Boolean IsServerUnavailable(ApiResult result) =>
        result.StatusCode == 0 || result.StatusCode == 401 || result.StatusCode == 403 || result.StatusCode >= 500;
    
    /// <summary>
    /// Uploads a batch, retries transient failures. Batches larger than the retry size limit are sent only once.
    /// </summary>
    private static async Task<ApiResult> UploadWithRetryAsync(IEnumerable<FileInfo> files, Int32 maxAttempts = 3)
    {
        // Two delays cover at most three attempts: 5 s after the first failure and 15 s after the
        // second.
        var delays = new[] { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15) };

        ApiResult lastResult = null;

        // Size batches are capped at 25 MB, but a single file above that travels alone. A lone 120
        // MB file is therefore attempted only once.
        if (files.Sum(SafeLength) > MAX_RETRY_BYTES)
        {
            maxAttempts = 1;
        }

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            lastResult = await ApiService.UploadStudiesBatch(files);

            // Non-retryable codes, 401 and 403 among them, return after the first attempt.
            if (lastResult.Success || !IsRetryableStatusCode(lastResult.StatusCode))
            {
                return lastResult;
            }

            Log.WriteLineWithDate($"UploadWorker: attempt {attempt + 1}/{maxAttempts} failed (status {lastResult.StatusCode}): {lastResult.Message}");

            if (attempt < maxAttempts - 1)
            {
                await Task.Delay(delays[attempt]);
            }
        }

        return lastResult;
    }

    /// <summary>
    /// Client errors mean the request itself is wrong - retrying the same files cannot help -
    /// everything else (server errors, unreachable server, timeouts) is transient.
    /// </summary>
    private static Boolean IsRetryableStatusCode(Int32 statusCode)
    {
        switch (statusCode)
        {
            case 0: // could not connect at all
            case 408: // request timeout
            case 429: // too many requests
            case 500:
            case 502:
            case 503:
            case 504: // gateway timeout
                return true;

            default:
                return false;
        }
    }

    private static Int64 SafeLength(FileInfo file)
    {
        try
        {
            return file.Length;
        }
        catch (Exception ex)
        {
            Log.WriteLineWithDate($"UploadWorker: could not read the size of {file?.FullName}: {ex.Message}");
            // A file whose size cannot be read counts as 0 bytes toward the limits.
            return 0;
        }
    }

    /// <summary>
    /// Splits a batch into chunks that stay within the allowed size, files that may be corrupted go alone.
    /// </summary>
    private static IEnumerable<List<ReceivedDicomFile>> SplitIntoBatchesBySize(List<ReceivedDicomFile> files, Int64 maxBatchBytes)
    {
        var batch = new List<ReceivedDicomFile>();
        var batchSize = 0L;

        foreach (var file in files)
        {
            // A suspect file goes out on its own and does not close the batch being filled.
            if (UploadJournal.IsSuspect(file))
            {
                yield return [file];
                continue;
            }

            var fileSize = SafeLength(file.FileReference);

            // A file is added to an empty batch even when it alone exceeds the limit. With 10 MB,
            // 10 MB and 30 MB files and a 25 MB limit, the result is [10, 10] and [30].
            if (batch.Count > 0 && batchSize + fileSize > maxBatchBytes)
            {
                yield return batch;
                batch = [];
                batchSize = 0;
            }

            batch.Add(file);
            batchSize += fileSize;
        }

        if (batch.Count > 0)
        {
            yield return batch;
        }
    }

    public static TimeSpan? GetImportedFilesPausedUntil()
    {
        if (Properties.Settings.Default.UploadImportedTimeRestrictionEnabled)
        {
            var now = DateTime.Now.TimeOfDay;

            var from = Properties.Settings.Default.UploadImportedTimeFrom.TimeOfDay;
            var to = Properties.Settings.Default.UploadImportedTimeTo.TimeOfDay;

            // Two window shapes are handled. With from 08:00 and to 18:00, any time from 08:00 to
            // 18:00 inclusive uploads. With from 22:00 and to 06:00, the window wraps midnight:
            // 23:00 and 05:00 upload, 12:00 is paused until 22:00.
            if (from <= to && from <= now && now <= to)
                return null;

            if (from > to && (now < to || now > from))
                return null;

            // The returned value is the time of day the window next opens, not a full date.
            return from;
        }

        return null;
    }
}
