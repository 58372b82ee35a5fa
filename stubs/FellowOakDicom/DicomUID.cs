using System.Globalization;
using System.Numerics;

namespace FellowOakDicom
{
    public sealed class DicomUID : IEquatable<DicomUID>
    {
        private static readonly Dictionary<string, DicomUID> Known = new Dictionary<string, DicomUID>();

        public string UID { get; }
        public string Name { get; }
        public DicomStorageCategory StorageCategory { get; }

        public DicomUID(string uid, string name = null) { UID = uid; Name = name ?? uid; }

        private DicomUID(string uid, string name, DicomStorageCategory category) : this(uid, name)
        {
            StorageCategory = category;
            Known[uid] = this;
        }

        public static DicomUID Parse(string uid)
        {
            uid = (uid ?? string.Empty).Trim(' ', '\0');
            return Known.TryGetValue(uid, out var known) ? known : new DicomUID(uid);
        }

        internal static IEnumerable<DicomUID> StorageUids(DicomStorageCategory category) =>
            Known.Values.Where(u => u.StorageCategory == category);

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
            ModalityWorklistInformationModelFind = U("1.2.840.10008.5.1.4.31", "Modality Worklist Information Model - FIND"),

            ComputedRadiographyImageStorage = U("1.2.840.10008.5.1.4.1.1.1", "Computed Radiography Image Storage", Img),
            DigitalXRayImageStorageForPresentation = U("1.2.840.10008.5.1.4.1.1.1.1", "Digital X-Ray Image Storage - For Presentation", Img),
            DigitalXRayImageStorageForProcessing = U("1.2.840.10008.5.1.4.1.1.1.1.1", "Digital X-Ray Image Storage - For Processing", Img),
            DigitalMammographyXRayImageStorageForPresentation = U("1.2.840.10008.5.1.4.1.1.1.2", "Digital Mammography X-Ray Image Storage - For Presentation", Img),
            DigitalMammographyXRayImageStorageForProcessing = U("1.2.840.10008.5.1.4.1.1.1.2.1", "Digital Mammography X-Ray Image Storage - For Processing", Img),
            DigitalIntraOralXRayImageStorageForPresentation = U("1.2.840.10008.5.1.4.1.1.1.3", "Digital Intra-Oral X-Ray Image Storage - For Presentation", Img),
            DigitalIntraOralXRayImageStorageForProcessing = U("1.2.840.10008.5.1.4.1.1.1.3.1", "Digital Intra-Oral X-Ray Image Storage - For Processing", Img),
            CTImageStorage = U("1.2.840.10008.5.1.4.1.1.2", "CT Image Storage", Img),
            EnhancedCTImageStorage = U("1.2.840.10008.5.1.4.1.1.2.1", "Enhanced CT Image Storage", Img),
            LegacyConvertedEnhancedCTImageStorage = U("1.2.840.10008.5.1.4.1.1.2.2", "Legacy Converted Enhanced CT Image Storage", Img),
            UltrasoundMultiFrameImageStorage = U("1.2.840.10008.5.1.4.1.1.3.1", "Ultrasound Multi-frame Image Storage", Img),
            MRImageStorage = U("1.2.840.10008.5.1.4.1.1.4", "MR Image Storage", Img),
            EnhancedMRImageStorage = U("1.2.840.10008.5.1.4.1.1.4.1", "Enhanced MR Image Storage", Img),
            EnhancedMRColorImageStorage = U("1.2.840.10008.5.1.4.1.1.4.3", "Enhanced MR Color Image Storage", Img),
            LegacyConvertedEnhancedMRImageStorage = U("1.2.840.10008.5.1.4.1.1.4.4", "Legacy Converted Enhanced MR Image Storage", Img),
            UltrasoundImageStorage = U("1.2.840.10008.5.1.4.1.1.6.1", "Ultrasound Image Storage", Img),
            EnhancedUSVolumeStorage = U("1.2.840.10008.5.1.4.1.1.6.2", "Enhanced US Volume Storage", Img),
            SecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7", "Secondary Capture Image Storage", Img),
            MultiFrameSingleBitSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.1", "Multi-frame Single Bit Secondary Capture Image Storage", Img),
            MultiFrameGrayscaleByteSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.2", "Multi-frame Grayscale Byte Secondary Capture Image Storage", Img),
            MultiFrameGrayscaleWordSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.3", "Multi-frame Grayscale Word Secondary Capture Image Storage", Img),
            MultiFrameTrueColorSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.4", "Multi-frame True Color Secondary Capture Image Storage", Img),
            XRayAngiographicImageStorage = U("1.2.840.10008.5.1.4.1.1.12.1", "X-Ray Angiographic Image Storage", Img),
            EnhancedXAImageStorage = U("1.2.840.10008.5.1.4.1.1.12.1.1", "Enhanced XA Image Storage", Img),
            XRayRadiofluoroscopicImageStorage = U("1.2.840.10008.5.1.4.1.1.12.2", "X-Ray Radiofluoroscopic Image Storage", Img),
            EnhancedXRFImageStorage = U("1.2.840.10008.5.1.4.1.1.12.2.1", "Enhanced XRF Image Storage", Img),
            XRay3DAngiographicImageStorage = U("1.2.840.10008.5.1.4.1.1.13.1.1", "X-Ray 3D Angiographic Image Storage", Img),
            XRay3DCraniofacialImageStorage = U("1.2.840.10008.5.1.4.1.1.13.1.2", "X-Ray 3D Craniofacial Image Storage", Img),
            BreastTomosynthesisImageStorage = U("1.2.840.10008.5.1.4.1.1.13.1.3", "Breast Tomosynthesis Image Storage", Img),
            NuclearMedicineImageStorage = U("1.2.840.10008.5.1.4.1.1.20", "Nuclear Medicine Image Storage", Img),
            VLEndoscopicImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.1", "VL Endoscopic Image Storage", Img),
            VLMicroscopicImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.2", "VL Microscopic Image Storage", Img),
            VLSlideCoordinatesMicroscopicImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.3", "VL Slide-Coordinates Microscopic Image Storage", Img),
            VLPhotographicImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.4", "VL Photographic Image Storage", Img),
            OphthalmicPhotography8BitImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.5.1", "Ophthalmic Photography 8 Bit Image Storage", Img),
            OphthalmicPhotography16BitImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.5.2", "Ophthalmic Photography 16 Bit Image Storage", Img),
            OphthalmicTomographyImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.5.4", "Ophthalmic Tomography Image Storage", Img),
            VLWholeSlideMicroscopyImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.6", "VL Whole Slide Microscopy Image Storage", Img),
            PositronEmissionTomographyImageStorage = U("1.2.840.10008.5.1.4.1.1.128", "Positron Emission Tomography Image Storage", Img),
            LegacyConvertedEnhancedPETImageStorage = U("1.2.840.10008.5.1.4.1.1.128.1", "Legacy Converted Enhanced PET Image Storage", Img),
            EnhancedPETImageStorage = U("1.2.840.10008.5.1.4.1.1.130", "Enhanced PET Image Storage", Img),
            RTImageStorage = U("1.2.840.10008.5.1.4.1.1.481.1", "RT Image Storage", Img),

