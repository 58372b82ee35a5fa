/*
 * Progress reports for downloads: an overall one with an optional job state, a fractional progress
 * value and a message, and one with a single file's byte counts.
 */
using TelemedicineDicomListener.DAL;

namespace TelemedicineDicomListener.Services.Models.Downloader
{
    public class DownloadProgress
    {
        public JobState? State { get; set; }

        public double Progress { get; set; }

        public string Message { get; set; }
    }

    public class DownloadFileProgress
    {
        public int Progress { get; set; }

        public long BytesReceived { get; set; }

        public long TotalBytesToReceive { get; set; }
    }
}
