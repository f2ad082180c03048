/*
 * Test support processes and helpers. PlatformStandIn starts the platform API stub once per
 * collection and blocks until it answers; CountingHandler records every request and lets a test
 * answer some itself; Repo finds the repository root and build configuration used to locate stub
 * binaries; DiscordStandIn runs the Discord client stub, collects its output and writes commands
 * to its input.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Launcher.Tests.Support;

/// <summary>
/// Starts the platform API stand-in once for the tests that talk to it.
/// </summary>
public sealed class PlatformStandIn : IDisposable
{
    private readonly Process _process;

    public PlatformStandIn()
    {
        // FreePort releases its port on return, so the stub can bind it.
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        // The stub is taken from the same build configuration as the tests.
        var dll = Path.Combine(Repo.Root, "stubs", "PlatformApi", "bin", Repo.Configuration, "net10.0", "PlatformApiStandIn.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", BaseUrl },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Output arrives on a thread-pool thread, hence the lock; stderr is read with no handler
        // so the child cannot block on a full pipe.
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (Output) Output.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Up to 100 tries 100 ms apart, about 10 seconds; both a refused connection and a failure
        // status throw HttpRequestException and lead to a retry.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                http.GetAsync(BaseUrl + "/v1/launcher/config").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The platform stand-in did not start.");
    }

    public string BaseUrl { get; }
    public List<string> Output { get; } = [];

    public static int FreePort()
    {
        // Port 0 asks the OS for any free loopback port, and the listener is disposed before the
        // number is used.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}

/// <summary>
/// xUnit creates one PlatformStandIn for all tests in this collection and disposes it after the
/// last one.
/// </summary>
[CollectionDefinition(Name)]
public sealed class PlatformCollection : ICollectionFixture<PlatformStandIn>
{
    public const string Name = "platform";
}

/// <summary>
/// Counts the requests that reach the network and lets a test answer some of them itself.
/// </summary>
public sealed class CountingHandler(Func<HttpRequestMessage, HttpResponseMessage?>? answer = null)
    : DelegatingHandler(new HttpClientHandler())
{
    private int _count;
    public List<string> Requests { get; } = [];
    public int Count => _count;

    /// <summary>
    /// Every request is counted, including those answer handles; a non-null answer skips the
    /// network.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _count);
        // Locked because requests can be sent at the same time.
        lock (Requests) Requests.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
        return answer?.Invoke(request) is { } response ? Task.FromResult(response) : base.SendAsync(request, cancellationToken);
    }
}

public static class Repo
{
    public static string Root { get; } = FindRoot();

    /// <summary>Debug or Release, as the tests themselves were built.</summary>
    public static string Configuration =>
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until it finds the folder holding Launcher.slnx.
        while (!File.Exists(Path.Combine(directory!.FullName, "Launcher.slnx")))
            directory = directory.Parent;
        return directory.FullName;
    }
}

/// <summary>
/// Runs the Discord client stand-in on a socket under the test HOME.
/// </summary>
public sealed class DiscordStandIn : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _output = [];

    public DiscordStandIn(TestHome home)
    {
        var runtime = Directory.CreateDirectory(Path.Combine(home.Root, "run")).FullName;
        // Process-wide, so both the stub child and the presence service under test look in this
        // folder.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(Repo.Root, "stubs", "DiscordClient", "bin", Repo.Configuration, "net10.0", "DiscordClientStandIn.dll") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (_output) _output.Add(e.Data); };
        _process.BeginOutputReadLine();
        // Waits up to 200 × 25 ms, about 5 seconds, for the stub to report that it is listening,
        // and goes on without throwing if it never does.
        for (var i = 0; i < 200 && !Lines.Any(line => line.StartsWith("listening")); i++)
            Thread.Sleep(25);
    }

    public string[] Lines
    {
        get { lock (_output) return _output.ToArray(); }
    }

    public async Task SendJoinAsync(string secret)
    {
        await _process.StandardInput.WriteLineAsync("join " + secret);
        // Flushing sends the line to the stub at once instead of leaving it buffered.
        await _process.StandardInput.FlushAsync();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
