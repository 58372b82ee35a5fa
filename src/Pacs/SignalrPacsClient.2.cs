using FellowOakDicom;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.Models;

namespace TelemedicineDicomListener.Pacs
{
    /// <summary>
    /// Receives requests from the telemedicine hub and answers through the same hub proxy. All
    /// state is static, so only one hub connection exists per process at a time.
    /// </summary>
    public static class SignalrPacsClient
    {
        private static IHubProxy pacsClientProxy;

        public static event Action<StateChange> OnHubConnectionStateChange;

        private static Guid _userId;
        public static HubConnection Connection { get; private set; }

        /// <summary>
        /// Calling this again drops any live connection and builds a new one, so handlers are
        /// registered on a fresh proxy each time instead of being added twice to the old one.
        /// </summary>
        public static Task Connect(string url, Guid userId)
        {
            if (Connection is not null && Connection.State is not ConnectionState.Disconnected)
            {
                Connection.Stop();
            }

            _userId = userId;
            // The user id travels in the query string so the hub can route requests for this user
            // to this connection.
            Connection = new HubConnection(url, new Dictionary<string, string> { { "userId", userId.ToString() } });
            Connection.StateChanged += OnStateChange;
            Connection.Closed += OnConnectionClose;
            Connection.Error += OnConnectionError;

            pacsClientProxy = Connection.CreateHubProxy("PacsClientHub");
            // Each handler name and its parameter list must match what the hub sends. A mismatch
            // in count or types means the handler is not invoked.
            pacsClientProxy.On<Guid, Guid>("PacsListRequest", PacsListRequest);
            pacsClientProxy.On<Guid, Guid, Guid>("CEchoRequest", CEchoRequest);
            pacsClientProxy.On<Guid, Guid, Guid, CFindRequestParams>("CFindRequest", CFindRequest);
            pacsClientProxy.On<Guid, Guid, Guid, string>("CGetStoreRequest", CGetStoreRequest);
            pacsClientProxy.On<Guid, Guid, Guid, string>("CGetViewRequest", CGetViewRequest);
            pacsClientProxy.On<Guid, Guid, Guid, string, List<Guid>>("CGetExchangeRequest", CGetExchangeRequest);
            pacsClientProxy.On<Guid, Guid, Guid, string, string>("CGetExchangeInviteRequest", CGetExchangeInviteRequest);
            pacsClientProxy.On<Guid, Guid, Guid, string, string, bool>("CGetExchangePatientRequest", CGetExchangePatientRequest);

            // The returned task completes when the start finishes. Callers must await it to see a
            // failed start.
            return Connection.Start();
        }

        /// <summary>
        /// Called before sending a response so that a connection dropped during a long retrieval
        /// can be restarted. Returns false instead of throwing when the restart fails. Callers here
        /// ignore that result and invoke anyway.
        /// </summary>
        private static async Task<bool> EnsureConnected()
        {
            if (Connection.State is ConnectionState.Connected)
                return true;

            // A connection that is still connecting or reconnecting is stopped first, because
            // Start is only attempted from a stopped connection. The TimeSpan is built from ticks,
            // so 1000 ticks is 0.1 ms, not one second.
            if (Connection.State is not ConnectionState.Disconnected)
                Connection.Stop(new TimeSpan(1000L));

            try
            {
                await Connection.Start();
                return Connection.State is ConnectionState.Connected;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Log.WriteLineWithDate($"[EXCEPTION] SignalrPacsClient.EnsureConnected: {ex.Message}");
                return false;
            }
        }

        private static void OnConnectionClose()
        {
            System.Diagnostics.Log.WriteLineWithDate("[SignalR OnConnectionClose]");
        }

        private static void OnConnectionError(Exception ex)
        {
            System.Diagnostics.Log.WriteLineWithDate("[SignalR OnError]:");
            System.Diagnostics.Trace.Indent();
            System.Diagnostics.Trace.WriteLine(ex);
            System.Diagnostics.Trace.Unindent();
        }

        /// <summary>
        /// Forwards every state change to subscribers, such as a status display, after logging it.
        /// </summary>
        private static void OnStateChange(StateChange stateChange)
        {
            System.Diagnostics.Log.WriteLineWithDate($"[SignalR OnStateChange]: {stateChange.OldState} -> {stateChange.NewState}");
            OnHubConnectionStateChange?.Invoke(stateChange);
        }

        [Obsolete]
        public static async Task SendPacsClientListUpdate()
        {
            var data = Settings.Default.PacsServers.Select(x =>
                PacsServerResponse.FromPacsServer(x.Value, Connection.ConnectionId)).ToList();

            await EnsureConnected();
            await pacsClientProxy.Invoke("MapPacsClients", data);
        }

