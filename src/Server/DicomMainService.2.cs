using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Json;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using FellowOakDicom;
using FellowOakDicom.IO;
using FellowOakDicom.Network;
using Microsoft.Extensions.Logging;

using TelemedicineDicomListener.Models;

namespace TelemedicineDicomListener.Server
{
    /// <summary>
    /// Accepts associations addressed to configured titles, saves each C-STORE to disk and queues
    /// it for upload. Echo succeeds; find, get and move each answer with a single
    /// UnrecognizedOperation status.
    /// </summary>
    public class DicomMainService : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider, IDicomCFindProvider, IDicomCGetProvider, IDicomCMoveProvider
    {
        #region Constructors
        public DicomMainService(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies dependencies)
            : base(stream, fallbackEncoding, logger, dependencies)
        {
            // Configure Options
            Options.LogDataPDUs = false;
            // Keeps PDU bytes and dataset contents, which may hold patient data, out of the log.
            Options.LogDimseDatasets = false;
        }
        #endregion Constructors

        #region Overrides DicomService

        protected override void CreateCStoreReceiveStream(DicomFile file)
        {
            string receivedDirectory = Program.ReceivedDirectoryInfo.FullName;
            // The UID comes from the sender and becomes the file name. GetFullPath resolves any
            // ".." segments, so the prefix check below sees the real target location.
            string receivedFilePath = Path.GetFullPath(Path.Combine(receivedDirectory, file.FileMetaInfo.MediaStorageSOPInstanceUID.UID + ".dcm"));
            // The trailing separator makes a sibling directory whose name merely begins with the
            // same text fail the prefix match. Ordinal comparison keeps the match exact.
            string receivedDirectoryPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(receivedDirectory)) + Path.DirectorySeparatorChar;
            // Any UID that would place the file outside the received directory aborts the store
            // before anything is written.
            if (!receivedFilePath.StartsWith(receivedDirectoryPrefix, StringComparison.Ordinal))
            {
                throw new IOException("Invalid SOP Instance UID for received file name: " + file.FileMetaInfo.MediaStorageSOPInstanceUID.UID);
            }
            // The stream stays open on the instance after this method returns, so the received
            // dataset can be written into the same file.
            _dimseStreamFile = new FileReference(receivedFilePath);
            _dimseStream = _dimseStreamFile.OpenWrite();
            file.Save(_dimseStream);
        }

        protected override DicomFile GetCStoreDicomFile()
        {
            return base.GetCStoreDicomFile();
        }
        #endregion Overrides DicomService

