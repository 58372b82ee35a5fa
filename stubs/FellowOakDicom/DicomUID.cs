// Stand-in for the DICOM library (namespace FellowOakDicom): UIDs, the UID generator and transfer
// syntaxes (PS3.5, PS3.6), written from the program's callers and the standard.
using System.Globalization;
using System.Numerics;

namespace FellowOakDicom
{
    public sealed class DicomUID : IEquatable<DicomUID>
    {
        private static readonly Dictionary<string, DicomUID> Known = new Dictionary<string, DicomUID>();

        public string UID { get; }
        public string Name { get; }
        private DicomStorageCategory StorageCategory { get; }

        public DicomUID(string uid, string name = null) { UID = uid; Name = name ?? uid; }

        private DicomUID(string uid, string name, DicomStorageCategory category) : this(uid, name)
        {
            StorageCategory = category;
            Known[uid] = this;
        }

        /// <summary>
        /// Only the UIDs declared in this file are registered. Any other standard UID comes back as
        /// a new instance whose Name is the UID string itself and whose storage category is None,
        /// while the library's registry names and classifies every UID of the standard.
        /// </summary>
        public static DicomUID Parse(string uid)
        {
            uid = (uid ?? string.Empty).Trim(' ', '\0');
            return Known.TryGetValue(uid, out var known) ? known : new DicomUID(uid);
        }

        internal static IEnumerable<DicomUID> StorageUids(DicomStorageCategory category) =>
            StorageClasses.Where(u => u.StorageCategory == category);

        public bool Equals(DicomUID other) => other is not null && other.UID == UID;
        public override bool Equals(object obj) => Equals(obj as DicomUID);
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomUID a, DicomUID b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);
        public override string ToString() => Name == UID ? UID : $"{Name} [{UID}]";

        private static DicomUID U(string uid, string name, DicomStorageCategory c = DicomStorageCategory.None) => new DicomUID(uid, name, c);
        private const DicomStorageCategory Img = DicomStorageCategory.Image, SR = DicomStorageCategory.StructuredReport;

        public static readonly DicomUID
            Verification = U("1.2.840.10008.1.1", "Verification SOP Class"),
            StorageCommitmentPushModel = U("1.2.840.10008.1.20.1", "Storage Commitment Push Model SOP Class"),
            ModalityPerformedProcedureStep = U("1.2.840.10008.3.1.2.3.3", "Modality Performed Procedure Step SOP Class"),
            ModalityPerformedProcedureStepRetrieve = U("1.2.840.10008.3.1.2.3.4", "Modality Performed Procedure Step Retrieve SOP Class"),
            ModalityPerformedProcedureStepNotification = U("1.2.840.10008.3.1.2.3.5", "Modality Performed Procedure Step Notification SOP Class"),
            PatientRootQueryRetrieveInformationModelFind = U("1.2.840.10008.5.1.4.1.2.1.1", "Patient Root Query/Retrieve Information Model - FIND"),
            PatientRootQueryRetrieveInformationModelMove = U("1.2.840.10008.5.1.4.1.2.1.2", "Patient Root Query/Retrieve Information Model - MOVE"),
            PatientRootQueryRetrieveInformationModelGet = U("1.2.840.10008.5.1.4.1.2.1.3", "Patient Root Query/Retrieve Information Model - GET"),
            StudyRootQueryRetrieveInformationModelFind = U("1.2.840.10008.5.1.4.1.2.2.1", "Study Root Query/Retrieve Information Model - FIND"),
            StudyRootQueryRetrieveInformationModelMove = U("1.2.840.10008.5.1.4.1.2.2.2", "Study Root Query/Retrieve Information Model - MOVE"),
            StudyRootQueryRetrieveInformationModelGet = U("1.2.840.10008.5.1.4.1.2.2.3", "Study Root Query/Retrieve Information Model - GET"),

            ImplicitVRLittleEndian = U("1.2.840.10008.1.2", "Implicit VR Little Endian"),
            ExplicitVRLittleEndian = U("1.2.840.10008.1.2.1", "Explicit VR Little Endian"),
            DeflatedExplicitVRLittleEndian = U("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian"),
            ExplicitVRBigEndian = U("1.2.840.10008.1.2.2", "Explicit VR Big Endian");

