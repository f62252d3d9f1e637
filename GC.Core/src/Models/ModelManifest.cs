namespace GC.Models;

/// <summary>模型清单 <c>&lt;id&gt;/&lt;id&gt;.json</c>。</summary>
public sealed class ModelManifest
{
    public string Id { get; set; } = "";
    /// <summary>按语言的名称，如 { "zh-CN": "…", "en": "…" }。</summary>
    public Dictionary<string, string>? Name { get; set; }
    public string Version { get; set; } = "";
    public string? Description { get; set; }
    public string? Author { get; set; }
    public List<string>? Tags { get; set; }
    /// <summary>模型契约版本，见 ModelHost.SupportedApiVersion。</summary>
    public int ApiVersion { get; set; } = 1;
    public string? MinAppVersion { get; set; }
    /// <summary>IModelFactory 实现的完整类型名；缺省时取程序集里第一个实现。</summary>
    public string? Type { get; set; }
    public ModelChrome? Chrome { get; set; }
}

/// <summary>模型窗口外壳的颜色（#RRGGBB）。</summary>
public sealed class ModelChrome
{
    public string? TitleBar { get; set; }
    public string? TitleBorder { get; set; }
    public string? TitleText { get; set; }
    public string? Button { get; set; }
    public string? Frame { get; set; }
}
