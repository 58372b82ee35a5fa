/*
 * Contract for checking whether a newer version exists, downloading it from a given address with
 * optional progress callbacks, and starting the update.
 */
using System.ComponentModel;

namespace TelemedicineDicomListener.Services.UpdateService;

public interface IUpdateService
{
    Task DownloadLatestVersionAsync(Uri downloadUri, ProgressChangedEventHandler? progressChangedCallback = null, CancellationToken cancellationToken = default);

    Task<bool> IsNewVersionAvailableAsync();

    Task StartUpdatingAsync(CancellationToken cancellationToken = default);
}
