using System.Reflection;

namespace FellowOakDicom
{
    public sealed class DicomVR
    {
        private static readonly Dictionary<string, DicomVR> All = new Dictionary<string, DicomVR>();
        public string Code { get; }
        internal bool IsString { get; }
        internal bool Is32BitLength { get; }
        internal bool IsMultiValueString { get; }
        internal int UnitSize { get; }
        internal byte PaddingValue => Code == "UI" || !IsString ? (byte)0 : (byte)' ';

        private DicomVR(string code, bool str, bool long32, int unit = 1, bool multi = true)
        {
            Code = code; IsString = str; Is32BitLength = long32; UnitSize = unit; IsMultiValueString = str && multi;
            All[code] = this;
        }

        public static readonly DicomVR AE = new("AE", true, false), AS = new("AS", true, false), CS = new("CS", true, false),
            DA = new("DA", true, false), DS = new("DS", true, false), DT = new("DT", true, false), IS = new("IS", true, false),
            LO = new("LO", true, false), LT = new("LT", true, false, 1, false), PN = new("PN", true, false), SH = new("SH", true, false),
            ST = new("ST", true, false, 1, false), TM = new("TM", true, false), UI = new("UI", true, false),
            UC = new("UC", true, true), UR = new("UR", true, true, 1, false), UT = new("UT", true, true, 1, false),
            AT = new("AT", false, false, 2), US = new("US", false, false, 2), SS = new("SS", false, false, 2),
            UL = new("UL", false, false, 4), SL = new("SL", false, false, 4), FL = new("FL", false, false, 4), FD = new("FD", false, false, 8),
            OB = new("OB", false, true), OW = new("OW", false, true, 2), OF = new("OF", false, true, 4), OL = new("OL", false, true, 4),
            OD = new("OD", false, true, 8), OV = new("OV", false, true, 8), SV = new("SV", false, true, 8), UV = new("UV", false, true, 8),
            SQ = new("SQ", false, true), UN = new("UN", false, true);

        public static DicomVR Parse(string code) => All.TryGetValue(code, out var vr) ? vr : null;
        public override string ToString() => Code;
    }

    public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        private static readonly Dictionary<uint, DicomVR> Dictionary = new Dictionary<uint, DicomVR>();
        private static Dictionary<uint, string> _names;

        public ushort Group { get; }
        public ushort Element { get; }
        internal uint Value => ((uint)Group << 16) | Element;
        public bool IsPrivate => (Group & 1) == 1;

        public DicomTag(ushort group, ushort element) { Group = group; Element = element; }
        private DicomTag(ushort group, ushort element, DicomVR vr) : this(group, element) { Dictionary[Value] = vr; }

        internal static DicomVR GetVR(DicomTag tag)
        {
            if (Dictionary.TryGetValue(tag.Value, out var vr)) return vr;
            if (tag.Element == 0) return DicomVR.UL;
            if (tag.IsPrivate && tag.Element >= 0x10 && tag.Element <= 0xFF) return DicomVR.LO;
            return DicomVR.UN;
        }

        internal string Name
        {
            get
            {
                if (_names == null)
                {
                    var names = new Dictionary<uint, string>();
                    foreach (var f in typeof(DicomTag).GetFields(BindingFlags.Public | BindingFlags.Static))
                        if (f.GetValue(null) is DicomTag t) names[t.Value] = f.Name;
                    _names = names;
                }
                return _names.TryGetValue(Value, out var n) ? n : (IsPrivate ? "Private" : "Unknown");
            }
        }

        public static DicomTag Parse(string s)
        {
            s = s.Trim('(', ')', ' ');
            var p = s.Split(',');
            return new DicomTag(Convert.ToUInt16(p[0], 16), Convert.ToUInt16(p[1], 16));
        }

        public bool Equals(DicomTag other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as DicomTag);
        public override int GetHashCode() => (int)Value;
        public int CompareTo(DicomTag other) => Value.CompareTo(other.Value);
        public static bool operator ==(DicomTag a, DicomTag b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTag a, DicomTag b) => !(a == b);
        public override string ToString() => $"({Group:X4},{Element:X4})";

        private static DicomTag T(ushort g, ushort e, DicomVR vr) => new DicomTag(g, e, vr);