        /// <summary>
        /// These handlers are async void because the hub callback gives no task to await. An
        /// exception thrown after the first await is not returned to the hub, so no response is
        /// sent for that request.
        /// </summary>
        private static async void PacsListRequest(Guid userId, Guid requestId)
        {
            // Requests for any other user are ignored without a reply. The hub then receives
            // nothing for that request id.
            if (ApiService.UserInfo.Id != userId) return;

            // The list is built before reconnecting, so the ConnectionId it carries may be the one
            // from before a restart.
            var data = Settings.Default.PacsServers.Select(x =>
                PacsServerResponse.FromPacsServer(x.Value, Connection.ConnectionId)).ToList();

            await EnsureConnected();
            await pacsClientProxy.Invoke("PacsListResponse", requestId, data);

            System.Diagnostics.Log.WriteLineWithDate($"SignalrPacsClient.PacsListRequest: {userId}");
        }

        /// <summary>
        /// An unknown server id returns without a reply, the same as a user mismatch.
        /// </summary>
        private static async void CEchoRequest(Guid userId, Guid pacsServerId, Guid requestId)
        {
            if (ApiService.UserInfo.Id != userId) return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
            {
                return;
            }

            var pacsClient = PacsClient.ForPacsServer(pacsServer);
            // The echo test runs before the connection check, so a slow archive does not hold up
            // the reconnect.
            var testResult = await pacsClient.CEchoTestConnection();
            await EnsureConnected();
            await pacsClientProxy.Invoke("CEchoResponse", requestId, testResult);
        }

        /// <summary>
        /// Streams one CFindResponse per matched study, then a final CFindResponse with null. The
        /// null marks the end of the results for this request id.
        /// </summary>
        private static async void CFindRequest(Guid userId, Guid pacsServerId, Guid requestId, CFindRequestParams requestParams)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Unlike the list and echo handlers, this checks the connection before the user check,
            // so even ignored requests can trigger a reconnect.
            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId) return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
            {
                return;
            }

            var pacsClient = PacsClient.ForPacsServer(pacsServer);

            await pacsClient.CFindRequest(
                async (dicomDataset) =>
                {
                    var resultDicomFile = DicomFileSearchResponse.FromDicomFileDataset(dicomDataset, pacsServerId);
                    // Each result is sent while the query is still running. Order on the hub
                    // follows the order in which results arrive from the archive.
                    await pacsClientProxy.Invoke("CFindResponse", requestId, resultDicomFile);
                },
                requestParams.patientId, 
                requestParams.patientName, 
                requestParams.studyDateTime, 
                requestParams.accession, 
                requestParams.studyId, 
                requestParams.studyDescription, 
                requestParams.modalitiesInStudy, 
                requestParams.studyInstanceUid,
                100);

            await pacsClientProxy.Invoke("CFindResponse", requestId, null);
            sw.Stop();
            
