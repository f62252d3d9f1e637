/*
 * Main registers the download factory and prepares directories. It stops early if a pending update
 * was applied, then runs the Flutter shell, and exits with code 1 when no UI could run.
 */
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
        RuntimeLayout.Ensure(paths);

        if (DownloadModuleHost.Factory.TryApplyPending(paths))
            return;

        if (FlutterShell.TryRun(args))
            return;

        FlutterShell.ReportMissingUi();
        Environment.Exit(1);
    }
}