        public static readonly DicomTag
            CommandGroupLength = T(0x0000, 0x0000, DicomVR.UL), AffectedSOPClassUID = T(0x0000, 0x0002, DicomVR.UI),
            RequestedSOPClassUID = T(0x0000, 0x0003, DicomVR.UI), CommandField = T(0x0000, 0x0100, DicomVR.US),
            MessageID = T(0x0000, 0x0110, DicomVR.US), MessageIDBeingRespondedTo = T(0x0000, 0x0120, DicomVR.US),
            MoveDestination = T(0x0000, 0x0600, DicomVR.AE), Priority = T(0x0000, 0x0700, DicomVR.US),
            CommandDataSetType = T(0x0000, 0x0800, DicomVR.US), Status = T(0x0000, 0x0900, DicomVR.US),
            OffendingElement = T(0x0000, 0x0901, DicomVR.AT), ErrorComment = T(0x0000, 0x0902, DicomVR.LO),
            ErrorID = T(0x0000, 0x0903, DicomVR.US), AffectedSOPInstanceUID = T(0x0000, 0x1000, DicomVR.UI),
            RequestedSOPInstanceUID = T(0x0000, 0x1001, DicomVR.UI), EventTypeID = T(0x0000, 0x1002, DicomVR.US),
            AttributeIdentifierList = T(0x0000, 0x1005, DicomVR.AT), ActionTypeID = T(0x0000, 0x1008, DicomVR.US),
            NumberOfRemainingSuboperations = T(0x0000, 0x1020, DicomVR.US), NumberOfCompletedSuboperations = T(0x0000, 0x1021, DicomVR.US),
            NumberOfFailedSuboperations = T(0x0000, 0x1022, DicomVR.US), NumberOfWarningSuboperations = T(0x0000, 0x1023, DicomVR.US),
            MoveOriginatorApplicationEntityTitle = T(0x0000, 0x1030, DicomVR.AE), MoveOriginatorMessageID = T(0x0000, 0x1031, DicomVR.US),

            FileMetaInformationGroupLength = T(0x0002, 0x0000, DicomVR.UL), FileMetaInformationVersion = T(0x0002, 0x0001, DicomVR.OB),
            MediaStorageSOPClassUID = T(0x0002, 0x0002, DicomVR.UI), MediaStorageSOPInstanceUID = T(0x0002, 0x0003, DicomVR.UI),
            TransferSyntaxUID = T(0x0002, 0x0010, DicomVR.UI), ImplementationClassUID = T(0x0002, 0x0012, DicomVR.UI),
            ImplementationVersionName = T(0x0002, 0x0013, DicomVR.SH), SourceApplicationEntityTitle = T(0x0002, 0x0016, DicomVR.AE),
            PrivateInformationCreatorUID = T(0x0002, 0x0100, DicomVR.UI), PrivateInformation = T(0x0002, 0x0102, DicomVR.OB),

