/*
 * Implements one DICOM association that receives images and passes them on for upload, answering
 * verification and refusing queries and retrievals. An association is accepted only when its
 * called AE title is the configured primary title or a secondary title, and every presentation
 * context is accepted except those in the rejected set. For each C-STORE,
 * CreateCStoreReceiveStream writes the incoming object to a file named after its SOP Instance UID
 * in the received directory. OnCStoreRequestAsync then reads that file back, chooses an upload
 * action from the settings and queues it on the upload worker. C-ECHO succeeds, while C-FIND,
 * C-GET and C-MOVE each answer with a single UnrecognizedOperation response.
 */
using FellowOakDicom;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Writer;
using FellowOakDicom.Network;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services;

namespace TelemedicineDicomListener.Server
{
    public class DicomMainService : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider, IDicomCFindProvider, IDicomCGetProvider, IDicomCMoveProvider
    {
        /// <summary>
        /// Presentation contexts for these services are refused during negotiation; any other
        /// abstract syntax is accepted, including the query and retrieve models that are later
        /// refused per request.
        /// </summary>
        private static readonly HashSet<DicomUID> UnsupportedAbstractSyntaxes =
        [
            DicomUID.StorageCommitmentPushModel,
            DicomUID.ModalityPerformedProcedureStep,
            DicomUID.ModalityPerformedProcedureStepNotification,
            DicomUID.ModalityPerformedProcedureStepRetrieve
        ];

        public DicomMainService(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies dependencies) : base(stream, fallbackEncoding, logger, dependencies)
        {
            Options.LogDataPDUs = false;
            Options.LogDimseDatasets = false;
            ServerHelper.CloseIfNotAssociated(this, stream);
        }

        protected override void CreateCStoreReceiveStream(DicomFile file)
        {
            // The trailing separator is trimmed so the path matches GetDirectoryName's output in
            // the check below, e.g. "C:\rx\" becomes "C:\rx".
            var receivedDirectory = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(Program.ReceivedDirectoryInfo.FullName));
            // GetFullPath resolves "." and ".." segments in the UID-based name before its
            // directory is checked.
            var fileName = System.IO.Path.GetFullPath(System.IO.Path.Combine(receivedDirectory, file.FileMetaInfo.MediaStorageSOPInstanceUID.UID + ".dcm"));

            // A UID holding separators or "..", such as "../x", resolves outside the received
            // directory, so its parent differs and the store is aborted with an exception before
            // anything is written. The comparison ignores case.
            if (!string.Equals(System.IO.Path.GetDirectoryName(fileName), receivedDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Invalid SOP Instance UID for file name: {file.FileMetaInfo.MediaStorageSOPInstanceUID.UID}");
            }

            // Setting the base-class fields lets the base service write the rest of the dataset
            // into this same stream after the file meta information saved here.
            _dimseStreamFile = new FileReference(fileName);
            _dimseStream = _dimseStreamFile.OpenWrite();
            file.Save(_dimseStream);
        }

        protected override DicomFile GetCStoreDicomFile()
        {
            return base.GetCStoreDicomFile();
        }

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
            Logger.Log((LogLevel)98, $"On Receive Abort: DicomAbortSource={source} DicomAbortReason={reason}");
        }

        public void OnConnectionClosed(Exception exception)
        {
            Logger.Log((LogLevel)98, $"On Connection Closed: {exception}");
        }

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            // The called AE must equal the primary title or be a key in the secondary-title
            // dictionary; otherwise the association is rejected before any presentation context is
            // examined.
            if (association.CalledAE != Settings.Default.DicomListener_AeTitle &&
                !Settings.Default.ApiSecondaryAeTitles.ContainsKey(association.CalledAE))
            {
                Logger.Log((LogLevel)98,
                        "Receive Association ERROR: AE Title missmatch: Received={0}; Acceptable={1}; Secondary={2}",
                        association.CalledAE,
                        Settings.Default.DicomListener_AeTitle,
                        Settings.Default.ApiSecondaryAeTitles_JSON);

                return SendAssociationRejectAsync(
                    DicomRejectResult.Permanent,
                    DicomRejectSource.ServiceUser,
                    DicomRejectReason.CalledAENotRecognized);
            }

