/*
 * States and origins stored on records: the source an entity came from, appointment progress, the
 * stages of a download job and each chunk's download result.
 */
namespace TelemedicineDicomListener.DAL
{
    public enum EntitySource
    {
        RallaRex,
        LKCloud,
    }

    public enum AppointmentState
    {
        Pending,
        InProgress,
        Completed,
        Discontinued,
    }

    public enum JobState
    {
        Created,
        StudyInfoSaved,
        StudyChunksSaved,
        DownloadingFiles,
        Finished,
        FinishedWithError,
        Error,
        SkippedNotFound,
    }

    public enum DownloadStatus
    {
        Pending,
        Downloaded,
        Failed,
    }
}
