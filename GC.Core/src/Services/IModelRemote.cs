namespace GC.Services;

/// <summary>更新仓库（远端或本地目录）：读版本清单、列目录、取文件与启动器发布包。</summary>
public interface IModelRemote
{
    string DisplayName { get; }
    /// <summary>对应的预设 id；不是由预设构造的远端没有。</summary>
    string SourceId => "";
    Task<RepoVersion?> GetVersionAsync(CancellationToken ct);
    /// <summary>最近一次读到的清单原文，用于交给 GC-SAVEDOG 复核签名。</summary>
    Task<string?> GetRawVersionTextAsync(CancellationToken ct);
    Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string rootPath, CancellationToken ct);
    Task<byte[]?> DownloadAsync(RepoEntry entry, CancellationToken ct);
    Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct);
}
