using System;

namespace TelemedicineDicomListener.Services.Models.Downloader
{
    /// <summary>
    /// A study as the Portal lists it, for the PACS search and for the storage download.
    /// </summary>
    public class StudyInfo
    {
        public Guid Id { get; set; }

        public string PatientName { get; set; }

        public string PatientId { get; set; }

        public string PatientSex { get; set; }

        public DateTime? PatientBirthDate { get; set; }

        public string StudyId { get; set; }

        public string StudyInstanceUid { get; set; }

        public string StudyDescription { get; set; }

        public DateTime StudyDate { get; set; }

        public string AccesssionNumber { get; set; }

        public string Modality { get; set; }

        public string SeriesUID { get; set; }
    }
}