            SpecificCharacterSet = T(0x0008, 0x0005, DicomVR.CS), ImageType = T(0x0008, 0x0008, DicomVR.CS),
            InstanceCreationDate = T(0x0008, 0x0012, DicomVR.DA), InstanceCreationTime = T(0x0008, 0x0013, DicomVR.TM),
            SOPClassUID = T(0x0008, 0x0016, DicomVR.UI), SOPInstanceUID = T(0x0008, 0x0018, DicomVR.UI),
            StudyDate = T(0x0008, 0x0020, DicomVR.DA), SeriesDate = T(0x0008, 0x0021, DicomVR.DA),
            AcquisitionDate = T(0x0008, 0x0022, DicomVR.DA), ContentDate = T(0x0008, 0x0023, DicomVR.DA),
            AcquisitionDateTime = T(0x0008, 0x002A, DicomVR.DT), StudyTime = T(0x0008, 0x0030, DicomVR.TM),
            SeriesTime = T(0x0008, 0x0031, DicomVR.TM), AcquisitionTime = T(0x0008, 0x0032, DicomVR.TM),
            ContentTime = T(0x0008, 0x0033, DicomVR.TM), AccessionNumber = T(0x0008, 0x0050, DicomVR.SH),
            QueryRetrieveLevel = T(0x0008, 0x0052, DicomVR.CS), RetrieveAETitle = T(0x0008, 0x0054, DicomVR.AE),
            InstanceAvailability = T(0x0008, 0x0056, DicomVR.CS), FailedSOPInstanceUIDList = T(0x0008, 0x0058, DicomVR.UI),
            Modality = T(0x0008, 0x0060, DicomVR.CS), ModalitiesInStudy = T(0x0008, 0x0061, DicomVR.CS),
            SOPClassesInStudy = T(0x0008, 0x0062, DicomVR.UI), ConversionType = T(0x0008, 0x0064, DicomVR.CS),
            Manufacturer = T(0x0008, 0x0070, DicomVR.LO), InstitutionName = T(0x0008, 0x0080, DicomVR.LO),
            ReferringPhysicianName = T(0x0008, 0x0090, DicomVR.PN), CodeValue = T(0x0008, 0x0100, DicomVR.SH),
            CodingSchemeDesignator = T(0x0008, 0x0102, DicomVR.SH), CodeMeaning = T(0x0008, 0x0104, DicomVR.LO),
            TimezoneOffsetFromUTC = T(0x0008, 0x0201, DicomVR.SH), StationName = T(0x0008, 0x1010, DicomVR.SH),
            StudyDescription = T(0x0008, 0x1030, DicomVR.LO), ProcedureCodeSequence = T(0x0008, 0x1032, DicomVR.SQ),
            SeriesDescription = T(0x0008, 0x103E, DicomVR.LO), InstitutionalDepartmentName = T(0x0008, 0x1040, DicomVR.LO),
            PerformingPhysicianName = T(0x0008, 0x1050, DicomVR.PN), NameOfPhysiciansReadingStudy = T(0x0008, 0x1060, DicomVR.PN),
            OperatorsName = T(0x0008, 0x1070, DicomVR.PN), ManufacturerModelName = T(0x0008, 0x1090, DicomVR.LO),
            ReferencedStudySequence = T(0x0008, 0x1110, DicomVR.SQ), ReferencedPerformedProcedureStepSequence = T(0x0008, 0x1111, DicomVR.SQ),
            ReferencedSeriesSequence = T(0x0008, 0x1115, DicomVR.SQ), ReferencedPatientSequence = T(0x0008, 0x1120, DicomVR.SQ),
            ReferencedImageSequence = T(0x0008, 0x1140, DicomVR.SQ), ReferencedSOPClassUID = T(0x0008, 0x1150, DicomVR.UI),
            ReferencedSOPInstanceUID = T(0x0008, 0x1155, DicomVR.UI), FailedSOPSequence = T(0x0008, 0x1198, DicomVR.SQ),
            ReferencedSOPSequence = T(0x0008, 0x1199, DicomVR.SQ), FailureReason = T(0x0008, 0x1197, DicomVR.US),

            PatientName = T(0x0010, 0x0010, DicomVR.PN), PatientID = T(0x0010, 0x0020, DicomVR.LO),
            IssuerOfPatientID = T(0x0010, 0x0021, DicomVR.LO), PatientBirthDate = T(0x0010, 0x0030, DicomVR.DA),
            PatientBirthTime = T(0x0010, 0x0032, DicomVR.TM), PatientSex = T(0x0010, 0x0040, DicomVR.CS),
            OtherPatientIDs = T(0x0010, 0x1000, DicomVR.LO), OtherPatientNames = T(0x0010, 0x1001, DicomVR.PN),
            PatientAge = T(0x0010, 0x1010, DicomVR.AS), PatientSize = T(0x0010, 0x1020, DicomVR.DS),
            PatientWeight = T(0x0010, 0x1030, DicomVR.DS), MedicalAlerts = T(0x0010, 0x2000, DicomVR.LO),
            Allergies = T(0x0010, 0x2110, DicomVR.LO), PregnancyStatus = T(0x0010, 0x21C0, DicomVR.US),
            PatientComments = T(0x0010, 0x4000, DicomVR.LT),

            ContrastBolusAgent = T(0x0018, 0x0010, DicomVR.LO), BodyPartExamined = T(0x0018, 0x0015, DicomVR.CS),
            SliceThickness = T(0x0018, 0x0050, DicomVR.DS), DeviceSerialNumber = T(0x0018, 0x1000, DicomVR.LO),
            SoftwareVersions = T(0x0018, 0x1020, DicomVR.LO), ProtocolName = T(0x0018, 0x1030, DicomVR.LO),
            PatientPosition = T(0x0018, 0x5100, DicomVR.CS), ViewPosition = T(0x0018, 0x5101, DicomVR.CS),

