namespace GC.Services;

/// <summary>下载模块的工厂由启动器在启动时注入（见 GC.Download.DownloadModuleFactory）。</summary>
public static class DownloadModuleHost
{
    public static IDownloadModuleFactory Factory { get; set; } = null!;
}
