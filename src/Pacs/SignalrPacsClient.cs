/*
 * Keeps one SignalR hub connection through which a remote server asks this listener to run DICOM
 * operations against the PACS servers in local settings, and sends the results back over the same
 * connection. Connect stops any earlier connection, builds a new one, registers one handler per
 * server message and starts it. StartAsync retries once after a token refresh when the hub answers
 * 401; if the connection is still down, a five-minute timer keeps retrying until it connects or
 * StopAsync is called. Each incoming message runs on the thread pool with its exceptions logged.
 * After every connect or reconnect the configured PACS list is pushed to the hub.
 */
using FellowOakDicom;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Timer = System.Threading.Timer;
using System.Threading.Tasks;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Pacs
{
    /// <summary>
    /// Static, so there is one connection per process, and all of its state lives in the static
    /// fields below, shared by the UI, the retry timer and the background handlers.
    /// </summary>
    public static class SignalrPacsClient
    {
        private const string HUB_PATH = "signalr/pacsclient";
        /// <summary>
        /// Used as both the timer's first delay and its period, so the first retry comes five
        /// minutes after the failure and then every five minutes.
        /// </summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Serializes StartAsync between Connect, retry ticks and handler calls to EnsureConnected,
        /// so two StartAsync calls never run on the same connection at once.
        /// </summary>
        private static readonly SemaphoreSlim _startLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Non-null means a retry timer is running. ScheduleRetry uses this to avoid creating a
        /// second timer, and StopRetrying clears it.
        /// </summary>
        private static Timer _retryTimer;
        /// <summary>
        /// Set by StopAsync and cleared by Connect just before starting, so a Closed event caused
        /// by a deliberate stop does not schedule a retry.
        /// </summary>
        private static bool _stoppedManually;

        /// <summary>
        /// The current Hub Connection state has changed.
        /// </summary>
        public static event Action<HubConnectionState> OnHubConnectionStateChange;

        /// <summary>
        /// Null until the first Connect, then replaced on every Connect. StopAsync disposes the old
        /// instance but does not clear the property.
        /// </summary>
        public static HubConnection Connection { get; private set; }

        /// <summary>
        /// The flag and timer are handled before the connection is touched, so the Closed event
        /// that the stop raises finds retries already disabled.
        /// </summary>
        public static async Task StopAsync()
        {
            _stoppedManually = true;
            StopRetrying();
            // Works on a snapshot, so a Connect running at the same time that replaces Connection
            // cannot change which instance is stopped and disposed.
            var connection = Connection;
            if (connection == null)
                return;

            try
            {
                // A stop that hangs for more than one second is cancelled. The resulting exception
                // is logged below, and disposal still happens.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await connection.StopAsync(timeout.Token);
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[EXCEPTION] {nameof(SignalrPacsClient)}.{nameof(StopAsync)}: {ex.Message}");
            }

            // Runs even after a failed or timed-out stop, so the old connection's resources are
            // always released.
            await connection.DisposeAsync();
        }

        /// <summary>
        /// Best-effort shutdown wait for application teardown (Windows Form only).
        /// Must not be called from the WinForms UI thread: code awaiting
        /// continuations on that thread (for example <see cref="StopAsync"/> / <c>DisposeAsync</c>)
        /// would deadlock. Fire-and-forget <see cref="StopAsync"/> for shutdown paths that run on the
        /// UI thread.
        /// </summary>
        public static void Stop()
        {
            // Run the async teardown (StopAsync/DisposeAsync continuations) on the thread
            // pool, NOT on the WinForms UI thread. The timeout is a safety valve for hung transports.
            Task.Run(StopAsync).Wait(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// The caller's url must be absolute, because new Uri(url) throws otherwise. userId is sent
        /// as a query parameter, for example "...signalr/pacsclient?userId=&lt;guid&gt;".
        /// </summary>
        public static async Task Connect(string url, Guid userId)
        {
            // Tears down the previous connection and sets _stoppedManually, so its late Closed
            // event cannot start a retry timer for the new one.
            await StopAsync();
            var hubUrl = new Uri(new Uri(url), $"{HUB_PATH}?userId={userId}");

            Connection = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    // The lambda reads ApiService.AuthToken on each connection attempt, so a token
                    // renewed by ApiService.RefreshTokenAsync is used on the next StartAsync.
                    options.AccessTokenProvider = () => Task.FromResult(ApiService.AuthToken);
                })
                .AddJsonProtocol(options =>
                {
                    // Outgoing payloads such as PacsServerResponse are written in camelCase;
                    // incoming ones are matched without regard to case, so the lowercase
                    // CFindRequestParams properties bind either way.
                    options.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                    options.PayloadSerializerOptions.PropertyNameCaseInsensitive = true;
                })
                .WithAutomaticReconnect()
                .Build();

            // The events are wired before the first start, so no state transition of this
            // connection is missed.
            Connection.Reconnecting += OnReconnecting;
            Connection.Reconnected += OnReconnected;
            Connection.Closed += OnConnectionClose;

            // Every handler below only queues its work through RunInBackground and returns at
            // once. A slow PACS operation therefore does not hold up the client's receive loop,
            // and its exceptions are logged instead of lost.
            Connection.On<Guid, Guid>("PacsListRequest", (userId, requestId) =>
                RunInBackground(nameof(PacsListRequest), () => PacsListRequest(userId, requestId)));

            Connection.On<Guid, Guid, Guid>("CEchoRequest", (userId, pacsServerId, requestId) =>
                RunInBackground(nameof(CEchoRequest), () => CEchoRequest(userId, pacsServerId, requestId)));

            Connection.On<Guid, Guid, Guid, CFindRequestParams>("CFindRequest", (userId, pacsServerId, requestId, requestParams) =>
                RunInBackground(nameof(CFindRequest), () => CFindRequest(userId, pacsServerId, requestId, requestParams)));

            Connection.On<Guid, Guid, Guid, string>("CGetStoreRequest", (userId, pacsServerId, requestId, studyInstanceUid) =>
                RunInBackground(nameof(CGetStoreRequest), () => CGetStoreRequest(userId, pacsServerId, requestId, studyInstanceUid)));

            Connection.On<Guid, Guid, Guid, string>("CGetViewRequest", (userId, pacsServerId, requestId, studyInstanceUid) =>
                RunInBackground(nameof(CGetViewRequest), () => CGetViewRequest(userId, pacsServerId, requestId, studyInstanceUid)));

            Connection.On<Guid, Guid, Guid, string, List<Guid>>("CGetExchangeRequest", (userId, pacsServerId, requestId, studyInstanceUid, exchangeUserIds) =>
                RunInBackground(nameof(CGetExchangeRequest), () => CGetExchangeRequest(userId, pacsServerId, requestId, studyInstanceUid, exchangeUserIds)));

            Connection.On<Guid, Guid, Guid, string, string>("CGetExchangeInviteRequest", (userId, pacsServerId, requestId, studyInstanceUid, email) =>
                RunInBackground(nameof(CGetExchangeInviteRequest), () => CGetExchangeInviteRequest(userId, pacsServerId, requestId, studyInstanceUid, email)));

            Connection.On<Guid, Guid, Guid, string, string, bool>("CGetExchangePatientRequest", (userId, pacsServerId, requestId, studyInstanceUid, email, patientExists) =>
                RunInBackground(nameof(CGetExchangePatientRequest), () => CGetExchangePatientRequest(userId, pacsServerId, requestId, studyInstanceUid, email, patientExists)));

            // Cleared only after the handlers are registered and right before the first start,
            // which allows retries again for this connection.
            _stoppedManually = false;
            await StartAsync();
        }

        /// <summary>
        /// Only connections in the Disconnected state are started. On success the PACS list is
        /// pushed; on failure a retry is scheduled.
        /// </summary>
        private static async Task StartAsync()
        {
            // The snapshot is taken before waiting on the lock, so a start queued behind the lock
            // still works on the connection it was asked for.
            var connection = Connection;
            await _startLock.WaitAsync();
            try
            {
                // Another caller already started or is starting this connection. The return still
                // runs the finally block and skips the connected and retry handling below.
                if (connection.State != HubConnectionState.Disconnected)
                    return;

                RaiseStateChange(HubConnectionState.Connecting);
                // Short-circuit: a token refresh is attempted only after a 401. The second
                // attempt's result is not used; the real outcome is read from connection.State
                // afterwards.
                if (await IsRejectedAsUnauthorizedAsync(connection) && await ApiService.RefreshTokenAsync())
                {
                    // The app refreshed the token. Try again.
                    await IsRejectedAsUnauthorizedAsync(connection);
                }
                // Reports the state after both attempts, so listeners see Connected or
                // Disconnected following the Connecting notice above.
                RaiseStateChange(connection.State);
            }
            finally
            {
                _startLock.Release();
            }

            // Checked after the lock is released, so MapPacsClients and ScheduleRetry do not hold
            // up other starters.
            if (connection.State == HubConnectionState.Connected)
            {
                // A successful start cancels any running retry timer.
                StopRetrying();
                // Do not connect asynchronous to prevent possible timing issues.
                await MapPacsClients();
                return;
            }

            // Does nothing if a timer already exists or the client was stopped by StopAsync.
            ScheduleRetry();
        }

        /// <summary>
        /// Returns true only for an HTTP 401 from the negotiate request. Success and every other
        /// failure return false, so a network error never triggers a token refresh.
        /// </summary>
        private static async Task<bool> IsRejectedAsUnauthorizedAsync(HubConnection connection)
        {
            try
            {
                await connection.StartAsync();
                Log.WriteLineWithDate($"[SignalR] Connected: {connection.ConnectionId}");
                return false;
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Unauthorized)
            {
                // This means the old token was expired.
                Log.WriteLineWithDate($"[SignalR] Connection rejected as unauthorized, refreshing the token");
                return true;
            }
            catch (Exception ex)
            {
                // Connection may fail due to network errors.
                LogException(nameof(StartAsync), ex);
                return false;
            }
        }

        /// <summary>
        /// The timer callback only queues RetryAsync through RunInBackground, so each tick's
        /// exceptions are logged. Ticks continue until StopRetrying disposes the timer.
        /// </summary>
        private static void ScheduleRetry()
        {
            if (_stoppedManually || _retryTimer != null)
                return;

            Log.WriteLineWithDate($"[SignalR] Retrying the connection every {RetryInterval.TotalMinutes} minutes");
            // Assigned only when _retryTimer was null. Together with StopRetrying's atomic swap,
            // this keeps at most one timer in the field.
            _retryTimer = new Timer(_ => RunInBackground(nameof(ScheduleRetry), RetryAsync), null, RetryInterval, RetryInterval);
        }

        /// <summary>
        /// A retry tick that finds the client stopped, or never connected, disposes its own timer
        /// instead of starting anything.
        /// </summary>
        private static async Task RetryAsync()
        {
            if (_stoppedManually || Connection == null)
            {
                StopRetrying();
                return;
            }

            await StartAsync();
        }

        /// <summary>
        /// The atomic swap lets only one caller get and dispose the timer, even when a successful
        /// start and a manual stop race. A later ScheduleRetry can create a new one.
        /// </summary>
        private static void StopRetrying()
            => Interlocked.Exchange(ref _retryTimer, null)?.Dispose();

        /// <summary>
        /// Returns false at once while Connecting or Reconnecting, without waiting. From
        /// Disconnected it tries one start, which may also schedule a retry. Callers must ensure
        /// Connection is not null.
        /// </summary>
        private static async Task<bool> EnsureConnected()
        {
            if (Connection.State == HubConnectionState.Connected)
                return true;

            if (Connection.State == HubConnectionState.Disconnected)
                await StartAsync();

            return Connection.State == HubConnectionState.Connected;
        }

        /// <summary>
        /// Raised by the automatic reconnect policy when the link drops. ex may be null, hence the
        /// null-conditional.
        /// </summary>
        private static Task OnReconnecting(Exception ex)
        {
            Log.WriteLineWithDate($"[SignalR OnReconnecting]: {ex?.Message}");
            RaiseStateChange(HubConnectionState.Reconnecting);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A reconnect produces a new connection id, and GetPacsServers tags every entry with it,
        /// so the list is sent again to update it on the hub.
        /// </summary>
        private static async Task OnReconnected(string connectionId)
        {
            Log.WriteLineWithDate($"[SignalR OnReconnected]: {connectionId}");
            RaiseStateChange(HubConnectionState.Connected);
            // Do not connect asynchronous to prevent possible timing issues.
            await MapPacsClients();
        }

        /// <summary>
        /// Raised when the connection ends for good, either because automatic reconnect gave up or
        /// because StopAsync stopped it. ScheduleRetry tells these apart through _stoppedManually.
        /// </summary>
        private static Task OnConnectionClose(Exception ex)
        {
            Log.WriteLineWithDate($"[SignalR OnConnectionClose]: {ex?.Message}");
            RaiseStateChange(HubConnectionState.Disconnected);
            ScheduleRetry();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Subscribers are invoked synchronously on whatever thread raised the change, often a
        /// thread-pool thread, so UI subscribers must switch threads themselves.
        /// </summary>
        private static void RaiseStateChange(HubConnectionState state)
        {
            Log.WriteLineWithDate($"[SignalR OnStateChange]: {state}");
            OnHubConnectionStateChange?.Invoke(state);
        }

        /// <summary>
        /// The task is discarded on purpose. The try/catch inside is the only place its failures
        /// are observed, and they are logged under the given name.
        /// </summary>
        private static void RunInBackground(string name, Func<Task> work)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await work();
                }
                catch (Exception ex)
                {
                    LogException(name, ex);
                }
            });
        }

        /// <summary>
        /// Each configured server is listed with the current ConnectionId, so the hub can route
        /// requests for that server to this connection.
        /// </summary>
        private static List<PacsServerResponse> GetPacsServers()
            => Settings.Default.PacsServers.Select(x => PacsServerResponse.FromPacsServer(x.Value, Connection.ConnectionId)).ToList();

        /// <summary>
        /// Failures are logged rather than thrown, so a failed push does not fail StartAsync,
        /// OnReconnected or SendPacsClientListUpdate.
        /// </summary>
        private static async Task MapPacsClients()
        {
            try
            {
                await Connection.SendAsync("MapPacsClients", GetPacsServers());
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[EXCEPTION] {nameof(SignalrPacsClient)}.{nameof(MapPacsClients)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing before the first Connect. Otherwise it may start the connection first, and
        /// pushes the list only if the connection ends up Connected.
        /// </summary>
        public static async Task SendPacsClientListUpdate()
        {
            if (Connection != null && await EnsureConnected())
                await MapPacsClients();
        }

        /// <summary>
        /// Sent to the hub in PacsListResponse and MapPacsClients, and serialized camelCase by the
        /// protocol options.
        /// </summary>
        internal class PacsServerResponse
        {
            public Guid Id { get; set; }
            public string Name { get; set; }

            public string ConnectionId { get; set; }

            public static PacsServerResponse FromPacsServer(Settings.PacsServer pacsServer, string connectionId = null)
            {
                return new PacsServerResponse
                {
                    Id = pacsServer.Id,
                    Name = pacsServer.Name,
                    ConnectionId = connectionId
                };
            }

            /// <summary>
            /// Used when a server is interpolated into the log lines of the request handlers.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Bound from the CFindRequest payload and passed one field at a time to
        /// PacsClient.CFindRequest. Missing fields stay null.
        /// </summary>
        internal class CFindRequestParams
        {
            public string patientId { get; set; }
            public string patientName { get; set; }
            public DicomDateRange studyDateTime { get; set; }
            public string accession { get; set; }
            public string studyId { get; set; }
            public string studyDescription { get; set; }
            public List<string> modalitiesInStudy { get; set; }
            public string studyInstanceUid { get; set; }
        }

        /// <summary>
        /// Messages addressed to another user id are ignored without a reply.
        /// </summary>
        private static async Task PacsListRequest(Guid userId, Guid requestId)
        {
            if (ApiService.UserInfo.Id != userId)
                return;

            await EnsureConnected();
            await Connection.SendAsync("PacsListResponse", requestId, GetPacsServers());

            Log.WriteLineWithDate($"{nameof(SignalrPacsClient)}.{nameof(PacsListRequest)}: {userId}");
        }

        /// <summary>
        /// An unknown server id or a different user gets no reply at all. A failed echo is reported
        /// as false.
        /// </summary>
        private static async Task CEchoRequest(Guid userId, Guid pacsServerId, Guid requestId)
        {
            if (ApiService.UserInfo.Id != userId)
                return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
                return;

            PacsClient pacsClient = PacsClient.ForPacsServer(pacsServer);
            bool testResult = await pacsClient.CEchoTestConnection();

            await EnsureConnected();
            await Connection.SendAsync("CEchoResponse", requestId, testResult);
        }

        /// <summary>
        /// A flat, serializable summary of one C-FIND result, sent to the hub as one CFindResponse.
        /// </summary>
        internal class DicomFileSearchResponse
        {
            /// <summary>
            /// DICOM pads values to an even length with spaces or NUL characters, so these are
            /// stripped from identifiers before they are sent.
            /// </summary>
            private static readonly char[] trimCharacters = { ' ', (char)0 };

            public Guid PacServerId { get; set; }

            public string StudyInstanceUID { get; set; }
            public DateTime StudyDate { get; set; }
            public string StudyID { get; set; }
            public string StudyDescription { get; set; }

            public string PatientName { get; set; }
            public string PatientID { get; set; }
            public DateTime PatientBirthDate { get; set; }

            public string AccessionNumber { get; set; }
            public string Modality { get; set; }

            public static DicomFileSearchResponse FromDicomFileDataset(DicomDataset dicomFileDataset, Guid pacsServerId = default)
            {
                // GetSingleValue throws when StudyInstanceUID or PatientID is missing. The
                // exception ends the CFindRequest handler, where RunInBackground logs it. The
                // other tags fall back to an empty string or DateTime.MinValue.
                string studyInstanceUid = dicomFileDataset.GetSingleValue<string>(DicomTag.StudyInstanceUID).Trim(trimCharacters);
                string studyId = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.StudyID, string.Empty).Trim(trimCharacters);
                string studyDescription = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.StudyDescription, string.Empty);
                DateTime studyDate = dicomFileDataset.GetSingleValueOrDefault<DateTime>(DicomTag.StudyDate, DateTime.MinValue);

                string patientId = dicomFileDataset.GetSingleValue<string>(DicomTag.PatientID).Trim(trimCharacters);
                string patientName = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, string.Empty);
                DateTime patientBirthDate = dicomFileDataset.GetSingleValueOrDefault<DateTime>(DicomTag.PatientBirthDate, DateTime.MinValue);

                string accessionNumber = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.AccessionNumber, string.Empty);
                string modalitiesInStudy;

                // Joins the trimmed values and drops empty ones, for example ["CT ", "MR", ""]
                // becomes "CT, MR". A missing tag gives an empty string.
                if (dicomFileDataset.TryGetValues<string>(DicomTag.ModalitiesInStudy, out var modalities))
                    modalitiesInStudy = string.Join(", ", modalities.Select(value => value.Trim(trimCharacters)).Where(value => value.Length > 0));
                else
                    modalitiesInStudy = string.Empty;

                return new DicomFileSearchResponse
                {
                    PacServerId = pacsServerId,

                    StudyInstanceUID = studyInstanceUid,
                    StudyID = studyId,
                    StudyDescription = studyDescription,
                    StudyDate = studyDate,

                    PatientName = patientName,
                    PatientID = patientId,
                    PatientBirthDate = patientBirthDate,

                    AccessionNumber = accessionNumber,
                    Modality = modalitiesInStudy
                };
            }
        }

        /// <summary>
        /// Results are streamed: each matching study is sent as it arrives, at most 100, and a
        /// final null CFindResponse marks the end of the list.
        /// </summary>
        private static async Task CFindRequest(Guid userId, Guid pacsServerId, Guid requestId, CFindRequestParams requestParams)
        {
            // The measured time includes the EnsureConnected wait as well as the query.
            var sw = Stopwatch.StartNew();

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId)
                return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
                return;

            // Send each study as it's received, to instant feedback.
            PacsClient pacsClient = PacsClient.ForPacsServer(pacsServer);
            // The callback runs once per returned dataset and sends it before the next one is
            // handled.
            await pacsClient.CFindRequest(
                datasetCallback: async (dicomDataset) =>
                {
                    DicomFileSearchResponse resultDicomFile = DicomFileSearchResponse.FromDicomFileDataset(dicomDataset, pacsServerId);
                    await Connection.SendAsync("CFindResponse", requestId, resultDicomFile);
                },
                patientId: requestParams.patientId,
                patientName: requestParams.patientName,
                studyDateTime: requestParams.studyDateTime,
                accession: requestParams.accession,
                studyId: requestParams.studyId,
                studyDescription: requestParams.studyDescription,
                modalitiesInStudy: requestParams.modalitiesInStudy,
                studyInstanceUid: requestParams.studyInstanceUid,
                limit: 100);

            // Indicate end of list.
            await Connection.SendAsync("CFindResponse", requestId, null);

            // Not reached if the query or a send throws, so failures are logged only by
            // RunInBackground.
            sw.Stop();
            Log.WriteLineWithDate($"{nameof(SignalrPacsClient)}.{nameof(CFindRequest)}: {userId} {pacsServer} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Retrieves the study by C-GET and queues every file on UploadWorker with the Storage
        /// action. The final CGetResponse is true only if at least one file arrived.
        /// </summary>
        private static async Task CGetStoreRequest(Guid userId, Guid pacsServerId, Guid requestId, string studyInstanceUid)
        {
            var sw = Stopwatch.StartNew();
            int imageCount = 0;
            long totalFileSize = 0;

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId)
                return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
                return;

            PacsClient pacsClient = PacsClient.ForPacsServer(pacsServer);

            // Files are handled as the asynchronous stream yields them, so queueing and timeouts
            // keep pace with the retrieval.
            await foreach (var file in pacsClient.CGetRequest(studyInstanceUid))
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.State = ReceivedDicomFile.FileStates.Received;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.Storage;

                UploadWorker.Instance.Enqueue(dicomFile);

                imageCount++;
                // totalFileSize is a long, so a large study does not overflow the sum. Both
                // counters are used only for the log line.
                totalFileSize += file.Length;
                // Sent after every file so the hub keeps waiting for a long retrieval. A study
                // with no files sends none of these.
                await Connection.SendAsync("ResetTimeout", requestId);
            }

            await Connection.SendAsync("CGetResponse", requestId, imageCount > 0);

            sw.Stop();
            Log.WriteLineWithDate($"{nameof(SignalrPacsClient)}.{nameof(CGetStoreRequest)}: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Unlike the other C-GET handlers, this one uploads each file itself, deletes the local
        /// copy, and queues it on UploadWorker only so its final state is shown.
        /// </summary>
        private static async Task CGetViewRequest(Guid userId, Guid pacsServerId, Guid requestId, string studyInstanceUid)
        {
            var sw = Stopwatch.StartNew();
            int imageCount = 0;
            long totalFileSize = 0;

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId)
                return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
                return;

            PacsClient pacsClient = PacsClient.ForPacsServer(pacsServer);

            var files = pacsClient.CGetRequest(studyInstanceUid);

            List<ApiUploadedStudy> uploadedStudies = new List<ApiUploadedStudy>();
            // One random salt is shared by every file of this request and passed with each upload.
            var salt = Guid.NewGuid().ToString();

            await foreach (var file in files)
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.View;
                dicomFile.Salt = salt;

                await Connection.SendAsync("ResetTimeout", requestId);

                // Upload file one-by-one for viewing.
                var result = await ApiService.UploadStudyForView(dicomFile.FileReference, dicomFile.Salt);
                // imageCount and totalFileSize count only successful uploads, so CGetResponse is
                // false when all uploads fail, even if files were retrieved.
                if (result.Success)
                {
                    // The uploaded-study entries from every successful upload are collected for
                    // the single preload call after the loop.
                    uploadedStudies.AddRange(result.GetData<ApiUploadedStudy[]>());
                    imageCount++;
                    totalFileSize += file.Length;
                    dicomFile.State = ReceivedDicomFile.FileStates.Finished;
                }
                else
                {
                    // The failure message replaces the "PACS ..." description, so it is what gets
                    // reported for this file.
                    dicomFile.State = ReceivedDicomFile.FileStates.Error;
                    dicomFile.StateDescription = result.Message;
                }

                // Remove temp file.
                dicomFile.FileReference.Delete();

                // Enqueue just to report state.
                UploadWorker.Instance.Enqueue(dicomFile);
            }

            // All files are uploaded. Now preload the study for viewing.
            await ApiService.LoadStudiesForView(uploadedStudies);

            await Connection.SendAsync("CGetResponse", requestId, imageCount > 0);

            sw.Stop();
            Log.WriteLineWithDate($"{nameof(SignalrPacsClient)}.{nameof(CGetViewRequest)}: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Same flow as CGetStoreRequest, but each file is marked for exchange with the given user
        /// ids. The same list instance is attached to every file.
        /// </summary>
        private static async Task CGetExchangeRequest(Guid userId, Guid pacsServerId, Guid requestId, string studyInstanceUid, List<Guid> exchangeUserIds)
        {
            var sw = Stopwatch.StartNew();
            int imageCount = 0;
            long totalFileSize = 0;

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId)
                return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
                return;

            PacsClient pacsClient = PacsClient.ForPacsServer(pacsServer);

            await foreach (var file in pacsClient.CGetRequest(studyInstanceUid))
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.State = ReceivedDicomFile.FileStates.Received;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.Exchange;
                dicomFile.ExchangeDestinations = exchangeUserIds;

                UploadWorker.Instance.Enqueue(dicomFile);

                imageCount++;
                totalFileSize += file.Length;
                await Connection.SendAsync("ResetTimeout", requestId);
            }

            await Connection.SendAsync("CGetResponse", requestId, imageCount > 0);

            sw.Stop();
            Log.WriteLineWithDate($"{nameof(SignalrPacsClient)}.{nameof(CGetExchangeRequest)}: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Same flow as CGetExchangeRequest, but each file is addressed to an email instead of user
        /// ids, with SendToPatient set to false.
        /// </summary>
        private static async Task CGetExchangeInviteRequest(Guid userId, Guid pacsServerId, Guid requestId, string studyInstanceUid, string email)
        {
            var sw = Stopwatch.StartNew();
            int imageCount = 0;
            long totalFileSize = 0;

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId)
                return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
                return;

            PacsClient pacsClient = PacsClient.ForPacsServer(pacsServer);

            await foreach (var file in pacsClient.CGetRequest(studyInstanceUid))
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.State = ReceivedDicomFile.FileStates.Received;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.Exchange;
                dicomFile.SendToEmail = email;
                dicomFile.SendToPatient = false;

                UploadWorker.Instance.Enqueue(dicomFile);

                imageCount++;
                totalFileSize += file.Length;
                await Connection.SendAsync("ResetTimeout", requestId);
            }

            await Connection.SendAsync("CGetResponse", requestId, imageCount > 0);

            sw.Stop();
            Log.WriteLineWithDate($"{nameof(SignalrPacsClient)}.{nameof(CGetExchangeInviteRequest)}: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Like CGetExchangeInviteRequest, but each file also carries SendToPatient = true and the
        /// caller's patientExists flag.
        /// </summary>
        private static async Task CGetExchangePatientRequest(Guid userId, Guid pacsServerId, Guid requestId, string studyInstanceUid, string email, bool patientExists)
        {
            var sw = Stopwatch.StartNew();
            int imageCount = 0;
            long totalFileSize = 0;

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId)
                return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
                return;

            PacsClient pacsClient = PacsClient.ForPacsServer(pacsServer);

            await foreach (var file in pacsClient.CGetRequest(studyInstanceUid))
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.State = ReceivedDicomFile.FileStates.Received;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.Exchange;
                dicomFile.SendToEmail = email;
                dicomFile.PatientExists = patientExists;
                dicomFile.SendToPatient = true;

                UploadWorker.Instance.Enqueue(dicomFile);

                imageCount++;
                totalFileSize += file.Length;
                await Connection.SendAsync("ResetTimeout", requestId);
            }

            await Connection.SendAsync("CGetResponse", requestId, imageCount > 0);

            sw.Stop();
            Log.WriteLineWithDate($"{nameof(SignalrPacsClient)}.{nameof(CGetExchangePatientRequest)}: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Logs the whole exception, including its stack and inner exceptions, where StopAsync and
        /// MapPacsClients log only the message.
        /// </summary>
        private static void LogException(string methodName, Exception ex)
            => Log.WriteLineWithDate($"[EXCEPTION] {nameof(SignalrPacsClient)}.{methodName}: {ex}");
    }
}
