/*
 * Builds the download-related services as one module and gives thin entry points to the launcher
 * updater. The factory constructs a DownloadModule, which creates each service once and shares the
 * given paths, settings and model repository among them, while launcher update calls pass straight
 * through to the static LauncherUpdater.
 */
using System.Threading.Tasks;
using GC.Services;

namespace GC.Download;

/// <summary>Download module factory.</summary>
public sealed class DownloadModuleFactory : IDownloadModuleFactory
{
    public IDownloadModule Create(AppPaths paths, SettingsService settings, ModelRepository models) =>
        new DownloadModule(paths, settings, models);

    public bool TryApplyPending(AppPaths paths) => LauncherUpdater.TryApplyPending(paths);
}

/// <summary>Built download services.</summary>
internal sealed class DownloadModule : IDownloadModule
{
    public IDownloadCenter Downloads { get; }
    public IModelSourceClient Sources { get; }
    public IUpdateService Updates { get; }
    public ISourceSelector Selector { get; }
    public ILauncherUpdateService LauncherUpdates { get; }

    public DownloadModule(AppPaths paths, SettingsService settings, ModelRepository models)
    {
        Sources = new ModelSourceClient(paths);
        // The download center gets this same repository, so completed installs notify it of
        // changes.
        Downloads = new DownloadCenter(paths, models);
        Selector = new SourceSelector();
        // The update service's remote is built from the settings' current value at the time the
        // module is constructed.
        Updates = new UpdateService(paths, settings, UpdateService.CreateRemote(settings.Current));
        LauncherUpdates = new LauncherUpdateService();
    }

    /// <summary>
    /// Builds a remote for any given preset on demand, separate from the one the update service
    /// holds.
    /// </summary>
    public IModelRemote CreateRemote(SourcePreset preset) => SourceSelector.CreateRemote(preset);
}

/// <summary>Helper-exe update commands.</summary>
internal sealed class LauncherUpdateService : ILauncherUpdateService
{
    public Task<string?> CheckAsync(IModelRemote remote, System.Threading.CancellationToken ct = default) =>
        LauncherUpdater.CheckAsync(remote, ct);

    public Task<UpdateRunResult> DownloadAsync(AppPaths paths, IModelRemote remote,
        System.IProgress<UpdateProgressInfo>? progress = null, System.Threading.CancellationToken ct = default) =>
        LauncherUpdater.DownloadAsync(paths, remote, progress, ct);

    public bool ScheduleApply(AppPaths paths, string packageName) =>
        LauncherUpdater.ScheduleApply(paths, packageName);

    public bool TryApplyPending(AppPaths paths) => LauncherUpdater.TryApplyPending(paths);
}
