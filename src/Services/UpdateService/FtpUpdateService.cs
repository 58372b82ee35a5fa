/*
 * Checks an FTP server for a newer installer package, downloads it into the updates folder with
 * progress reporting, and launches a batch script that installs it after this process exits.
 * IsNewVersionAvailableAsync compares the server file's modification time with the running
 * executable's write time. DownloadLatestVersionAsync then fetches the file to a fixed local path,
 * which StartUpdatingAsync later reads, so a completed download must come first. All FTP calls
 * share the static URI and credentials, and each helper sends one FTP command on a new request.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;

using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Services.UpdateService;
public class FtpUpdateService : IUpdateService
{
    private static readonly string _ftpUrl = "ftp://203.0.113.10:21021/updates/LiteClient/";
    private static readonly string _fileName = "TelemedicineDicomListener.Setup.msi";
    private static readonly Uri _fileUri = new(_ftpUrl + _fileName);
    private static readonly string _ftpUser = "<FTP_USER>";
    private static readonly string _ftpPassword = "<FTP_PASSWORD>";
    private static readonly NetworkCredential _ftpCreds = new(_ftpUser, _ftpPassword);
    /// <summary>
    /// Both download overloads write here and StartUpdatingAsync checks for this path, so the
    /// download and install steps meet only through this file.
    /// </summary>
    private static readonly string _localDownloadPath = Path.Combine(Program.UpdatesDirectoryInfo.FullName, _fileName);

    private static async ValueTask<DateTime> GetFileLastModifiedAsync(Uri fileUri)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(fileUri);
        request.Credentials = _ftpCreds;
        request.Method = "MDTM";

        // MDTM asks the server for the file's modification time, which FtpWebResponse exposes as
        // LastModified.
        using var response = await request.GetResponseAsync() as FtpWebResponse;
        return response!.LastModified;
    }

    private static async ValueTask<long> GetFileSizeAsync(Uri fileUri)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(fileUri);
        request.Credentials = _ftpCreds;
        request.Method = "SIZE";

        using var response = await request.GetResponseAsync() as FtpWebResponse;
        // For SIZE the reply's byte count arrives as ContentLength; the caller uses it as the
        // denominator for progress percentages.
        return response!.ContentLength;
    }

    private static async Task<FtpWebResponse?> GetFileDownloadStreamAsync(Uri fileUri)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(fileUri);
        request.Credentials = _ftpCreds;
        request.Method = "RETR";

        // The response is returned still open because the caller reads its stream and must dispose
        // it.
        return await request.GetResponseAsync() as FtpWebResponse;
    }

    public async Task DownloadLatestVersionAsync(Uri downloadUri, ProgressChangedEventHandler? progressChangedCallback = null, CancellationToken cancellationToken = default)
    {
        using var downloadHelper = new Utils.DownloadHelper();
        // Relays the helper's percentage to the caller with this service as sender and no user
        // state.
        downloadHelper.DownloadProgressChanged += (_, e) => progressChangedCallback?.Invoke(this, new ProgressChangedEventArgs(e.ProgressPercentage, null));
        await downloadHelper.DownloadFileAsync(downloadUri, _localDownloadPath, cancellationToken);
    }

    public async Task DownloadLatestVersionAsync(ProgressChangedEventHandler? progressChangedCallback = null, CancellationToken cancellationToken = default)
    {
        Log.WriteLineWithDate($"[FtpUpdate.DownloadLatestVersion] Start");

        // The size comes from a separate request, sent before the RETR transfer begins.
        long fileSize = await GetFileSizeAsync(_fileUri);
        using var response = await GetFileDownloadStreamAsync(_fileUri);
        using var responseStream = response!.GetResponseStream();

        // The old file is deleted first because OpenWrite does not truncate, so a shorter download
        // would otherwise keep stale trailing bytes.
        File.Delete(_localDownloadPath);
        using var fileStream = File.OpenWrite(_localDownloadPath);

        // The file is copied in 10 KB chunks until ReadAsync returns zero at end of stream.
        Memory<byte> buffer = new byte[10 * 1024];
        Log.WriteLineWithDate($"[FtpUpdate.DownloadLatestVersion] Receiving the file from FTP ({_fileUri}; {fileSize} B)");
        while (responseStream.CanRead)
        {
            int bytesRead = await responseStream.ReadAsync(buffer);
            if (bytesRead == 0)
                break;
            await fileStream.WriteAsync(buffer[..bytesRead]);

            // Cancellation is checked only after a chunk is written; the partial file is closed
            // and removed, so StartUpdatingAsync then finds nothing to install.
            if (cancellationToken.IsCancellationRequested)
            {
                fileStream.Dispose();
                File.Delete(_localDownloadPath);
                Log.WriteLineWithDate($"[FtpUpdate.DownloadLatestVersion] Canceled");
                break;
            }
            // The percentage comes from bytes written so far: 5,120 of 20,480 bytes gives 5,120 *
            // 100 / 20,480 = 25, computed in long before the cast to int.
            progressChangedCallback?.Invoke(this, new ProgressChangedEventArgs((int)(fileStream.Length * 100L / fileSize), null));
        }

        Log.WriteLineWithDate($"[FtpUpdate.DownloadLatestVersion] Finished");
    }

    public async Task<bool> IsNewVersionAvailableAsync()
    {
        try
        {
            var lastModified = await GetFileLastModifiedAsync(_fileUri);
            var creationExeTime = File.GetLastWriteTime(Application.ExecutablePath);
            // An update counts only when the server file is more than one hour newer; a server
            // file 30 minutes newer gives false.
            bool isAvailable = lastModified - creationExeTime > TimeSpan.FromHours(1);
            Log.WriteLineWithDate($"[FtpUpdate.IsNewVersionAvailable] FTP Last Modified: {lastModified}; Exe File Creation File: {creationExeTime}; Diff: {(lastModified - creationExeTime).TotalHours:F2} hrs ({isAvailable})");
            return isAvailable;
        }
        catch
        {
            // Any failure, such as an unreachable server, is reported as no update available.
            return false;
        }
    }

    public async Task StartUpdatingAsync(CancellationToken cancellationToken = default)
    {
        // Returns before writing or starting anything when cancellation was already requested.
        if (cancellationToken.IsCancellationRequested)
        {
            Log.WriteLineWithDate($"[FtpUpdate.StartUpdating] Canceled");
            return;
        }

        Log.WriteLineWithDate($"[FtpUpdate.StartUpdating] Start");
        if (!File.Exists(_localDownloadPath))
        {
            Log.WriteLineWithDate($"[FtpUpdate.StartUpdating] File doesn't exist. Exit");
            return;
        }

        // Create batch file for installing msi
        Log.WriteLineWithDate($"[FtpUpdate.StartUpdating] Batch file create");
        string batPath = Path.GetTempPath() + @"bridalio_update.bat";
        // The script text comes from embedded resources, and the token can stop the write.
        await File.WriteAllTextAsync(batPath, Resources.update_bat, cancellationToken);

        // Execute it asynchronously (so current process will be exited before update)
        Log.WriteLineWithDate($"[FtpUpdate.StartUpdating] Batch file execution");
        using var currentProcess = Process.GetCurrentProcess();
        // The script receives the installer path and this executable's path as its two quoted
        // arguments.
        string currentProcessPath = currentProcess.MainModule!.FileName!;
        // The batch file is named from its own folder, so a temp path with spaces is not split.
        var processStartInfo = new ProcessStartInfo("cmd", $"/c {Path.GetFileName(batPath)} \"{_localDownloadPath}\" \"{currentProcessPath}\"")
        {
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(batPath)
        };
        // The script is started without waiting, so it keeps running while this application shuts
        // down.
        Process.Start(processStartInfo);

        // The exit code is set to zero before Application.Exit, so the process ends reporting
        // success.
        Environment.ExitCode = 0;
        Application.Exit();
        Log.WriteLineWithDate($"[FtpUpdate.StartUpdating] Application.Exit");
    }
}
