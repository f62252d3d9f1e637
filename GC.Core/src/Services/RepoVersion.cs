namespace GC.Services;

/// <summary>更新仓库的版本清单（version.json）：启动器发布包与模型列表，外加验签结论。</summary>
public sealed class RepoVersion
{
    public string Generated { get; set; } = "";
    public string Repository { get; set; } = "";
    public string Branch { get; set; } = "";
    /// <summary>模型根目录，缺省为 model。</summary>
    public string ModelDir { get; set; } = "model";
    public RepoLauncher Launcher { get; set; } = new();
    public List<RepoModel> Models { get; set; } = new();

    /// <summary>ManifestLoader 解析后挂上的验签结论（ManifestTrust 的名字）。</summary>
    public string SignatureTrust { get; set; } = "";
    public string? SignatureKeyId { get; set; }
    public string? SignatureError { get; set; }

    public bool IsTrusted => SignatureTrust is nameof(ManifestTrust.Verified) or nameof(ManifestTrust.Skipped);
}

public sealed class RepoLauncher
{
    public string Version { get; set; } = "";
    /// <summary>按 RID（或 default）索引的发布包。</summary>
    public Dictionary<string, RepoPackage> Packages { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class RepoPackage
{
    public string Rid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Dir { get; set; } = "";
    public string Url { get; set; } = "";
    public string AssetName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class RepoModel
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Dir { get; set; } = "";
    public string ManifestSha256 { get; set; } = "";
    public string FilesSha256 { get; set; } = "";
}

/// <summary>仓库目录树里的一项。</summary>
public sealed class RepoEntry
{
    public string Name { get; set; } = "";
    /// <summary>相对仓库根的路径。</summary>
    public string Path { get; set; } = "";
    /// <summary>相对所列目录的路径。</summary>
    public string RelativePath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public string? Sha { get; set; }
    public string? DownloadUrl { get; set; }
}
