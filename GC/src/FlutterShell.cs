/*
 * Starts the Flutter front end and the in-process HTTP backend it talks to, then keeps both alive
 * until the front end exits. TryRun finds the UI executable and settles on a session token. It
 * either reuses a backend that already proves it holds that token on the default port, or starts
 * one on the first of up to 30 ports that passes the health check. It then launches the UI with
 * the port and token in its environment and blocks until the UI exits. The backend is stopped on
 * every exit path after startup, and also on process exit through `_backend`.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using GC.Services;
using GC.UI.Server;
using Microsoft.AspNetCore.Builder;

namespace GC;

/// <summary>启动 Flutter 前端；macOS 上由 GC-UI.app 显示界面，启动器本身仅后台托管服务。</summary>
internal static class FlutterShell
{
    private const int Port = GcUiContract.DefaultPort;
    private static readonly HttpClient Http = SharedHttpClientFactory.GetDefault();
    /// <summary>
    /// Set only when this process started the backend; stays null when an already-healthy backend
    /// is reused, so StopBackend leaves that one running.
    /// </summary>
    private static WebApplication? _backend;

    public static bool TryRun(string[] args)
    {
        var dir = AppContext.BaseDirectory;
        var ui = FindUi(dir);
        if (ui == null)
            return false;

        MacDock.HideFromDock();
        if (OperatingSystem.IsMacOS())
            Console.WriteLine("[shell] 启动器以 UIElement 运行（不占 Dock，界面由 GC-UI.app 显示）");

        // An inherited token is reused, so a backend started earlier with it can still pass
        // IsHealthy; writing it back lets later reads in this process see the same value.
        var token = Environment.GetEnvironmentVariable("GC_UI_TOKEN");
        if (string.IsNullOrEmpty(token))
            token = GcUiContract.NewSessionToken();
        Environment.SetEnvironmentVariable("GC_UI_TOKEN", token);

        var uiPort = Port;
        // Only the default port is probed here; any healthy backend there is reused and no new one
        // is started.
        if (!IsHealthy(uiPort, token))
        {
            // A non-empty GC_UI_PORT moves the start of the scan; a start of N tries N through
            // N+29.
            var defaultPort = Environment.GetEnvironmentVariable("GC_UI_PORT") is { Length: > 0 }
                ? GcUiContract.PortFromEnvironment()
                : Port;

            for (var candidate = defaultPort; candidate < defaultPort + 30; candidate++)
            {
                var app = TryStartBackend(args, candidate);
                if (app == null)
                    continue;

                // Polls every 250 ms for up to 25 s, about 100 probes, before giving up on this
                // port.
                if (WaitHealthy(candidate, token, TimeSpan.FromSeconds(25)))
                {
                    uiPort = candidate;
                    _backend = app;
                    break;
                }

                // A backend that started but never proved health is stopped before the next port
                // is tried.
                StopBackend(app);
            }

            if (_backend == null)
                return false;
        }

        // 后端已健康：留下健康标记，GC-SAVEDOG 据此确认新版已起来。
        StartupHealth.Mark(AppPaths.Discover().UpdateRoot);

        // The handler reads the static field at exit time, so it does nothing once `_backend` has
        // been cleared.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopBackend(_backend);

        var shell = Start(ui, dir, uiPort, token);
        if (shell == null)
        {
            StopBackend(_backend);
            _backend = null;
            return false;
        }

        // Blocks the launcher for the UI's whole lifetime; the HasExited check covers a UI that
        // quits immediately.
        shell.EnableRaisingEvents = true;
        if (!shell.HasExited)
            shell.WaitForExit();

        StopBackend(_backend);
        _backend = null;
        return true;
    }

    /// <summary>
    /// Always writes to stderr; on macOS it also raises a critical alert through osascript without
    /// waiting for it, and a failed launch is ignored.
    /// </summary>
    public static void ReportMissingUi()
    {
        Console.Error.WriteLine("找不到 Flutter 前端（GC-UI.app / GC-UI.exe）。请使用完整发布包。");
        if (!OperatingSystem.IsMacOS())
            return;

        try
        {
            Process.Start(new ProcessStartInfo("/usr/bin/osascript")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                ArgumentList =
                {
                    "-e",
                    """
                    display alert "找不到 Flutter 前端（GC-UI.app / GC-UI.exe）。请使用完整发布包。" as critical
                    """,
                },
            });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Checks the macOS bundle executable first, then a bare GC-UI.exe on Windows or GC-UI
    /// elsewhere, all inside `dir`; returns null if none exists.
    /// </summary>
    private static string? FindUi(string dir)
    {
        if (OperatingSystem.IsMacOS())
        {
            var embedded = Path.Combine(dir, "GC-UI.app", "Contents", "MacOS", "GC-UI");
            if (File.Exists(embedded))
                return embedded;
        }

        foreach (var exe in OperatingSystem.IsWindows()
                     ? new[] { "GC-UI.exe" }
                     : new[] { "GC-UI" })
        {
            var path = Path.Combine(dir, exe);
            if (File.Exists(path))
                return path;
        }

        return null;
    }

    /// <summary>
    /// Builds the backend and starts it synchronously; any failure is logged and returns null, so
    /// the caller moves on to the next port.
    /// </summary>
    private static WebApplication? TryStartBackend(string[] args, int port)
    {
        try
        {
            var app = BackendServer.Start(args, port);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[shell] 后端启动失败（端口 {port}）: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Null is a no-op, and shutdown is cancelled after 3 s; errors are logged, not thrown, so the
    /// exit handler never sees an exception.
    /// </summary>
    private static void StopBackend(WebApplication? app)
    {
        if (app == null)
            return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            app.StopAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[shell] 关闭后端失败: " + ex.Message);
        }
    }

    private static Process? Start(string fileName, string workingDirectory, int port, string token)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
        };
        // The UI gets its backend port and token only through these variables.
        psi.Environment["GC_UI_PORT"] = port.ToString();
        psi.Environment["GC_UI_TOKEN"] = token;

        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Sets the mode to owner read, write and execute only, which also clears any group
                // and other bits; failures are ignored.
                File.SetUnixFileMode(
                    fileName,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch
            {
                // ignore
            }
        }

        try
        {
            return Process.Start(psi);
        }
        catch (Exception ex)
        {
            // 前端存在却起不来（如不是可执行文件）：按没有前端处理，调用方会停掉后端。
            Console.Error.WriteLine("[shell] 前端启动失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Healthy means a success status plus a `sessionProof` that matches DeriveSessionProof(token),
    /// ignoring case. A refused connection, invalid JSON or a non-string proof all throw and yield
    /// false.
    /// </summary>
    private static bool IsHealthy(int port, string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/api/health");
            request.Headers.TryAddWithoutValidation("X-GC-UI-Token", token);
            using var response = Http.Send(request);
            if (!response.IsSuccessStatusCode)
                return false;
            var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(json);
            var proof = doc.RootElement.TryGetProperty("sessionProof", out var element) ? element.GetString() : null;
            var expected = GcUiContract.DeriveSessionProof(token);
            return string.Equals(proof, expected, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool WaitHealthy(int port, string token, TimeSpan timeout)
    {
        // The deadline uses wall-clock UTC, so the loop ends after at most one probe past the
        // timeout.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (IsHealthy(port, token))
                return true;
            Thread.Sleep(250);
        }

        return false;
    }
}
