using GC.Models;

namespace GC.Services;

/// <summary>用户设置，存于 .GC/data/settings.json。</summary>
public sealed class AppSettings
{
    /// <summary>auto、zh-CN 或 en，见 L.Resolve。</summary>
    public string Language { get; set; } = "auto";
    public string Theme { get; set; } = "dark";
    public string AccentColor { get; set; } = "#4A90D9";
    public int RenderFps { get; set; } = 60;
    public int MemoryMb { get; set; } = 2048;
    public bool MemoryAuto { get; set; } = true;
    public bool AutoUpdateOnStartup { get; set; } = true;
    public bool RequireSignedManifest { get; set; } = true;
    /// <summary>更新仓库地址或预设名；空则用第一个预设。</summary>
    public string UpdateRepository { get; set; } = "";
    /// <summary>本地更新仓库目录；设了且存在时代替远端仓库。</summary>
    public string UpdateLocalRoot { get; set; } = "";
    public string ModelRootOverride { get; set; } = "";
    public string LastUpdateCheck { get; set; } = "";
    public Dictionary<string, string> InstalledModelVersions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ModelSource> Sources { get; set; } = new();
}

public sealed class SettingsService
{
    private readonly string _file;

    public SettingsService(AppPaths paths)
    {
        _file = paths.SettingsFile;
        Current = Json.Read<AppSettings>(_file) ?? new AppSettings();
        // 内置预设总在源列表里；用户停用的保持停用。
        foreach (var preset in SourcePreset.All)
        {
            if (Current.Sources.Any(s => s.Id == preset.Id)) continue;
            Current.Sources.Add(new ModelSource { Id = preset.Id, Name = preset.Name, Url = preset.HomeUrl, Branch = preset.Branch, BuiltIn = true });
        }
    }

    public AppSettings Current { get; }

    public void Save() => Json.Write(_file, Current);
}
