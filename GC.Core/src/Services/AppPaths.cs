namespace GC.Services;

/// <summary>
/// 运行时目录布局：启动器所在目录即安装目录，数据都在其下的 .GC/。
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string installDirectory)
    {
        InstallDirectory = Path.GetFullPath(installDirectory);
        HomeRoot = Path.Combine(InstallDirectory, ".GC");
        ModelRoot = Path.Combine(HomeRoot, "model");
        UpdateRoot = Path.Combine(HomeRoot, "update");
        CacheRoot = Path.Combine(HomeRoot, "cache");
        DataRoot = Path.Combine(HomeRoot, "data");
        SafedogRoot = Path.Combine(HomeRoot, "safedog");
    }

    /// <summary>安装目录取启动器程序所在目录。</summary>
    public static AppPaths Discover() => new(AppContext.BaseDirectory);

    public string InstallDirectory { get; }
    public string HomeRoot { get; }
    /// <summary>设置里的 ModelRootOverride 可改到别处。</summary>
    public string ModelRoot { get; set; }
    public string UpdateRoot { get; }
    public string CacheRoot { get; }
    public string DataRoot { get; }
    public string SafedogRoot { get; }
    public string SettingsFile => Path.Combine(DataRoot, "settings.json");

    /// <summary>安装目录里有 GC.sln 说明是源码树（开发环境），不做自更新。</summary>
    public bool IsDevelopment => File.Exists(Path.Combine(InstallDirectory, "GC.sln"));

    public void EnsureCreated()
    {
        foreach (var dir in new[] { HomeRoot, ModelRoot, UpdateRoot, CacheRoot, DataRoot })
            Directory.CreateDirectory(dir);
    }

    /// <summary>本版本不在后台复制开发模型，模型目录随时可读。</summary>
    public void WaitForDevelopmentModels() { }
}
