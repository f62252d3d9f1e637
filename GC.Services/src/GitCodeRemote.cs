/*
 * Reads a version manifest, a model file tree, single files and launcher packages from one
 * repository through its v5 contents API, over a single shared HttpClient. GetVersionAsync updates
 * the model root, the launcher version and the raw manifest text, and ListTreeAsync,
 * DownloadPackageAsync and GetRawVersionTextAsync read these later, so the manifest read affects
 * their results. ListTreeAsync walks directories recursively, with a small degree of parallelism
 * and with retries, and collects RepoEntry records. DownloadAsync turns those records into bytes
 * through download_url or base64 content. DownloadPackageAsync tries several sources in order and
 * returns the first non-empty download whose SHA-256 matches. Most failures become null plus a
 * line on standard error, so the caller can move to another source.
 */
using System.Text.Json;

namespace GC.Services;

/// <summary>
/// GitCode（gitcode.com，国内）的 IModelRemote 实现，供「Gitee 不通时的灾备下载」使用。
///
/// GitCode 与 Gitee 在 API 上的关系（和 GitHub 不同）恰好与 Gitee 一致：v5 内容接口是
/// 「单文件原始字节 / 目录 JSON 列表」。区别只有两点：
///   1. 根地址不同：https://api.gitcode.com/api/v5/repos/{owner}/{repo}/contents/{path}?ref={branch}
///   2. 认证头是 PRIVATE-TOKEN（本模块暂不需要 token，因为 GC 仓库是公开的）。
/// </summary>
public sealed partial class GitCodeRemote : IModelRemote
{
    // ---------- IModelRemote：本实例的人类可读名 ----------
    public string DisplayName => _displayName;

    private readonly HttpClient _http;
    private readonly string _api;            // https://api.gitcode.com/api/v5/repos/{owner}/{repo}/contents/
    private readonly string _branch;         // main
    private readonly string _versionUrl;
    private readonly string? _fallbackUrl;
    private readonly string _displayName;    // 仓库地址（页面展示来源）
    /// <summary>
    /// GetVersionAsync rewrites this, so ListTreeAsync with a null rootPath lists a different root
    /// depending on whether a manifest declaring modelDir was read first.
    /// </summary>
    private string _modelDir;                // 模型根目录；默认 "model"，可被版本清单 modelDir 覆盖
    /// <summary>
    /// GetVersionAsync and SetLauncherVersion both write this, and the last non-blank value wins;
    /// DownloadPackageAsync and FindZipInDirAsync read it to pick package files.
    /// </summary>
    private string _launcherVersion;         // 版本清单里声明的启动器版本，用来在目录里挑对应的编译产物 zip
    /// <summary>
    /// Only ReadVersionFromAsync sets this, after a manifest parses, has a Generated value and
    /// passes verification; a later failed read leaves the earlier text in place.
    /// </summary>
    private string? _rawManifest;            // 最近一次成功解析的清单原文

