namespace GC.Services;

public sealed partial class GitCodeRemote
{
    /// <summary>未指定仓库时用 GitCode 预设的仓库。</summary>
    private static string DefaultRepository => SourcePreset.GitCode.HomeUrl;
}