            StudyInstanceUID = T(0x0020, 0x000D, DicomVR.UI), SeriesInstanceUID = T(0x0020, 0x000E, DicomVR.UI),
            StudyID = T(0x0020, 0x0010, DicomVR.SH), SeriesNumber = T(0x0020, 0x0011, DicomVR.IS),
            AcquisitionNumber = T(0x0020, 0x0012, DicomVR.IS), InstanceNumber = T(0x0020, 0x0013, DicomVR.IS),
            PatientOrientation = T(0x0020, 0x0020, DicomVR.CS), ImagePositionPatient = T(0x0020, 0x0032, DicomVR.DS),
            ImageOrientationPatient = T(0x0020, 0x0037, DicomVR.DS), FrameOfReferenceUID = T(0x0020, 0x0052, DicomVR.UI),
            Laterality = T(0x0020, 0x0060, DicomVR.CS), NumberOfPatientRelatedStudies = T(0x0020, 0x1200, DicomVR.IS),
            NumberOfPatientRelatedSeries = T(0x0020, 0x1202, DicomVR.IS), NumberOfPatientRelatedInstances = T(0x0020, 0x1204, DicomVR.IS),
            NumberOfStudyRelatedSeries = T(0x0020, 0x1206, DicomVR.IS), NumberOfStudyRelatedInstances = T(0x0020, 0x1208, DicomVR.IS),
            NumberOfSeriesRelatedInstances = T(0x0020, 0x1209, DicomVR.IS), ImageComments = T(0x0020, 0x4000, DicomVR.LT),

            SamplesPerPixel = T(0x0028, 0x0002, DicomVR.US), PhotometricInterpretation = T(0x0028, 0x0004, DicomVR.CS),
            PlanarConfiguration = T(0x0028, 0x0006, DicomVR.US), NumberOfFrames = T(0x0028, 0x0008, DicomVR.IS),
            Rows = T(0x0028, 0x0010, DicomVR.US), Columns = T(0x0028, 0x0011, DicomVR.US),
            PixelSpacing = T(0x0028, 0x0030, DicomVR.DS), BitsAllocated = T(0x0028, 0x0100, DicomVR.US),
            BitsStored = T(0x0028, 0x0101, DicomVR.US), HighBit = T(0x0028, 0x0102, DicomVR.US),
            PixelRepresentation = T(0x0028, 0x0103, DicomVR.US), WindowCenter = T(0x0028, 0x1050, DicomVR.DS),
            WindowWidth = T(0x0028, 0x1051, DicomVR.DS), RescaleIntercept = T(0x0028, 0x1052, DicomVR.DS),
            RescaleSlope = T(0x0028, 0x1053, DicomVR.DS), LossyImageCompression = T(0x0028, 0x2110, DicomVR.CS),

            RequestingPhysician = T(0x0032, 0x1032, DicomVR.PN), RequestingService = T(0x0032, 0x1033, DicomVR.LO),
            RequestedProcedureDescription = T(0x0032, 0x1060, DicomVR.LO), RequestedProcedureCodeSequence = T(0x0032, 0x1064, DicomVR.SQ),
            AdmissionID = T(0x0038, 0x0010, DicomVR.LO), CurrentPatientLocation = T(0x0038, 0x0300, DicomVR.LO),
            PatientState = T(0x0038, 0x0500, DicomVR.LO),

