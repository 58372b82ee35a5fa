using System;

namespace TelemedicineDicomListener.Services.Models.Downloader
{
    /// <summary>
    /// One file of a study in cloud storage; Url is the blob's absolute address.
    /// </summary>
    public class StudyChunk
    {
        public Guid Id { get; set; }

        public Guid StudyId { get; set; }

        public string Filename { get; set; }

        public string Url { get; set; }

        public long Size { get; set; }
    }

    public class StudyChunkFilter
    {
        public Guid StudyId { get; set; }

        public int Page { get; set; } = 1;

        public int PerPage { get; set; } = 30;

        public string ToQueryString() => $"?studyId={StudyId}&page={Page}&perPage={PerPage}";
    }
}
