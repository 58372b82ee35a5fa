/*
 * Copies the content of a URI into a file or caller-supplied stream, reading local file URIs
 * straight from disk and everything else through one long-lived HttpClient. The string and
 * file-path overloads validate their arguments and delegate down to the stream overload, which
 * does the work. When anyone subscribes to DownloadProgressChanged, data moves in 4096-byte chunks
 * with an event after each chunk and one final event; otherwise a single bulk copy is used.
 * Dispose releases the shared client.
 */
using System.Diagnostics;

namespace TelemedicineDicomListener.Utils;

public class DownloadHelper : IDisposable
{
    private readonly HttpClient _client;
    private bool _disposed;

    public DownloadHelper()
    {
        // Six hours lets very large transfers finish on this client; the cancellationToken can
        // still stop one sooner.
        this._client = new HttpClient()
        {
            Timeout = TimeSpan.FromHours(6),
        };
    }

    /// <summary>
    /// Arguments carry bytes copied so far, total length (or -1 if unknown) and the URI text.
    /// </summary>
    public event EventHandler<DownloadFileProgressChangedEventArgs>? DownloadProgressChanged;

    public async Task DownloadFileAsync(string uri, string toFile, CancellationToken cancellationToken = default)
    {
        if (uri is null)
            throw new ArgumentNullException(nameof(uri));
        if (toFile is null)
            throw new ArgumentNullException(nameof(toFile));

        // The Uri constructor throws on a malformed string before any file is created.
        await DownloadFileAsync(new Uri(uri), toFile, cancellationToken);
    }

    public async Task DownloadFileAsync(Uri uri, string toFile, CancellationToken cancellationToken = default)
    {
        if (uri == null)
            throw new ArgumentNullException(nameof(uri));
        if (toFile == null)
            throw new ArgumentNullException(nameof(toFile));

        // File.Create creates or truncates the target, and the using closes it even if the
        // download throws.
        using var file = File.Create(toFile);
        await DownloadFileAsync(uri, file, cancellationToken);
    }

    public async Task DownloadFileAsync(Uri uri, Stream toStream, CancellationToken cancellationToken = default)
    {
        if (uri == null)
            throw new ArgumentNullException(nameof(uri));
        if (toStream == null)
            throw new ArgumentNullException(nameof(toStream));
        
        var strUri = uri.ToString();
        // File-scheme URIs are read from LocalPath with no HTTP request.
        if (uri.IsFile)
        {
            using var file = File.OpenRead(uri.LocalPath);
            
            if (DownloadProgressChanged is not null)
            {
                var length = file.Length;
                var buffer = new byte[4096];
                int bytesRead;
                long totalRead = 0;
                while ((bytesRead = await file.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await toStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalRead += bytesRead;
                    // For a 10,000-byte source, events report 4096, 8192 and then 10000 bytes
                    // copied.
                    DownloadProgressChanged(this, new DownloadFileProgressChangedEventArgs(totalRead, length, strUri));
                }
                // The closing event reports length as both done and total, so an unknown size
                // arrives as -1 and -1.
                DownloadProgressChanged(this, new DownloadFileProgressChangedEventArgs(length, length, strUri));
                Debug.Assert(totalRead == length || length == -1);
            } else
            {
                await file.CopyToAsync(toStream, cancellationToken);
            }
        } else
        {
            // ResponseHeadersRead returns once headers arrive, letting the body stream instead of
            // being buffered whole; EnsureSuccessStatusCode throws on a non-success status before
            // anything is written.
            using var response = await this._client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            if (DownloadProgressChanged is not null)
            {
                // A missing Content-Length header becomes -1.
                var length = response.Content.Headers.ContentLength ?? -1;
                using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var buffer = new byte[4096];
                int bytesRead;
                long totalRead = 0;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await toStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalRead += bytesRead;
                    DownloadProgressChanged(this, new DownloadFileProgressChangedEventArgs(totalRead, length, strUri));
                }
                DownloadProgressChanged(this, new DownloadFileProgressChangedEventArgs(length, length, strUri));
                Debug.Assert(totalRead == length || length == -1);
            } else
            {
                await response.Content.CopyToAsync(toStream, cancellationToken);
            }
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void Dispose(bool disposing)
    {
        // The flag turns repeated calls into no-ops; a false disposing, as from the finalizer,
        // skips the client.
        if (this._disposed)
            return;

        if (disposing)
        {
            this._client?.Dispose();
        }

        this._disposed = true;
    }

    ~DownloadHelper()
    {
        Dispose(false);
    }
}
