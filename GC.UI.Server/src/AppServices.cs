using GC.Services;

namespace GC.UI.Server;

/// <summary>后端用到的全部服务，按一套路径与设置构建一次。</summary>
public sealed class AppServices
{
    public AppServices(AppPaths paths)
    {
        Paths = paths;
        Settings = new SettingsService(paths);
        if (!string.IsNullOrWhiteSpace(Settings.Current.ModelRootOverride))
            paths.ModelRoot = Settings.Current.ModelRootOverride;
        L.I.Initialize(Settings.Current.Language);
        Memory = new MemoryBudget();
        Memory.ApplyAuto(Settings.Current.MemoryAuto, Settings.Current.MemoryMb);
        Models = new ModelRepository(paths);
        ModelHost = new ModelHost(paths, Settings, Memory);
        DownloadModule = DownloadModuleHost.Factory.Create(paths, Settings, Models);
        Users = new UserService(paths.HomeRoot);
        Avalonia = new AvaloniaHost(this);
    }

    public AppPaths Paths { get; }
    public SettingsService Settings { get; }
    public MemoryBudget Memory { get; }
    public ModelRepository Models { get; }
    public ModelHost ModelHost { get; }
    public IDownloadModule DownloadModule { get; }
    public UserService Users { get; }
    public AvaloniaHost Avalonia { get; }
}
