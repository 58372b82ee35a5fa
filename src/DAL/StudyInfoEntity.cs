/*
 * Stores a study fetched for a download job and the files it is split into; each row has its own
 * Id plus the RemoteId it had at the source. A chunk keeps both its job and study ids, its file
 * name, Url and Size, and its own download status and error text.
 */
using System.ComponentModel.DataAnnotations;

namespace TelemedicineDicomListener.DAL
{
    public class StudyInfoEntity
    {
        [Key]
        public Guid Id { get; set; }

        public Guid RemoteId { get; set; }

        public Guid DownloadJobId { get; set; }

        public DownloadJobEntity DownloadJob { get; set; }

        public string PatientName { get; set; }

        public string PatientId { get; set; }

        public string StudyInstanceUid { get; set; }

        public DateTime StudyDate { get; set; }

        public bool ChunksSaved { get; set; }

        public virtual IList<StudyChunkEntity> Chunks { get; set; }
    }

    public class StudyChunkEntity
    {
        [Key]
        public Guid Id { get; set; }

        public Guid RemoteId { get; set; }

        public Guid DownloadJobId { get; set; }

        public Guid StudyInfoId { get; set; }

        public StudyInfoEntity StudyInfo { get; set; }

        public string Filename { get; set; }

        public string Url { get; set; }

        public long Size { get; set; }

        public DownloadStatus DownloadStatus { get; set; }

        public string DownloadError { get; set; }
    }
}
