// Stand-in for the DICOM library (namespace FellowOakDicom.Network): DIMSE messages and status codes
// (PS3.7), written from the program's callers and the standard.
using System.Globalization;
using System.Threading;

namespace FellowOakDicom.Network
{
    public enum DicomState { Success, Cancel, Pending, Warning, Failure }

    public sealed class DicomStatus
    {
        private static readonly Dictionary<ushort, DicomStatus> Known = new Dictionary<ushort, DicomStatus>();

        public ushort Code { get; }
        public DicomState State { get; }
        public string Description { get; }

        public DicomStatus(ushort code, DicomState state, string description) { Code = code; State = state; Description = description; }

        private static DicomStatus K(ushort code, DicomState state, string description) => Known[code] = new DicomStatus(code, state, description);

        public static readonly DicomStatus
            Success = K(0x0000, DicomState.Success, "Success"),
            Pending = K(0xFF00, DicomState.Pending, "Pending"),
            InvalidAttributeValue = K(0x0106, DicomState.Failure, "Invalid attribute value"),
            ProcessingFailure = K(0x0110, DicomState.Failure, "Processing failure"),
            SOPClassNotSupported = K(0x0122, DicomState.Failure, "SOP class not supported"),
            UnrecognizedOperation = K(0x0211, DicomState.Failure, "Unrecognized operation"),
            StorageElementsDiscarded = K(0xB006, DicomState.Warning, "Warning: elements discarded"),
            QueryRetrieveSubOpsOneOrMoreFailures = K(0xB000, DicomState.Warning, "Sub-operations complete: one or more failures"),
            QueryRetrieveUnableToPerformSuboperations = K(0xA702, DicomState.Failure, "Out of resources: unable to perform sub-operations"),
            QueryRetrieveMoveDestinationUnknown = K(0xA801, DicomState.Failure, "Move destination unknown"),
            QueryRetrieveIdentifierDoesNotMatchSOPClass = K(0xA900, DicomState.Failure, "Identifier does not match SOP class");

        public static DicomStatus Lookup(ushort code)
        {
            if (Known.TryGetValue(code, out var s)) return s;
            var state = code == 0 ? DicomState.Success
                : code == 0xFF00 || code == 0xFF01 ? DicomState.Pending
                : code == 0xFE00 ? DicomState.Cancel
                : code == 0x0001 || code == 0x0107 || code == 0x0116 || (code & 0xF000) == 0xB000 ? DicomState.Warning
                : DicomState.Failure;
            return new DicomStatus(code, state, state.ToString());
        }

        public override bool Equals(object obj) => obj is DicomStatus s && s.Code == Code;
        public override int GetHashCode() => Code;
        public static bool operator ==(DicomStatus a, DicomStatus b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomStatus a, DicomStatus b) => !(a == b);
        public override string ToString() => $"{Description} [0x{Code:X4}]";
    }

    public enum DicomCommandField : ushort
    {
        CStoreRequest = 0x0001, CStoreResponse = 0x8001, CGetRequest = 0x0010, CGetResponse = 0x8010,
        CFindRequest = 0x0020, CFindResponse = 0x8020, CMoveRequest = 0x0021, CMoveResponse = 0x8021,
        CEchoRequest = 0x0030, CEchoResponse = 0x8030, NEventReportRequest = 0x0100, NEventReportResponse = 0x8100,
        NGetRequest = 0x0110, NGetResponse = 0x8110, NSetRequest = 0x0120, NSetResponse = 0x8120,
        NActionRequest = 0x0130, NActionResponse = 0x8130, NCreateRequest = 0x0140, NCreateResponse = 0x8140,
        NDeleteRequest = 0x0150, NDeleteResponse = 0x8150, CCancelRequest = 0x0FFF
    }

    public enum DicomPriority : ushort { Medium = 0, High = 1, Low = 2 }

    public abstract class DicomMessage
    {
        protected DicomMessage(DicomDataset command) { Command = command; }

        public DicomDataset Command { get; }
        public DicomDataset Dataset { get; set; }
        public bool HasDataset => Dataset != null;
        internal byte PresentationContextId { get; set; }

        public DicomCommandField Type => (DicomCommandField)Command.GetSingleValueOrDefault<ushort>(DicomTag.CommandField, 0);
        public DicomUID SOPClassUID => GetUid(DicomTag.AffectedSOPClassUID) ?? GetUid(DicomTag.RequestedSOPClassUID);
        public DicomUID SOPInstanceUID => GetUid(DicomTag.AffectedSOPInstanceUID) ?? GetUid(DicomTag.RequestedSOPInstanceUID);

        internal DicomUID GetUid(DicomTag tag) =>
            Command.TryGetSingleValue<string>(tag, out var s) && !string.IsNullOrEmpty(s) ? DicomUID.Parse(s) : null;

