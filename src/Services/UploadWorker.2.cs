using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Services;

/// <summary>
/// Holds received and imported DICOM files, waits for arrivals to settle, and holds imported files
/// outside the time window. It then uploads Storage and Exchange files in size-limited batches and
/// other actions one by one.
/// </summary>
public class UploadWorker : BackgroundWorker
{
    static int COALESCE_MS = 5_000;

    /// <summary>
    /// Caps only growth during coalescing. The first drain takes everything queued, so a batch can
    /// start above this.
    /// </summary>
    static int MAX_BATCH = 1_000;

    static string StateDescription_Resumed = "Resumed";
    static string StateDescription_ExchangeUpload = "Uploaded";
    static string StateDescription_ExchangeGroupUpload = "Uploaded";
    static string StateDescription_StorageUpload = "Uploaded";
    static string StateDescription_StorageUploadForView = "Uploaded For View";

    static UploadWorker? _instance = null;
    public static UploadWorker Instance
    {
        get
        {
            if(_instance == null)
            {
                _instance = new UploadWorker();
            }
            return _instance!;
        }
    }

    public event CollectionChangeEventHandler? OnEnqueue;
    public event Action<object, CollectionChangeEventArgs, ApiResult>? OnUploadingSuccess;
    public event Action<object, CollectionChangeEventArgs, ApiResult>? OnUploadingError;
    public event CollectionChangeEventHandler? OnUploadingSuspend;
    
    /// <summary>
    /// Passed to Thread.Sleep, so the setting is read as milliseconds.
    /// </summary>
    public int CheckFrequency => Settings.Default.DicomListener_Timeout;

    private readonly ConcurrentBag<ReceivedDicomFile> _importedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();
    private readonly ConcurrentBag<ReceivedDicomFile> _receivedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();
    private readonly ConcurrentBag<ReceivedDicomFile> _pausedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();
    private readonly ConcurrentBag<ReceivedDicomFile> _failedDicomFiles = new ConcurrentBag<ReceivedDicomFile>();

    private UploadWorker()
    {
        WorkerSupportsCancellation = true;
        WorkerReportsProgress = true;
    }

    public bool HasNotCompletedUploadings => !(_importedDicomFiles.IsEmpty && _receivedDicomFiles.IsEmpty) || !_pausedDicomFiles.IsEmpty;
    public bool HasFailedUploadings => !_failedDicomFiles.IsEmpty;

    public void ClearFailedQueue()
    {
        _failedDicomFiles.Clear();
    }

    /// <summary>
    /// Every failed file comes back as Imported, even one first queued as Received. It is then
    /// subject to the time window, and its file is no longer deleted after upload.
    /// </summary>
    public void RequeueFailed()
    {
        while (_failedDicomFiles.TryTake(out var file))
        {
            file.State = ReceivedDicomFile.FileStates.Imported;
            file.StateDescription = null;
            Enqueue(file);
        }
    }

