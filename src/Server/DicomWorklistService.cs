/*
 * Runs one DICOM association as a Modality Worklist and MPPS service provider. After an
 * association addressed to the configured called AE title is accepted, C-Find queries are answered
 * from WorklistHandler and C-Echo always succeeds. MPPS N-Create and N-Set move an appointment in
 * the database to in-progress, then to completed or discontinued. Both MPPS paths report the
 * changed appointment, or any exception, through the optional callbacks object captured when the
 * association is accepted, so those callbacks only fire after that point. The remaining N-services
 * are refused with UnrecognizedOperation.
 */
using FellowOakDicom;
using FellowOakDicom.Network;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelemedicineDicomListener.DAL;
using FellowOakDicom.Imaging;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;

namespace TelemedicineDicomListener.Server
{
    public class DicomWorklistService : DicomService, IDicomServiceProvider, IDicomCFindProvider, IDicomCEchoProvider, IDicomNServiceProvider
    {

        /// <summary>
        /// Hooks the hosting code supplies to hear about MPPS outcomes; either delegate may be
        /// null, and every call site checks for null before awaiting it.
        /// </summary>
        public class DicomWorklistServerCallbacks
        {
            /// <summary>
            /// Receives the appointment returned by the database update, after the change has been
            /// made.
            /// </summary>
            public Func<Appointment, ValueTask> OnWorklistItemStateChange { get; set; }
            public Func<Exception, ValueTask> OnError { get; set; }
        }

        /// <summary>
        /// Set from UserState when an association is accepted; it stays null if no callbacks object
        /// was given, and then no notifications are sent.
        /// </summary>
        private DicomWorklistServerCallbacks _callbacks;

        public DicomWorklistService(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies dependencies)
        : base(stream, fallbackEncoding, logger, dependencies)
        {
            // Keeps raw PDU data and full DIMSE datasets out of the log; each handler still logs
            // its request through string interpolation.
            Options.LogDataPDUs = false;
            Options.LogDimseDatasets = false;
        }

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
            Logger.Log(LogLevel.Information, $"On Receive Abort: DicomAbortSource={source} DicomAbortReason={reason}");
        }