        #region Functions Implementing IDicomServiceProvider

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
            Logger.LogInformation($"On Receive Abort: DicomAbortSource={source} DicomAbortReason={reason}");
        }

        public void OnConnectionClosed(Exception exception)
        {
            Logger.LogInformation($"On Connection Closed: {exception}");
        }

        #endregion Functions Implementing IDicomServiceProvider

        #region Functions Implementing IDicomCStoreProvider
        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            // An association is accepted only when the called title equals the primary listener
            // title or is a key in the secondary title map.
            if (association.CalledAE != Properties.Settings.Default.DicomListener_AeTitle
                && !Properties.Settings.Default.ApiSecondaryAeTitles.ContainsKey(association.CalledAE))
            {
                Logger.LogInformation("Receive Association ERROR: AE Title missmatch: Received={0}; Acceptable={1}; Secondary={2}",
                    association.CalledAE,
                    Properties.Settings.Default.DicomListener_AeTitle,
                    Properties.Settings.Default.ApiSecondaryAeTitles_JSON);
                return SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CalledAENotRecognized);
            }

            // Every proposed presentation context is accepted, with no filtering by SOP class or
            // transfer syntax.
            foreach (var pc in association.PresentationContexts)
            {
                pc.SetResult(DicomPresentationContextResult.Accept);
            }
            return SendAssociationAcceptAsync(association);
        }

        public Task OnReceiveAssociationReleaseRequestAsync()
        {
            Logger.LogInformation("OnReceiveAssociationReleaseRequestAsync");
            return SendAssociationReleaseResponseAsync();
        }

        public Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
        {
            
            Logger.LogInformation($"OnCStoreRequest: {request}");
            // Without the saved file there is nothing to queue, so the sender gets a failure
            // status.
            if(!request.File.File.Exists)
            {
                Logger.LogInformation("OnCStoreRequest Error: {0} does not exists.", request.File.File.Name);
                return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.ProcessingFailure));
            }
            ReceivedDicomFile receivedFile = ReceivedDicomFile.FromFile(request.File.File.Name);
            
            // The called title, not the caller's, is kept as the source. It is the key for the
            // secondary title lookup below.
            receivedFile.FromAeTitle = Association.CalledAE;
            receivedFile.State = ReceivedDicomFile.FileStates.Received;
            receivedFile.StateDescription = receivedFile.FromAeTitle;

            // Determine action
            Properties.Settings.SecondaryAeTitle secondaryAeTitles;
            // TryGetValue leaves the value null when the title is absent, which includes the
            // primary listener title unless it is also in the map.
            Properties.Settings.Default.ApiSecondaryAeTitles.TryGetValue(receivedFile.FromAeTitle, out secondaryAeTitles);
            
            // Auto exchange on a secondary title takes precedence over both storage actions.
            if(secondaryAeTitles != null && secondaryAeTitles.IsAutoExchangeEnabled)
            {
                // Exchange option
                receivedFile.Action = ReceivedDicomFile.FileActions.Exchange;
                receivedFile.ExchangeDestinations = secondaryAeTitles.AutoExchangeDestinations;
            }
            else
            {
                // Guid.Empty means no upload group is configured, so plain storage is used.
                if(Properties.Settings.Default.ApiUploadExchangeGroupId != Guid.Empty)
                {
                    // Upload option, overrides secondary storage directory
                    receivedFile.Action = ReceivedDicomFile.FileActions.StorageGroup;
                    receivedFile.ExchangeDestinations = null;
                }
                else
                {
                    // Upload option
                    receivedFile.Action = ReceivedDicomFile.FileActions.Storage;
                    receivedFile.ExchangeDestinations = null;
                }
            }

            // Add to upload worker
            Services.UploadWorker.Instance.Enqueue(receivedFile);

            // Success is reported as soon as the file is queued. Upload failures later on are not
            // reflected in this response.
            return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.Success));
        }

        public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
        {
            Logger.LogInformation($"C-Store Request EXCEPTION: ");
            Logger.LogInformation("tempFileName={0}", tempFileName);
            Logger.LogInformation(e.ToString());
            return Task.CompletedTask;
        }
        #endregion Functions Implementing IDicomCStoreProvider

        #region Functions Implementing IDicomCEchoProvider
        public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
        {
            Logger.LogInformation($"On C-Echo Request: {request}");
            return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
        }
        #endregion Functions Implementing IDicomCEchoProvider

        #region Functions Implementing IDicomCFindProvider

        public async IAsyncEnumerable<DicomCFindResponse>OnCFindRequestAsync(DicomCFindRequest request)
        {
            Logger.LogInformation($"On C-Find Request: {request}");
            // This query type is refused with a single final response. The method never awaits.
            DicomCFindResponse response = new DicomCFindResponse(request, DicomStatus.UnrecognizedOperation);
            yield return response;
        }
        #endregion #region Functions Implementing IDicomCFindProvider


        #region Functions Implementing IDicomCGetProvider
        public async IAsyncEnumerable<DicomCGetResponse> OnCGetRequestAsync(DicomCGetRequest request)
        {
            Logger.LogInformation($"On C-Get Request: {request}");
            DicomCGetResponse response = new DicomCGetResponse(request, DicomStatus.UnrecognizedOperation);
            yield return response;
        }
        #endregion Functions Implementing IDicomCGetProvider

        #region Functions Implementing IDicomCMoveProvider

        public async IAsyncEnumerable<DicomCMoveResponse> OnCMoveRequestAsync(DicomCMoveRequest request)
        {
            Logger.LogInformation($"On C-Move Request: {request}");
            DicomCMoveResponse response = new DicomCMoveResponse(request, DicomStatus.UnrecognizedOperation);
            yield return response;
        }

        #endregion Functions Implementing IDicomCMoveProvider
    }
}
