/*
 * Wraps a fo-dicom client for one PACS server, offering a C-ECHO check, a study-level C-FIND that
 * passes each matching dataset to a callback, and a C-GET that yields received files as they
 * arrive. ForPacsServer caches instances by the server's VersionId, and each instance owns one
 * IDicomClient built from that server's settings. During a C-GET the server sends images back as
 * C-STORE requests on the same association, and OnCStoreRequest puts each file into the queue that
 * CGetRequest registered for that study. Only one CGetRequest per study can run at a time on a
 * given client.
 */
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using System.Collections.Concurrent;
using static TelemedicineDicomListener.Properties.Settings;

namespace TelemedicineDicomListener.Pacs
{
    public class PacsClient
    {
        /// <summary>
        /// Entries are never removed, so a later call with the same VersionId returns the first
        /// client even if the other server settings have changed.
        /// </summary>
        private static Dictionary<Guid, PacsClient> MappingDicomClients = new Dictionary<Guid, PacsClient>();

        public PacsServer PacsServerSettings { get; private set; }

        /// <summary>
        /// Holds one queue per study that is being retrieved, keyed by StudyInstanceUID; a key
        /// exists only while CGetRequest for that study is running.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<FileInfo>> storedDicomFiles = new ConcurrentDictionary<string, ConcurrentQueue<FileInfo>>();

        private static List<DicomPresentationContext> _scpRolePresentationContexts;

        private static readonly DicomTransferSyntax[] _acceptedImageTransferSyntaxes = new DicomTransferSyntax[]
        {
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian,
            DicomTransferSyntax.DeflatedExplicitVRLittleEndian
        };

        /// <summary>
        /// Builds SCP-role contexts for image and structured report storage, accepting only the
        /// four uncompressed or deflated syntaxes, so that the server can push C-STORE
        /// sub-operations back to this client.
        /// </summary>
        static PacsClient()
        {
            // initialize presentation contexts
            var imageContextReadOnly = DicomPresentationContext.GetScpRolePresentationContextsFromStorageUids(DicomStorageCategory.Image, _acceptedImageTransferSyntaxes);
            var structuredReportContextReadOnly = DicomPresentationContext.GetScpRolePresentationContextsFromStorageUids(DicomStorageCategory.StructuredReport, _acceptedImageTransferSyntaxes);
            _scpRolePresentationContexts = imageContextReadOnly.Concat(structuredReportContextReadOnly).ToList();
        }

        private IDicomClient _dicomClient;

        public static PacsClient ForPacsServer(PacsServer pacsServer)
        {
            if (MappingDicomClients.ContainsKey(pacsServer.VersionId))
            {
                return MappingDicomClients[pacsServer.VersionId];
            }
            else
            {
                var pacsClient = new PacsClient(pacsServer);
                // A server with an empty VersionId is not cached and gets a fresh client on every
                // call.
                if (pacsServer.VersionId != Guid.Empty)
                {
                    MappingDicomClients[pacsServer.VersionId] = pacsClient;
                }
                return pacsClient;
            }
        }

        private PacsClient(PacsServer pacsServer)
        {
            PacsServerSettings = pacsServer;

            _dicomClient = DicomClientFactory.Create(pacsServer.Domain, pacsServer.Port, pacsServer.UseTls, pacsServer.CallingAe, pacsServer.CalledAe);

            _dicomClient.AdditionalPresentationContexts = _scpRolePresentationContexts;

            // Received C-STOREs are routed to the per-study queues that CGetRequest fills.
            _dicomClient.OnCStoreRequest += OnCStoreRequest;
        }

        public async Task<bool> CEchoTestConnection()
        {
            DicomCEchoResponse response = null;
            bool hasTimedOut = false;
            var echoRequest = new DicomCEchoRequest();

            echoRequest.OnResponseReceived += (DicomCEchoRequest rq, DicomCEchoResponse rs) =>
            {
                response = rs;
            };

            echoRequest.OnTimeout += (object o, DicomRequest.OnTimeoutEventArgs toArgs) =>
            {
                hasTimedOut = true;
            };

            // Enqueuing is outside the try, so only failures while sending are logged and turned
            // into false.
            await _dicomClient.AddRequestAsync(echoRequest);
            try
            {
                await _dicomClient.SendAsync();
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[EXCEPTION] CEchoTestConnection: {ex.Message}");
                return false;
            }

            // A timeout or a missing response counts as failure; otherwise only a Success status
            // gives true.
            if (hasTimedOut || response == null)
            {
                return false;
            }
            return response.Status == DicomStatus.Success;
        }

