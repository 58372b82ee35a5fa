/*
 * Answers readiness questions from the saved settings and holds one process-wide flag telling
 * whether the downloader is running.
 */
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener
{
    public static class LogicHelper
    {
        /// <summary>
        /// volatile so a value set on one thread is seen by readers on other threads without a
        /// lock.
        /// </summary>
        private static volatile bool _isDownloaderRunning;

        /// <summary>
        /// A whitespace-only user name counts as missing. The stored, protected password only needs
        /// to be non-empty.
        /// </summary>
        public static bool IsReadyForAuthentication()
            => !string.IsNullOrWhiteSpace(Settings.Default.ApiUsername) && !string.IsNullOrEmpty(Settings.Default.ApiPassword);

        public static bool IsReadyForDicomListening()
            => !string.IsNullOrWhiteSpace(Settings.Default.DicomListener_AeTitle) && Settings.Default.DicomListener_Port > 0;

        public static bool IsDownloaderRunning() => _isDownloaderRunning;

        public static void SetDownloaderRunning(bool isRunning) => _isDownloaderRunning = isRunning;
    }
}
