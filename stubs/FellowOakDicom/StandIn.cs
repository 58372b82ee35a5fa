// Stand-in for the DICOM library the program was written against (namespace FellowOakDicom, version 5 API shape).
// Written from the program's callers and the DICOM standard (PS3.5 data encoding, PS3.10 files);
// only the members the program and the network half (Network/) use are present.
namespace FellowOakDicom
{
    public class DicomDataException : Exception
    {
        public DicomDataException(string message) : base(message) { }
        public DicomDataException(string message, Exception inner) : base(message, inner) { }
    }

    public class DicomFileException : Exception
    {
        public DicomFileException(string message) : base(message) { }
        public DicomFileException(string message, Exception inner) : base(message, inner) { }
    }

    public static class DicomDatasetExtensions
    {
        public static DicomDataset NotValidated(this DicomDataset dataset) => dataset;
    }

    public enum DicomStorageCategory { None, Image, StructuredReport }
}

namespace FellowOakDicom.IO.Writer
{
    // The program imports this namespace but uses nothing in it; one public type lets the using compile.
    public enum DicomWriteLength { }
}

namespace FellowOakDicom.Imaging
{
    // The program imports this namespace but uses nothing in it; one public type lets the using compile.
    public enum PhotometricInterpretation { }
}

namespace FellowOakDicom.IO
{
    public interface IFileReference
    {
        string Name { get; }
        bool Exists { get; }
        Stream OpenWrite();
        void Delete();
        void Move(string dstFileName, bool overwrite = false);
    }

    public sealed class FileReference : IFileReference
    {
        public FileReference(string fileName) { Name = fileName; }
        public string Name { get; private set; }
        public bool Exists => File.Exists(Name);
        public Stream OpenWrite() => File.Create(Name);
        public void Delete() { if (File.Exists(Name)) File.Delete(Name); }
        public void Move(string dstFileName, bool overwrite = false)
        {
            var dst = Path.GetFullPath(dstFileName);
            if (overwrite && File.Exists(dst)) File.Delete(dst);
            File.Move(Name, dst);
            Name = dst;
        }
        public override string ToString() => Name;
    }
}
