/*
 * Builds a file-only Serilog logger in the logs directory, its file named by creation time to the
 * second.
 */
using Serilog;

namespace TelemedicineDicomListener.Utils;

public static class LoggerCreator
{
	public static Serilog.Core.Logger CreateSingleLoggerForInstance()
	{
		string logFilePath = Path.Combine(Program.LogsDirectoryInfo.FullName, $"download-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

		return new LoggerConfiguration()
			.WriteTo.File(logFilePath,
				outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
			.CreateLogger();
	}
}