    public GitCodeRemote(string? manifestUrl = null, string? repository = null)
    {
        _modelDir = "model";
        _launcherVersion = "";
        // ParseRepository returns a fixed owner, repo and branch when the address is missing,
        // unparsable or has fewer than two path segments.
        var (owner, repo, branch) = ParseRepository(repository);
        _branch = branch;
        _api = $"https://api.gitcode.com/api/v5/repos/{owner}/{repo}/contents/";
        _displayName = string.IsNullOrWhiteSpace(repository) ? DefaultRepository : repository.TrimEnd('/');
        // A two-minute timeout applies to every request made through this client, including tree
        // listings and package downloads.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GC-Updater/1.0");
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");

        // With no explicit manifest URL, version.json is looked for at the repository root first,
        // then under model/; for branch main the first URL ends in
        // "contents/version.json?ref=main".
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            _versionUrl = _api + "version.json?ref=" + _branch;
            _fallbackUrl = _api + "model/version.json?ref=" + _branch;
        }
        else
        {
            _versionUrl = manifestUrl;
            _fallbackUrl = null;                // 显式指定的清单地址不再回退
        }
    }

    /// <summary>从仓库地址解析 owner、repo 与分支</summary>
    private static (string Owner, string Repo, string Branch) ParseRepository(string? url)
    {
        // Example: ".../owner/GC/tree/dev" splits into [owner, GC, tree, dev] and gives ("owner",
        // "GC", "dev"); ".../owner/GC.git" gives repo "GC" and branch "main", because a branch is
        // taken only when the third segment is "tree".
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(url) ? DefaultRepository : url.Trim(), UriKind.Absolute, out var uri))
            return ("example-owner", "GC", "main");
        var segs = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length < 2) return ("example-owner", "GC", "main");
        var owner = segs[0];
        var repo = segs[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? segs[1][..^4] : segs[1];
        var branch = segs.Length >= 4 && segs[2].Equals("tree", StringComparison.OrdinalIgnoreCase) ? segs[3] : "main";
        return (owner, repo, branch);
    }

    // ---------- 版本清单 ----------
    public async Task<RepoVersion?> GetVersionAsync(CancellationToken ct)
    {
        // The fallback is tried only when the primary read returns null, which covers network
        // errors, the 10-second timeout, non-JSON bodies and failed verification alike.
        var version = await ReadVersionFromAsync(_versionUrl, ct).ConfigureAwait(false);
        if (version is null && _fallbackUrl is not null)
            version = await ReadVersionFromAsync(_fallbackUrl, ct).ConfigureAwait(false);

        // 同一份 version.json 里还声明了启动器版本与模型目录。
        // 模型根目录以清单为准；清单没写的话沿用调用方 rootPath/构造时的默认值。
        if (version is not null && !string.IsNullOrWhiteSpace(version.ModelDir))
            _modelDir = version.ModelDir.Trim('/');
        // Only non-blank values overwrite the fields, so a manifest without them keeps whatever an
        // earlier read or SetLauncherVersion stored.
        if (version is not null && !string.IsNullOrWhiteSpace(version.Launcher.Version))
            _launcherVersion = version.Launcher.Version.Trim();
        return version;
    }


    /// <summary>当前这次 GetVersionAsync 拿到的清单文本（自更新要原样写出去）</summary>
    public Task<string?> GetRawVersionTextAsync(CancellationToken ct) => Task.FromResult(_rawManifest);

    /// <summary>清单里没声明版本号时，从 GitHub/Gitee 启动器包里钦定的版本传进去。</summary>
    internal void SetLauncherVersion(string? version)
    {
        // Blank input is ignored; a later GetVersionAsync whose manifest declares a launcher
        // version overwrites this value.
        if (!string.IsNullOrWhiteSpace(version)) _launcherVersion = version.Trim();
    }
    private async Task<RepoVersion?> ReadVersionFromAsync(string url, CancellationToken ct)
    {
        string json;
        try
        {
            // The linked source caps this read at 10 seconds. The filter below lets the caller's
            // own cancellation propagate, while this timeout or the client timeout returns null.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            json = await _http.GetStringAsync(url, timeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException) { return null; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        var trimmed = json.TrimStart();
        // An empty body, an HTML error page or a directory array is rejected here before any JSON
        // parsing.
        if (trimmed.Length == 0 || trimmed[0] != '{') return null;

        try
        {
            // v5 /contents/ 接口对文件返回 {"content":"<base64>", ...}
            using var doc = JsonDocument.Parse(json);
            var text = json;
            // The body is either the manifest itself or a contents-API wrapper. Content is
            // base64-decoded only when an "encoding" property exists. A wrapper without "content"
            // is passed on unchanged.
            if (doc.RootElement.TryGetProperty("encoding", out _))
            {
                if (doc.RootElement.TryGetProperty("content", out var content))
                {
                    var b64 = content.GetString() ?? "";
                    var raw = Convert.FromBase64String(b64);
                    text = System.Text.Encoding.UTF8.GetString(raw);
                }
            }
            // The decoded text must look like a JSON object again before ManifestLoader sees it.
            if (!text.TrimStart().StartsWith("{", StringComparison.Ordinal)) return null;
            var rv = ManifestLoader.Parse(text, out var v);
            if (rv is null) return null;
            // A manifest without a Generated value is treated as no manifest, so the fallback URL
            // still gets a chance.
            if (string.IsNullOrWhiteSpace(rv.Generated)) return null;

            // Only the Invalid trust state is rejected; every other state is accepted.
            if (v.Trust == ManifestTrust.Invalid)
            {
                Console.Error.WriteLine("[gitcode] 清单验签失败: " + v.Error);
                return null;
            }

            if (rv is not null && !string.IsNullOrWhiteSpace(rv.Generated)) _rawManifest = text;
            return rv;
        }
        catch (Exception ex)
        {
            // Bad base64, malformed JSON or anything ManifestLoader throws ends up here and
            // returns null.
            Console.Error.WriteLine($"版本清单解析失败 {url}: {ex.Message}");
            return null;
        }
    }

    // ---------- 递归拉整棵树 ----------
    public async Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string? rootPath, CancellationToken ct)
    {
        // Parallel walkers add entries concurrently, and the bag's order is not deterministic,
        // hence the sort before returning.
        var bag = new System.Collections.Concurrent.ConcurrentBag<RepoEntry>();
        // Surrounding slashes are trimmed, so "/model/" and "model" request the same URL.
        var root = (rootPath ?? _modelDir).Trim('/');
        await WalkParallelAsync(root, "", 0, bag, ct).ConfigureAwait(false);
        // Directories come first and files second, each group sorted ordinally by RelativePath, so
        // the output order is stable across runs.
        return bag
            .OrderBy(e => e.IsDirectory ? 0 : 1)
            .ThenBy(e => e.RelativePath, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// 并行递归列举目录：每个子目录独立请求，并发度 2（够提速，也不容易撞 API 限流）。
    /// </summary>
    private async Task WalkParallelAsync(string repoPath, string relative, int depth,
        System.Collections.Concurrent.ConcurrentBag<RepoEntry> bag, CancellationToken ct)
    {
        // The root is depth 0, so at most nine directory levels are requested; anything deeper is
        // skipped without an error.
        if (depth > 8) return;
        var url = _api + repoPath + "?ref=" + _branch;
        string json;
        try { json = await GetWithRetryAsync(url, ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("列目录失败 " + repoPath + ": " + ex.Message);
            // The exception is rethrown after logging, so one directory that still fails after
            // retries fails the whole ListTreeAsync.
            throw;
        }
        // An object response, such as one for a file path, adds no entries.
        if (!json.TrimStart().StartsWith("[", StringComparison.Ordinal)) return;

        var dirs = new List<(string repoPath, string relative)>();
        using (var doc = JsonDocument.Parse(json))
        {
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                var name = Str(item, "name");
                // This filter applies to files as well as directories, so a file named "bin" or
                // ".env" is also left out.
                if (string.IsNullOrEmpty(name) || name.StartsWith('.') || IsIgnoredDir(name)) continue;
                var path = Str(item, "path");
                if (string.IsNullOrWhiteSpace(path)) path = repoPath + "/" + name;
                var isDir = Str(item, "type") == "dir";
                // RelativePath is relative to the walk root; for root "model", the entry "a"
                // inside "model/x" gets "x/a".
                var rel = relative.Length == 0 ? name : relative + "/" + name;

                bag.Add(new RepoEntry
                {
                    Name = name,
                    Path = path,
                    RelativePath = rel,
                    IsDirectory = isDir,
                    DownloadUrl = NullableStr(item, "download_url"),
                    Sha = NullableStr(item, "sha"),
                    Size = Num(item, "size"),
                });
                // Subdirectories are only collected here and walked after the JSON document is
                // disposed.
                if (isDir) dirs.Add((path, rel));
            }
        }

        if (dirs.Count == 0) return;
        // Each call creates its own gate, so at most two children of one directory are walked at a
        // time, while walks on different levels hold separate gates.
        using var gate = new SemaphoreSlim(2);
        await Task.WhenAll(dirs.Select(async d =>
        {
            // WaitAsync throws on cancellation before acquiring the gate, so the finally block
            // releases only a slot that was actually taken.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { await WalkParallelAsync(d.repoPath, d.relative, depth + 1, bag, ct).ConfigureAwait(false); }
            finally { gate.Release(); }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Sequential depth-first listing into a plain list, without retries and without the
    /// ignored-name filter; any HTTP error propagates directly.
    /// </summary>
    private async Task WalkAsync(string repoPath, string relative, int depth, List<RepoEntry> result, CancellationToken ct)
    {
        if (depth > 8) return;
        var url = _api + repoPath + "?ref=" + _branch;
        var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
        if (!json.TrimStart().StartsWith("[", StringComparison.Ordinal)) return;
        using var doc = JsonDocument.Parse(json);
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            var name = Str(item, "name");
            if (string.IsNullOrEmpty(name) || name.StartsWith('.')) continue;
            var isDir = Str(item, "type") == "dir";
            var path = Str(item, "path");
            if (string.IsNullOrWhiteSpace(path)) path = repoPath + "/" + name;
            var rel = relative.Length == 0 ? name : relative + "/" + name;
            result.Add(new RepoEntry
            {
                Name = name,
                Path = path,
                RelativePath = rel,
                IsDirectory = isDir,
                DownloadUrl = NullableStr(item, "download_url"),
                Sha = NullableStr(item, "sha"),
                Size = Num(item, "size"),
            });
            if (isDir) await WalkAsync(path, rel, depth + 1, result, ct).ConfigureAwait(false);
        }
    }

    private static bool IsIgnoredDir(string name) => name switch
    {
        "src" or "bin" or "obj" or "node_modules" or ".git" or ".vs" => true,
        _ => false,
    };


    /// <summary>
    /// 取一次远端内容，失败重试：
    /// 1）Gitee/GitCode 在公开 API 上有限流，大量目录并行时会出现 429 或 5xx；
    /// 2）重试不能省，否则那个目录连同下面的子目录、子子目录里的所有文件都会一起消失。
    /// 只重试「值得一试」的错误（限流 / 5xx / 没有状态码的网络错误），其它状态码直接抛出。
    /// </summary>
    private async Task<string> GetWithRetryAsync(string url, CancellationToken ct, int maxAttempts = 3)
    {
        // With the default of 3 attempts, the waits are 400 ms after the first failure and 1600 ms
        // after the second. A third failure, or a non-retryable status such as 404, propagates.
        // Cancellation during a wait throws.
        int attempt = 1;
        while (true)
        {
            try
            {
                return await _http.GetStringAsync(url, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (attempt < maxAttempts &&
                (ex.StatusCode is null ||
                 ex.StatusCode is System.Net.HttpStatusCode.TooManyRequests ||
                 (ex.StatusCode is { } sc && (int)sc >= 500)))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt * attempt), ct).ConfigureAwait(false);
                attempt++;
            }
        }
    }
    // ---------- 下载 ----------
    public async Task<byte[]> DownloadAsync(RepoEntry entry, CancellationToken ct)
    {
        // A download_url is preferred; otherwise the file is fetched through the contents API and
        // its base64 content is decoded.
        if (!string.IsNullOrWhiteSpace(entry.DownloadUrl))
            return await _http.GetByteArrayAsync(entry.DownloadUrl, ct).ConfigureAwait(false);

        var url = _api + entry.Path.Trim('/') + "?ref=" + _branch;
        var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        // A response without "content", such as a directory listing, throws instead of returning
        // empty bytes.
        if (!doc.RootElement.TryGetProperty("content", out var content))
            throw new InvalidOperationException("远端文件没有内容: " + entry.Path);
        var b64 = content.GetString() ?? "";
        return Convert.FromBase64String(b64);
    }

    /// <summary>离线包（release.uri / release.gitpath）获取；所有渠道都不通则返回 null。</summary>
    public async Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct)
    {
        // 1) 发布清单里直接写了完整 URL（有可能指向 Release 附件）
        var fromUrl = await TryFetchAsync(package.Url, package.Sha256, ct).ConfigureAwait(false);
        // A null or failed direct URL falls through to the candidate file paths.
        if (fromUrl is not null) return fromUrl;

        // 2) 按候选文件路径逐个解析直链并下载
        foreach (var rel in LauncherArtifacts.CandidateFiles(package.Rid, package.Dir, package.Path, package.Name, _launcherVersion))
        {
            // A null URL from a failed lookup makes TryFetchAsync return null, and the loop moves
            // to the next candidate.
            var fileUrl = await ResolveFileUrlAsync(rel, ct).ConfigureAwait(false);
            var bytes = await TryFetchAsync(fileUrl, package.Sha256, ct).ConfigureAwait(false);
            if (bytes is not null) return bytes;
        }

        // 3) 兜底：按候选目录列举「目录里的 .zip」条目
        foreach (var dir in LauncherArtifacts.CandidateDirs(package.Rid, package.Dir))
        {
            // Each candidate directory costs one listing request plus one lookup for the chosen
            // zip.
            var fileUrl = await FindZipInDirAsync(dir, package, ct).ConfigureAwait(false);
            var bytes = await TryFetchAsync(fileUrl, package.Sha256, ct).ConfigureAwait(false);
            if (bytes is not null) return bytes;
        }

        Console.Error.WriteLine("[gitcode] 找不到可用的启动器包（Release 附件与 dist 目录都没对上）");
        return null;
    }

    /// <summary>下载并校验一个启动器包；校验失败返回 null（上层据此换下一个候选）。</summary>
    private async Task<byte[]?> TryFetchAsync(string? url, string? sha256, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        byte[] bytes;
        try { bytes = await _http.GetByteArrayAsync(url, ct).ConfigureAwait(false); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Console.Error.WriteLine($"[gitcode] 下载失败 {Short(url)}: {ex.Message}");
            return null;
        }
        // An empty body is never accepted, even when no checksum is given.
        if (bytes.Length == 0) return null;
        // The computed hash is lowercase hex and the expected value is trimmed and compared
        // case-insensitively; without a checksum any non-empty download is accepted.
        if (!string.IsNullOrWhiteSpace(sha256) &&
            !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(),
                           sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine($"[gitcode] 包校验不符，换下一个来源: {Short(url)}");
            return null;
        }
        Console.WriteLine("[gitcode] 启动器包来源: " + Short(url));
        return bytes;
    }

    /// <summary>
    /// URLs of up to 96 characters stay unchanged; a 120-character URL becomes its first 60
    /// characters, an ellipsis and its last 24, which is 85 characters.
    /// </summary>
    private static string Short(string url) => url.Length <= 96 ? url : url[..60] + "…" + url[^24..];

    /// <summary>用 contents 接口解析文件直链（Gitee/GitCode 的 download_url 通常就是可直接访问的 raw 链接）</summary>
    private async Task<string?> ResolveFileUrlAsync(string path, CancellationToken ct)
    {
        try
        {
            var url = _api + path.Trim('/') + "?ref=" + _branch;
            var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
            // A directory path returns an array and yields null here; an object typed "dir" is
            // also rejected below.
            if (!json.TrimStart().StartsWith("{", StringComparison.Ordinal)) return null;
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("type", out var t) && string.Equals(t.GetString(), "dir", StringComparison.OrdinalIgnoreCase))
                return null;
            return doc.RootElement.TryGetProperty("download_url", out var dl) ? dl.GetString() : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>目录里挑一个启动器包 .zip（版本匹配的编译产物 > 唯一一个）</summary>
    private async Task<string?> FindZipInDirAsync(string dir, RepoPackage package, CancellationToken ct)
    {
        try
        {
            var url = _api + dir.Trim('/') + "?ref=" + _branch;
            var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
            if (!json.TrimStart().StartsWith("[", StringComparison.Ordinal)) return null;
            var zips = new List<(string path, string name)>();
            using (var doc = JsonDocument.Parse(json))
            {
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    // Only file entries whose names end in ".zip" count; the path is built from
                    // the directory when the listing omits it.
                    if (Str(item, "type") != "file") continue;
                    var n = Str(item, "name");
                    if (!n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                    var p = Str(item, "path");
                    zips.Add((p.Length > 0 ? p : dir + "/" + n, n));
                }
            }
            if (zips.Count == 0) return null;
            var version = _launcherVersion;
            // The first zip matching the version and RID wins. Without a match, a lone zip is
            // used, and several non-matching zips give null rather than a guess.
            var idx = zips.FindIndex(z => LauncherArtifacts.LooksLikePackage(z.name, version, package.Rid));
            if (idx < 0)
            {
                if (zips.Count == 1) idx = 0; else return null;
            }
            Console.WriteLine($"[gitcode] 在 {dir} 找到编译产物: {zips[idx].name}");
            // The chosen path goes through the contents API again to get its download_url.
            return await ResolveFileUrlAsync(zips[idx].path, ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    // ---------- 小工具：从 JsonElement 安全取值 ----------
    private static string Str(JsonElement item, string name) =>
        item.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>
    /// Unlike Str, a missing or non-string property gives null instead of an empty string.
    /// </summary>
    private static string? NullableStr(JsonElement item, string name) =>
        item.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// A missing property, a non-number or a value outside the Int64 range gives 0.
    /// </summary>
    private static long Num(JsonElement item, string name) =>
        item.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n) ? n : 0L;
}