        public void OnConnectionClosed(Exception exception)
        {
            Logger.Log(LogLevel.Information, $"On Connection Closed: {exception}");
        }

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            // Only associations addressed to the configured AE title are served; any other called
            // AE gets a permanent rejection, and no callbacks are captured.
            if (association.CalledAE != Properties.Settings.Default.WML_DicomListener_AeTitle)
            {
                Logger.Log(LogLevel.Information, "Receive Association ERROR: AE Title missmatch: Received={0}; Acceptable={1};", association.CalledAE, Properties.Settings.Default.WML_DicomListener_AeTitle);
                return SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CalledAENotRecognized);
            }

            // Every proposed presentation context is accepted as offered, so no abstract or
            // transfer syntax is filtered here; unsupported SOP classes are turned away later, per
            // request.
            foreach (var pc in association.PresentationContexts)
            {
                pc.SetResult(DicomPresentationContextResult.Accept);
            }

            // The user state is whatever object was passed to the server factory; an object of any
            // other type yields null through the as cast.
            _callbacks = UserState as DicomWorklistServerCallbacks;

            return SendAssociationAcceptAsync(association);
        }

        public Task OnReceiveAssociationReleaseRequestAsync()
        {
            Logger.Log(LogLevel.Information, "OnReceiveAssociationReleaseRequestAsync");
            return SendAssociationReleaseResponseAsync();
        }

        #region CFind related methods

        /// <summary>
        /// Streams one Pending response per matching worklist item, each carrying its dataset, then
        /// a final Success without a dataset; with no matches the requester receives only the
        /// Success.
        /// </summary>
        public async IAsyncEnumerable<DicomCFindResponse> OnCFindRequestAsync(DicomCFindRequest request)
        {
            Logger.Log(LogLevel.Information, $"On C-Find Request: {request}");

            var queryResultSet = WorklistHandler.FilterWorklistItems(request.Dataset);

            foreach (var result in queryResultSet)
            {
                yield return new DicomCFindResponse(request, DicomStatus.Pending)
                {
                    Dataset = result
                };
            }

            yield return new DicomCFindResponse(request, DicomStatus.Success);
        }

        #endregion

        #region CEcho related methods

        public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
        {
            Logger.Log(LogLevel.Information, $"On C-Echo Request: {request}");
            // Verification needs no work beyond answering Success.
            return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
        }

        #endregion

        #region N-Service requests

        // Modality Performed Procedure Step (MPPS) => https://dicom.nema.org/medical/dicom/current/output/html/part04.html#sect_GP

        public async Task<DicomNCreateResponse> OnNCreateRequestAsync(DicomNCreateRequest request)
        {
            Logger.Log(LogLevel.Information, $"On N-Create Request: {request}");

            // Only MPPS instances are created; any other SOP class is answered with
            // SOPClassNotSupported before the dataset is read.
            if (request.SOPClassUID != DicomUID.ModalityPerformedProcedureStep)
            {
                return new DicomNCreateResponse(request, DicomStatus.SOPClassNotSupported);
            }

            // The UID the modality assigns to this performed step; it is stored with the
            // appointment so that the later N-Set, which names the instance by
            // RequestedSOPInstanceUID, can find it.
            var affectedSopInstanceUID = request.Command.GetSingleValue<string>(DicomTag.AffectedSOPInstanceUID);
            var procedureStepSq = request.Dataset.GetSequence(DicomTag.ScheduledStepAttributesSequence);
            // Only the first item of the scheduled step attributes is used; an empty sequence ends
            // the request with ProcessingFailure.
            var procedureStep = procedureStepSq.FirstOrDefault();
            if (procedureStep == null)
            {
                Logger.Log(LogLevel.Information, "On N-Create Request ERROR: Procedure Step not found");
                return new DicomNCreateResponse(request, DicomStatus.ProcessingFailure);
            }

            // The accession number links the request to the appointment, matching the appointment
            // Id that WorklistHandler returns as AccessionNumber.
            var accessionNumber = procedureStep.GetSingleValue<string>(DicomTag.AccessionNumber);
            Logger.Log(LogLevel.Information, $"On N-Create Request: affectedSopInstanceUID={affectedSopInstanceUID}; accessionNumber={accessionNumber};");

            using var dbContext = new AppDbContext();
            try //Update Appointment State.
            {
                // The callback runs inside the same try, so if it throws after the database change
                // has succeeded, the modality still receives ProcessingFailure and OnError is
                // called.
                var appointment = dbContext.SetAppointmentInProgress(accessionNumber, affectedSopInstanceUID);
                Logger.Log(LogLevel.Information, $"On N-Create Request (InProgress): Update Appointment State By Id affectedSopInstanceUID={affectedSopInstanceUID}; accessionNumber={accessionNumber};");
                if (_callbacks != null && _callbacks.OnWorklistItemStateChange != null)
                {
                    await _callbacks.OnWorklistItemStateChange.Invoke(appointment);
                }
                return new DicomNCreateResponse(request, DicomStatus.Success);
            }
            catch(Exception ex)
            {
                Logger.Log(LogLevel.Information, "On N-Create Request ERROR (InProgress): " + ex.Message);

                if (_callbacks != null && _callbacks.OnError != null)
                {
                    await _callbacks.OnError.Invoke(ex);
                }

                return new DicomNCreateResponse(request, DicomStatus.ProcessingFailure);
            }
        }

        public async Task<DicomNSetResponse> OnNSetRequestAsync(DicomNSetRequest request)
        {
            Logger.Log(LogLevel.Information, $"On N-Set Request: {request}");
            if (request.SOPClassUID != DicomUID.ModalityPerformedProcedureStep)
            {
                return new DicomNSetResponse(request, DicomStatus.SOPClassNotSupported);
            }

            try
            {
                // Reading the UID and status inside the try means a missing attribute becomes
                // ProcessingFailure rather than an unhandled exception.
                var requestedSopInstanceUID = request.Command.GetSingleValue<string>(DicomTag.RequestedSOPInstanceUID);
                var status = request.Dataset.GetSingleValue<string>(DicomTag.PerformedProcedureStepStatus);

                using var dbContext = new AppDbContext();
                AppointmentState newState;

                // Only the two final MPPS states change the appointment: COMPLETED maps to
                // Completed and DISCONTINUED to Discontinued. Any other value, for example IN
                // PROGRESS, is answered with InvalidAttributeValue and the database is left
                // untouched.
                if (status == "COMPLETED")
                {
                    newState = AppointmentState.Completed;
                }
                else if (status == "DISCONTINUED")
                {
                    newState = AppointmentState.Discontinued;
                }
                else
                {
                    Logger.Log(LogLevel.Information, "On N-Set Request (ERROR): Invalid status value '" + status + "'");
                    return new DicomNSetResponse(request, DicomStatus.InvalidAttributeValue);
                }

                // Lookup is by the SOP Instance UID stored during N-Create, so N-Set depends on an
                // earlier N-Create for the same instance.
                var appointment = dbContext.UpdateAppointmentStateBySopInstanceUid(requestedSopInstanceUID, newState);
                Logger.Log(LogLevel.Information, $"On N-Set Request ({status}): Update Appointment State By SopInstanceUid requestedSopInstanceUID={requestedSopInstanceUID};");
                
                if (_callbacks != null && _callbacks.OnWorklistItemStateChange != null)
                {
                    await _callbacks.OnWorklistItemStateChange.Invoke(appointment);
                }

                return new DicomNSetResponse(request, DicomStatus.Success);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Information, "On N-Set Request ERROR: " + ex.Message);

                if (_callbacks != null && _callbacks.OnError != null)
                {
                    await _callbacks.OnError.Invoke(ex);
                }

                return new DicomNSetResponse(request, DicomStatus.ProcessingFailure);
            }
        }

        /// <summary>
        /// N-Delete, N-Event-Report, N-Get and N-Action are not offered; each is logged and
        /// answered with UnrecognizedOperation without reading the request.
        /// </summary>
        public async Task<DicomNDeleteResponse> OnNDeleteRequestAsync(DicomNDeleteRequest request)
        {
            Logger.Log(LogLevel.Information, "receiving N-Delete, not supported");
            return new DicomNDeleteResponse(request, DicomStatus.UnrecognizedOperation);
        }

        public async Task<DicomNEventReportResponse> OnNEventReportRequestAsync(DicomNEventReportRequest request)
        {
            Logger.Log(LogLevel.Information, "receiving N-Event, not supported");
            return new DicomNEventReportResponse(request, DicomStatus.UnrecognizedOperation);
        }

        public async Task<DicomNGetResponse> OnNGetRequestAsync(DicomNGetRequest request)
        {
            Logger.Log(LogLevel.Information, "receiving N-Get, not supported");
            return new DicomNGetResponse(request, DicomStatus.UnrecognizedOperation);
        }

        public async Task<DicomNActionResponse> OnNActionRequestAsync(DicomNActionRequest request)
        {
            Logger.Log(LogLevel.Information, "receiving N-Action, not supported");
            return new DicomNActionResponse(request, DicomStatus.UnrecognizedOperation);
        }
        #endregion

    }
}
