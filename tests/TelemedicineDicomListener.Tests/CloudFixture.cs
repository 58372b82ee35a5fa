/*
 * Shared xUnit collection fixture. The static constructor points XDG_DATA_HOME at a fresh
 * temporary folder and runs Program.Initialize once per test run. Each instance launches the
 * CloudStandIn DLL with dotnet at the configured portal URL and blocks until its
 * application-settings route answers with success. Tests use Http for admin routes, SignInAsync to
 * get a token through ApiService, WaitFor to poll while pumping WinForms messages, and OnUiThread
 * to run form code on one long-lived STA thread. Dispose kills the child process, and the assembly
 * attribute runs tests one at a time because they share Settings.Default, the database and the
 * server.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelemedicineDicomListener.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelemedicineDicomListener.Tests;

/// <summary>
/// Starts the cloud stand-in (stubs/CloudStandIn) at the address the program's configuration names, and
/// the program's own start-up (data folders in a temporary home, logging, cloud addresses, database).
/// </summary>
public sealed class CloudFixture : IDisposable
{
    public const string Email = "doctor@example.test";
    public const string Password = "Passw0rd!";
    public static readonly Guid UserId = Guid.Parse("5f0c2a9e-1b7d-4c1e-9a51-000000000001");

    /// <summary>
    /// Computed once at type load by walking up from the test binaries' folder; every seed, stub
    /// and build-output path in the tests is built from it.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    private readonly Process _process;

    /// <summary>
    /// A fresh folder per fixture instance, handed to the child process with --data.
    /// </summary>
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Relative routes such as admin/requests are resolved against Portal_Url by the usual Uri
    /// rules.
    /// </summary>
    public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri(ClientConfiguration.Portal_Url) };

    /// <summary>
    /// Setting XDG_DATA_HOME before Program.Initialize makes the program's data folders land in a
    /// home that is unique to this run.
    /// </summary>
    static CloudFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "listener-home-" + Guid.NewGuid().ToString("N")));
        Program.Initialize();
    }

    public CloudFixture()
    {
        var dll = Path.Combine(RepoRoot, "stubs", "CloudStandIn", "bin", "Debug", "net10.0", "CloudStandIn.dll");
        var url = ClientConfiguration.Portal_Url.TrimEnd('/');
        // Output is redirected and drained by the empty handlers below so the child never blocks
        // writing to a full pipe.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url} --data \"{DataDirectory}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Readiness loop: a refused connection surfaces from .Result as AggregateException and is
        // swallowed while the 60-second deadline holds; after that the filter is false and the
        // exception escapes the constructor.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                if (Http.GetAsync("api/v2/applicationsettings?applicationType=LightClient").Result.IsSuccessStatusCode)
                    break;
            }
            catch (AggregateException) when (DateTime.UtcNow < until)
            {
            }
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Only builds the path into the seed dicom folder; FileInfo does not check that the file
    /// exists.
    /// </summary>
    public static FileInfo SeedFile(string name) => new(Path.Combine(RepoRoot, "stubs", "CloudStandIn", "seed", "dicom", name));

    public static string Sha256(FileInfo file)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = file.OpenRead();
        // Uppercase hex with the separators removed, e.g. bytes 0xAB,0x01 give "AB-01" and then
        // "AB01".
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// Fails the test unless the fixture account obtains a token.
    /// </summary>
    public async Task SignInAsync() => Assert.True((await ApiService.UpdateToken(Email, Password)).Success);

    public string Get(string route) => Http.GetStringAsync(route).Result;

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-success status, so a failed admin toggle stops the
    /// test at once.
    /// </summary>
    public void Put(string route, string json = "") => Http.PutAsync(route, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    /// <summary>Polls the condition for up to the given seconds, pumping the UI message loop.</summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                return false;
            // DoEvents runs handlers and awaited continuations queued to this thread's message
            // loop; without it, a condition that waits on UI work would never turn true when
            // polled on the UI thread. With seconds=10 the check repeats about every 100 ms and
            // false returns once the deadline has passed.
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// Static initializer: the UI thread starts the first time the type is touched and, being a
    /// background thread, ends with the process.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// Mono posts every WinForms await continuation to the thread that made the first control, so all
    /// form work runs on one thread that lives as long as the test run.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // Installed on this thread so that awaits inside form code resume here rather than on
            // the thread pool.
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            // Blocks until work arrives and runs the actions one at a time, in the order they were
            // added.
            foreach (var action in work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };
        // The apartment state must be set before Start; WinForms controls need STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void OnUiThread(Action body)
    {
        // Bridges back to the caller: the body's exception is captured and rethrown unwrapped by
        // GetResult, so assertion failures keep their type. Calling this from the UI thread itself
        // would deadlock, because the queued action waits behind the current one.
        var done = new TaskCompletionSource<bool>();
        UiWork.Add(() =>
        {
            try { body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    public static int FreePort()
    {
        // Port 0 asks the OS for any free port; the listener is stopped so the port can be bound
        // again by the code under test.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up until the solution file appears; if it is never found, Parent becomes null and
        // the loop throws.
        while (!File.Exists(Path.Combine(dir.FullName, "TelemedicineDicomListener.slnx")))
            dir = dir.Parent;
        return dir.FullName;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored so the Dispose below still runs.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>
/// All tests marked [Collection("cloud")] share one CloudFixture, so the child process starts once
/// for all of them.
/// </summary>
[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudFixture>
{
}
