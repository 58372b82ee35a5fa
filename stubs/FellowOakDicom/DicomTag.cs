// Stand-in for the DICOM library (namespace FellowOakDicom): value representations and the tags that
// the program and this stand-in use (PS3.5, PS3.6, PS3.7), written from the callers and the standard.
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

        /// <summary>
        /// An unknown code gives null in this stub, where the library's DicomVR.Parse throws a
        /// DicomDataException. IsVR and the file parser here rely on that null to tell explicit
        /// from implicit VR data.
        /// </summary>
        public static DicomVR Parse(string code) => All.TryGetValue(code, out var vr) ? vr : null;
        public override string ToString() => Code;
    }

    public sealed class DicomTag : IEquatable<DicomTag>
    {
        private static readonly Dictionary<uint, DicomVR> Dictionary = new Dictionary<uint, DicomVR>();
        private static Dictionary<uint, string> _names;

        public ushort Group { get; }
        public ushort Element { get; }
        internal uint Value => ((uint)Group << 16) | Element;
        private bool IsPrivate => (Group & 1) == 1;

        public DicomTag(ushort group, ushort element) { Group = group; Element = element; }
        private DicomTag(ushort group, ushort element, DicomVR vr) : this(group, element) { Dictionary[Value] = vr; }

        /// <summary>
        /// Only the tags declared in this file have a dictionary VR here. Group lengths come out as
        /// UL, private creator elements as LO, and every other tag as UN. The library's dictionary
        /// gives the standard VR of every public tag.
        /// </summary>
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

        public bool Equals(DicomTag other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as DicomTag);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(DicomTag a, DicomTag b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTag a, DicomTag b) => !(a == b);
        public override string ToString() => $"({Group:X4},{Element:X4})";

        private static DicomTag T(ushort g, ushort e, DicomVR vr) => new DicomTag(g, e, vr);

        public static readonly DicomTag
            AffectedSOPClassUID = T(0x0000, 0x0002, DicomVR.UI), RequestedSOPClassUID = T(0x0000, 0x0003, DicomVR.UI),
            CommandField = T(0x0000, 0x0100, DicomVR.US), MessageID = T(0x0000, 0x0110, DicomVR.US),
            MessageIDBeingRespondedTo = T(0x0000, 0x0120, DicomVR.US), MoveDestination = T(0x0000, 0x0600, DicomVR.AE),
            Priority = T(0x0000, 0x0700, DicomVR.US), CommandDataSetType = T(0x0000, 0x0800, DicomVR.US),
            Status = T(0x0000, 0x0900, DicomVR.US), AffectedSOPInstanceUID = T(0x0000, 0x1000, DicomVR.UI),
            RequestedSOPInstanceUID = T(0x0000, 0x1001, DicomVR.UI), NumberOfRemainingSuboperations = T(0x0000, 0x1020, DicomVR.US),
            NumberOfCompletedSuboperations = T(0x0000, 0x1021, DicomVR.US), NumberOfFailedSuboperations = T(0x0000, 0x1022, DicomVR.US),
            NumberOfWarningSuboperations = T(0x0000, 0x1023, DicomVR.US),

            FileMetaInformationVersion = T(0x0002, 0x0001, DicomVR.OB), MediaStorageSOPClassUID = T(0x0002, 0x0002, DicomVR.UI),
            MediaStorageSOPInstanceUID = T(0x0002, 0x0003, DicomVR.UI), TransferSyntaxUID = T(0x0002, 0x0010, DicomVR.UI),
            ImplementationClassUID = T(0x0002, 0x0012, DicomVR.UI), ImplementationVersionName = T(0x0002, 0x0013, DicomVR.SH),

            SpecificCharacterSet = T(0x0008, 0x0005, DicomVR.CS), SOPClassUID = T(0x0008, 0x0016, DicomVR.UI),
            SOPInstanceUID = T(0x0008, 0x0018, DicomVR.UI), StudyDate = T(0x0008, 0x0020, DicomVR.DA),
            StudyTime = T(0x0008, 0x0030, DicomVR.TM), AccessionNumber = T(0x0008, 0x0050, DicomVR.SH),
            QueryRetrieveLevel = T(0x0008, 0x0052, DicomVR.CS), Modality = T(0x0008, 0x0060, DicomVR.CS),
            ModalitiesInStudy = T(0x0008, 0x0061, DicomVR.CS), ReferringPhysicianName = T(0x0008, 0x0090, DicomVR.PN),
            StudyDescription = T(0x0008, 0x1030, DicomVR.LO), SeriesDescription = T(0x0008, 0x103E, DicomVR.LO),
            ReferencedStudySequence = T(0x0008, 0x1110, DicomVR.SQ), ReferencedPatientSequence = T(0x0008, 0x1120, DicomVR.SQ),
            PatientName = T(0x0010, 0x0010, DicomVR.PN), PatientID = T(0x0010, 0x0020, DicomVR.LO),
            PatientBirthDate = T(0x0010, 0x0030, DicomVR.DA), PatientSex = T(0x0010, 0x0040, DicomVR.CS),
            PatientWeight = T(0x0010, 0x1030, DicomVR.DS), BodyPartExamined = T(0x0018, 0x0015, DicomVR.CS),
            StudyInstanceUID = T(0x0020, 0x000D, DicomVR.UI), SeriesInstanceUID = T(0x0020, 0x000E, DicomVR.UI),
            StudyID = T(0x0020, 0x0010, DicomVR.SH), SeriesNumber = T(0x0020, 0x0011, DicomVR.IS),
            InstanceNumber = T(0x0020, 0x0013, DicomVR.IS), RequestedProcedureDescription = T(0x0032, 0x1060, DicomVR.LO),
            AdmissionID = T(0x0038, 0x0010, DicomVR.LO), CurrentPatientLocation = T(0x0038, 0x0300, DicomVR.LO),
            ScheduledStationAETitle = T(0x0040, 0x0001, DicomVR.AE), ScheduledProcedureStepStartDate = T(0x0040, 0x0002, DicomVR.DA),
            ScheduledProcedureStepStartTime = T(0x0040, 0x0003, DicomVR.TM), ScheduledPerformingPhysicianName = T(0x0040, 0x0006, DicomVR.PN),
            ScheduledProcedureStepSequence = T(0x0040, 0x0100, DicomVR.SQ), PerformedProcedureStepStatus = T(0x0040, 0x0252, DicomVR.CS),
            ScheduledStepAttributesSequence = T(0x0040, 0x0270, DicomVR.SQ), RequestedProcedureID = T(0x0040, 0x1001, DicomVR.SH),
            PatientTransportArrangements = T(0x0040, 0x1004, DicomVR.LO), ConfidentialityConstraintOnPatientDataDescription = T(0x0040, 0x3001, DicomVR.LO);
    }
}
