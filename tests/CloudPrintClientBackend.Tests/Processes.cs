using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CloudPrintClientBackend.Tests;

/// <summary>
/// A program of this repository run as its own process, the way the README starts it, with its
/// standard output kept line by line.
/// </summary>
public sealed class RunningProgram : IDisposable
{
    public static readonly string RepositoryRoot = FindRoot();
    private static readonly string Configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    public static string BackendDll => Path.Combine(RepositoryRoot, "001_RenrenexCloudPrintClientBackend/src/bin", Configuration, "net10.0/Renrenex.CloudPrint.Client.Backend.dll");
    public static string ServerDll => Path.Combine(RepositoryRoot, "stubs/CloudPrintServer/bin", Configuration, "net10.0/CloudPrintServer.dll");

    private readonly Process _process;
    public ConcurrentQueue<string> Output { get; } = new();
    public ConcurrentQueue<string> Errors { get; } = new();

    public RunningProgram(string dll, IEnumerable<string> args, IDictionary<string, string> environment = null)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(dll);
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) startInfo.Environment[name] = value;
        _process = Process.Start(startInfo);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) Errors.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public int WaitForExit(TimeSpan timeout) => _process.WaitForExit(timeout) ? _process.ExitCode : throw new TimeoutException("Process still running");

    /// <summary>
    /// Takes lines off the output until the wanted one; false when it did not come in time.
    /// </summary>
    public bool WaitForLine(string line, int seconds = 30) => WaitFor(() =>
    {
        while (Output.TryDequeue(out var next))
            if (next == line) return true;
        return false;
    }, seconds);

    /// <summary>
    /// Asks the condition again until it holds; false when it did not hold in time.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task WaitUntilAnswering(string url)
    {
        using var client = new HttpClient();
        for (var i = 0; i < 150; i++)
        {
            try { await client.GetAsync(url); return; }
            catch (HttpRequestException) { await Task.Delay(200); }
        }
        throw new TimeoutException(url + " did not answer");
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }
}

/// <summary>
/// The stand-in cloud print server and one backend pointed at it, started as the README does:
/// the browser stand-in first on PATH, AppDirectory in a folder of its own.
/// </summary>
public sealed class CloudPrintSetup : IAsyncLifetime
{
    public string ServerUrl { get; private set; }
    public RunningProgram Server { get; private set; }
    public HttpClient ServerClient { get; private set; }

    public async Task InitializeAsync()
    {
        ServerUrl = $"http://127.0.0.1:{RunningProgram.FreePort()}";
        Server = new RunningProgram(RunningProgram.ServerDll, new[] { "--urls", ServerUrl });
        await RunningProgram.WaitUntilAnswering(ServerUrl);
        ServerClient = new HttpClient { BaseAddress = new Uri(ServerUrl) };
    }

    /// <summary>
    /// A backend of its own; apiUrl replaces the cloud print API address, withBrowser puts the
    /// browser stand-in on PATH.
    /// </summary>
    public async Task<Backend> StartBackendAsync(string apiUrl = null, bool withBrowser = true, string authUrl = null)
    {
        var url = $"http://127.0.0.1:{RunningProgram.FreePort()}";
        var appDirectory = Directory.CreateTempSubdirectory("cloud-print-app").FullName;
        var path = withBrowser ? Path.Combine(RunningProgram.RepositoryRoot, "stubs/browser") + ":" + Environment.GetEnvironmentVariable("PATH") : "/nonexistent";
        var program = new RunningProgram(RunningProgram.BackendDll,
            new[] { $"--AuthenticationApiUri={authUrl ?? ServerUrl}", $"--CloudPrintApiUrl={apiUrl ?? ServerUrl}", $"--CloudPrintBackendApiUrl={url}" },
            new Dictionary<string, string> { ["PATH"] = path, ["APP_DIR"] = appDirectory });
        await RunningProgram.WaitUntilAnswering(url + "/Success");
        return new Backend(program, new HttpClient { BaseAddress = new Uri(url) }, url, appDirectory);
    }

    public Task DisposeAsync()
    {
        Server?.Dispose();
        return Task.CompletedTask;
    }
}

public sealed record Backend(RunningProgram Program, HttpClient Client, string Url, string AppDirectory) : IDisposable
{
    public void Dispose() => Program.Dispose();
}
