/*
 * Runs a DICOM query/retrieve SCP that answers C-FIND, C-MOVE and C-GET from study records fetched
 * through an HTTP API, not from local storage, and answers C-ECHO with success. One static
 * configuration, loaded from application settings, holds the local AE title and a map from remote
 * AE title to host and port. Association checks, C-MOVE destinations and C-GET return targets all
 * read that map. For each matched study, a retrieve handler runs a background pipeline: it
 * requests a download job, polls it for a token, downloads and unpacks a ZIP, then pushes each
 * file to the mapped host over a new outbound C-STORE association. While that runs, the pipeline
 * enqueues Pending responses through a callback, and the handler drains them and adds its own
 * keep-alive Pending, so the caller keeps receiving progress.
 */
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Pacs
{
    /// <summary>
    /// DICOM SCP Server that exposes the studies available through the API as a PACS.
    /// Other applications can query and retrieve these studies as if it were a PACS.
    /// 
    /// This server allows applications to query and retrieve remote studies
    /// through standard DICOM C-FIND, C-MOVE, C-GET, and C-ECHO operations.
    /// 
    /// Configuration:
    /// - PACSScpAETitle: The AE title this SCP server exposes
    /// - PACSScpPort: The port this SCP server listens on
    /// - QueryServers[].CalledAe: The AEs that may connect and receive studies
    /// - QueryServers[].Domain and Port: The address retrieved studies are sent to
    /// </summary>
    public class PacsScpServer : DicomService,
        IDicomServiceProvider,
        IDicomCFindProvider,
        IDicomCMoveProvider,
        IDicomCGetProvider,
        IDicomCEchoProvider,
        IDicomCStoreProvider
    {
        /// <summary>
        /// Gets the temporary directory for file operations.
        /// </summary>
        private static readonly string TempDirectory = Path.Combine(Path.GetTempPath(), "DicomTemp");

        /// <summary>
        /// Abstract syntaxes this SCP server supports.
        /// </summary>
        private static readonly HashSet<DicomUID> SupportedAbstractSyntaxes = new HashSet<DicomUID>
        {
            DicomUID.Verification,
            DicomUID.PatientRootQueryRetrieveInformationModelFind,
            DicomUID.PatientRootQueryRetrieveInformationModelMove,
            DicomUID.PatientRootQueryRetrieveInformationModelGet,
            DicomUID.StudyRootQueryRetrieveInformationModelFind,
            DicomUID.StudyRootQueryRetrieveInformationModelMove,
            DicomUID.StudyRootQueryRetrieveInformationModelGet,
        };

        // Hierarchical query-retrieve levels this SCP can serve. Studies are the only
        // resource backed by the downloader, so levels are evaluated against study records.
        private static readonly HashSet<string> SupportedQueryRetrieveLevels = new HashSet<string>
        {
            "PATIENT",
            "STUDY",
            "SERIES",
            "IMAGE",
        };

        /// <summary>
        /// Each accepted connection gets its own instance. The constructor loads the shared static
        /// configuration only if nothing has loaded it yet, and creates the shared temp folder
        /// before any retrieve on this association needs it.
        /// </summary>
        public PacsScpServer(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies deps)
            : base(stream, fallbackEncoding, logger, deps)
        {
            InitializeConfiguration();

            // Ensure temp directory exists
            if (!Directory.Exists(TempDirectory))
                Directory.CreateDirectory(TempDirectory);

            TelemedicineDicomListener.Server.ServerHelper.CloseIfNotAssociated(this, stream);
        }

        /// <summary>
        /// Static, so every association in the process reads the same map from remote AE title to
        /// host and port. Keys use the default ordinal, case-sensitive string comparer, so 'PACS1'
        /// and 'pacs1' would be different entries.
        /// </summary>
        private static Dictionary<string, (string host, int port)>? _aeMap;
        private static string? _localAeTitle;
        /// <summary>
        /// The one listening server. It is null until StartServer succeeds and null again after
        /// StopServer.
        /// </summary>
        private static IDicomServer? _server;

        /// <summary>
        /// Starts the DICOM SCP server on the configured port.
        /// </summary>
        public static void StartServer()
        {
            // Does nothing when configuration is already loaded; RefreshConfiguration reloads it
            // before calling here.
            InitializeConfiguration();
            int port = Properties.Settings.Default.PACSScpPort;
            Log.WriteLineWithDate($"Starting DICOM SCP server on port {port} with AE Title '{_localAeTitle}'");
            try
            {
                // If creation throws, _server is not assigned and the exception is rethrown to the
                // caller after logging.
                _server = DicomServerFactory.Create<PacsScpServer>(port);
                Log.WriteLineWithDate("DICOM SCP server started successfully");
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[EXCEPTION] Failed to start DICOM SCP server: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Stops the DICOM SCP server.
        /// </summary>
        public static void StopServer()
        {
            // Does nothing when no server is running. Setting _server back to null lets
            // RefreshConfiguration tell a stopped server from a running one.
            if ( _server != null )
            {
                Log.WriteLineWithDate( "Stopping DICOM SCP server..." );
                _server.Dispose();
                _server = null;
                Log.WriteLineWithDate( "DICOM SCP server stopped" );
            }
        }

        /// <summary>
        /// Reads QueryServers and PACSScpAETitle from application settings into the static fields
        /// shared by all associations.
        /// </summary>
        private static void InitializeConfiguration(bool reload = false)
        {
            // The configuration loads only once per process. RefreshConfiguration passes reload to
            // force a reload.
            if ( !reload && _aeMap != null && _localAeTitle != null )
                return;

            // The map is filled before it is published, so running associations never see it null
            // or half-filled.
            var aeMap = new Dictionary<string, (string host, int port)>();
            foreach ( var server in Properties.Settings.Default.QueryServers.Values )
            {
                // A later entry with the same CalledAe overwrites an earlier one, so duplicates
                // collapse into a single mapping to the last host and port.
                aeMap[ server.CalledAe ] = (server.Domain, server.Port);
            }
            _aeMap = aeMap;
            // The title is stored as read, and association checks compare it exactly, with no
            // trimming or case folding.
            _localAeTitle = Properties.Settings.Default.PACSScpAETitle;

            Log.WriteLineWithDate( "PacsScpServer initialized with AE Title: " + _localAeTitle );
            Log.WriteLineWithDate( $"Configured {_aeMap.Count} destination AE mappings" );
        }

        /// <summary>
        /// Refreshes the configuration from settings and restarts a running server.
        /// </summary>
        public static void RefreshConfiguration()
        {
            Log.WriteLineWithDate( "Refreshing PacsScpServer configuration..." );
            InitializeConfiguration(reload: true);

            // Only a running server is restarted so that it listens with the new settings. A
            // stopped server stays stopped and picks up the settings at its next StartServer.
            if ( _server != null )
            {
                StopServer();
                StartServer();
            }
        }

        #region IDicomServiceProvider

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            Log.WriteLineWithDate("Received association request from " + association.CallingAE);

            // Validate called AE matches our configured local AE title
            if (!string.Equals(association.CalledAE, _localAeTitle, StringComparison.Ordinal))
            {
                Log.WriteLineWithDate($"[ERROR] Association rejected: called AE '{association.CalledAE}' does not match '{_localAeTitle}'");
                return SendAssociationRejectAsync(
                    DicomRejectResult.Permanent,
                    DicomRejectSource.ServiceUser,
                    DicomRejectReason.CalledAENotRecognized);
            }

            // Validate calling AE is an AE this SCP server recognizes
            if (string.IsNullOrEmpty(association.CallingAE) || !_aeMap.ContainsKey(association.CallingAE))
            {
                // The same map that lists move destinations decides who may connect. A peer must
                // therefore appear as a QueryServers entry both to query this server and to
                // receive studies from it.
                Log.WriteLineWithDate(
                    $"[ERROR] Association rejected: calling AE '{association.CallingAE}' is not a configured server. "
                    + $"Known AEs: {string.Join(", ", _aeMap.Keys)}");
                return SendAssociationRejectAsync(
                    DicomRejectResult.Permanent,
                    DicomRejectSource.ServiceUser,
                    DicomRejectReason.CallingAENotRecognized);
            }

            // Each proposed context is accepted with all transfer syntaxes the caller offered when
            // its abstract syntax is in SupportedAbstractSyntaxes or the caller proposed the SCP
            // role for it; a null ProviderRole counts as false. Every other context is rejected,
            // and the association is still accepted with the contexts that remain.
            foreach (var pc in association.PresentationContexts)
            {
                if (SupportedAbstractSyntaxes.Contains(pc.AbstractSyntax) || pc.ProviderRole.GetValueOrDefault())
                {
                    pc.AcceptTransferSyntaxes(pc.GetTransferSyntaxes().ToArray());
                }
                else
                {
                    pc.SetResult(DicomPresentationContextResult.RejectAbstractSyntaxNotSupported);
                }
            }

            return SendAssociationAcceptAsync(association);
        }

        /// <summary>
        /// Answers a release request with a release response and does no other cleanup.
        /// </summary>
        public Task OnReceiveAssociationReleaseRequestAsync()
        {
            return SendAssociationReleaseResponseAsync();
        }

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
            Log.WriteLineWithDate($"[WARNING] Association aborted: {source} - {reason}");
        }

        /// <summary>
        /// A normal close passes null and is not logged.
        /// </summary>
        public void OnConnectionClosed(Exception? exception)
        {
            if (exception != null)
                Log.WriteLineWithDate("[EXCEPTION] Connection closed with error: " + exception.Message);
        }

        #endregion

        #region C-FIND Handler

        /// <summary>
        /// Answers with one Pending response per matching study, followed by a final Success, or
        /// with a single failure status when the level is missing or unknown.
        /// </summary>
        public async IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request)
        {
            Log.WriteLineWithDate("C-FIND request received");

            // The level is trimmed and upper-cased, so ' study ' becomes 'STUDY'. A request with
            // no dataset yields null here and is rejected below.
            var level = request.Dataset?.GetSingleValueOrDefault(DicomTag.QueryRetrieveLevel, string.Empty)?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(level) || !SupportedQueryRetrieveLevels.Contains(level))
            {
                Log.WriteLineWithDate($"[ERROR] C-FIND rejected: invalid Query/Retrieve Level '{level}'");
                // This single failure response ends the exchange; no Success follows it.
                yield return new DicomCFindResponse(request, DicomStatus.QueryRetrieveIdentifierDoesNotMatchSOPClass);
                yield break;
            }

            // Every accepted level is answered from the same study search, so a SERIES or IMAGE
            // query returns one study-shaped record per match.
            var query = Models.DicomFindQueryModel.FromRequest(request);
            // Exceptions from the API call are not caught in this method.
            var result = await Services.ApiService.GetStudiesForPacs(query);
            Log.WriteLineWithDate($"Found {result.Items.Count} matching records");

            foreach (var rec in result.Items)
            {
                // A record whose dataset cannot be built is logged and left out, and the remaining
                // records are still returned.
                var ds = BuildFindResult(rec);
                if (ds == null)
                    continue;

                yield return new DicomCFindResponse(request, DicomStatus.Pending) { Dataset = ds };
                // Yields control between responses so each one can go out before the next dataset
                // is built.
                await Task.Yield();
            }

            // Success is sent even when nothing matched, in which case it is the only response.
            yield return new DicomCFindResponse(request, DicomStatus.Success);
        }

        /// <summary>
        /// Fills the same fixed set of attributes for every match, whatever keys the request asked
        /// for. The dataset is created NotValidated, so API values that break VR rules do not throw
        /// on Add. Any exception that still occurs makes the method log and return null, which the
        /// caller skips.
        /// </summary>
        private static DicomDataset BuildFindResult(Services.Models.Downloader.StudyInfo rec)
        {
            try
            {
                var ds = new DicomDataset().NotValidated();
                ds.Add(DicomTag.PatientName, RemoveControlCharacters(rec.PatientName));
                ds.Add(DicomTag.PatientID, RemoveControlCharacters(rec.PatientId));
                ds.Add(DicomTag.StudyInstanceUID, RemoveControlCharacters(rec.StudyInstanceUid));
                // Dates are passed through exactly as the API supplies them, without
                // control-character removal.
                ds.Add(DicomTag.StudyDate, rec.StudyDate);
                ds.Add(DicomTag.Modality, RemoveControlCharacters(rec.Modality));
                ds.Add(DicomTag.PatientSex, RemoveControlCharacters(rec.PatientSex));
                ds.Add(DicomTag.AccessionNumber, RemoveControlCharacters(rec.AccesssionNumber));
                ds.Add(DicomTag.StudyDescription, RemoveControlCharacters(rec.StudyDescription));
                ds.Add(DicomTag.PatientBirthDate, rec.PatientBirthDate);
                // Series-level identifier: targeted at the STUDY level so SCUs that ignore
                // QueryRetrieveLevel and send series-level keys still get populated results.
                ds.Add(DicomTag.SeriesInstanceUID, RemoveControlCharacters(rec.SeriesUID));
                return ds;
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[ERROR] C-FIND skipped study {rec?.StudyInstanceUid}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Null and empty strings come back unchanged. Every other control character is dropped,
        /// including tab, CR and LF, so 'Doe\r\nJohn' becomes 'DoeJohn'.
        /// </summary>
        private static string RemoveControlCharacters(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            // Keep ESC (0x1B) for DICOM character-set escape sequences (e.g. ISO IR 87).
            return new string(value.Where(c => c == 0x1B || !char.IsControl(c)).ToArray());
        }

        #endregion

        #region C-STORE Handler

        /// <summary>
        /// Every incoming store is answered with SOPClassNotSupported and nothing is written.
        /// Retrieved files leave this server only through its own outbound stores.
        /// </summary>
        public Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
        {
            Log.WriteLineWithDate($"[ERROR] C-STORE rejected: storage is not supported on the PACS SCP (calling AE '{Association?.CallingAE}')");
            return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.SOPClassNotSupported));
        }

        /// <summary>
        /// Only logs the failure; the temporary file named by tempFileName is not touched here.
        /// </summary>
        public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
        {
            Log.WriteLineWithDate($"[EXCEPTION] C-STORE request failed: {e.Message}");
            return Task.CompletedTask;
        }

        #endregion

        #region C-ECHO Handler

        /// <summary>
        /// Succeeds for any accepted association without consulting configuration or the API.
        /// </summary>
        public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
        {
            Log.WriteLineWithDate("C-ECHO request received");
            return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
        }

        #endregion

        #region C-GET Handler

        public async IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request)
        {
            Log.WriteLineWithDate("C-GET request received");

            // Retrieved files do not go back over this association. The calling AE title is looked
            // up in the map, and files go to that host and port over a new outbound association
            // whose called AE is the caller's own title.
            var callerAe = Association?.CallingAE;
            if (string.IsNullOrEmpty(callerAe) || !_aeMap.TryGetValue(callerAe, out var dest))
            {
                Log.WriteLineWithDate($"[ERROR] Unknown calling AE: {callerAe}. Known AEs: {string.Join(", ", _aeMap.Keys)}");
                // The study search is repeated only to fill the failure counts. If it throws, both
                // counts stay 0.
                int matchCount = 0;
                try
                {
                    var countQuery = Models.DicomFindQueryModel.FromRequest(request);
                    var countResult = await Services.ApiService.GetStudiesForPacs(countQuery);
                    matchCount = countResult.Items.Count;
                }
                catch (Exception ex)
                {
                    Log.WriteLineWithDate($"[WARNING] Could not determine match count for error response: {ex.Message}");
                }

                // Example: an unknown caller whose query matches 3 studies gets Completed 0,
                // Remaining 3, Failures 3.
                yield return new DicomCGetResponse(request, DicomStatus.QueryRetrieveUnableToPerformSuboperations)
                {
                    Completed = 0,
                    Remaining = matchCount,
                    Failures = matchCount
                };
                yield break;
            }

            var query = Models.DicomFindQueryModel.FromRequest(request);
            var result = await Services.ApiService.GetStudiesForPacs(query);
            // total is fixed by this one search. completed and failures change only after a
            // study's pipeline has finished, and the callback below reads them to report progress.
            int total = result.Items.Count;
            int completed = 0;
            int failures = 0;

            // Studies are processed one after another; the next study starts only when the
            // previous pipeline task has finished.
            foreach (var rec in result.Items)
            {
                // A fresh queue per study carries Pending responses from the background pipeline
                // back to this iterator, because a callback cannot yield from an async iterator.
                var pendingResponses = new ConcurrentQueue<DicomCGetResponse>();
                Func<Task> sendPendingCallback = () =>
                {
                    // Subtracts 1 for the study in progress. With total 4, completed 1 and
                    // failures 1, the third study reports Remaining 1. The clamp keeps the value
                    // from going below 0.
                    int remaining = total - completed - failures - 1;
                    pendingResponses.Enqueue(new DicomCGetResponse(request, DicomStatus.Pending)
                    {
                        Remaining = remaining < 0 ? 0 : remaining,
                        Completed = completed,
                        Warnings = 0,
                        Failures = failures
                    });
                    return Task.CompletedTask;
                };

                // Runs the pipeline on the thread pool so this iterator can keep polling the
                // queue. ProcessFileAsync turns exceptions into false, so awaiting this task below
                // yields true or false instead of throwing.
                var processTask = Task.Run(async () => await ProcessFileAsync(rec.Id.ToString(), callerAe, dest.host, dest.port, sendPendingCallback));
                var lastPendingSent = DateTime.UtcNow;
                var pendingInterval = TimeSpan.FromSeconds(5);

                // Polls every 250 ms until the pipeline finishes. It forwards queued responses,
                // and when more than 5 seconds have passed since the last one it sends its own
                // Pending, so a long job wait or download still produces traffic toward the
                // caller.
                while (!processTask.IsCompleted)
                {
                    while (pendingResponses.TryDequeue(out var pending))
                    {
                        yield return pending;
                        await Task.Yield();
                        lastPendingSent = DateTime.UtcNow;
                    }

                    // Keep the association alive while the study is being processed
                    if (DateTime.UtcNow - lastPendingSent > pendingInterval)
                    {
                        int remaining = total - completed - failures - 1;
                        yield return new DicomCGetResponse(request, DicomStatus.Pending)
                        {
                            Remaining = remaining < 0 ? 0 : remaining,
                            Completed = completed,
                            Warnings = 0,
                            Failures = failures
                        };
                        lastPendingSent = DateTime.UtcNow;
                    }

                    await Task.Delay(250);
                }

                // Drains anything enqueued between the last poll and completion, so no progress
                // response is lost.
                while (pendingResponses.TryDequeue(out var pending))
                {
                    yield return pending;
                    await Task.Yield();
                }

                // A study counts as completed if at least one of its files was stored, otherwise
                // as a failure.
                var success = await processTask;
                if (success)
                    completed++;
                else
                    failures++;
            }

            // If every study succeeded, the final status is Success; if some failed, a warning. If
            // there were matches and none succeeded, sub-operations could not be performed. With no
            // matches at all the status is Success with zero counts. For example, total 2 with both
            // failed gives UnableToPerformSuboperations, Completed 0, Failures 2.
            var finalStatus = completed > 0 ? (failures > 0 ? DicomStatus.QueryRetrieveSubOpsOneOrMoreFailures : DicomStatus.Success) : total > 0 ? DicomStatus.QueryRetrieveUnableToPerformSuboperations : DicomStatus.Success;
            // Remaining is 0 because every matched study has by now been counted as either
            // completed or failed.
            yield return new DicomCGetResponse(request, finalStatus)
            {
                Remaining = 0,
                Completed = completed,
                Warnings = 0,
                Failures = failures
            };
        }

        #endregion

        #region C-MOVE Handler

        /// <summary>
        /// Follows the same flow as the C-GET handler, except that the destination comes from the
        /// request's Move Destination instead of the calling AE. An unknown destination is answered
        /// with MoveDestinationUnknown.
        /// </summary>
        public async IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request)
        {
            Log.WriteLineWithDate("C-MOVE request received for destination: " + request.DestinationAE);

            var destinationAet = request.DestinationAE;
            // The lookup is exact and case-sensitive. The destination title is also used as the
            // called AE of each outbound store association.
            if (!_aeMap.TryGetValue(destinationAet, out var dest))
            {
                Log.WriteLineWithDate($"[ERROR] Unknown destination AE: {destinationAet}. Known AEs: {string.Join(", ", _aeMap.Keys)}");
                // As in C-GET, the search runs only to fill the counts, and they stay 0 if it
                // throws.
                int matchCount = 0;
                try
                {
                    var countQuery = Models.DicomFindQueryModel.FromRequest(request);
                    var countResult = await Services.ApiService.GetStudiesForPacs(countQuery);
                    matchCount = countResult.Items.Count;
                }
                catch (Exception ex)
                {
                    Log.WriteLineWithDate($"[WARNING] Could not determine match count for error response: {ex.Message}");
                }

                yield return new DicomCMoveResponse(request, DicomStatus.QueryRetrieveMoveDestinationUnknown)
                {
                    Completed = 0,
                    Remaining = matchCount,
                    Failures = matchCount
                };
                yield break;
            }

            var query = Models.DicomFindQueryModel.FromRequest(request);
            var result = await Services.ApiService.GetStudiesForPacs(query);
            int total = result.Items.Count;
            int completed = 0;
            int failures = 0;

            foreach (var rec in result.Items)
            {
                var pendingResponses = new ConcurrentQueue<DicomCMoveResponse>();
                Func<Task> sendPendingCallback = () =>
                {
                    // Same arithmetic as the C-GET callback: with total 2 and nothing finished
                    // yet, the first study reports Remaining 1.
                    int remaining = total - completed - failures - 1;
                    pendingResponses.Enqueue(new DicomCMoveResponse(request, DicomStatus.Pending)
                    {
                        Remaining = remaining < 0 ? 0 : remaining,
                        Completed = completed,
                        Warnings = 0,
                        Failures = failures
                    });
                    return Task.CompletedTask;
                };

                // Sends to the requested destination, not to the calling AE.
                var processTask = Task.Run(async () => await ProcessFileAsync(rec.Id.ToString(), destinationAet, dest.host, dest.port, sendPendingCallback));
                var lastPendingSent = DateTime.UtcNow;
                var pendingInterval = TimeSpan.FromSeconds(5);

                // Uses the same 250 ms poll and 5-second keep-alive rule as the C-GET loop.
                while (!processTask.IsCompleted)
                {
                    while (pendingResponses.TryDequeue(out var pending))
                    {
                        yield return pending;
                        await Task.Yield();
                        lastPendingSent = DateTime.UtcNow;
                    }

                    // Keep the association alive while the study is being processed
                    if (DateTime.UtcNow - lastPendingSent > pendingInterval)
                    {
                        int remaining = total - completed - failures - 1;
                        yield return new DicomCMoveResponse(request, DicomStatus.Pending)
                        {
                            Remaining = remaining < 0 ? 0 : remaining,
                            Completed = completed,
                            Warnings = 0,
                            Failures = failures
                        };
                        lastPendingSent = DateTime.UtcNow;
                    }

                    await Task.Delay(250);
                }

                while (pendingResponses.TryDequeue(out var pending))
                {
                    yield return pending;
                    await Task.Yield();
                }

                // The pipeline's boolean result decides whether this study adds to completed or to
                // failures.
                var success = await processTask;
                if (success)
                    completed++;
                else
                    failures++;
            }

            // Success if every study was sent, or if nothing matched; a warning if some failed.
            // Failure only when matches existed and every one failed.
            var finalStatus = completed > 0 ? (failures > 0 ? DicomStatus.QueryRetrieveSubOpsOneOrMoreFailures : DicomStatus.Success) : total > 0 ? DicomStatus.QueryRetrieveUnableToPerformSuboperations : DicomStatus.Success;
            // For example, total 3 with 2 studies sent and 1 failed returns
            // QueryRetrieveSubOpsOneOrMoreFailures with Completed 2 and Failures 1.
            yield return new DicomCMoveResponse(request, finalStatus)
            {
                Remaining = 0,
                Completed = completed,
                Warnings = 0,
                Failures = failures
            };
        }

        #endregion

        #region File Processing Helpers

        /// <summary>
        /// Processes a single Study and sends it to the destination server.
        /// </summary>
        private async Task<bool> ProcessFileAsync(string studyId, string destinationAe, string host, int port, Func<Task> sendPendingCallback)
        {
            // Turns any exception from the pipeline into false, so one bad study is counted as a
            // failure and the retrieve loop moves on to the next.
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

        /// <summary>
        /// Downloads a file from the API, extracts the ZIP, and sends the DICOM files to the destination server.
        /// </summary>
        private async Task<bool> DownloadAndSendFileAsync(string studyId, string destinationAe, string host, int port, Func<Task> sendPendingCallback)
        {
            // Both paths stay null until their step is reached, which tells the finally block
            // what, if anything, has to be deleted.
            string? tempZipPath = null;
            string? tempExtractPath = null;

            try
            {
                Log.WriteLineWithDate($"Requesting download job for {studyId}");
                // The job id is read three levels deep in the response data. An empty id ends the
                // study as a failure before anything is downloaded.
                var jobRequest = await Services.ApiService.RequestDownloadJob(studyId);
				var jobResult = ( jobRequest.Data as JobResultMessage );
				if (string.IsNullOrEmpty(jobResult.Result.Result.JobId))
                {
                    Log.WriteLineWithDate($"[ERROR] Failed to create download job for {studyId}");
                    return false;
                }

                Log.WriteLineWithDate($"Waiting for job {jobResult.Result.Result.JobId} to complete");
                // Can take up to the job-wait limit while still sending Pending responses. A null
                // or empty token covers both an error status and a timeout.
                var downloadToken = await WaitForJobWithPendingAsync(jobResult.Result.Result.JobId, sendPendingCallback);
                if (string.IsNullOrEmpty(downloadToken))
                {
                    Log.WriteLineWithDate($"[ERROR] Job {jobResult.Result.Result.JobId} failed or timed out");
                    return false;
                }

                Log.WriteLineWithDate("Downloading ZIP file");
                // A GUID name keeps concurrent retrieves from writing to the same ZIP path.
                tempZipPath = Path.Combine(TempDirectory, $"{Guid.NewGuid()}.zip");
                var downloadResult = await DownloadWithPendingAsync(downloadToken, tempZipPath, sendPendingCallback);
                if (!downloadResult)
                {
                    Log.WriteLineWithDate($"[ERROR] Failed to download ZIP file");
                    return false;
                }

                // Each study extracts into its own folder, so file lists from different studies
                // never mix.
                tempExtractPath = Path.Combine(TempDirectory, $"extract_{Guid.NewGuid()}");
                Directory.CreateDirectory(tempExtractPath);

                Log.WriteLineWithDate($"Extracting ZIP file to {tempExtractPath}");
                await ExtractZipWithPendingAsync(tempZipPath, tempExtractPath, sendPendingCallback);

                // Get all files and try to read as DICOM (some may not have extensions)
                var allFiles = Directory.GetFiles(tempExtractPath, "*.*", SearchOption.AllDirectories);
                // Keeps files ending in .dcm in any case, plus files with no extension. For
                // example, 'IMG0001' and 'A.DCM' are kept and 'index.html' is skipped. A kept file
                // that is not DICOM fails later at open and counts as a failed send.
                var dicomFiles = allFiles.Where(f => f.EndsWith(".dcm", StringComparison.OrdinalIgnoreCase) || !Path.HasExtension(f)).ToList();
                Log.WriteLineWithDate($"Found {dicomFiles.Count} DICOM files to send");

                if (dicomFiles.Count == 0)
                {
                    Log.WriteLineWithDate($"[WARNING] No DICOM files found in extracted ZIP");
                    return false;
                }

                int successCount = 0;
                int failCount = 0;
                // Files are sent one at a time, each over its own new association.
                for (int i = 0; i < dicomFiles.Count; i++)
                {
                    var dicomFile = dicomFiles[i];
                    var sent = await SendDicomFileAsync(dicomFile, destinationAe, host, port, sendPendingCallback);
                    if (sent)
                    {
                        successCount++;
                    }
                    else
                    {
                        failCount++;
                    }
                }

                Log.WriteLineWithDate($"File processing completed: {successCount} succeeded, {failCount} failed");
                // One stored file is enough for the study to count as completed: 1 success and 9
                // failures still returns true.
                return successCount > 0;
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[EXCEPTION] Error processing file {studyId}: {ex.Message}");
                return false;
            }
            finally
            {
                // Clean up temp files
                if (!string.IsNullOrEmpty(tempZipPath) && File.Exists(tempZipPath))
                {
                    // Runs on every exit, including the early returns above. A delete failure is
                    // only logged, so it cannot change the study's result.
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

        /// <summary>
        /// Downloads a file from the API with pending response callbacks to keep the connection alive during long transfers.
        /// </summary>
        private async Task<bool> DownloadWithPendingAsync(string downloadToken, string tempZipPath, Func<Task> sendPendingCallback)
        {
            // lastPendingSent is captured by the progress handler, so the 5-second spacing holds
            // across all progress reports of one download.
            var lastPendingSent = DateTime.UtcNow;
            var pendingInterval = TimeSpan.FromSeconds(5);

            // Progress<T> posts each report to the captured synchronization context or the thread
            // pool, so the callback runs apart from the download itself. The byte count is not
            // used here, only the time since the last Pending.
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

            var downloadResult = await Services.ApiService.DownloadStudyZip(downloadToken, tempZipPath, downloadProgress);
            // Only the Success flag is returned; the caller treats false as a failed study.
            return downloadResult.Success;
        }

        /// <summary>
        /// Extracts a ZIP file with pending response callback support.
        /// </summary>
        private async Task ExtractZipWithPendingAsync(string zipPath, string extractPath, Func<Task> sendPendingCallback)
        {
            var lastPendingSent = DateTime.UtcNow;
            var pendingInterval = TimeSpan.FromSeconds(5);

            // Extraction runs on the thread pool because ZipFile and ExtractToFile are
            // synchronous.
            await Task.Run(async () =>
            {
                using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
                int processed = 0;
                // The root gets a trailing separator so the prefix check below cannot match a
                // sibling folder. Without it, a root '/tmp/extract_a' would also accept
                // '/tmp/extract_ab/x.dcm'.
                var extractRoot = Path.GetFullPath(extractPath);
                if (!Path.EndsInDirectorySeparator(extractRoot))
                    extractRoot += Path.DirectorySeparatorChar;

                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) // Skip directories
                        continue;

                    // An entry named '../x.dcm' resolves outside the root and is skipped. The
                    // prefix comparison ignores case.
                    var destinationPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                    if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.WriteLineWithDate($"[WARNING] Skipping ZIP entry outside the extraction folder: {entry.FullName}");
                        continue;
                    }

                    var destinationDir = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(destinationDir))
                        Directory.CreateDirectory(destinationDir);

                    // Overwrites any existing file, so when two entries map to the same path, the
                    // last one extracted remains.
                    entry.ExtractToFile(destinationPath, true);
                    processed++;

                    // Checked only after each file, so one very large entry can delay the next
                    // Pending beyond 5 seconds.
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
        }

        /// <summary>
        /// Sends a DICOM file to the destination server.
        /// </summary>
        private async Task<bool> SendDicomFileAsync(string filePath, string destinationAe, string host, int port, Func<Task>? sendPendingCallback = null)
        {
            // Opens the file, sends it with its own client and association, and returns true only
            // when the destination replied with Success.
            try
            {
                DicomFile dcm;
                try
                {
                    // A file that cannot be read as DICOM is reported as a failed send, not as an
                    // exception.
                    dcm = await DicomFile.OpenAsync(filePath);
                }
                catch (Exception ex)
                {
                    Log.WriteLineWithDate($"[WARNING] Failed to open file as DICOM {filePath}: {ex.Message}");
                    return false;
                }

                var storeReq = new DicomCStoreRequest(dcm);
                // Stays false if no response arrives, so a send that ends without a reply counts
                // as failed.
                bool success = false;

                storeReq.OnResponseReceived = (req, res) =>
                {
                    // Only a Success status counts; any other reply is logged and reported as a
                    // failure.
                    success = res.Status == DicomStatus.Success;
                    if (!success)
                        Log.WriteLineWithDate($"[WARNING] C-STORE failed for {Path.GetFileName(filePath)} with status: {res.Status}");
                };

                // Connects from the local AE title to destinationAe at the mapped host and port,
                // without TLS.
                var client = DicomClientFactory.Create(host, port, false, _localAeTitle, destinationAe);
				client.NegotiateAsyncOps();
				await client.AddRequestAsync(storeReq);

                // Started without awaiting so that the keep-alive loop below can run alongside it.
                var sendTask = client.SendAsync();

                // Send periodic pending responses while waiting for store to complete
                if (sendPendingCallback != null)
                {
                    var lastPendingSent = DateTime.UtcNow;
                    var pendingInterval = TimeSpan.FromSeconds(5);

                    // Checks once per second and fires the callback when more than 5 seconds have
                    // passed. The loop ends on its own once sendTask completes.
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

                    // If the send throws, WhenAll rethrows and the outer catch returns false.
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

        /// <summary>
        /// Waits for a job to complete with pending response callbacks.
        /// </summary>
        private async Task<string?> WaitForJobWithPendingAsync(string jobId, Func<Task> sendPendingCallback)
        {
            // Each attempt waits 5 seconds plus the duration of the status call, so the real limit
            // is somewhat over an hour.
            int maxAttempts = 720; // 1 hour at 5 second intervals
            var pollInterval = TimeSpan.FromSeconds(5);
            var pendingInterval = TimeSpan.FromSeconds(5);
            var lastPendingSent = DateTime.UtcNow;

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                var statusResultCheck = await Services.ApiService.CheckDownloadJobStatus(jobId);
				var jobResponse = statusResultCheck.Data as JobResponseSpecific;
				// Only the first job item's status and token are read.
				string statusResult = jobResponse.JobItems[0].Value.Status;
				// An 'Error' status in any case, or a missing status, ends the wait at once with
				// null.
				if (statusResult?.Equals("Error", StringComparison.OrdinalIgnoreCase) == true || string.IsNullOrEmpty(statusResult))
                {
                    Log.WriteLineWithDate($"[ERROR] Job {jobId} failed");
                    return null;
                }

                // Matches 'Done' exactly. Any other status value keeps polling until the attempt
                // limit.
                if (statusResult == "Done")
                {
                    Log.WriteLineWithDate($"Job {jobId} completed, received download token");
                    return jobResponse.JobItems[0].Value.DownloadToken;
                }

                // Send pending if interval passed
                if (DateTime.UtcNow - lastPendingSent > pendingInterval)
                {
                    try
                    {
                        // A failing callback is only logged, so the job wait continues.
                        await sendPendingCallback();
                        lastPendingSent = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLineWithDate($"[WARNING] Failed to send pending callback during job wait: {ex.Message}");
                    }
                }

                await Task.Delay(pollInterval);
            }

            // Reached after 720 polls without Done or Error. Returning null makes the caller fail
            // this study.
            Log.WriteLineWithDate($"[ERROR] Job {jobId} timed out after 1 hour");
            return null;
        }

        #endregion
    }
}
