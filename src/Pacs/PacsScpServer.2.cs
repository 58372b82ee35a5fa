using FellowOakDicom;
using FellowOakDicom.Network;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using System.Collections.Concurrent;
using System.IO.Compression;
using TelemedicineDicomListener.Services.Models;
using TelemedicineDicomListener.Services.Models.Downloader;
using System.Diagnostics;

namespace TelemedicineDicomListener.Pacs;

public class PacsScpServer : DicomService, IDicomServiceProvider, IDicomCFindProvider, IDicomCMoveProvider, IDicomCGetProvider, IDicomCEchoProvider
{
  private static IDicomServer? _server;
  private static Dictionary<string, (string host, int port)> _aeMap = null!;
  private static string _localAeTitle = null!;

  private static readonly string TempDirectory = Path.Combine(Path.GetTempPath(), "DicomTemp");

  public PacsScpServer(INetworkStream stream, System.Text.Encoding fallbackEncoding, Microsoft.Extensions.Logging.ILogger logger, DicomServiceDependencies deps)
    : base(stream, fallbackEncoding, logger, deps)
  {
    InitializeConfiguration();

    // Create temp directory if not exists
    if (!Directory.Exists(TempDirectory))
      Directory.CreateDirectory(TempDirectory);
  }

  public static void StartServer()
  {
    InitializeConfiguration();
    var port = Settings.Default.PACSScpPort;

    Log.WriteLineWithDate($"Starting DICOM SCP server on port {port} with AE Title '{_localAeTitle}'");
    try
    {
      _server = DicomServerFactory.Create<PacsScpServer>(port);
      Log.WriteLineWithDate("DICOM SCP server started successfully");
    }
    catch (Exception ex)
    {
      Log.WriteLineWithDate($"[EXCEPTION] Failed to start DICOM SCP server: {ex.Message}");
      throw;
    }
  }

  public static void StopServer()
  {
    if (_server != null)
    {
      Log.WriteLineWithDate("Stopping DICOM SCP server...");
      _server.Dispose();
      _server = null;
      Log.WriteLineWithDate("DICOM SCP server stopped");
    }
  }

  private static void InitializeConfiguration()
  {
    if (_aeMap != null && _localAeTitle != null)
      return;

    _localAeTitle = Settings.Default.PACSScpAETitle;
    _aeMap = new Dictionary<string, (string host, int port)>();

    foreach (Settings.PacsServer destination in Settings.Default.QueryServers.Values)
    {
      _aeMap[destination.CalledAe] = (destination.Domain, destination.Port);
    }

    Log.WriteLineWithDate($"PacsScpServer initialized with AE Title: {_localAeTitle}");
    Log.WriteLineWithDate($"Configured {_aeMap.Count} destination AE mappings");
  }

  public static void RefreshConfiguration()
  {
    Log.WriteLineWithDate("Refreshing PacsScpServer configuration...");

    // Reset static fields to force reload
    _aeMap = null!;
    _localAeTitle = null!;

    // Reinitialize configuration
    InitializeConfiguration();

    // Restart server if it's running to apply new port settings
    if (_server != null)
    {
      StopServer();
      StartServer();
    }
  }

  public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
  {
    Log.WriteLineWithDate($"Received association request from {association.CallingAE}");

    foreach (var pc in association.PresentationContexts)
    {
      pc.AcceptTransferSyntaxes(pc.GetTransferSyntaxes().ToArray());
    }

    return SendAssociationAcceptAsync(association);
  }

  public Task OnReceiveAssociationReleaseRequestAsync()
  {
    return SendAssociationReleaseResponseAsync();
  }

  public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
  {
    Log.WriteLineWithDate($"[WARNING] Association aborted: {source} - {reason}");
  }

  public void OnConnectionClosed(Exception? exception)
  {
    if (exception != null)
      Log.WriteLineWithDate($"[EXCEPTION] Connection closed with error: {exception.Message}");
  }

