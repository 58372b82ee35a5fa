using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using TelemedicineDicomListener.DAL;
using TelemedicineDicomListener.Services;
using TelemedicineDicomListener.Services.UpdateService;

namespace TelemedicineDicomListener
{
    internal static class Program
    {
        public static DirectoryInfo DataDirectoryInfo { get; } = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelemedicineDicomListener"));

        public static DirectoryInfo LogsDirectoryInfo { get; } = new DirectoryInfo(Path.Combine(DataDirectoryInfo.FullName, "Logs"));

        public static DirectoryInfo QueueDirectoryInfo { get; } = new DirectoryInfo(Path.Combine(DataDirectoryInfo.FullName, "Queue"));

        public static DirectoryInfo ReceivedDirectoryInfo { get; } = new DirectoryInfo(Path.Combine(DataDirectoryInfo.FullName, "Received"));

        public static DirectoryInfo UpdatesDirectoryInfo { get; } = new DirectoryInfo(Path.Combine(DataDirectoryInfo.FullName, "Updates"));

        public static ILoggerFactory LoggerFactory { get; private set; }

        public static IUpdateService ApplicationUpdateService { get; private set; }

        [STAThread]
        static void Main()
        {
            Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run without a main form: under Mono the quit of Application.Exit reaches the loop even after
            // the main form was disposed while a dialog was shown (the application update).
            new Forms.MainForm().Show();
            Application.Run();
            // Mono waits at exit for worker threads that may still loop inside a finally block.
            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Everything the forms rely on: the data folders, logging, the cloud addresses and the database.
        /// </summary>
        public static void Initialize()
        {
            foreach (var directory in new[] { LogsDirectoryInfo, QueueDirectoryInfo, ReceivedDirectoryInfo, UpdatesDirectoryInfo })
                directory.Create();

            LoggerFactory = new SerilogLoggerFactory(new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(LogsDirectoryInfo.FullName, "dicom-.txt"), rollingInterval: RollingInterval.Day)
                .CreateLogger(), dispose: true);
            ApplicationUpdateService = new FtpUpdateService();

            ApiService.SetHttpClientBaseAddress(ClientConfiguration.Portal_Url);
            ApiService.SetXLoadClientBaseAddress(ClientConfiguration.XLoad_Url);

            using var dbContext = new AppDbContext();
            dbContext.Database.EnsureCreated();
        }
    }
}