        internal void Set<T>(DicomTag tag, T value) => Command.AddOrUpdate(tag, value);

        internal static string Name(DicomCommandField f)
        {
            var s = f.ToString();
            return s.Length > 2 ? $"{s[0]}-{s.Substring(1).Replace("Request", " request").Replace("Response", " response")}" : s;
        }

        public override string ToString()
        {
            var id = this is DicomRequest rq ? rq.MessageID : Command.GetSingleValueOrDefault<ushort>(DicomTag.MessageIDBeingRespondedTo, 0);
            var text = $"{Name(Type)} [{id}]";
            if (SOPInstanceUID != null) text += " " + SOPInstanceUID.UID;
            if (this is DicomResponse rsp) text += " " + rsp.Status;
            return text;
        }
    }

    public abstract class DicomRequest : DicomMessage
    {
        private static int _nextId;

        public sealed class OnTimeoutEventArgs : EventArgs
        {
            public OnTimeoutEventArgs(TimeSpan timeout) { Timeout = timeout; }
            public TimeSpan Timeout { get; }
        }

        public EventHandler<OnTimeoutEventArgs> OnTimeout;

        protected DicomRequest(DicomDataset command) : base(command) { }

        protected DicomRequest(DicomCommandField type, DicomUID sopClass, DicomPriority? priority, bool requested = false) : base(new DicomDataset())
        {
            Set(DicomTag.CommandField, (ushort)type);
            Set(requested ? DicomTag.RequestedSOPClassUID : DicomTag.AffectedSOPClassUID, sopClass.UID);
            MessageID = (ushort)(Interlocked.Increment(ref _nextId) % 0xFFFF + 1);
            if (priority.HasValue) Set(DicomTag.Priority, (ushort)priority.Value);
        }

        public ushort MessageID
        {
            get => Command.GetSingleValueOrDefault<ushort>(DicomTag.MessageID, 0);
            set => Set(DicomTag.MessageID, value);
        }

        internal abstract DicomResponse CreateResponse(DicomDataset command);
        internal abstract void PostResponse(DicomResponse response);

        internal DicomResponse Respond(DicomStatus status)
        {
            var r = CreateResponse(DicomResponse.BuildCommand(this, status));
            r.PresentationContextId = PresentationContextId;
            return r;
        }
    }

    public delegate void DicomResponseHandler<TRequest, TResponse>(TRequest request, TResponse response);

    public abstract class DicomRequest<TRequest, TResponse> : DicomRequest
        where TRequest : DicomRequest<TRequest, TResponse> where TResponse : DicomResponse
    {
        public DicomResponseHandler<TRequest, TResponse> OnResponseReceived;

        protected DicomRequest(DicomDataset command) : base(command) { }
        protected DicomRequest(DicomCommandField type, DicomUID sopClass, DicomPriority? priority, bool requested = false) : base(type, sopClass, priority, requested) { }

        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke((TRequest)this, (TResponse)response);
    }

    public abstract class DicomResponse : DicomMessage
    {
        protected DicomResponse(DicomDataset command) : base(command) { }

        protected DicomResponse(DicomRequest request, DicomStatus status) : base(BuildCommand(request, status))
        {
            PresentationContextId = request.PresentationContextId;
        }

        internal static DicomDataset BuildCommand(DicomRequest request, DicomStatus status)
        {
            var c = new DicomDataset();
            var type = request.Type;
            c.AddOrUpdate(DicomTag.CommandField, (ushort)((ushort)type | 0x8000));
            c.AddOrUpdate(DicomTag.MessageIDBeingRespondedTo, request.MessageID);
            if (request.SOPClassUID != null) c.AddOrUpdate(DicomTag.AffectedSOPClassUID, request.SOPClassUID.UID);
            if (request.SOPInstanceUID != null && type != DicomCommandField.CFindRequest && type != DicomCommandField.CGetRequest && type != DicomCommandField.CMoveRequest)
                c.AddOrUpdate(DicomTag.AffectedSOPInstanceUID, request.SOPInstanceUID.UID);
            c.AddOrUpdate(DicomTag.Status, status.Code);
            return c;
        }

        public DicomStatus Status
        {
            // A command with no Status element reads here as 0x0110, processing failure, while the
            // library reads the element with GetSingleValue and throws when it is absent.
            get => DicomStatus.Lookup(Command.GetSingleValueOrDefault<ushort>(DicomTag.Status, 0x0110));
            set => Set(DicomTag.Status, value.Code);
        }
    }

    internal sealed class DicomUnknownResponse : DicomResponse
    {
        public DicomUnknownResponse(DicomDataset command) : base(command) { }
    }

    public abstract class DicomSubOperationResponse : DicomResponse
    {
        protected DicomSubOperationResponse(DicomDataset command) : base(command) { }
        protected DicomSubOperationResponse(DicomRequest request, DicomStatus status) : base(request, status) { }