            ScheduledStationAETitle = T(0x0040, 0x0001, DicomVR.AE), ScheduledProcedureStepStartDate = T(0x0040, 0x0002, DicomVR.DA),
            ScheduledProcedureStepStartTime = T(0x0040, 0x0003, DicomVR.TM), ScheduledProcedureStepEndDate = T(0x0040, 0x0004, DicomVR.DA),
            ScheduledProcedureStepEndTime = T(0x0040, 0x0005, DicomVR.TM), ScheduledPerformingPhysicianName = T(0x0040, 0x0006, DicomVR.PN),
            ScheduledProcedureStepDescription = T(0x0040, 0x0007, DicomVR.LO), ScheduledProtocolCodeSequence = T(0x0040, 0x0008, DicomVR.SQ),
            ScheduledProcedureStepID = T(0x0040, 0x0009, DicomVR.SH), ScheduledStationName = T(0x0040, 0x0010, DicomVR.SH),
            ScheduledProcedureStepLocation = T(0x0040, 0x0011, DicomVR.SH), PreMedication = T(0x0040, 0x0012, DicomVR.LO),
            ScheduledProcedureStepStatus = T(0x0040, 0x0020, DicomVR.CS), ScheduledProcedureStepSequence = T(0x0040, 0x0100, DicomVR.SQ),
            PerformedStationAETitle = T(0x0040, 0x0241, DicomVR.AE), PerformedStationName = T(0x0040, 0x0242, DicomVR.SH),
            PerformedLocation = T(0x0040, 0x0243, DicomVR.SH), PerformedProcedureStepStartDate = T(0x0040, 0x0244, DicomVR.DA),
            PerformedProcedureStepStartTime = T(0x0040, 0x0245, DicomVR.TM), PerformedProcedureStepEndDate = T(0x0040, 0x0250, DicomVR.DA),
            PerformedProcedureStepEndTime = T(0x0040, 0x0251, DicomVR.TM), PerformedProcedureStepStatus = T(0x0040, 0x0252, DicomVR.CS),
            PerformedProcedureStepID = T(0x0040, 0x0253, DicomVR.SH), PerformedProcedureStepDescription = T(0x0040, 0x0254, DicomVR.LO),
            PerformedProcedureTypeDescription = T(0x0040, 0x0255, DicomVR.LO), PerformedProtocolCodeSequence = T(0x0040, 0x0260, DicomVR.SQ),
            ScheduledStepAttributesSequence = T(0x0040, 0x0270, DicomVR.SQ), RequestAttributesSequence = T(0x0040, 0x0275, DicomVR.SQ),
            PerformedSeriesSequence = T(0x0040, 0x0340, DicomVR.SQ), RequestedProcedureID = T(0x0040, 0x1001, DicomVR.SH),
            ReasonForTheRequestedProcedure = T(0x0040, 0x1002, DicomVR.LO), RequestedProcedurePriority = T(0x0040, 0x1003, DicomVR.SH),
            PatientTransportArrangements = T(0x0040, 0x1004, DicomVR.LO), RequestedProcedureLocation = T(0x0040, 0x1005, DicomVR.LO),
            NamesOfIntendedRecipientsOfResults = T(0x0040, 0x1010, DicomVR.PN), ImagingServiceRequestComments = T(0x0040, 0x2400, DicomVR.LT),
            ConfidentialityConstraintOnPatientDataDescription = T(0x0040, 0x3001, DicomVR.LO),
            IssuerOfAccessionNumberSequence = T(0x0008, 0x0051, DicomVR.SQ), InstitutionCodeSequence = T(0x0008, 0x0082, DicomVR.SQ),
            AdmittingDiagnosesDescription = T(0x0008, 0x1080, DicomVR.LO), AdmittingDiagnosesCodeSequence = T(0x0008, 0x1084, DicomVR.SQ),
            IssuerOfPatientIDQualifiersSequence = T(0x0010, 0x0024, DicomVR.SQ), OtherPatientIDsSequence = T(0x0010, 0x1002, DicomVR.SQ),
            PatientMotherBirthName = T(0x0010, 0x1060, DicomVR.PN), EthnicGroup = T(0x0010, 0x2160, DicomVR.SH),
            AdditionalPatientHistory = T(0x0010, 0x21B0, DicomVR.LT), LastMenstrualDate = T(0x0010, 0x21D0, DicomVR.DA),
            RequestingServiceCodeSequence = T(0x0032, 0x1034, DicomVR.SQ), RequestedContrastAgent = T(0x0032, 0x1070, DicomVR.LO),
            IssuerOfAdmissionIDSequence = T(0x0038, 0x0014, DicomVR.SQ), SpecialNeeds = T(0x0038, 0x0050, DicomVR.LO),
            OrderPlacerIdentifierSequence = T(0x0040, 0x0026, DicomVR.SQ), OrderFillerIdentifierSequence = T(0x0040, 0x0027, DicomVR.SQ),
            CommentsOnTheScheduledProcedureStep = T(0x0040, 0x0400, DicomVR.LT), RequestedProcedureComments = T(0x0040, 0x1400, DicomVR.LT),
            PlacerOrderNumberImagingServiceRequest = T(0x0040, 0x2016, DicomVR.LO), FillerOrderNumberImagingServiceRequest = T(0x0040, 0x2017, DicomVR.LO),
            ReferencedRequestSequence = T(0x0040, 0xA370, DicomVR.SQ),
            ContentSequence = T(0x0040, 0xA730, DicomVR.SQ),

            PixelData = T(0x7FE0, 0x0010, DicomVR.OW), DataSetTrailingPadding = T(0xFFFC, 0xFFFC, DicomVR.OB),
            Item = T(0xFFFE, 0xE000, DicomVR.UN), ItemDelimitationItem = T(0xFFFE, 0xE00D, DicomVR.UN),
            SequenceDelimitationItem = T(0xFFFE, 0xE0DD, DicomVR.UN);
    }
}