            // Every context gets an explicit result; transfer syntaxes are not checked here.
            foreach (var pc in association.PresentationContexts)
            {
                if (UnsupportedAbstractSyntaxes.Contains(pc.AbstractSyntax))
                {
                    pc.SetResult(DicomPresentationContextResult.RejectAbstractSyntaxNotSupported);
                }
                else
                {
                    pc.SetResult(DicomPresentationContextResult.Accept);
                }
            }

            return SendAssociationAcceptAsync(association);
        }

        public Task OnReceiveAssociationReleaseRequestAsync()
        {
            Logger.Log((LogLevel)98, "OnReceiveAssociationReleaseRequestAsync");

            return SendAssociationReleaseResponseAsync();
        }

        public Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
        {
            Logger.Log((LogLevel)98, $"OnCStoreRequest: {request}");

            // The received file can be absent when receiving did not complete, so a failure status
            // is returned instead of reading it.
            if (!request.File.File.Exists)
            {
                Logger.Log((LogLevel)98, "OnCStoreRequest Error: {0} does not exists.", request.File.File.Name);

                return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.ProcessingFailure));
            }

            var receivedFile = ReceivedDicomFile.FromFile(request.File.File.Name);

            // A null result means the file could not be read or lacked required attributes; the
            // partial file is deleted so it is not left in the received directory.
            if (receivedFile is null)
            {
                Logger.Log((LogLevel)98, "OnCStoreRequest Error: {0} could not be read or is missing required attributes.", request.File.File.Name);

                try
                {
                    request.File.File.Delete();
                }
                catch (Exception e) 
                {
                    Logger.Log((LogLevel)98, "OnCStoreRequest Error: could not delete {0}: {1}", request.File.File.Name, e.Message);
                }

                return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.ProcessingFailure));
            }

            // The called AE, the title this listener was addressed by, is recorded and also used
            // below as the secondary-title lookup key.
            receivedFile.FromAeTitle = Association.CalledAE;
            receivedFile.State = ReceivedDicomFile.FileStates.Received;
            receivedFile.StateDescription = receivedFile.FromAeTitle;

            // For the primary title there is no dictionary entry, so secondary stays null.
            Settings.Default.ApiSecondaryAeTitles.TryGetValue(receivedFile.FromAeTitle, out var secondary);

            // Precedence: a secondary title with auto-exchange sends to its own destinations;
            // otherwise a non-empty upload exchange group id selects StorageGroup, and only when
            // it is Guid.Empty does plain Storage apply.
            if (secondary is not null && secondary.IsAutoExchangeEnabled)
            {
                receivedFile.Action = ReceivedDicomFile.FileActions.Exchange;
                receivedFile.ExchangeDestinations = secondary.AutoExchangeDestinations;
            }
            else
            {
                if (Settings.Default.ApiUploadExchangeGroupId != Guid.Empty)
                {
                    receivedFile.Action = ReceivedDicomFile.FileActions.StorageGroup;
                    receivedFile.ExchangeDestinations = null;
                }
                else
                {
                    receivedFile.Action = ReceivedDicomFile.FileActions.Storage;
                    receivedFile.ExchangeDestinations = null;
                }
            }
            
            // Success is returned as soon as the file is queued, so a later upload failure does
            // not change the status the sender received.
            UploadWorker.Instance.Enqueue(receivedFile);

            return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.Success));
        }

        /// <summary>
        /// The exception is only logged; no file cleanup is done here.
        /// </summary>
        public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
        {
            Logger.Log((LogLevel)98, "C-Store Request EXCEPTION: ");
            Logger.Log((LogLevel)98, "tempFileName={0}", tempFileName);
            Logger.Log((LogLevel)98, e.ToString());

            return Task.CompletedTask;
        }

        public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
        {
            Logger.Log((LogLevel)98, $"On C-Echo Request: {request}");

            return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
        }

        public async IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request)
        {
            Logger.Log((LogLevel)98, $"On C-Find Request: {request}");

            // A single response ends the operation with UnrecognizedOperation; the method never
            // awaits, it only yields this one response.
            var response = new DicomCFindResponse(request, DicomStatus.UnrecognizedOperation);

            yield return response;
        }

        public async IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request)
        {
            Logger.Log((LogLevel)98, $"On C-Get Request: {request}");

            var response = new DicomCGetResponse(request, DicomStatus.UnrecognizedOperation);

            yield return response;
        }

        public async IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request)
        {
            Logger.Log((LogLevel)98, $"On C-Move Request: {request}");

            var response = new DicomCMoveResponse(request, DicomStatus.UnrecognizedOperation);

            yield return response;
        }
    }
}
