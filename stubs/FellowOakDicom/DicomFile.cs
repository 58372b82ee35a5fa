// Stand-in for the DICOM library (namespace FellowOakDicom): DICOM files and their meta information
// (PS3.10), written from the program's callers and the standard.
using System.Text;
using FellowOakDicom.IO;

namespace FellowOakDicom
{
    public class DicomFileMetaInformation : DicomDataset
    {
        internal static readonly DicomUID StandInImplementationClassUID = new DicomUID("2.25.210746219586373610522837284129538452619", "Stand-in implementation class");
        internal const string StandInImplementationVersionName = "FODICOM_STANDIN";

        public DicomFileMetaInformation() { }
        public DicomFileMetaInformation(DicomDataset dataset) : base(dataset.Where(i => i.Tag.Group == 0x0002)) { }

        private DicomUID GetUid(DicomTag tag) => TryGetSingleValue(tag, out string s) ? DicomUID.Parse(s) : null;
        private string GetText(DicomTag tag) => TryGetSingleValue(tag, out string s) ? s : null;

        private void SetValue<T>(DicomTag tag, T value)
        {
            if (value == null) Remove(tag);
            else AddOrUpdate(tag, value);
        }

        public byte[] Version
        {
            get => TryGetValues(DicomTag.FileMetaInformationVersion, out byte[] v) ? v : null;
            set => SetValue(DicomTag.FileMetaInformationVersion, value);
        }

        public DicomUID MediaStorageSOPClassUID { get => GetUid(DicomTag.MediaStorageSOPClassUID); set => SetValue(DicomTag.MediaStorageSOPClassUID, value); }
        public DicomUID MediaStorageSOPInstanceUID { get => GetUid(DicomTag.MediaStorageSOPInstanceUID); set => SetValue(DicomTag.MediaStorageSOPInstanceUID, value); }
        public DicomUID ImplementationClassUID { get => GetUid(DicomTag.ImplementationClassUID); set => SetValue(DicomTag.ImplementationClassUID, value); }
        public string ImplementationVersionName { get => GetText(DicomTag.ImplementationVersionName); set => SetValue(DicomTag.ImplementationVersionName, value); }

        public DicomTransferSyntax TransferSyntax
        {
            get => TryGetSingleValue(DicomTag.TransferSyntaxUID, out string s) ? DicomTransferSyntax.Lookup(s) : null;
            set => SetValue(DicomTag.TransferSyntaxUID, value?.UID);
        }
    }

    public class DicomFile
    {
        public DicomFile() : this(new DicomDataset()) { }

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset ?? new DicomDataset();
            FileMetaInfo = new DicomFileMetaInformation { Version = new byte[] { 0, 1 } };
            FillMeta();
        }

        public DicomFileMetaInformation FileMetaInfo { get; internal set; }
        public DicomDataset Dataset { get; internal set; }
        public IFileReference File { get; internal set; }

        private void FillMeta()
        {
            var m = FileMetaInfo;
            if (m.Version == null) m.Version = new byte[] { 0, 1 };
            if (m.MediaStorageSOPClassUID == null && Dataset.TryGetSingleValue(DicomTag.SOPClassUID, out DicomUID c)) m.MediaStorageSOPClassUID = c;
            if (m.MediaStorageSOPInstanceUID == null && Dataset.TryGetSingleValue(DicomTag.SOPInstanceUID, out DicomUID i)) m.MediaStorageSOPInstanceUID = i;
            if (m.TransferSyntax == null) m.TransferSyntax = DicomTransferSyntax.ExplicitVRLittleEndian;
            // Missing implementation identity is filled with this stub's own fixed class UID and
            // version name. Files it saves therefore carry those values rather than the identity
            // that the library writes for itself.
            if (m.ImplementationClassUID == null) m.ImplementationClassUID = DicomFileMetaInformation.StandInImplementationClassUID;
            if (m.ImplementationVersionName == null) m.ImplementationVersionName = DicomFileMetaInformation.StandInImplementationVersionName;
        }

        public void Save(Stream stream)
        {
            FillMeta();
            stream.Write(new byte[128], 0, 128);
            stream.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
            DicomCodec.Write(stream, FileMetaInfo, DicomTransferSyntax.ExplicitVRLittleEndian);
            DicomCodec.Write(stream, Dataset, FileMetaInfo.TransferSyntax);
            stream.Flush();
        }

        public static DicomFile Open(string fileName)
        {
            var file = Parse(System.IO.File.ReadAllBytes(fileName));
            file.File = new FileReference(fileName);
            return file;
        }

        public static Task<DicomFile> OpenAsync(string fileName) => Task.Run(() => Open(fileName));

        private static bool IsAt(byte[] d, int at, string text) => d.Length >= at + text.Length && Encoding.ASCII.GetString(d, at, text.Length) == text;
        private static ushort U16(byte[] d, int at) => (ushort)(d[at] | (d[at + 1] << 8));
        private static bool IsVR(byte[] d, int at) => d.Length >= at + 2 && DicomVR.Parse(Encoding.ASCII.GetString(d, at, 2)) != null;

        private static DicomFile Parse(byte[] data)
        {
            try
            {
                int pos = IsAt(data, 128, "DICM") ? 132 : IsAt(data, 0, "DICM") ? 4 : data.Length >= 8 && U16(data, 0) == 0x0002 && IsVR(data, 4) ? 0 : -1;
                if (pos < 0) return ParseRaw(data);
                int end = pos;
                while (end + 8 <= data.Length && U16(data, end) == 0x0002)
                {
                    var vr = DicomVR.Parse(Encoding.ASCII.GetString(data, end + 4, 2)) ?? throw new DicomFileException("Invalid file meta information");
                    end += vr.Is32BitLength ? 12 + (int)BitConverter.ToUInt32(data, end + 8) : 8 + U16(data, end + 6);
                }
                if (end > data.Length) throw new DicomFileException("Truncated file meta information");
                var meta = new DicomFileMetaInformation(DicomCodec.Decode(Slice(data, pos, end - pos), DicomTransferSyntax.ExplicitVRLittleEndian));
                var syntax = meta.TransferSyntax ?? DicomTransferSyntax.ExplicitVRLittleEndian;
                var dataset = DicomCodec.Decode(Slice(data, end, data.Length - end), syntax);
                return new DicomFile(dataset) { FileMetaInfo = meta };
            }
            catch (DicomFileException) { throw; }
            catch (Exception e) { throw new DicomFileException($"Not a valid DICOM file: {e.Message}", e); }
        }

        private static DicomFile ParseRaw(byte[] data)
        {
            if (data.Length < 8) throw new DicomFileException("Not a DICOM file");
            var group = U16(data, 0);
            if (group < 0x0002 || group > 0x0008 || (group & 1) == 1) throw new DicomFileException("Not a DICOM file");
            var syntax = IsVR(data, 4) ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian;
            var file = new DicomFile(DicomCodec.Decode(data, syntax));
            file.FileMetaInfo.TransferSyntax = syntax;
            return file;
        }

        private static byte[] Slice(byte[] d, int start, int count)
        {
            var r = new byte[count];
            Buffer.BlockCopy(d, start, r, 0, count);
            return r;
        }
    }
}