        private int Get(DicomTag t) => Command.GetSingleValueOrDefault<ushort>(t, 0);
        public int Remaining { get => Get(DicomTag.NumberOfRemainingSuboperations); set => Set(DicomTag.NumberOfRemainingSuboperations, (ushort)value); }
        public int Completed { get => Get(DicomTag.NumberOfCompletedSuboperations); set => Set(DicomTag.NumberOfCompletedSuboperations, (ushort)value); }
        public int Failures { get => Get(DicomTag.NumberOfFailedSuboperations); set => Set(DicomTag.NumberOfFailedSuboperations, (ushort)value); }
        public int Warnings { get => Get(DicomTag.NumberOfWarningSuboperations); set => Set(DicomTag.NumberOfWarningSuboperations, (ushort)value); }
    }

    public sealed class DicomCEchoRequest : DicomRequest<DicomCEchoRequest, DicomCEchoResponse>
    {
        public DicomCEchoRequest() : base(DicomCommandField.CEchoRequest, DicomUID.Verification, null) { }
        internal DicomCEchoRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomCEchoResponse(command);
    }

    public sealed class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCEchoResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomCStoreRequest : DicomRequest<DicomCStoreRequest, DicomCStoreResponse>
    {
        public DicomCStoreRequest(DicomFile file, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CStoreRequest, file.FileMetaInfo?.MediaStorageSOPClassUID ?? DicomUID.Parse(file.Dataset.GetSingleValue<string>(DicomTag.SOPClassUID)), priority)
        {
            File = file;
            Dataset = file.Dataset;
            var uid = file.FileMetaInfo?.MediaStorageSOPInstanceUID?.UID ?? file.Dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID);
            Set(DicomTag.AffectedSOPInstanceUID, uid);
        }

        internal DicomCStoreRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomCStoreResponse(command);
        internal string TempFileName { get; set; }