        public async Task CFindRequest(
            Action<DicomDataset> datasetCallback,
            string patientId = null,
            string patientName = null,
            DicomDateRange studyDateTime = null,
            string accession = null,
            string studyId = null,
            string? studyDescription = null,
            IEnumerable<string> modalitiesInStudy = null,
            string studyInstanceUid = null,
            int limit = 0)
        {
            int responseCounter = 0;

            // Cancelled once more than limit datasets arrive, which aborts the association at
            // once.
            using var cancelSource = new CancellationTokenSource();
            var request = DicomCFindRequest.CreateStudyQuery(patientId, patientName, studyDateTime, accession, studyId, studyInstanceUid: studyInstanceUid);
            if (modalitiesInStudy != null)
            {
                request.Dataset.AddOrUpdate(DicomTag.ModalitiesInStudy, modalitiesInStudy.ToArray());
            }
            if (studyDescription != null)
            {
                request.Dataset.AddOrUpdate(DicomTag.StudyDescription, studyDescription);
            }
            if (datasetCallback != null)
            {
                request.OnResponseReceived += (DicomCFindRequest rq, DicomCFindResponse rs) =>
                {
                    // Responses without a dataset, such as the final status, are skipped, as is
                    // anything that arrives after cancellation.
                    if (!rs.HasDataset || cancelSource.IsCancellationRequested)
                        return;

                    ++responseCounter;

                    // With limit 2, the first two datasets go to the callback, and the third
                    // triggers cancellation instead; a limit of 0 means no cap.
                    if (limit > 0 && responseCounter > limit)
                        cancelSource.Cancel();
                    else
                        datasetCallback(rs.Dataset);
                };
            }

            await _dicomClient.AddRequestAsync(request);
            try
            {
                // Any exception from the send is logged and swallowed, so callers get only the
                // datasets already delivered.
                await _dicomClient.SendAsync(cancelSource.Token, DicomClientCancellationMode.ImmediatelyAbortAssociation);
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"[EXCEPTION] CFindRequest: {ex.Message}");
            }
        }


        public async IAsyncEnumerable<FileInfo> CGetRequest(string studyInstanceUid)
        {
            var dicomFilesInStudy = new ConcurrentQueue<FileInfo>();
            // If this client is already retrieving the study, the sequence ends empty and no
            // second request is sent.
            if (!storedDicomFiles.TryAdd(studyInstanceUid, dicomFilesInStudy))
            {
                yield break;
            }

            try
            {
                var request = new DicomCGetRequest(studyInstanceUid);

                await _dicomClient.AddRequestAsync(request);
                var clientTask = _dicomClient.SendAsync();

                // While the send is still running, the loop polls the queue every 50 ms, and it
                // keeps yielding until the queue is drained.
                while (clientTask.Status == TaskStatus.WaitingForActivation ||
                    !dicomFilesInStudy.IsEmpty)
                {
                    if (dicomFilesInStudy.TryDequeue(out var foundFileInfo))
                    {
                        yield return foundFileInfo;
                    }
                    else
                    {
                        await Task.Delay(50);
                    }
                }

                try
                {
                    // Awaiting after the loop logs a failed send here instead of letting it escape
                    // to the caller.
                    await clientTask;
                }
                catch (Exception ex)
                {
                    Log.WriteLineWithDate($"[EXCEPTION] CGetRequest: {ex.Message}");
                }
            }
            finally
            {
                // Removing the key makes any later C-STORE for this study be discarded, and allows the
                // study to be retrieved again, also when the caller stops early or the send throws.
                storedDicomFiles.TryRemove(studyInstanceUid, out _);
            }
        }


        private Task<DicomCStoreResponse> OnCStoreRequest(DicomCStoreRequest request)
        {
            var studyInstanceUid = request.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID);
            // C-STOREs for a study that no running CGetRequest asked for are answered with
            // StorageElementsDiscarded and not saved.
            if (!storedDicomFiles.TryGetValue(studyInstanceUid, out var dicomFilesInStudy))
            {
                return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.StorageElementsDiscarded));
            }

            var rndName = Path.GetRandomFileName() + ".dcm";
            // Gives the received file a random name in the received directory; passing false means
            // an existing file is not overwritten.
            request.File.File.Move(Path.Combine(Program.ReceivedDirectoryInfo.FullName, rndName), false);
            // CGetRequest takes the file from this queue and yields it to its caller.
            dicomFilesInStudy.Enqueue(new FileInfo(request.File.File.Name));
            return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.Success));
        }
    }
}