            BasicTextSRStorage = U("1.2.840.10008.5.1.4.1.1.88.11", "Basic Text SR Storage", SR),
            EnhancedSRStorage = U("1.2.840.10008.5.1.4.1.1.88.22", "Enhanced SR Storage", SR),
            ComprehensiveSRStorage = U("1.2.840.10008.5.1.4.1.1.88.33", "Comprehensive SR Storage", SR),
            Comprehensive3DSRStorage = U("1.2.840.10008.5.1.4.1.1.88.34", "Comprehensive 3D SR Storage", SR),
            ExtensibleSRStorage = U("1.2.840.10008.5.1.4.1.1.88.35", "Extensible SR Storage", SR),
            ProcedureLogStorage = U("1.2.840.10008.5.1.4.1.1.88.40", "Procedure Log Storage", SR),
            MammographyCADSRStorage = U("1.2.840.10008.5.1.4.1.1.88.50", "Mammography CAD SR Storage", SR),
            KeyObjectSelectionDocumentStorage = U("1.2.840.10008.5.1.4.1.1.88.59", "Key Object Selection Document Storage", SR),
            ChestCADSRStorage = U("1.2.840.10008.5.1.4.1.1.88.65", "Chest CAD SR Storage", SR),
            XRayRadiationDoseSRStorage = U("1.2.840.10008.5.1.4.1.1.88.67", "X-Ray Radiation Dose SR Storage", SR),
            RadiopharmaceuticalRadiationDoseSRStorage = U("1.2.840.10008.5.1.4.1.1.88.68", "Radiopharmaceutical Radiation Dose SR Storage", SR),
            ColonCADSRStorage = U("1.2.840.10008.5.1.4.1.1.88.69", "Colon CAD SR Storage", SR),
            ImplantationPlanSRStorage = U("1.2.840.10008.5.1.4.1.1.88.70", "Implantation Plan SR Storage", SR),
            AcquisitionContextSRStorage = U("1.2.840.10008.5.1.4.1.1.88.71", "Acquisition Context SR Storage", SR),
            SimplifiedAdultEchoSRStorage = U("1.2.840.10008.5.1.4.1.1.88.72", "Simplified Adult Echo SR Storage", SR),
            PatientRadiationDoseSRStorage = U("1.2.840.10008.5.1.4.1.1.88.73", "Patient Radiation Dose SR Storage", SR),