            System.Diagnostics.Log.WriteLineWithDate($"SignalrPacsClient.CFindRequest: {userId} {pacsServer} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Retrieves a study and queues every file for storage upload. The response only states
        /// whether at least one file arrived. Whether the uploads later succeed is not part of it.
        /// </summary>
        private static async void CGetStoreRequest(Guid userId, Guid pacsServerId, Guid requestId, string studyInstanceUid)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId) return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer)) 
            {
                return;
            }
                
            var pacsClient = PacsClient.ForPacsServer(pacsServer);
            int imageCount = 0;
            var totalFileSize = 0L;
            var files = pacsClient.CGetRequest(studyInstanceUid);
            // Files are enumerated as the archive delivers them, so the loop runs for as long as
            // the transfer lasts.
            await foreach (var file in files)
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.State = ReceivedDicomFile.FileStates.Received;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.Storage;
                
                UploadWorker.Instance.Enqueue(dicomFile);
                
                imageCount++;
                totalFileSize += file.Length;

                // Sent after every file so the hub keeps waiting during a large study. With no
                // files, the hub gets only the final response.
                await pacsClientProxy.Invoke("ResetTimeout", requestId);
            }

            // A study with zero images reports false. This is the only way a missing or empty
            // study is signalled.
            await pacsClientProxy.Invoke("CGetResponse", requestId, imageCount > 0);
            sw.Stop();

            System.Diagnostics.Log.WriteLineWithDate($"SignalrPacsClient.CGetStoreRequest: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Unlike the other retrievals, each file is uploaded here inline rather than left to the
        /// worker. The worker receives the file only to record its final state.
        /// </summary>
        private static async void CGetViewRequest(Guid userId, Guid pacsServerId, Guid requestId, string studyInstanceUid)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId) return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
            {
                return;
            }

            var pacsClient = PacsClient.ForPacsServer(pacsServer);
            int imageCount = 0;
            var totalFileSize = 0L;
            var files = pacsClient.CGetRequest(studyInstanceUid);
            
            var uploadedStudies = new List<ApiUploadedStudy>();
            // A single salt shared by every file in this request, so the service can treat the
            // uploads as one viewing session.
            var salt = Guid.NewGuid().ToString();
            await foreach (var file in files)
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.View;
                dicomFile.Salt = salt;

                await pacsClientProxy.Invoke("ResetTimeout", requestId);

                // Only successful uploads count toward imageCount. A study where every upload
                // fails therefore reports false.
                var result = await ApiService.UploadStudyForView(dicomFile.FileReference, dicomFile.Salt);
                if (result.Success)
                {
                    uploadedStudies.AddRange(result.GetData<ApiUploadedStudy[]>());

                    imageCount++;
                    totalFileSize += file.Length;

                    dicomFile.State = ReceivedDicomFile.FileStates.Finished;
                }
                else
                {
                    dicomFile.State = ReceivedDicomFile.FileStates.Error;
                    dicomFile.StateDescription = result.Message;
                }

                // The local copy is deleted whether the upload succeeded or failed. The worker
                // gets a record whose file no longer exists.
                dicomFile.FileReference.Delete();
                UploadWorker.Instance.Enqueue(dicomFile);
            }

            // Runs after the loop, so viewing starts only once every file has been tried. It
            // receives the studies from successful uploads only.
            await ApiService.LoadStudiesForView(uploadedStudies);
            
            await pacsClientProxy.Invoke("CGetResponse", requestId, imageCount > 0);
            sw.Stop();

            // The label says CGetStoreRequest, so log lines from view requests look like store
            // requests.
            System.Diagnostics.Log.WriteLineWithDate($"SignalrPacsClient.CGetStoreRequest: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        private static async void CGetExchangeRequest(Guid userId, Guid pacsServerId, Guid requestId,
            string studyInstanceUid, List<Guid> exchangeUserIds)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId) return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
            {
                return;
            }

            var pacsClient = PacsClient.ForPacsServer(pacsServer);
            int imageCount = 0;
            var totalFileSize = 0L;
            var files = pacsClient.CGetRequest(studyInstanceUid);
            await foreach (var file in files)
            {
                var dicomFile = ReceivedDicomFile.FromFile(file);
                dicomFile.FromAeTitle = pacsServer.CalledAe;
                dicomFile.State = ReceivedDicomFile.FileStates.Received;
                dicomFile.StateDescription = "PACS " + pacsServer.CalledAe;
                dicomFile.Action = ReceivedDicomFile.FileActions.Exchange;
                // Every file shares the same destination list instance, not a copy.
                dicomFile.ExchangeDestinations = exchangeUserIds;

                UploadWorker.Instance.Enqueue(dicomFile);

                imageCount++;
                totalFileSize += file.Length;

                await pacsClientProxy.Invoke("ResetTimeout", requestId);
            }

            await pacsClientProxy.Invoke("CGetResponse", requestId, imageCount > 0);
            sw.Stop();

            System.Diagnostics.Log.WriteLineWithDate($"SignalrPacsClient.CGetExchangeRequest: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Shares a study with someone by email. SendToPatient is false, which separates this from
        /// the patient handler below, which also uses Exchange.
        /// </summary>
        private static async void CGetExchangeInviteRequest(Guid userId, Guid pacsServerId, Guid requestId,
            string studyInstanceUid, string email)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId) return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
            {
                return;
            }

            var pacsClient = PacsClient.ForPacsServer(pacsServer);
            int imageCount = 0;
            var totalFileSize = 0L;
            var files = pacsClient.CGetRequest(studyInstanceUid);
            await foreach (var file in files)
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

                await pacsClientProxy.Invoke("ResetTimeout", requestId);
            }

            await pacsClientProxy.Invoke("CGetResponse", requestId, imageCount > 0);
            sw.Stop();

            System.Diagnostics.Log.WriteLineWithDate($"SignalrPacsClient.CGetExchangeRequest: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Same as the invite handler, but the recipient is the patient. The caller states whether
        /// the patient already exists.
        /// </summary>
        private static async void CGetExchangePatientRequest(Guid userId, Guid pacsServerId, Guid requestId,
            string studyInstanceUid, string email, bool patientExists)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            await EnsureConnected();

            if (ApiService.UserInfo.Id != userId) return;

            if (!Settings.Default.PacsServers.TryGetValue(pacsServerId, out var pacsServer))
            {
                return;
            }

            var pacsClient = PacsClient.ForPacsServer(pacsServer);
            int imageCount = 0;
            var totalFileSize = 0L;
            var files = pacsClient.CGetRequest(studyInstanceUid);
            await foreach (var file in files)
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

                await pacsClientProxy.Invoke("ResetTimeout", requestId);
            }

            await pacsClientProxy.Invoke("CGetResponse", requestId, imageCount > 0);
            sw.Stop();

            System.Diagnostics.Log.WriteLineWithDate($"SignalrPacsClient.CGetExchangeRequest: {userId} {pacsServer} {studyInstanceUid} ImageCount={imageCount} TotalFileSize={totalFileSize} - {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Sends text to the debug output line by line. A carriage return ends a line and line
        /// feeds are dropped, so CRLF produces one line. A lone LF never flushes.
        /// </summary>
        private class DebugTextWriter : System.IO.TextWriter
        {
            private StringBuilder buffer;

            public DebugTextWriter()
            {
                buffer = new StringBuilder();
            }

            public override void Write(char value)
            {
                switch (value)
                {
                    case '\n': // ignore LF character in output
                        break;
                    case '\r': // flush the current line
                        System.Diagnostics.Debug.WriteLine(buffer.ToString());
                        buffer.Clear();
                        break;
                    default:
                        buffer.Append(value);
                        break;
                }
            }

            public override void Write(string value)
            {
                // Whole strings skip the buffer, so text still buffered from single-character
                // writes can come out after them.
                System.Diagnostics.Debug.WriteLine(value);
            }

            public override Encoding Encoding => Encoding.UTF8;
        }

        /// <summary>
        /// Sent to the hub to describe one configured archive. ConnectionId tells the hub which
        /// client connection owns the archive.
        /// </summary>
        private class PacsServerResponse
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            
            public string ConnectionId { get; set; }

            public static PacsServerResponse FromPacsServer(Settings.PacsServer pacsServer, string connectionId = null)
            {
                return new PacsServerResponse { Id = pacsServer.Id, Name = pacsServer.Name, ConnectionId = connectionId };
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Property names are lowercase so they bind by name to the JSON the hub sends. Renaming
        /// them breaks binding, and the fields arrive as null.
        /// </summary>
        private class CFindRequestParams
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

        private class DicomFileSearchResponse
        {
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

            /// <summary>
            /// Some archives pad values with NUL characters instead of spaces. Both are trimmed.
            /// </summary>
            const Char orthancPadChars = (Char)(0);
            static char[] trimCharacters = new char[] { ' ', orthancPadChars };

            /// <summary>
            /// StudyInstanceUID and PatientID are read as required, so a result missing either
            /// throws and aborts the whole find request. Missing dates become DateTime.MinValue and
            /// missing text becomes empty.
            /// </summary>
            public static DicomFileSearchResponse FromDicomFileDataset(DicomDataset dicomFileDataset, Guid pacsServerid = default)
            {
                var studyInstanceUID = dicomFileDataset.GetSingleValue<string>(DicomTag.StudyInstanceUID).Trim(trimCharacters);
                var studyId = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.StudyID, string.Empty).Trim(trimCharacters);
                var studyDescription = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.StudyDescription, string.Empty);
                var studyDate = dicomFileDataset.GetSingleValueOrDefault<DateTime>(DicomTag.StudyDate, DateTime.MinValue);
                var patientId = dicomFileDataset.GetSingleValue<string>(DicomTag.PatientID).Trim(trimCharacters);
                var patientName = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, string.Empty);
                var patientBirthDate = dicomFileDataset.GetSingleValueOrDefault<DateTime>(DicomTag.PatientBirthDate, DateTime.MinValue);
                var accessionNumber = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.AccessionNumber, string.Empty);
                // Only the first value of ModalitiesInStudy is kept. For a study with CT and PT,
                // Modality is just CT.
                var modality = dicomFileDataset.GetSingleValueOrDefault<string>(DicomTag.ModalitiesInStudy, string.Empty);

                return new DicomFileSearchResponse
                {
                    PacServerId = pacsServerid,
                    StudyInstanceUID = studyInstanceUID,
                    StudyID = studyId,
                    StudyDescription = studyDescription,
                    StudyDate = studyDate,
                    PatientName = patientName,
                    PatientID = patientId,
                    PatientBirthDate = patientBirthDate,
                    AccessionNumber = accessionNumber,
                    Modality = modality,
                };
            }
        }
    }
}