        // Storage SOP classes (PS3.4 annex B) of the categories the program asks StorageUids for.
        private static readonly DicomUID[] StorageClasses =
        {
            U("1.2.840.10008.5.1.4.1.1.1", "Computed Radiography Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.1.1", "Digital X-Ray Image Storage - For Presentation", Img),
            U("1.2.840.10008.5.1.4.1.1.1.1.1", "Digital X-Ray Image Storage - For Processing", Img),
            U("1.2.840.10008.5.1.4.1.1.1.2", "Digital Mammography X-Ray Image Storage - For Presentation", Img),
            U("1.2.840.10008.5.1.4.1.1.1.2.1", "Digital Mammography X-Ray Image Storage - For Processing", Img),
            U("1.2.840.10008.5.1.4.1.1.1.3", "Digital Intra-Oral X-Ray Image Storage - For Presentation", Img),
            U("1.2.840.10008.5.1.4.1.1.1.3.1", "Digital Intra-Oral X-Ray Image Storage - For Processing", Img),
            U("1.2.840.10008.5.1.4.1.1.2", "CT Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.2.1", "Enhanced CT Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.2.2", "Legacy Converted Enhanced CT Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.3.1", "Ultrasound Multi-frame Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.4", "MR Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.4.1", "Enhanced MR Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.4.3", "Enhanced MR Color Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.4.4", "Legacy Converted Enhanced MR Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.6.1", "Ultrasound Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.6.2", "Enhanced US Volume Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.7", "Secondary Capture Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.7.1", "Multi-frame Single Bit Secondary Capture Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.7.2", "Multi-frame Grayscale Byte Secondary Capture Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.7.3", "Multi-frame Grayscale Word Secondary Capture Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.7.4", "Multi-frame True Color Secondary Capture Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.12.1", "X-Ray Angiographic Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.12.1.1", "Enhanced XA Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.12.2", "X-Ray Radiofluoroscopic Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.12.2.1", "Enhanced XRF Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.13.1.1", "X-Ray 3D Angiographic Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.13.1.2", "X-Ray 3D Craniofacial Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.13.1.3", "Breast Tomosynthesis Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.20", "Nuclear Medicine Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.1", "VL Endoscopic Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.2", "VL Microscopic Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.3", "VL Slide-Coordinates Microscopic Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.4", "VL Photographic Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.5.1", "Ophthalmic Photography 8 Bit Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.5.2", "Ophthalmic Photography 16 Bit Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.5.4", "Ophthalmic Tomography Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.77.1.6", "VL Whole Slide Microscopy Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.128", "Positron Emission Tomography Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.128.1", "Legacy Converted Enhanced PET Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.130", "Enhanced PET Image Storage", Img),
            U("1.2.840.10008.5.1.4.1.1.481.1", "RT Image Storage", Img),

            U("1.2.840.10008.5.1.4.1.1.88.11", "Basic Text SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.22", "Enhanced SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.33", "Comprehensive SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.34", "Comprehensive 3D SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.35", "Extensible SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.40", "Procedure Log Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.50", "Mammography CAD SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.59", "Key Object Selection Document Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.65", "Chest CAD SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.67", "X-Ray Radiation Dose SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.68", "Radiopharmaceutical Radiation Dose SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.69", "Colon CAD SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.70", "Implantation Plan SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.71", "Acquisition Context SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.72", "Simplified Adult Echo SR Storage", SR),
            U("1.2.840.10008.5.1.4.1.1.88.73", "Patient Radiation Dose SR Storage", SR)
        };
    }

    public static class DicomUIDGenerator
    {
        public static DicomUID GenerateDerivedFromUUID()
        {
            var value = BigInteger.Parse("0" + Guid.NewGuid().ToString("N"), NumberStyles.HexNumber);
            return new DicomUID("2.25." + value.ToString(CultureInfo.InvariantCulture), "Generated UID");
        }
    }

    public sealed class DicomTransferSyntax : IEquatable<DicomTransferSyntax>
    {
        private static readonly Dictionary<string, DicomTransferSyntax> Known = new Dictionary<string, DicomTransferSyntax>();

        public DicomUID UID { get; }
        public bool IsExplicitVR { get; }
        public bool IsBigEndian { get; }
        public bool IsDeflate { get; }
        public bool IsEncapsulated { get; }

        private DicomTransferSyntax(DicomUID uid, bool explicitVr = true, bool bigEndian = false, bool deflate = false, bool encapsulated = true)
        {
            UID = uid; IsExplicitVR = explicitVr; IsBigEndian = bigEndian; IsDeflate = deflate; IsEncapsulated = encapsulated;
        }

        private static DicomTransferSyntax K(DicomTransferSyntax ts) { Known[ts.UID.UID] = ts; return ts; }

        public static readonly DicomTransferSyntax
            ImplicitVRLittleEndian = K(new(DicomUID.ImplicitVRLittleEndian, false, false, false, false)),
            ExplicitVRLittleEndian = K(new(DicomUID.ExplicitVRLittleEndian, true, false, false, false)),
            DeflatedExplicitVRLittleEndian = K(new(DicomUID.DeflatedExplicitVRLittleEndian, true, false, true, false)),
            ExplicitVRBigEndian = K(new(DicomUID.ExplicitVRBigEndian, true, true, false, false));

        /// <summary>
        /// Only four transfer syntaxes are registered here. Every other UID, including the standard
        /// compressed syntaxes, yields a new syntax flagged as explicit VR, little endian, not
        /// deflated and encapsulated, whereas the library registers each standard syntax with its
        /// own flags.
        /// </summary>
        public static DicomTransferSyntax Lookup(string uid)
        {
            uid = (uid ?? string.Empty).Trim(' ', '\0');
            return Known.TryGetValue(uid, out var ts) ? ts : new DicomTransferSyntax(DicomUID.Parse(uid));
        }

        public bool Equals(DicomTransferSyntax other) => other is not null && other.UID == UID;
        public override bool Equals(object obj) => Equals(obj as DicomTransferSyntax);
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomTransferSyntax a, DicomTransferSyntax b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTransferSyntax a, DicomTransferSyntax b) => !(a == b);
        public override string ToString() => UID.Name;
    }
}