            GrayscaleSoftcopyPresentationStateStorage = U("1.2.840.10008.5.1.4.1.1.11.1", "Grayscale Softcopy Presentation State Storage", DicomStorageCategory.PresentationState),
            EncapsulatedPDFStorage = U("1.2.840.10008.5.1.4.1.1.104.1", "Encapsulated PDF Storage", DicomStorageCategory.Document),
            EncapsulatedCDAStorage = U("1.2.840.10008.5.1.4.1.1.104.2", "Encapsulated CDA Storage", DicomStorageCategory.Document),

            ImplicitVRLittleEndian = U("1.2.840.10008.1.2", "Implicit VR Little Endian"),
            ExplicitVRLittleEndian = U("1.2.840.10008.1.2.1", "Explicit VR Little Endian"),
            DeflatedExplicitVRLittleEndian = U("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian"),
            ExplicitVRBigEndian = U("1.2.840.10008.1.2.2", "Explicit VR Big Endian"),
            JPEGBaseline8Bit = U("1.2.840.10008.1.2.4.50", "JPEG Baseline (Process 1)"),
            JPEGExtended12Bit = U("1.2.840.10008.1.2.4.51", "JPEG Extended (Process 2 & 4)"),
            JPEGLossless = U("1.2.840.10008.1.2.4.57", "JPEG Lossless, Non-Hierarchical (Process 14)"),
            JPEGLosslessSV1 = U("1.2.840.10008.1.2.4.70", "JPEG Lossless, Non-Hierarchical, First-Order Prediction"),
            JPEGLSLossless = U("1.2.840.10008.1.2.4.80", "JPEG-LS Lossless Image Compression"),
            JPEGLSNearLossless = U("1.2.840.10008.1.2.4.81", "JPEG-LS Lossy (Near-Lossless) Image Compression"),
            JPEG2000Lossless = U("1.2.840.10008.1.2.4.90", "JPEG 2000 Image Compression (Lossless Only)"),
            JPEG2000 = U("1.2.840.10008.1.2.4.91", "JPEG 2000 Image Compression"),
            RLELossless = U("1.2.840.10008.1.2.5", "RLE Lossless");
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
            ExplicitVRBigEndian = K(new(DicomUID.ExplicitVRBigEndian, true, true, false, false)),
            JPEGProcess1 = K(new(DicomUID.JPEGBaseline8Bit)), JPEGProcess2_4 = K(new(DicomUID.JPEGExtended12Bit)),
            JPEGProcess14 = K(new(DicomUID.JPEGLossless)), JPEGProcess14SV1 = K(new(DicomUID.JPEGLosslessSV1)),
            JPEGLSLossless = K(new(DicomUID.JPEGLSLossless)), JPEGLSNearLossless = K(new(DicomUID.JPEGLSNearLossless)),
            JPEG2000Lossless = K(new(DicomUID.JPEG2000Lossless)), JPEG2000Lossy = K(new(DicomUID.JPEG2000)),
            RLELossless = K(new(DicomUID.RLELossless));

        public static DicomTransferSyntax Lookup(string uid)
        {
            uid = (uid ?? string.Empty).Trim(' ', '\0');
            return Known.TryGetValue(uid, out var ts) ? ts : new DicomTransferSyntax(DicomUID.Parse(uid));
        }

        public static DicomTransferSyntax Parse(string uid) => Lookup(uid);

        public bool Equals(DicomTransferSyntax other) => other is not null && other.UID == UID;
        public override bool Equals(object obj) => Equals(obj as DicomTransferSyntax);
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomTransferSyntax a, DicomTransferSyntax b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTransferSyntax a, DicomTransferSyntax b) => !(a == b);
        public override string ToString() => UID.Name;
    }
}
