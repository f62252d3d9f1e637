namespace GC.Services;

/// <summary>
/// 内置的更新源预设。主机与仓库为占位值：真实发布地址不在本仓库里。
/// </summary>
public sealed class SourcePreset
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>gitea、github 或 gitcode，见 SourceSelector.CreateRemote。</summary>
    public string Kind { get; init; } = "";
    public string ApiBase { get; init; } = "";
    public string HomeUrl { get; init; } = "";
    public string Owner { get; init; } = "example-owner";
    public string Repo { get; init; } = "GC";
    public string Branch { get; init; } = "main";
    private string RawBase { get; init; } = "";

    /// <summary>仓库里某个文件的原始内容地址。</summary>
    public string RawUrl(string path) => $"{RawBase}/{path.TrimStart('/')}";

    public static readonly SourcePreset Xhmcl = new()
    {
        Id = "xhmcl", Name = "Xhmcl", Kind = "gitea",
        ApiBase = "https://git.example.com/api/v1",
        HomeUrl = "https://git.example.com/example-owner/GC",
        RawBase = "https://git.example.com/example-owner/GC/raw/branch/main",
    };

    public static readonly SourcePreset GitHub = new()
    {
        Id = "github", Name = "GitHub", Kind = "github",
        ApiBase = "https://api.github.com",
        HomeUrl = "https://github.com/example-owner/GC",
        RawBase = "https://raw.githubusercontent.com/example-owner/GC/main",
    };

    public static readonly SourcePreset GitCode = new()
    {
        Id = "gitcode", Name = "GitCode", Kind = "gitcode",
        ApiBase = "https://api.gitcode.com/api/v5",
        HomeUrl = "https://gitcode.com/example-owner/GC",
        RawBase = "https://gitcode.com/example-owner/GC/raw/main",
    };

    public static readonly SourcePreset[] All = { Xhmcl, GitHub, GitCode };

    public static SourcePreset? Find(string? id)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>按地址的主机或名字认出预设；认不出（如本地目录）时归到第一个预设。</summary>
    public static SourcePreset Detect(string? urlOrName)
    {
        var text = (urlOrName ?? "").Trim();
        var host = Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.Host : null;
        return All.FirstOrDefault(p => string.Equals(p.Name, text, StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(p.Id, text, StringComparison.OrdinalIgnoreCase)
                                       || (host is { Length: > 0 } && host == new Uri(p.HomeUrl).Host))
               ?? All[0];
    }
}