        public DicomFile File { get; internal set; }
        public DicomTransferSyntax TransferSyntax => File?.FileMetaInfo?.TransferSyntax;
    }

    public sealed class DicomCStoreResponse : DicomResponse
    {
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCStoreResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomCFindRequest : DicomRequest<DicomCFindRequest, DicomCFindResponse>
    {
        private DicomCFindRequest() : base(DicomCommandField.CFindRequest, DicomUID.StudyRootQueryRetrieveInformationModelFind, DicomPriority.Medium)
        {
            Dataset = new DicomDataset();
            Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, "STUDY");
        }

        internal DicomCFindRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomCFindResponse(command);

        public static DicomCFindRequest CreateStudyQuery(string patientId = null, string patientName = null, DicomDateRange studyDateTime = null,
            string accession = null, string studyId = null, string modalitiesInStudy = null, string studyInstanceUid = null)
        {
            var rq = new DicomCFindRequest();
            var ds = rq.Dataset;
            ds.AddOrUpdate(DicomTag.PatientID, patientId ?? string.Empty);
            ds.AddOrUpdate(DicomTag.PatientName, patientName ?? string.Empty);
            ds.AddOrUpdate(DicomTag.PatientBirthDate, string.Empty);
            ds.AddOrUpdate(DicomTag.PatientSex, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyDate, Range(studyDateTime));
            ds.AddOrUpdate(DicomTag.StudyTime, string.Empty);
            ds.AddOrUpdate(DicomTag.AccessionNumber, accession ?? string.Empty);
            ds.AddOrUpdate(DicomTag.StudyID, studyId ?? string.Empty);
            ds.AddOrUpdate(DicomTag.StudyDescription, string.Empty);
            ds.AddOrUpdate(DicomTag.ModalitiesInStudy, modalitiesInStudy ?? string.Empty);
            ds.AddOrUpdate(DicomTag.ReferringPhysicianName, string.Empty);
            ds.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid ?? string.Empty);
            return rq;
        }

        private static string Range(DicomDateRange r)
        {
            if (r == null) return string.Empty;
            var a = r.Minimum == DateTime.MinValue ? "" : r.Minimum.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var b = r.Maximum == DateTime.MaxValue ? "" : r.Maximum.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            return a == b ? a : a + "-" + b;
        }
    }

    public sealed class DicomCFindResponse : DicomResponse
    {
        public DicomCFindResponse(DicomCFindRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCFindResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomCGetRequest : DicomRequest<DicomCGetRequest, DicomCGetResponse>
    {
        public DicomCGetRequest(string studyInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CGetRequest, DicomUID.StudyRootQueryRetrieveInformationModelGet, priority)
        {
            Dataset = new DicomDataset();
            Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, "STUDY");
            Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
        }

        internal DicomCGetRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomCGetResponse(command);
    }

    public sealed class DicomCGetResponse : DicomSubOperationResponse
    {
        public DicomCGetResponse(DicomCGetRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCGetResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomCMoveRequest : DicomRequest<DicomCMoveRequest, DicomCMoveResponse>
    {
        internal DicomCMoveRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomCMoveResponse(command);

        public string DestinationAE => Command.GetSingleValueOrDefault<string>(DicomTag.MoveDestination, string.Empty)?.Trim();
    }

    public sealed class DicomCMoveResponse : DicomSubOperationResponse
    {
        public DicomCMoveResponse(DicomCMoveRequest request, DicomStatus status) : base(request, status) { }
        internal DicomCMoveResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomNCreateRequest : DicomRequest<DicomNCreateRequest, DicomNCreateResponse>
    {
        public DicomNCreateRequest(DicomUID sopClassUid, DicomUID sopInstanceUid) : base(DicomCommandField.NCreateRequest, sopClassUid, null)
        {
            if (sopInstanceUid != null) Set(DicomTag.AffectedSOPInstanceUID, sopInstanceUid.UID);
            Dataset = new DicomDataset();
        }

        internal DicomNCreateRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomNCreateResponse(command);
    }

    public sealed class DicomNCreateResponse : DicomResponse
    {
        public DicomNCreateResponse(DicomNCreateRequest request, DicomStatus status) : base(request, status) { }
        internal DicomNCreateResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomNSetRequest : DicomRequest<DicomNSetRequest, DicomNSetResponse>
    {
        public DicomNSetRequest(DicomUID sopClassUid, DicomUID sopInstanceUid) : base(DicomCommandField.NSetRequest, sopClassUid, null, true)
        {
            Set(DicomTag.RequestedSOPInstanceUID, sopInstanceUid.UID);
            Dataset = new DicomDataset();
        }

        internal DicomNSetRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomNSetResponse(command);
    }

    public sealed class DicomNSetResponse : DicomResponse
    {
        public DicomNSetResponse(DicomNSetRequest request, DicomStatus status) : base(request, status) { }
        internal DicomNSetResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomNDeleteRequest : DicomRequest<DicomNDeleteRequest, DicomNDeleteResponse>
    {
        internal DicomNDeleteRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomNDeleteResponse(command);
    }

    public sealed class DicomNDeleteResponse : DicomResponse
    {
        public DicomNDeleteResponse(DicomNDeleteRequest request, DicomStatus status) : base(request, status) { }
        internal DicomNDeleteResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomNEventReportRequest : DicomRequest<DicomNEventReportRequest, DicomNEventReportResponse>
    {
        internal DicomNEventReportRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomNEventReportResponse(command);
    }

    public sealed class DicomNEventReportResponse : DicomResponse
    {
        public DicomNEventReportResponse(DicomNEventReportRequest request, DicomStatus status) : base(request, status) { }
        internal DicomNEventReportResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomNGetRequest : DicomRequest<DicomNGetRequest, DicomNGetResponse>
    {
        internal DicomNGetRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomNGetResponse(command);
    }

    public sealed class DicomNGetResponse : DicomResponse
    {
        public DicomNGetResponse(DicomNGetRequest request, DicomStatus status) : base(request, status) { }
        internal DicomNGetResponse(DicomDataset command) : base(command) { }
    }

    public sealed class DicomNActionRequest : DicomRequest<DicomNActionRequest, DicomNActionResponse>
    {
        internal DicomNActionRequest(DicomDataset command) : base(command) { }
        internal override DicomResponse CreateResponse(DicomDataset command) => new DicomNActionResponse(command);
    }

    public sealed class DicomNActionResponse : DicomResponse
    {
        public DicomNActionResponse(DicomNActionRequest request, DicomStatus status) : base(request, status) { }
        internal DicomNActionResponse(DicomDataset command) : base(command) { }
    }

    internal static class DicomMessageFactory
    {
        public static DicomRequest CreateRequest(DicomCommandField type, DicomDataset c) => type switch
        {
            DicomCommandField.CEchoRequest => new DicomCEchoRequest(c),
            DicomCommandField.CStoreRequest => new DicomCStoreRequest(c),
            DicomCommandField.CFindRequest => new DicomCFindRequest(c),
            DicomCommandField.CGetRequest => new DicomCGetRequest(c),
            DicomCommandField.CMoveRequest => new DicomCMoveRequest(c),
            DicomCommandField.NCreateRequest => new DicomNCreateRequest(c),
            DicomCommandField.NSetRequest => new DicomNSetRequest(c),
            DicomCommandField.NDeleteRequest => new DicomNDeleteRequest(c),
            DicomCommandField.NEventReportRequest => new DicomNEventReportRequest(c),
            DicomCommandField.NGetRequest => new DicomNGetRequest(c),
            DicomCommandField.NActionRequest => new DicomNActionRequest(c),
            _ => null
        };
    }
}
