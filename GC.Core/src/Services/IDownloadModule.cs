/*
 * Groups the download services into one module, which a factory builds from the app paths,
 * settings and model repository. The types form a chain: ISourceSelector yields a SourcePreset,
 * CreateRemote turns a preset into an IModelRemote, and IUpdateService.UseRemote swaps that remote
 * in for later runs. Launcher updates are split into checking, downloading, scheduling and
 * applying steps, each taking a remote or the app paths.
 */
namespace GC.Services;

public interface IDownloadModule
{
    IDownloadCenter Downloads { get; }
    IModelSourceClient Sources { get; }
    IUpdateService Updates { get; }
    ISourceSelector Selector { get; }
    ILauncherUpdateService LauncherUpdates { get; }
    IModelRemote CreateRemote(SourcePreset preset);
}

public interface IModelSourceClient
{
    Task<Models.SourceIndex> FetchAsync(
        Models.ModelSource source,
        bool force,
        IProgress<string>? log,
        CancellationToken ct);
}

public interface IUpdateService
{
    IModelRemote Remote { get; }
    void UseRemote(IModelRemote remote);
    Task<UpdateResult> RunAsync(
        bool force,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct = default);
}

public interface ISourceSelector
{
    SourcePreset Current { get; }
    IReadOnlyDictionary<string, long> LastLatency { get; }
    Task<SourcePreset> PickFastestAsync(bool force = false, CancellationToken ct = default);
}

public interface IDownloadModuleFactory
{
    IDownloadModule Create(AppPaths paths, SettingsService settings, ModelRepository models);
    /// <summary>
    /// Needs only the paths, so it can be called without first creating a module.
    /// </summary>
    bool TryApplyPending(AppPaths paths);
}

public interface ILauncherUpdateService
{
    Task<string?> CheckAsync(IModelRemote remote, CancellationToken ct = default);
    Task<UpdateRunResult> DownloadAsync(
        AppPaths paths,
        IModelRemote remote,
        IProgress<UpdateProgressInfo>? progress = null,
        CancellationToken ct = default);
    bool ScheduleApply(AppPaths paths, string packageName);
    bool TryApplyPending(AppPaths paths);
}
