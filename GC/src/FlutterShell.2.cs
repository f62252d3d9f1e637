/*
 * Starts a bundled backend server and a UI executable found beside the app, then keeps the backend
 * running for as long as the UI runs. TryRun finds both binaries and reuses a backend that already
 * answers the health endpoint on the fixed port. Otherwise it starts one and polls until it is
 * healthy, then starts the UI and blocks until the UI exits. The static _backend field is shared
 * by TryRun, WaitHealthy and the ProcessExit handler. It is stopped and cleared after each failure
 * that follows its start, and again after the UI closes.
 */
using System.Diagnostics;
using System.Net.Http;

namespace GC;

/// <summary>
/// Open gui: Flutter UI + 打包好的 GC.UI.Server 后端（不拉外部 dotnet）。
/// </summary>
internal static class FlutterShell
{
    /// <summary>
    /// The backend is started with this port and probed on it, so any server that answers the
    /// health request with success here counts as the backend.
    /// </summary>
    private const int Port = 17890;

    /// <summary>
    /// Each probe times out after 1.5 s, which keeps a hung probe from stalling the polling loop; a
    /// timeout counts as unhealthy.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(1.5),
    };

    /// <summary>
    /// Holds the backend started here, or null when an already healthy one was reused; WaitHealthy
    /// reads it to stop waiting early.
    /// </summary>
    private static Process? _backend;

    public static bool TryRun(string[] args)
    {
        var dir = AppContext.BaseDirectory;
        var backend = FindBackend(dir);
        var ui = FindUi(dir);
        if (backend is null || ui is null)
        {
            return false;
        }

        // When a backend is reused, _backend stays null, so the later Stop calls leave that server
        // running.
        if (!IsHealthy())
        {
            _backend = Start(backend, $"--port {Port}", dir);
            if (_backend is null)
            {
                return false;
            }

            // Each round sleeps 250 ms, so 25 s allows at most about 100 probes before giving up.
            if (!WaitHealthy(TimeSpan.FromSeconds(25)))
            {
                Stop(_backend);
                _backend = null;
                return false;
            }
        }

        // The lambda reads the field only when it fires, so once the normal path has cleared it,
        // the handler does nothing.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop(_backend);

        var shell = Start(ui, null, dir);
        if (shell is null)
        {
            Stop(_backend);
            _backend = null;
            return false;
        }

        // Blocks the calling thread until the UI closes; its exit code is not checked.
        shell.WaitForExit();
        Stop(_backend);
        _backend = null;
        return true;
    }

    private static string? FindBackend(string dir)
    {
        // The platform's native name is tried first, then the other form.
        var candidates = OperatingSystem.IsWindows()
            ? new[] { "GC.UI.Server.exe", "GC.UI.Server" }
            : new[] { "GC.UI.Server", "GC.UI.Server.exe" };
        foreach (var name in candidates)
        {
            var p = Path.Combine(dir, name);
            if (File.Exists(p))
            {
                return p;
            }
        }

        return null;
    }

    private static string? FindUi(string dir)
    {
        if (OperatingSystem.IsMacOS())
        {
            // On macOS the binary inside the app bundle wins; otherwise the plain name beside the
            // app is used.
            var app = Path.Combine(dir, "GC-UI.app", "Contents", "MacOS", "GC-UI");
            if (File.Exists(app))
            {
                return app;
            }
        }

        var names = OperatingSystem.IsWindows()
            ? new[] { "GC-UI.exe" }
            : new[] { "GC-UI" };
        foreach (var name in names)
        {
            var p = Path.Combine(dir, name);
            if (File.Exists(p))
            {
                return p;
            }
        }

        return null;
    }

    /// <param name="arguments">null 表示不传 argv（例如 UI 壳本身）。</param>
    private static Process? Start(string fileName, string? arguments, string workingDirectory)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            if (!string.IsNullOrEmpty(arguments))
            {
                psi.Arguments = arguments;
            }

            if (!OperatingSystem.IsWindows())
            {
                try
                {
                    // Sets the mode to exactly owner read, write and execute, replacing any group
                    // and other bits, so an unpacked binary can run.
                    File.SetUnixFileMode(
                        fileName,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                catch
                {
                    // 已带有执行位时忽略
                }
            }

            return Process.Start(psi);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[shell] 启动失败 {fileName}: {ex.Message}");
            return null;
        }
    }

    private static void Stop(Process? process)
    {
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                // Killing the whole tree also ends any child processes the backend started.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[shell] 关闭后端失败: {ex.Message}");
        }
        finally
        {
            // Disposes even when Kill throws, which is why callers null the field afterwards.
            process.Dispose();
        }
    }

    private static bool IsHealthy()
    {
        try
        {
            // Waits synchronously; a refused connection, a timeout or any other exception returns
            // false.
            using var r = Http.GetAsync($"http://127.0.0.1:{Port}/api/health").GetAwaiter().GetResult();
            return r.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static bool WaitHealthy(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Stops polling as soon as the started backend has exited, instead of waiting out the
            // full timeout.
            if (_backend is { HasExited: true })
            {
                return false;
            }

            if (IsHealthy())
            {
                return true;
            }

            Thread.Sleep(250);
        }

        return false;
    }
}
