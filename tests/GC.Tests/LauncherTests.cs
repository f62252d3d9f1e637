/*
 * Runs the built launcher as a separate process from a copy of the test output folder, with a
 * GC-UI script copied from the repository's stubs folder beside it. Each run writes request lines
 * to the launcher's standard input and checks its output, exit code and startup health marker. The
 * per-test copy lets a test add or remove GC-UI without touching the build output. Some tests also
 * start BackendServer in-process to check token refusal, skipping of a busy port, and reuse of a
 * running backend. BackendTests also uses FreePort.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GC.Services;
using GC.UI.Server;
using Xunit;

// The backend tests share process-wide state (GC_UI_TOKEN, L.I, the Avalonia UI thread, ports).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GC.Tests;

/// <summary>The built launcher started as a user starts it, with the GC-UI stand-in beside it.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// The launcher receives this token, and the expected health proof is derived from it.
    /// </summary>
    private const string Token = "launcher-test-token";
    private readonly string _inst = Directory.CreateTempSubdirectory("gc-launcher-").FullName;

    public LauncherTests()
    {
        DownloadModuleHost.Factory ??= new GC.Download.DownloadModuleFactory();
        // GetFiles copies only top-level files, so the runtimes subfolder is linked instead of
        // copied.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(_inst, Path.GetFileName(file)));
        Directory.CreateSymbolicLink(Path.Combine(_inst, "runtimes"), Path.Combine(AppContext.BaseDirectory, "runtimes"));
    }

    public void Dispose() => Directory.Delete(_inst, true);

    [Fact]
    public void Start_serves_GC_UI_with_the_session_proof_and_ends_with_it()
    {
        // A single health request. The launcher's output must hold a 200 answer carrying the proof
        // derived from Token.
        var (code, output, _) = RunLauncher(withUi: true, FreePort(), "GET /api/health\n");
        Assert.Equal(0, code);
        Assert.Contains("200 {", output);
        Assert.Contains($"\"sessionProof\":\"{GcUiContract.DeriveSessionProof(Token)}\"", output);
        // The health marker GC-SAVEDOG waits for after an update.
        Assert.True(StartupHealth.Read(new AppPaths(_inst).UpdateRoot) is { Ok: true } health
                    && health.Version == LauncherRuntimeInfo.CurrentLauncherVersion);
    }

    [Fact]
    public void Without_GC_UI_it_reports_the_missing_front_end_and_exits_1()
    {
        // With GC-UI deleted, the launcher writes its error to stderr and exits with 1.
        var (code, _, errors) = RunLauncher(withUi: false, FreePort(), "");
        Assert.Equal(1, code);
        Assert.Contains("找不到 Flutter 前端", errors);
    }

    [Fact]
    public void A_port_in_use_is_skipped_and_requests_without_the_token_are_refused()
    {
        var port = FreePort();
        // Holding the chosen port makes the launcher move to the next one, as the printed address
        // with port + 1 shows.
        var busy = new TcpListener(IPAddress.Loopback, port);
        busy.Start();
        try
        {
            var (code, output, _) = RunLauncher(withUi: true, port, "GET /api/health\n");
            Assert.Equal(0, code);
            Assert.Contains($"backend http://127.0.0.1:{port + 1}", output);
        }
        finally { busy.Stop(); }

        // The in-process server takes the token set here. A request with no header and one with a
        // wrong value both get 401, the health route included.
        Environment.SetEnvironmentVariable("GC_UI_TOKEN", Token);
        var paths = new AppPaths(_inst);
        using var app = BackendServer.Start([], port, paths);
        app.StartAsync().GetAwaiter().GetResult();
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, http.GetAsync($"http://127.0.0.1:{port}/api/health").Result.StatusCode);
        http.DefaultRequestHeaders.Add(GcUiContract.TokenHeader, "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, http.GetAsync($"http://127.0.0.1:{port}/api/models").Result.StatusCode);
        app.StopAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void A_healthy_backend_is_reused_only_with_the_proof_for_this_token()
    {
        // A backend on the default port under another token returns a proof that does not match
        // Token, so the launcher must not report that address.
        Environment.SetEnvironmentVariable("GC_UI_TOKEN", "someone-else");
        using (var foreign = StartOnDefaultPort())
        {
            var (_, output, _) = RunLauncher(withUi: true, GcUiContract.DefaultPort, "GET /api/health\n");
            Assert.DoesNotContain($"backend http://127.0.0.1:{GcUiContract.DefaultPort}\n", output);
            foreign.StopAsync().GetAwaiter().GetResult();
        }

        Environment.SetEnvironmentVariable("GC_UI_TOKEN", Token);
        using var ours = StartOnDefaultPort();
        // The launcher is asked for another port, yet it reports the backend already on the
        // default port, whose proof matches Token.
        var (code, reused, _) = RunLauncher(withUi: true, GcUiContract.DefaultPort + 5, "GET /api/models\n");
        Assert.Equal(0, code);
        Assert.Contains($"backend http://127.0.0.1:{GcUiContract.DefaultPort}\n", reused);
        // The reused backend keeps serving after the launcher is gone.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add(GcUiContract.TokenHeader, Token);
        Assert.Equal(HttpStatusCode.OK, http.GetAsync($"http://127.0.0.1:{GcUiContract.DefaultPort}/api/models").Result.StatusCode);
        ours.StopAsync().GetAwaiter().GetResult();
    }

    private Microsoft.AspNetCore.Builder.WebApplication StartOnDefaultPort()
    {
        var app = BackendServer.Start([], GcUiContract.DefaultPort, new AppPaths(_inst));
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private (int Code, string Output, string Errors) RunLauncher(bool withUi, int port, string input)
    {
        var ui = Path.Combine(_inst, "GC-UI");
        // Copying or deleting GC-UI decides which of the launcher's two paths a test takes.
        if (withUi) File.Copy(Path.Combine(RepoRoot(), "stubs", "GC-UI"), ui, overwrite: true);
        else File.Delete(ui);
        var psi = new ProcessStartInfo(Path.Combine(_inst, "GC"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment = { ["GC_UI_PORT"] = port.ToString(), ["GC_UI_TOKEN"] = Token },
        };
        using var process = Process.Start(psi)!;
        process.StandardInput.Write(input);
        // Closing stdin marks the end of the input.
        process.StandardInput.Close();
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the launcher.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Fails the test if the launcher runs longer than 60 seconds.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output, errors.Result);
    }

    internal static string RepoRoot()
    {
        // Walks up from the test binaries to the first folder that holds GC.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "GC.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back and released so that the caller
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
