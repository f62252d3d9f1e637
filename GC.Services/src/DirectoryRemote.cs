/*
 * Serves a model repository from a local folder through the same interface as a remote one.
 * GetVersionAsync reads the manifest from the root or from model/ and parses and verifies it, then
 * keeps its raw text and declared launcher version. GetRawVersionTextAsync and
 * DownloadPackageAsync rely on those two values, so GetVersionAsync should run first. Package
 * download tries candidate file names, then zips in candidate directories, then the manifest URL
 * as a local file or a public http(s) address. Every repository-relative path passes through
 * SafePath, which keeps it inside the root and refuses reparse points along the way.
 */
using System.IO;
using System.Text.Json;

namespace GC.Services;

/// <summary>
/// 对应设计文档 "同一台电脑验证：路径形态。用一个『本机目录』代替公网 HTTP"。
///
/// 仓库的形态不变（version.json + 目录树 + model/maid/zip），只是载体从 HTTP 换成文件夹。
/// 这意味着把文件夹拷给同事/U 盘/内网共享，对方就有了一个完整的仓库。
/// </summary>
public sealed class DirectoryRemote : IModelRemote
{
    /// <summary>
    /// Used only for package URLs that pass IsAllowedHttpUrl.
    /// </summary>
    private static readonly HttpClient Http = SharedHttpClientFactory.GetLongTimeout();

    private readonly string _root;
    /// <summary>当前清单声明的启动器版本。直接启动器包时，让 GC.App-1.2.0-win-x64.zip 这类发布文件名也能映射到正确目录。</summary>
    private string _launcherVersion;
    /// <summary>
    /// Stays null until GetVersionAsync finds a manifest file, so GetRawVersionTextAsync returns
    /// null before then.
    /// </summary>
    private string? _rawManifest;

    public DirectoryRemote(string root)
    {
        _launcherVersion = "";
        // Normalized to an absolute path so SafePath can compare prefixes; relative roots resolve
        // against the current directory.
        _root = Path.GetFullPath(root);
    }

    public string DisplayName => _root;

    public Task<RepoVersion?> GetVersionAsync(CancellationToken ct)
    {
        var rootManifest = SafePath("version.json");
        var modelNested = SafePath(Path.Combine("model", "version.json"));
        // The root manifest wins; model/version.json is used only when the root one is absent.
        var path = File.Exists(rootManifest) ? rootManifest : modelNested;
        if (!File.Exists(path)) return Task.FromResult<RepoVersion?>(null);
        var json = File.ReadAllText(path);
        _rawManifest = json;
        var result = ManifestLoader.Parse(json, out var verification);
        // An unsigned or invalid manifest is only logged; the parsed result is still returned.
        if (verification.Trust is ManifestTrust.Unsigned or ManifestTrust.Invalid)
            Console.Error.WriteLine($"[directory] 清单验签失败({verification.Trust}): {verification.Error}");
        // Only a non-blank version overwrites the stored one, so a later manifest without one
        // keeps the earlier value.
        if (result is not null && !string.IsNullOrWhiteSpace(result.Launcher.Version))
            _launcherVersion = result.Launcher.Version.Trim();
        return Task.FromResult(result);
    }

    public Task<string?> GetRawVersionTextAsync(CancellationToken ct) => Task.FromResult(_rawManifest);

