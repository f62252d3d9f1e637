/*
 * Minimal Avalonia application used by AvaloniaHost. It applies the Fluent theme and sets the
 * desktop lifetime to explicit shutdown with no main window, so the UI thread keeps running even
 * when no model window is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace GC.UI.Server;

internal sealed class HostApp : Application
{
    public override void Initialize()
    {
        // 不加载任何 XAML：这个 App 只用来承载模型窗口。
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // 我们自己创建窗口、没有主窗口，所以改为显式关闭：
        // 关掉某个模型窗口不会让 UI 线程的消息循环退出。
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = null;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
