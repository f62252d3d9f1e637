/*
 * Starts Avalonia once on a dedicated background thread and opens model windows on that thread.
 * EnsureStartedAsync caches a single start task under _gate, so concurrent callers share one
 * startup. StartCore blocks a thread-pool thread until the UI thread signals that setup finished
 * or failed, or until 30 seconds pass. LaunchAsync awaits that start, then runs model loading and
 * window creation on the UI thread. Each window's Closed handler disposes its loaded model and
 * removes the window from the shared _windows list, also under _gate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GC.Models;
using GC.Services;
using GC.Views;

namespace GC.UI.Server;

/// <summary>
/// 管理托管进程内的 Avalonia 图形生命周期。
///
/// Avalonia 的消息循环会阻塞当前线程，所以它独占一根专用的 UI 线程（Windows 上为 STA）。
/// 之后所有图形操作都 <c>InvokeAsync</c> 到那根线程上。
/// </summary>
public sealed class AvaloniaHost
{
    private readonly AppServices _services;
    private readonly object _gate = new();
    private readonly List<PlayerWindow> _windows = new();
    private Task<bool>? _startTask;

    public AvaloniaHost(AppServices services)
    {
        _services = services;
    }

    /// <summary>图形环境是否可用（能起来）。</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>启动失败时的原因，供界面提示。</summary>
    public string? LastError { get; private set; }

    /// <summary>确保 UI 线程已起来。</summary>
    public Task<bool> EnsureStartedAsync()
    {
        // Later calls reuse the first task, so they get its result even when it was false.
        lock (_gate)
            return _startTask ??= Task.Run(StartCore);
    }

    private bool StartCore()
    {
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            try
            {
                // StartWithClassicDesktopLifetime runs the message loop and does not return while
                // it runs, so readiness is signalled from AfterSetup rather than after this call.
                AppBuilder.Configure<HostApp>()
                          .UsePlatformDetect()
                          .AfterSetup(_ => ready.TrySetResult(true))
                          .StartWithClassicDesktopLifetime(Array.Empty<string>());
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // TrySetResult lets whichever of AfterSetup or this catch comes first decide the
                // outcome.
                ready.TrySetResult(false);
            }
        })
        {
            IsBackground = true,
            Name = "gc-ui-avalonia",
        };

        if (OperatingSystem.IsWindows())
        {
            try
            {
                thread.SetApartmentState(ApartmentState.STA);
            }
            catch
            {
                // 已经是 STA（或由系统托管），不影响。
            }
        }

        thread.Start();

        // On timeout IsAvailable stays false.
        if (!ready.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            LastError = "图形环境初始化超时";
            return false;
        }

        IsAvailable = ready.Task.Result;
        return IsAvailable;
    }

    /// <summary>载入模型并弹出窗口，返回启动结果摘要。</summary>
    public async Task<string> LaunchAsync(ModelPackage package)
    {
        if (!await EnsureStartedAsync().ConfigureAwait(false))
            throw new InvalidOperationException(LastError ?? "无法初始化图形环境（当前会话没有桌面？）");

        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            PlayerWindow? window = null;
            LoadedModel? loaded = null;
            try
            {
                // The callback posts a close to the UI thread. It reads window through the
                // closure, so if it fires before the window exists, the null check skips the
                // close.
                loaded = await _services.ModelHost.LoadAsync(package, () => Dispatcher.UIThread.Post(
                    () => { try { window?.Close(); } catch { } }), null);

                window = new PlayerWindow(package, loaded);
                var captured = loaded;
                window.Closed += (_, _) =>
                {
                    try { captured.Dispose(); } catch { }
                    lock (_gate) _windows.Remove(window);
                };
                lock (_gate) _windows.Add(window);
                window.Show();

                return $"已启动模型 {package.Id}";
            }
            catch
            {
                // Disposes a model that no Closed handler owns yet, then rethrows to the caller.
                try { loaded?.Dispose(); } catch { }
                throw;
            }
        });
    }
}
