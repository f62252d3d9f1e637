namespace GC.Models;

/// <summary>模型下载源：仓库地址、本地目录或 file:// 地址。内置源只能停用。</summary>
public sealed class ModelSource
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Branch { get; set; }
    public bool Enabled { get; set; } = true;
    public bool BuiltIn { get; set; }
}

/// <summary>一次读取源的结果；Error 为空表示成功。</summary>
public sealed class SourceIndex
{
    public string SourceId { get; init; } = "";
    public string Root { get; init; } = "";
    public IReadOnlyList<RemoteModel> Models { get; init; } = Array.Empty<RemoteModel>();
    public bool FromCache { get; init; }
    public string? ResolvedFrom { get; init; }
    public string? Error { get; init; }
}
