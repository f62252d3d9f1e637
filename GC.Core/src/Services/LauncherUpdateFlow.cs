/*
 * Runs the launcher's self-update after the user asks for it. A static flag blocks a second run
 * while one is active. The flow detaches and hides the main window, closes the other windows, and
 * shows an UpdaterWindow that receives the download's progress. A failed download or a false
 * ScheduleApply shows the message for 2.2 seconds, clears the flag, closes the progress window and
 * puts the main window back, and an exception takes that same restore path. Success closes the
 * progress window and asks the lifetime to shut down with code 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace GC.Services;

/// <summary>
/// 启动器自身的更新编排器：开一个独立进度窗，下载启动器更新→安排应用→重启。
/// 只有用户点了"立即更新"才会进来，不涉及任何自动行为。
/// </summary>
public static class LauncherUpdateFlow
{
    /// <summary>
    /// Cleared on every failure path but left set after a successful shutdown request, so a call
    /// made during shutdown does nothing.
    /// </summary>
    private static bool _running;
    public static bool IsRunning => _running;

    public static async Task RunAsync(AppServices services, string title)
    {
        // A second click while a run is active returns at once instead of opening another progress
        // window.
        if (_running) return;
        _running = true;

        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var mainWindow = desktop?.MainWindow;
        var progressWindow = new Views.UpdaterWindow(title);

        try
        {
            // 先把主窗口从生命周期上摘掉再藏起来（不关：关掉的窗口不能再 Show），
            // 这样这一段里不会顺带把程序关了。失败时再把主窗口还原回来。
            if (desktop is not null)
            {
                desktop.MainWindow = null;   // 摘掉钩子，这样这一段里没有任何东西能把程序关了
            }
            try { mainWindow?.Hide(); } catch { }
            // ToList snapshots the window collection, because closing a window changes it while it
            // is being enumerated. OpenWindows skips the progress window and the hidden main window
            // is left out, so both survive this sweep.
            foreach (var w in OpenWindows().Where(x => x != mainWindow).ToList())
            {
                try { w.Close(); } catch { }
            }

            progressWindow.Show();
            progressWindow.Report(0, "准备更新…");
            // 等一拍让窗口真正进场（刚 Show 还不是 Visible 状态），别让"正在下载"瞬间被顶成
            // "重启中"、看起来像一闪而过。
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

            // Progress<T> posts each report to the synchronization context captured when it is
            // built, if there is one; Value and Stage map straight onto Report.
            var progress = new Progress<UpdateProgressInfo>(p => progressWindow.Report(p.Value, p.Stage));
            var result = await services.LauncherUpdates.DownloadAsync(
                services.Paths, services.Updates.Remote, progress);

            if (result.State == UpdateRunState.Failed)
            {
                // 失败时把主窗口还原——否则留下"什么都没有"的局面，用户以为整个程序没了。
                progressWindow.Report(0, "更新失败", result.Message);
                await Task.Delay(2200);
                _running = false;
                progressWindow.Close();
                RestoreMainWindow(desktop, mainWindow);
                return;
            }

            progressWindow.Report(1, $"v{result.Version} 下载完成，正在重启…");
            // A null package name is passed as an empty string; a false return is handled exactly
            // like a failed download.
            if (!services.LauncherUpdates.ScheduleApply(services.Paths, result.PackageName ?? ""))
            {
                progressWindow.Report(0, "无法安排更新", "请检查安装目录是否可写");
                await Task.Delay(2200);
                _running = false;
                progressWindow.Close();
                RestoreMainWindow(desktop, mainWindow);
                return;
            }

            // 更新已安排好，走正常退出流程。
            await Task.Delay(400);
            progressWindow.Close();
            desktop?.Shutdown(0);
        }
        catch (Exception ex)
        {
            System.Console.Error.WriteLine($"更新流程异常: {ex}");
            _running = false;
            try { progressWindow.Close(); } catch { }
            RestoreMainWindow(desktop, mainWindow);
        }
    }

    /// <summary>
    /// Sets the window back as the lifetime's MainWindow before showing it, which undoes the detach
    /// done at the start. It does nothing when either argument is null, and it logs instead of
    /// throwing so the catch block can call it.
    /// </summary>
    private static void RestoreMainWindow(
        IClassicDesktopStyleApplicationLifetime? desktop, Window? mainWindow)
    {
        if (desktop is null || mainWindow is null) return;
        try
        {
            desktop.MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.Activate();
        }
        catch (Exception ex)
        {
            System.Console.Error.WriteLine($"恢复主窗口失败: {ex.Message}");
        }
    }

    private static IEnumerable<Window> OpenWindows()
    {
        // Yields nothing outside a classic desktop lifetime, and skips every UpdaterWindow, not
        // only the current one.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime d) yield break;
        foreach (var w in d.Windows)
        {
            if (w is not Views.UpdaterWindow) yield return w;
        }
    }
}
