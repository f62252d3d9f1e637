/*
 * Registers the download factory and creates the app directories, then tries start paths in order.
 * Applying a pending update ends the run; a completed Flutter shell session ends it too. Otherwise
 * the Avalonia desktop UI starts.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using GC;
using GC.Download;
using GC.Services;

namespace GC;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        DownloadModuleHost.Factory = new DownloadModuleFactory();
        var paths = AppPaths.Discover();
        paths.EnsureCreated();

        if (DownloadModuleHost.Factory.TryApplyPending(paths))
        {
            return;
        }

        if (FlutterShell.TryRun(args))
        {
            return;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