    /// <summary>
    /// Only Received and Imported files are stored. Any other state still raises OnEnqueue but is
    /// not queued.
    /// </summary>
    public void Enqueue(ReceivedDicomFile receivedDicomFile)
    {
        if (receivedDicomFile.State == ReceivedDicomFile.FileStates.Received)
        {
            _receivedDicomFiles.Add(receivedDicomFile);
        }
        if (receivedDicomFile.State == ReceivedDicomFile.FileStates.Imported)
        {
            var pausedUntil = GetImportedFilesPausedUntil();
            if (pausedUntil == null)
            {
                _importedDicomFiles.Add(receivedDicomFile);
            }
            else
            {
                receivedDicomFile.State = ReceivedDicomFile.FileStates.Paused;
                // The time of day is put on a DateTime only to format it, so 22:00 shows as "Until
                // 10:00 PM".
                receivedDicomFile.StateDescription = $"Until {new DateTime(pausedUntil.Value.Ticks):hh:mm tt}";
                _pausedDicomFiles.Add(receivedDicomFile);
            }
        }

        OnEnqueue?.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, receivedDicomFile));
    }

    protected override async void OnDoWork(DoWorkEventArgs e)
    {
        while (!e.Cancel)
        {
            var pausedUntil = GetImportedFilesPausedUntil();

            // While the window is open, paused files move back to the imported bag.
            // OnUploadingSuspend with Add signals the resume.
            while (pausedUntil == null && _pausedDicomFiles.TryTake(out ReceivedDicomFile? receivedDicomFile))
            {
                receivedDicomFile.State = ReceivedDicomFile.FileStates.Imported;
                receivedDicomFile.StateDescription = StateDescription_Resumed;
                _importedDicomFiles.Add(receivedDicomFile);
                OnUploadingSuspend?.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Add, receivedDicomFile));
            }

            var batch = new List<ReceivedDicomFile>();
            while (_receivedDicomFiles.TryTake(out var f) || _importedDicomFiles.TryTake(out f)) batch.Add(f);

            if (batch.Count > 0)
            {
                int lastCount;
                // Waits 5 s and keeps waiting while each wait brings more files. Example: 3
                // queued, 2 more in the next 5 s, none in the following 5 s, so 5 files go after
                // 10 s.
                do
                {
                    lastCount = batch.Count;
                    await Task.Delay(COALESCE_MS);
                    while (batch.Count < MAX_BATCH
                           && (_receivedDicomFiles.TryTake(out var f) || _importedDicomFiles.TryTake(out f)))
                    {
                        batch.Add(f);
                    }
                } while (batch.Count > lastCount && batch.Count < MAX_BATCH);
            }

            if (batch.Count > 0)
            {
                var ready = new List<ReceivedDicomFile>();
                foreach (var f in batch)
                {
                    // The window is checked again per file because coalescing can cross its edge.
                    // Received files are never held back.
                    pausedUntil = GetImportedFilesPausedUntil();
                    if (pausedUntil != null && f.State == ReceivedDicomFile.FileStates.Imported)
                    {
                        f.State = ReceivedDicomFile.FileStates.Paused;
                        f.StateDescription = $"Until {new DateTime(pausedUntil.Value.Ticks):hh:mm tt}";
                        _pausedDicomFiles.Add(f);
                        OnUploadingSuspend?.Invoke(this, new CollectionChangeEventArgs(
                            CollectionChangeAction.Remove, f));
                    }
                    else
                    {
                        ready.Add(f);
                    }
                }

                if (ready.Count == 0)
                {
                    // Everything got paused; wait and retry.
                    Thread.Sleep(CheckFrequency);
                    continue;
                }
                // Only single uploads set this, so a failed Storage or Exchange batch reports null
                // to OnUploadingError.
                ApiResult? lastApiResult = null;
                try
                {
                    // Storage
                    var storageBatch = ready.Where(f => f.Action == ReceivedDicomFile.FileActions.Storage).ToList();
                    if (storageBatch.Count > 0)
                    {
                        // Each request carries at most 100 MiB, except a single larger file, which
                        // goes alone.
                        foreach (var sizeBatch in SplitIntoBatchesBySize(storageBatch, 100L * 1024 * 1024))
                        {
                            var api = await UploadWithRetryAsync(sizeBatch.Select(b => b.FileReference));
                            if (!api.Success) throw new Exception(api.Message);
                            foreach (var s in sizeBatch)
                            {
                                // Only files received here are deleted; imported files are left on
                                // disk.
                                if (s.State == ReceivedDicomFile.FileStates.Received) s.FileReference.Delete();
                                s.State = ReceivedDicomFile.FileStates.Finished;
                                s.StateDescription = StateDescription_StorageUpload + " (batch)";
                                OnUploadingSuccess?.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, s), api);
                            }
                        }
                    }

                    // Exchange (grouped by destination set)
                    var exchangeBatch = ready.Where(f => f.Action == ReceivedDicomFile.FileActions.Exchange).ToList();
                    if (exchangeBatch.Count > 0)
                    {
                        // Destinations are sorted before joining, so {B, A} and {A, B} share key
                        // "A,B". A different email or patient flag still splits the group.
                        var groupedBatches = exchangeBatch.GroupBy(b => new
                        {
                            DestinationKey = (b.ExchangeDestinations != null && b.ExchangeDestinations.Any())
                                ? string.Join(",", b.ExchangeDestinations.OrderBy(d => d))
                                : string.Empty,
                            Email = b.SendToEmail,
                            PatientExists = b.PatientExists,
                            IsPatient = b.SendToPatient
                        }).ToList();

                        foreach (var group in groupedBatches)
                        {
                            foreach (var sizeBatch in SplitIntoBatchesBySize(group.ToList(), 100L * 1024 * 1024))
                            {
                                ApiResult api;
                                var filesToUpload = sizeBatch.Select(x => x.FileReference);

                                if (!string.IsNullOrEmpty(group.Key.DestinationKey))
                                {
                                    // All members share the sorted key, so the first one's
                                    // destinations stand for the group.
                                    var destinations = group.First().ExchangeDestinations!.OrderBy(d => d);
                                    api = await ApiService.UploadExchangeStudiesBatch(filesToUpload, destinations);
                                }
                                else if (group.Key.IsPatient)
                                {
                                    // A patient that does not exist gets the same invite call as a
                                    // non-patient send, since PatientExists is false there.
                                    if (group.Key.PatientExists)
                                        api = await ApiService.UploadExchangePatientStudiesBatch(filesToUpload, group.Key.Email!);
                                    else
                                        api = await ApiService.UploadExchangeInviteStudiesBatch(filesToUpload, group.Key.Email!, group.Key.PatientExists);
                                }
                                else
                                {
                                    api = await ApiService.UploadExchangeInviteStudiesBatch(filesToUpload, group.Key.Email!, false);
                                }

                                if (!api.Success) throw new Exception(api.Message);
                                foreach (var exchange in sizeBatch)
                                {
                                    if (exchange.State == ReceivedDicomFile.FileStates.Received) exchange.FileReference.Delete();
                                    exchange.State = ReceivedDicomFile.FileStates.Finished;
                                    exchange.StateDescription = StateDescription_ExchangeUpload + " (batch)";
                                    OnUploadingSuccess?.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, exchange), api);
                                }
                            }
                        }
                    }

                    // Singles (everything that is not batched)
                    var singles = ready.Where(f => f.Action != ReceivedDicomFile.FileActions.None && f.Action != ReceivedDicomFile.FileActions.Exchange && f.Action != ReceivedDicomFile.FileActions.Storage).ToList();
                    if (singles.Count > 0)
                    {
                        foreach(var singleFile in singles)
                        {
                            switch(singleFile.Action)
                            {
                                case ReceivedDicomFile.FileActions.StorageGroup:
                                    lastApiResult = await ApiService.UploadStudyToExchangeGroup(singleFile.FileReference, Settings.Default.ApiUploadExchangeGroupId);
                                    singleFile.StateDescription = StateDescription_ExchangeGroupUpload;
                                    break;
                                case ReceivedDicomFile.FileActions.View:
                                    lastApiResult = await ApiService.UploadStudyForView(singleFile.FileReference, singleFile.Salt!);
                                    singleFile.StateDescription = StateDescription_StorageUploadForView;
                                    break;
                            }

                            if (!lastApiResult!.Success)
                            {
                                throw new Exception(lastApiResult.Message);
                            }

                            if (singleFile.State == ReceivedDicomFile.FileStates.Received)
                            {
                                singleFile.FileReference.Delete();
                            }
                            singleFile.State = ReceivedDicomFile.FileStates.Finished;
                            OnUploadingSuccess?.Invoke(this, new CollectionChangeEventArgs(CollectionChangeAction.Refresh, singleFile), lastApiResult);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Files finished in earlier batches keep their state. Every other ready file,
                    // including ones never tried, moves to the failed queue with this message and
                    // waits for RequeueFailed.
                    foreach (var f in ready.Where(f => f.State != ReceivedDicomFile.FileStates.Finished))
                    {
                        f.State = ReceivedDicomFile.FileStates.Error;
                        f.StateDescription = ex.Message;
                        _failedDicomFiles.Add(f);
                        OnUploadingError?.Invoke(this, new CollectionChangeEventArgs(
                            CollectionChangeAction.Refresh,
                            f), lastApiResult);
                    }
                }
            }

            Thread.Sleep(CheckFrequency);
        }

    }

    /// <summary>
    /// Uploads a batch with automatic retry for transient failures (5xx / network).
    /// Non-retryable errors (4xx) return immediately.
    /// </summary>
    private static async Task<ApiResult> UploadWithRetryAsync(IEnumerable<FileInfo> files, int maxAttempts = 3)
    {
        // Waits 5 s after the first failure and 15 s after the second. A maxAttempts above 3 would
        // index past this array.
        var delays = new[] { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15) };
        ApiResult? lastResult = null;

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            lastResult = await ApiService.UploadStudiesBatch(files);
            if (lastResult.Success || !IsRetryableStatusCode(lastResult.StatusCode))
                return lastResult;

            Log.WriteLineWithDate($"UploadWorker: attempt {attempt + 1}/{maxAttempts} failed (status {lastResult.StatusCode}): {lastResult.Message}");

            if (attempt < maxAttempts - 1)
                await Task.Delay(delays[attempt]);
        }
        // maxAttempts must be at least 1, or this is null.
        return lastResult!;
    }

    private static bool IsRetryableStatusCode(int statusCode) =>
        statusCode == 0 || // 0 = network/transport failure (DNS, connection, timeout)
        statusCode == 500 || // InternalServerError
        statusCode == 502 || // BadGateway — proxy/gateway temporarily unavailable
        statusCode == 503 || // ServiceUnavailable — server overloaded/in maintenance
        statusCode == 504;   // GatewayTimeout — upstream timeout

    /// <summary>
    /// Greedy, in input order: with a 100 MiB limit, files of 60, 50 and 30 MiB become [60] and
    /// [50, 30].
    /// </summary>
    private static IEnumerable<List<ReceivedDicomFile>> SplitIntoBatchesBySize(
        List<ReceivedDicomFile> files, long maxBatchBytes)
    {
        var batch = new List<ReceivedDicomFile>();
        long batchSize = 0;

        foreach (var file in files)
        {
            long fileSize = file.FileReference.Length;
            if (batch.Count > 0 && batchSize + fileSize > maxBatchBytes)
            {
                yield return batch;
                batch = new List<ReceivedDicomFile>();
                batchSize = 0;
            }
            batch.Add(file);
            batchSize += fileSize;
        }

        if (batch.Count > 0)
            yield return batch;
    }

    /// <summary>
    /// Returns null when imported files may upload now, otherwise the window start as a time of
    /// day. In a normal window both ends allow uploads. When From is after To the window wraps
    /// midnight and both ends pause: 22:00 to 06:00 allows 22:30 and 05:00 but pauses 06:00, 22:00
    /// and 12:00. Equal From and To allows only that exact instant.
    /// </summary>
    public static TimeSpan? GetImportedFilesPausedUntil()
    {
        if (Settings.Default.UploadImportedTimeRestrictionEnabled)
        {
            var now = DateTime.Now.TimeOfDay;
            var from = Settings.Default.UploadImportedTimeFrom.TimeOfDay;
            var to = Settings.Default.UploadImportedTimeTo.TimeOfDay;

            if (from <= to)
            {
                if (from <= now && now <= to)
                {
                    return null; // Not paused
                }
            }
            else if (from > to)
            {
                if (!(to <= now && now <= from))
                {
                    return null; // Not paused
                }
            }
            return from;
        }
        return null;
    }
}