    public Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string rootPath, CancellationToken ct)
    {
        // A null path defaults to "model"; a missing folder yields an empty list rather than an
        // error.
        var dir = SafePath(rootPath ?? "model");
        var result = new List<RepoEntry>();
        if (!Directory.Exists(dir)) return Task.FromResult<IReadOnlyList<RepoEntry>>(result);
        Walk(dir, dir, 0, result);
        return Task.FromResult<IReadOnlyList<RepoEntry>>(result);
    }

    private void Walk(string dir, string baseDir, int depth, List<RepoEntry> result)
    {
        // The listed folder is depth 0, so entries deeper than nine levels below it are omitted.
        if (depth > 8) return;
        foreach (var sub in Directory.GetDirectories(dir))
        {
            if (IsReparsePoint(sub)) continue;
            var name = Path.GetFileName(sub);
            if (name.StartsWith('.')) continue;
            var rel = Relative(baseDir, sub);
            // Path is relative to the repository root, which DownloadAsync needs; RelativePath is
            // relative to the listed folder. Both use forward slashes, and each directory precedes
            // its contents.
            result.Add(new RepoEntry { Name = name, Path = Relative(_root, sub), RelativePath = rel, IsDirectory = true });
            Walk(sub, baseDir, depth + 1, result);
        }
        foreach (var file in Directory.GetFiles(dir))
        {
            if (IsReparsePoint(file)) continue;
            var name = Path.GetFileName(file);
            if (name.StartsWith('.')) continue;
            result.Add(new RepoEntry { Name = name, Path = Relative(_root, file), RelativePath = Relative(baseDir, file), IsDirectory = false, Size = new FileInfo(file).Length });
        }
    }

    public async Task<byte[]?> DownloadAsync(RepoEntry entry, CancellationToken ct)
        => await File.ReadAllBytesAsync(SafePath(entry.Path), ct);

    public async Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct)
    {
        // Candidates that escape the root are skipped instead of aborting the search.
        foreach (var candidate in LauncherArtifacts.CandidateFiles(package.Rid, package.Dir, package.Path, package.Name, _launcherVersion))
        {
            string fullPath;
            try { fullPath = SafePath(candidate); }
            catch (InvalidOperationException) { continue; }
            if (File.Exists(fullPath)) return await File.ReadAllBytesAsync(fullPath, ct);
        }

        var guess = FindInDist(package);
        if (guess is not null) return await File.ReadAllBytesAsync(guess, ct);

        // 真实 MAID 的 dir 常为 "."，但 url 指向顶层启动器 zip。
        var url = package.Url;
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            var localPath = new Uri(url).LocalPath;
            // The URL is turned back into a root-relative path so it still goes through SafePath;
            // a file outside the root yields "..", and SafePath throws.
            return await File.ReadAllBytesAsync(SafePath(Path.GetRelativePath(_root, localPath)), ct);
        }

        if (Path.IsPathRooted(url))
        {
            // Existence is checked on the raw path first, then the path is confined by SafePath.
            if (File.Exists(url)) return await File.ReadAllBytesAsync(SafePath(Path.GetRelativePath(_root, url)), ct);
            return null;
        }

        // 与 ManifestProtection 拒绝高危主机的动机一致：manifest（可被篡改）声明的包地址若能指向
        // 回环/私网/链路本地，下载"启动器包"就成了对本机或内网的 SSRF 探测。
        // 本地 DirectoryRemote 复用同一策略，保证两种远端的安全语义一致。
        if (IsAllowedHttpUrl(url)) return await Http.GetByteArrayAsync(url, ct);

        // Other schemes and rejected hosts give null.
        return null;
    }

    /// <summary>放行 http/https 且主机为公网地址的 URL（拒绝 localhost / 私网 / 链路本地 / .local 等）。</summary>
    private static bool IsAllowedHttpUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        // IP literals get numeric range checks; names fall through to the label checks below.
        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6) return IsPublicAddress(uri.Host);
        var host = uri.Host;
        if (string.IsNullOrEmpty(host)) return false;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return false;
        if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)) return false;
        // 普通主机名（点分标签）放行，IP 字面量按公网判定
        foreach (var label in host.Split('.'))
        {
            // Each label must be non-empty, must not start or end with '-', and may hold only
            // ASCII letters, digits and '-'. For example, "a..b" fails on its empty label.
            if (label.Length == 0 || label[0] == '-' || label[^1] == '-') return false;
            if (!label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return false;
        }
        return true;
    }

    private static bool IsPublicAddress(string host)
    {
        // A host that does not parse as an address is treated as not public.
        if (!System.Net.IPAddress.TryParse(host, out var ip)) return false;
        if (System.Net.IPAddress.IsLoopback(ip) || System.Net.IPAddress.Any.Equals(ip) || System.Net.IPAddress.IPv6Any.Equals(ip)) return false;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10 || b[0] == 127 || b[0] == 0) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;     // CGNAT
            if (b[0] == 192 && b[1] == 0) return false;                     // TEST-NET 等保留
            if (b[0] == 198 && (b[1] == 18 || b[1] == 19)) return false;    // benchmark
            if (b[0] >= 224) return false;                                  // 组播/保留
        }
        else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast) return false;
            var b = ip.GetAddressBytes();
            if (b[0] == 0xfd || b[0] == 0xfc) return false;                 // ULA
            if (ip.IsIPv4MappedToIPv6) return IsPublicAddress(ip.MapToIPv4().ToString());
        }
        return true;
    }

    private string? FindInDist(RepoPackage package)
    {
        // 启动器 zip 的发布文件名常为 GC.App-<版本>-win-x64.zip，而清单 Wp.dir 可以稳定地为 .
        // 因此这里逐个查看候选目录，并用版本/RID 选择唯一候选。
        foreach (var directory in LauncherArtifacts.CandidateDirs(package.Rid, package.Dir))
        {
            string full;
            try { full = SafePath(directory); }
            catch (InvalidOperationException) { continue; }
            if (Directory.Exists(full))
            {
                // Only zips directly in this folder are considered; an empty folder moves on to
                // the next candidate.
                var zips = Directory.GetFiles(full, "*.zip");
                if (zips.Length == 0) continue;
                // With several zips and no match, the search continues in the next directory.
                foreach (var zip in zips)
                    if (LauncherArtifacts.LooksLikePackage(Path.GetFileName(zip), _launcherVersion, package.Rid))
                        return zip;
                // 只有一个 zip 时即使 rid/版本写法略有不同也沿用旧的回退。
                if (zips.Length == 1) return zips[0];
            }
        }
        return null;
    }

    /// <summary>把仓库相对路径解析到本地绝对路径，并防止越界与经过符号链接。</summary>
    private string SafePath(string relative)
    {
        // Normalizing resolves ".." before the prefix check, so with root C:\repo the input "..\x"
        // becomes C:\x and is rejected. A rooted argument replaces the root in Path.Combine and
        // fails the same check.
        var combined = Path.GetFullPath(Path.Combine(_root, relative));
        if (!combined.Equals(_root, StringComparison.OrdinalIgnoreCase) &&
            !combined.StartsWith(_root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"路径越界: {relative}");

        var rel = Path.GetRelativePath(_root, combined);
        if (rel != "." && rel != "")
        {
            var cursor = _root;
            // Each intermediate path from the root down is checked, so a link in any parent folder
            // is refused, not just one on the final segment.
            foreach (var segment in rel.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == "..") throw new InvalidOperationException($"路径越界: {relative}");
                cursor = Path.Combine(cursor, segment);
                if (IsReparsePoint(cursor)) throw new InvalidOperationException($"路径含符号链接，已拒绝: {relative}");
            }
        }
        return combined;
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            // A path that does not exist counts as no reparse point, so SafePath accepts files
            // that are not present; callers check existence themselves.
            if (!File.Exists(path) && !Directory.Exists(path)) return false;
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            // If the attributes cannot be read, the path is treated as a reparse point, so it is
            // skipped or refused.
            return true;
        }
    }
    /// <summary>
    /// Backslashes become forward slashes, so entries look the same on every platform.
    /// </summary>
    private static string Relative(string baseDir, string file) => Path.GetRelativePath(baseDir, file).Replace('\\', '/');
}