  public async IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request)
  {
    Log.WriteLineWithDate("C-FIND request received");

    // parse the incoming C‑FIND dataset into our model
    var queryModel = DicomFindQueryModel.FromRequest(request);

    DicomCFindResponse? pending = null;

    // send all query results
    var studies = await TelemedicineDicomListener.Services.ApiService.GetStudiesForPacs(queryModel);
    Log.WriteLineWithDate($"Found {studies.Items.Count} matching records");

    foreach (StudyInfo record in studies.Items)
    {
      var dataset = new DicomDataset
      {
        { DicomTag.PatientName, record.PatientName },
        { DicomTag.PatientID, record.PatientId },
        { DicomTag.StudyInstanceUID, record.StudyInstanceUid },
        { DicomTag.StudyDate, record.StudyDate },
        { DicomTag.Modality, record.Modality },
        { DicomTag.PatientSex, record.PatientSex },
        { DicomTag.AccessionNumber, record.AccesssionNumber },
        { DicomTag.StudyDescription, record.StudyDescription },
        { DicomTag.PatientBirthDate, record.PatientBirthDate },
        { DicomTag.SeriesInstanceUID, record.SeriesUID }
      };

      pending = new DicomCFindResponse(request, DicomStatus.Pending)
      {
        Dataset = dataset
      };

      yield return pending;
      pending = null;

      // allow other tasks to run
      await Task.Yield();
    }

    // send the final "Success" status
    yield return new DicomCFindResponse(request, DicomStatus.Success);
  }

  public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
  {
    Log.WriteLineWithDate("C-ECHO request received");
    return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
  }

  // Helper method to process a single file
  private async Task<bool> ProcessFileAsync(string studyId, string destinationAe, string host, int port, Func<Task> sendPendingCallback)
  {
    try
    {
      return await DownloadAndSendFileAsync(studyId, destinationAe, host, port, sendPendingCallback);
    }
    catch (Exception ex)
    {
      Log.WriteLineWithDate($"[EXCEPTION] Failed to process file {studyId}: {ex.Message}");
      return false;
    }
  }

  // Download ZIP from API, extract and send DICOM files via C-STORE
  private async Task<bool> DownloadAndSendFileAsync(string studyId, string destinationAe, string host, int port, Func<Task> sendPendingCallback)
  {
    string? tempZipPath = null;
    string? tempExtractPath = null;

    try
    {
      // Request download job for the study
      Log.WriteLineWithDate($"Requesting download job for {studyId}");
      var jobRequest = await TelemedicineDicomListener.Services.ApiService.RequestDownloadJob(studyId);

      if (string.IsNullOrEmpty(((JobResultMessage)jobRequest.Data).Result.Result.JobId))
      {
        Log.WriteLineWithDate($"[ERROR] Failed to create download job for {studyId}");
        return false;
      }

      // Wait for job to complete
      Log.WriteLineWithDate($"Waiting for job {((JobResultMessage)jobRequest.Data).Result.Result.JobId} to complete");
      var downloadToken = await WaitForJobWithPendingAsync(((JobResultMessage)jobRequest.Data).Result.Result.JobId, sendPendingCallback);

      if (string.IsNullOrEmpty(downloadToken))
      {
        Log.WriteLineWithDate($"[ERROR] Job {((JobResultMessage)jobRequest.Data).Result.Result.JobId} failed or timed out");
        return false;
      }

      // Download ZIP file
      Log.WriteLineWithDate($"Downloading ZIP file");
      tempZipPath = Path.Combine(TempDirectory, $"{Guid.NewGuid()}.zip");

      var downloadResult = await DownloadWithPendingAsync(downloadToken, tempZipPath, sendPendingCallback);
      if (!downloadResult)
      {
        Log.WriteLineWithDate($"[ERROR] Failed to download ZIP file");
        return false;
      }

      // Extract ZIP file
      tempExtractPath = Path.Combine(TempDirectory, $"extract_{Guid.NewGuid()}");
      Directory.CreateDirectory(tempExtractPath);

      Log.WriteLineWithDate($"Extracting ZIP file to {tempExtractPath}");
      await ExtractZipWithPendingAsync(tempZipPath, tempExtractPath, sendPendingCallback);

      // Find DICOM files in extracted directory
      var dicomFiles = Directory.GetFiles(tempExtractPath, "*.*", SearchOption.AllDirectories)
          .Where(f => f.EndsWith(".dcm", StringComparison.OrdinalIgnoreCase) || !Path.HasExtension(f))
          .ToList();

      Log.WriteLineWithDate($"Found {dicomFiles.Count} DICOM files to send");

      if (dicomFiles.Count == 0)
      {
        Log.WriteLineWithDate($"[WARNING] No DICOM files found in extracted ZIP");
        return false;
      }

      // Send each DICOM file via C-STORE
      int successCount = 0;
      int failCount = 0;

      for (int i = 0; i < dicomFiles.Count; i++)
      {
        var dicomFile = dicomFiles[i];

        // Send C-STORE for this DICOM file
        var sent = await SendDicomFileAsync(dicomFile, destinationAe, host, port, sendPendingCallback);

        if (sent)
          successCount++;
        else
          failCount++;
      }

      Log.WriteLineWithDate($"File processing completed: {successCount} succeeded, {failCount} failed");
      return successCount > 0; // Return true if any sub-suboperations succeeded
    }
    catch (Exception ex)
    {
      Log.WriteLineWithDate($"[EXCEPTION] Error processing file {studyId}: {ex.Message}");
      return false;
    }
    finally
    {
      // Cleanup temp files
      if (!string.IsNullOrEmpty(tempZipPath) && File.Exists(tempZipPath))
      {
        try { File.Delete(tempZipPath); }
        catch (Exception ex) { Log.WriteLineWithDate($"[WARNING] Failed to delete temp ZIP file {tempZipPath}: {ex.Message}"); }
      }

      if (!string.IsNullOrEmpty(tempExtractPath) && Directory.Exists(tempExtractPath))
      {
        try { Directory.Delete(tempExtractPath, true); }
        catch (Exception ex) { Log.WriteLineWithDate($"[WARNING] Failed to delete temp extract directory {tempExtractPath}: {ex.Message}"); }
      }
    }
  }

  private async Task<bool> DownloadWithPendingAsync(string downloadToken, string tempZipPath, Func<Task> sendPendingCallback)
  {
    var lastPendingSent = DateTime.UtcNow;
    var pendingInterval = TimeSpan.FromSeconds(5);

    var downloadProgress = new Progress<long>(async bytesRead =>
    {
      if (DateTime.UtcNow - lastPendingSent > pendingInterval)
      {
        try
        {
          await sendPendingCallback();
          lastPendingSent = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
          Log.WriteLineWithDate($"[WARNING] Failed to send pending callback during download: {ex.Message}");
        }
      }
    });
    var downloadResult = await TelemedicineDicomListener.Services.ApiService.DownloadStudyZip(downloadToken, tempZipPath, downloadProgress);

    return downloadResult.Success;
  }

  private async Task ExtractZipWithPendingAsync(string zipPath, string extractPath, Func<Task> sendPendingCallback)
  {
    var lastPendingSent = DateTime.UtcNow;
    var pendingInterval = TimeSpan.FromSeconds(5);

    // Extract ZIP in background, send pending during extraction
    var extractTask = Task.Run(async () =>
    {
      using var archive = ZipFile.OpenRead(zipPath);
      int totalEntries = archive.Entries.Count;
      int processed = 0;

      var extractRoot = Path.GetFullPath(extractPath);
      if (!extractRoot.EndsWith(Path.DirectorySeparatorChar))
        extractRoot += Path.DirectorySeparatorChar;

      foreach (var entry in archive.Entries)
      {
        if (string.IsNullOrEmpty(entry.Name))
          continue;

        var destinationPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
        if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
        {
          Log.WriteLineWithDate($"[WARNING] Skipping ZIP entry outside extraction directory: {entry.FullName}");
          continue;
        }

        var destinationDir = Path.GetDirectoryName(destinationPath);

        if (!Directory.Exists(destinationDir))
          Directory.CreateDirectory(destinationDir!);

        entry.ExtractToFile(destinationPath, true);
        processed++;

        // Send pending every 5 seconds during extraction
        if (DateTime.UtcNow - lastPendingSent > pendingInterval)
        {
          try
          {
            await sendPendingCallback();
            lastPendingSent = DateTime.UtcNow;
          }
          catch (Exception ex)
          {
            Log.WriteLineWithDate($"[WARNING] Failed to send pending callback during extraction: {ex.Message}");
          }
        }
      }

      Log.WriteLineWithDate($"Extracted {processed} files from ZIP");
    });

    await extractTask;
  }

  // Send DICOM file via C-STORE SCU
  private async Task<bool> SendDicomFileAsync(string filePath, string destinationAe, string host, int port, Func<Task>? sendPendingCallback = null)
  {
    try
    {
      // Open DICOM file
      DicomFile dcm;
      try
      {
        dcm = await DicomFile.OpenAsync(filePath);
      }
      catch (Exception ex)
      {
        Log.WriteLineWithDate($"[WARNING] Failed to open file as DICOM {filePath}: {ex.Message}");
        return false;
      }

      var storeReq = new DicomCStoreRequest(dcm);
      bool success = false;

      storeReq.OnResponseReceived += (req, res) =>
      {
        success = res.Status == DicomStatus.Success;
        if (!success)
          Log.WriteLineWithDate($"[WARNING] C-STORE failed for {Path.GetFileName(filePath)} with status: {res.Status}");
      };

      var client = FellowOakDicom.Network.Client.DicomClientFactory.Create(
          host, port, false, _localAeTitle, destinationAe);
      client.NegotiateAsyncOps();
      await client.AddRequestAsync(storeReq);

      // Start send task in background to allow C-FIND pending sending
      var sendTask = client.SendAsync();

      // Send pending every 5 seconds during send operation
      if (sendPendingCallback != null)
      {
        var lastPendingSent = DateTime.UtcNow;
        var pendingInterval = TimeSpan.FromSeconds(5);

        var pendingTask = Task.Run(async () =>
        {
          while (!sendTask.IsCompleted)
          {
            await Task.Delay(1000);
            if (DateTime.UtcNow - lastPendingSent > pendingInterval)
            {
              try
              {
                await sendPendingCallback();
                lastPendingSent = DateTime.UtcNow;
              }
              catch (Exception ex)
              {
                Log.WriteLineWithDate($"[WARNING] Failed to send pending callback: {ex.Message}");
              }
            }
          }
        });

        await Task.WhenAll(sendTask, pendingTask);
      }
      else
      {
        await sendTask;
      }

      return success;
    }
    catch (Exception ex)
    {
      Log.WriteLineWithDate($"[EXCEPTION] Error sending DICOM file {filePath}: {ex.Message}");
      return false;
    }
  }

  // Send pending every 5 seconds while waiting for job
  private async Task<string?> WaitForJobWithPendingAsync(string jobId, Func<Task> sendPendingCallback)
  {
    var maxAttempts = 720; // 1 hour with 5-second intervals
    var pollInterval = TimeSpan.FromSeconds(5);
    var pendingInterval = TimeSpan.FromSeconds(5);
    var lastPendingSent = DateTime.UtcNow;

    for (int attempt = 0; attempt < maxAttempts; attempt++)
    {
      // Check job status
      var statusResultCheck = await TelemedicineDicomListener.Services.ApiService.CheckDownloadJobStatus(jobId);
      var statusResult = ((JobResponseSpecific)statusResultCheck.Data).JobItems[0].Value.Status;

      if (statusResult?.Equals("Error", StringComparison.OrdinalIgnoreCase) == true ||
          string.IsNullOrEmpty(statusResult))
      {
        Log.WriteLineWithDate($"[ERROR] Job {jobId} failed");
        return null;
      }

      if (statusResult == "Done")
      {
        Log.WriteLineWithDate($"Job {jobId} completed, received download token");

        // Return download token for client to download
        return ((JobResponseSpecific)statusResultCheck.Data).JobItems[0].Value.DownloadToken;
      }

      // Send pending callback every 5 seconds
      if (DateTime.UtcNow - lastPendingSent > pendingInterval)
      {
        try
        {
          await sendPendingCallback();
          lastPendingSent = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
          Log.WriteLineWithDate($"[WARNING] Failed to send pending callback during job wait: {ex.Message}");
        }
      }

      // Wait before next poll
      await Task.Delay(pollInterval);
    }

    Log.WriteLineWithDate($"[ERROR] Job {jobId} timed out after 1 hour");
    return null;
  }

  public async IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request)
  {
    int total = 0;
    int completed = 0;
    int failures = 0;

    Log.WriteLineWithDate("C-GET request received");

    var callerAe = Association?.CallingAE;

    if (string.IsNullOrEmpty(callerAe) || !_aeMap.TryGetValue(callerAe, out var dest))
    {
      Log.WriteLineWithDate($"[ERROR] Unknown calling AE: {callerAe}. Known AEs: {string.Join(", ", _aeMap.Keys)}");
      int errorCount = 0;
      try
      {
        var queryModelError = DicomFindQueryModel.FromRequest(request);
        var studiesResult = await TelemedicineDicomListener.Services.ApiService.GetStudiesForPacs(queryModelError);
        errorCount = studiesResult.Items.Count;
      }
      catch (Exception ex)
      {
        Log.WriteLineWithDate($"[WARNING] Could not determine match count for error response: {ex.Message}");
      }
      yield return new DicomCGetResponse(request, DicomStatus.QueryRetrieveUnableToPerformSuboperations)
      {
        Completed = 0,
        Remaining = errorCount,
        Failures = errorCount
      };
      yield break;
    }

    var queryModel = DicomFindQueryModel.FromRequest(request);

    var res = (await TelemedicineDicomListener.Services.ApiService.GetStudiesForPacs(queryModel));
    total = res.Items.Count;
    completed = 0;
    failures = 0;

    foreach (var rec in res.Items)
    {
      var pendingResponses = new ConcurrentQueue<DicomCGetResponse>();

      // Process file with download, send pending sub-suboperations while waiting
      Func<Task> sendPendingCallback = async () =>
      {
        var rem = total - completed - failures - 1;
        pendingResponses.Enqueue(new DicomCGetResponse(request, DicomStatus.Pending)
        {
          Remaining = rem < 0 ? 0 : rem,
          Completed = completed,
          Warnings = 0,
          Failures = failures
        });
        await Task.CompletedTask;
      };

      var processTask = Task.Run(async () =>
      {
        var success = await this.ProcessFileAsync(rec.Id.ToString(), callerAe!, dest.Item1, dest.Item2, sendPendingCallback);
        return success;
      });

      // Send pending every 5 seconds while processing
      var lastPendingSent = DateTime.UtcNow;
      var pendingInterval = TimeSpan.FromSeconds(5);
      while (!processTask.IsCompleted)
      {
        // Dequeue and yield pending responses
        while (pendingResponses.TryDequeue(out var pendingResponse))
        {
          yield return pendingResponse;
          await Task.Yield();
          lastPendingSent = DateTime.UtcNow;
        }

        // Send pending if interval elapsed
        if (DateTime.UtcNow - lastPendingSent > pendingInterval)
        {
          var rem = total - completed - failures - 1;
          yield return new DicomCGetResponse(request, DicomStatus.Pending)
          {
            Remaining = rem < 0 ? 0 : rem,
            Completed = completed,
            Warnings = 0,
            Failures = failures
          };
          lastPendingSent = DateTime.UtcNow;
        }

        // Small delay to avoid busy waiting
        await Task.Delay(250);
      }

      // Yield any remaining pending responses
      while (pendingResponses.TryDequeue(out var residualPending))
      {
        yield return residualPending;
        await Task.Yield();
      }

      // Get result
      var result = await processTask;

      if (result)
        completed++;
      else
        failures++;
    }

    var finalStatus = completed > 0 ? DicomStatus.Success :
               total > 0 ? DicomStatus.QueryRetrieveUnableToPerformSuboperations :
               DicomStatus.Success;
    yield return new DicomCGetResponse(request, finalStatus)
    {
      Remaining = 0,
      Completed = completed,
      Warnings = 0,
      Failures = failures
    };
  }
  public async IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request)
  {
    int total = 0;
    int completed = 0;
    int failures = 0;

    Log.WriteLineWithDate($"C-MOVE request received for destination: {request.DestinationAE}");

    var destinationAet = request.DestinationAE;
    if (!_aeMap.TryGetValue(destinationAet, out var dest))
    {
      Log.WriteLineWithDate($"[ERROR] Unknown destination AE: {destinationAet}. Known AEs: {string.Join(", ", _aeMap.Keys)}");
      int errorCount = 0;
      try
      {
        var queryModelError = DicomFindQueryModel.FromRequest(request);
        var studiesResult = await TelemedicineDicomListener.Services.ApiService.GetStudiesForPacs(queryModelError);
        errorCount = studiesResult.Items.Count;
      }
      catch (Exception ex)
      {
        Log.WriteLineWithDate($"[WARNING] Could not determine match count for error response: {ex.Message}");
      }
      yield return new DicomCMoveResponse(request, DicomStatus.QueryRetrieveUnableToPerformSuboperations)
      {
        Completed = 0,
        Remaining = errorCount,
        Failures = errorCount
      };
      yield break;
    }

    var queryModel = DicomFindQueryModel.FromRequest(request);

    var res = (await TelemedicineDicomListener.Services.ApiService.GetStudiesForPacs(queryModel));
    total = res.Items.Count;
    completed = 0;
    failures = 0;

    foreach (var rec in res.Items)
    {
      var pendingResponses = new ConcurrentQueue<DicomCMoveResponse>();

      // Process file with download, send pending sub-suboperations while waiting
      Func<Task> sendPendingCallback = async () =>
      {
        var rem = total - completed - failures - 1;
        pendingResponses.Enqueue(new DicomCMoveResponse(request, DicomStatus.Pending)
        {
          Remaining = rem < 0 ? 0 : rem,
          Completed = completed,
          Warnings = 0,
          Failures = failures
        });
        await Task.CompletedTask;
      };

      var processTask = Task.Run(async () =>
      {
        var success = await this.ProcessFileAsync(rec.Id.ToString(), destinationAet, dest.Item1, dest.Item2, sendPendingCallback);
        return success;
      });

      // Send pending every 5 seconds while processing
      var lastPendingSent = DateTime.UtcNow;
      var pendingInterval = TimeSpan.FromSeconds(5);
      while (!processTask.IsCompleted)
      {
        // Dequeue and yield pending responses
        while (pendingResponses.TryDequeue(out var pendingResponse))
        {
          yield return pendingResponse;
          await Task.Yield();
          lastPendingSent = DateTime.UtcNow;
        }

        // Send pending if interval elapsed
        if (DateTime.UtcNow - lastPendingSent > pendingInterval)
        {
          var rem = total - completed - failures - 1;
          yield return new DicomCMoveResponse(request, DicomStatus.Pending)
          {
            Remaining = rem < 0 ? 0 : rem,
            Completed = completed,
            Warnings = 0,
            Failures = failures
          };
          lastPendingSent = DateTime.UtcNow;
        }

        // Small delay to avoid busy waiting
        await Task.Delay(250);
      }

      // Yield any remaining pending responses
      while (pendingResponses.TryDequeue(out var residualPending))
      {
        yield return residualPending;
        await Task.Yield();
      }

      // Get result
      var result = await processTask;

      if (result)
        completed++;
      else
        failures++;
    }

    var finalStatus = completed > 0 ? DicomStatus.Success :
               total > 0 ? DicomStatus.QueryRetrieveUnableToPerformSuboperations :
               DicomStatus.Success;
    yield return new DicomCMoveResponse(request, finalStatus)
    {
      Remaining = 0,
      Completed = completed,
      Warnings = 0,
      Failures = failures
    };
  }
}
