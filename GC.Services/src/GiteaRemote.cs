/*
 * Reads a Gitea repository's version manifest and its release list, merges them into one
 * RepoVersion, walks the repository contents API to list files, and downloads files and launcher
 * packages. GetVersionAsync calls the manifest reader first, which stores the accepted manifest
 * text in _rawManifest for GetRawVersionTextAsync, then the releases reader. The release supplies
 * the launcher version and asset URLs, while the manifest supplies hashes and sizes.
 * DownloadPackageAsync tries the release URL and then raw-file paths from LauncherArtifacts,
 * keeping the first non-empty download whose SHA-256 matches when a hash is declared.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace GC.Services;

/// <summary>
/// 任一 Gitea 预设：读仓库/Release，下载仓库文件与启动器包，并按清单校验包哈希。
/// </summary>
public sealed class GiteaRemote : IModelRemote
{
    /// <summary>
    /// Short-timeout client shared by all instances for the manifest, release and contents API
    /// calls.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>整个文件或启动器包的下载用长超时的客户端：20 秒只够 API 调用。</summary>
    private static readonly HttpClient DownloadHttp = SharedHttpClientFactory.GetLongTimeout();
    private readonly SourcePreset _preset;
    /// <summary>
    /// Text of the manifest that last parsed successfully; it stays null until GetVersionAsync
    /// finds one, so GetRawVersionTextAsync returns null before then.
    /// </summary>
    private string? _rawManifest;

    private static HttpClient CreateHttp()
    {
        HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GC-Updater/1.0");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    public GiteaRemote(SourcePreset preset)
    {
        _preset = preset;
        DisplayName = preset.Name;
    }

    public string DisplayName { get; }
    public string SourceId => _preset.Id;

    private string RepoApi => $"{_preset.ApiBase}/repos/{_preset.Owner}/{_preset.Repo}";

    /// <summary>
    /// Both sources are fetched one after the other, whatever the first returns. When a release
    /// exists, its launcher version and packages replace the manifest's. For each matching platform
    /// key, the manifest's Sha256 and any positive Size override the release asset's values, so
    /// downloads are checked against the manifest. Manifest packages with no matching release asset
    /// stay in the result unchanged.
    /// </summary>
    public async Task<RepoVersion?> GetVersionAsync(CancellationToken ct)
    {
        RepoVersion? fromRepo = await TryGetVersionFromRepoAsync(ct);
        RepoVersion? fromRelease = await TryGetVersionFromReleasesAsync(ct);
        // Without a manifest, start from a bare RepoVersion holding only the preset's home URL and
        // branch.
        RepoVersion result = fromRepo ?? new RepoVersion
        {
            Repository = _preset.HomeUrl,
            Branch = _preset.Branch
        };

        if (fromRelease is not null)
        {
            result.Launcher.Version = fromRelease.Launcher.Version;
            foreach (KeyValuePair<string, RepoPackage> item in fromRelease.Launcher.Packages)
            {
                // Example: the release gives win-x64 with Size 31000000 and no hash, and the
                // manifest gives win-x64 with a Sha256 and Size 0. The merged package keeps the
                // release URL and size 31000000 and takes the manifest hash.
                if (fromRepo is not null && fromRepo.Launcher.Packages.TryGetValue(item.Key, out RepoPackage? manifested) &&
                    !string.IsNullOrWhiteSpace(manifested?.Sha256))
                {
                    item.Value.Sha256 = manifested.Sha256;
                    if (manifested.Size > 0)
                    {
                        item.Value.Size = manifested.Size;
                    }
                }
                result.Launcher.Packages[item.Key] = item.Value;
            }

            return result;
        }

        // With no release, the launcher fields are cleared so that no manifest-declared package is
        // offered. Null is returned when there are also no models to offer.
        Console.WriteLine($"[gitea] {_preset.Name}: Release 为空（模型清单仍可用）");
        result.Launcher.Version = "";
        result.Launcher.Packages.Clear();
        return result.Models.Count > 0 ? result : null;
    }

    public Task<string?> GetRawVersionTextAsync(CancellationToken ct)
        => Task.FromResult(_rawManifest);

    /// <summary>
    /// Tries version.json at the repository root, then model/version.json, and returns the first
    /// one that parses. Bodies that do not start with '{' after leading whitespace are skipped. A
    /// rejected signature is only logged, so whether that manifest is still used depends on Parse
    /// returning a value. Exceptions are logged and the next path is tried.
    /// </summary>
    private async Task<RepoVersion?> TryGetVersionFromRepoAsync(CancellationToken ct)
    {
        foreach (string url in new[] { _preset.RawUrl("version.json"), _preset.RawUrl("model/version.json") })
        {
            try
            {
                string body = await Http.GetStringAsync(url, ct);
                if (!body.TrimStart().StartsWith('{'))
                {
                    continue;
                }
                ManifestVerification verification;
                RepoVersion? parsed = ManifestLoader.Parse(body, out verification);
                if (verification.IsRejected)
                {
                    await Console.Error.WriteLineAsync($"[gitea] 清单验签失败: {verification.Error}");
                }
                if (parsed is not null)
                {
                    _rawManifest = body;
                    return parsed;
                }
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"[gitea] version.json 读取失败 {url}: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// Picks the highest-versioned non-draft release whose tag normalizes to a non-blank version,
    /// then maps its .zip assets to platform ids. It returns null in four cases: the response is
    /// not an array, no release qualifies, no asset maps to a platform, or an exception occurs.
    /// Callers treat each of these as having no release.
    /// </summary>
    private async Task<RepoVersion?> TryGetVersionFromReleasesAsync(CancellationToken ct)
    {
        string apiUrl = $"{RepoApi}/releases";
        try
        {
            string json = await Http.GetStringAsync(apiUrl, ct);
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            List<(string Version, JsonElement Item)> candidates = [];
            foreach (JsonElement item in doc.RootElement.EnumerateArray())
            {
                if (item.TryGetProperty("draft", out JsonElement draft) && draft.ValueKind == JsonValueKind.True)
                {
                    continue;
                }
                string tagName = item.TryGetProperty("tag_name", out JsonElement tag) ? tag.GetString() ?? "" : "";
                string version = VersionUtil.Normalize(tagName);
                if (string.IsNullOrWhiteSpace(version))
                {
                    continue;
                }
                candidates.Add((version, item));
            }

            if (candidates.Count == 0)
            {
                Console.WriteLine($"[gitea] {_preset.Name}: Release 列表为空");
                return null;
            }

            (string Version, JsonElement Item) latest = candidates.OrderByDescending(c => VersionUtil.Parse(c.Version)).First();
            RepoVersion result = new RepoVersion
            {
                Repository = _preset.HomeUrl,
                Branch = _preset.Branch,
                Launcher = new RepoLauncher { Version = latest.Version }
            };

            if (latest.Item.TryGetProperty("assets", out JsonElement assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement asset in assets.EnumerateArray())
                {
                    string name = asset.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "";
                    string download = asset.TryGetProperty("browser_download_url", out JsonElement d) ? d.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(download))
                    {
                        continue;
                    }
                    string? rid = PlatformFromAssetName(name);
                    if (rid is null)
                    {
                        continue;
                    }
                    // A missing or non-integer size becomes 0, which the merge in GetVersionAsync
                    // replaces only with a positive manifest size.
                    long size = asset.TryGetProperty("size", out JsonElement s) && s.TryGetInt64(out long sz) ? sz : 0;
                    // A later asset for the same platform overwrites an earlier one.
                    result.Launcher.Packages[rid] = new RepoPackage { Url = download, AssetName = name, Size = size };
                }
            }

            return result.Launcher.Packages.Count > 0 ? result : null;
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"[gitea] Release 读取失败（{_preset.Name}）: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Maps an asset file name to a runtime id by substring tests on the lowercased name. "darwin"
    /// contains "win", so it is rewritten to "mac" first to keep mac assets out of the Windows
    /// checks. The arm64 tests come before the x64 tests. For example, GC-1.2.0-win-arm64.zip gives
    /// win-arm64, and GC-1.2.0-Darwin-x64.zip gives osx-x64. Names that are not .zip files or match
    /// no platform give null.
    /// </summary>
    private static string? PlatformFromAssetName(string name)
    {
        string lower = name.ToLowerInvariant().Replace("darwin", "mac");
        if (!lower.EndsWith(".zip", StringComparison.Ordinal))
        {
            return null;
        }
        if (lower.Contains("win") && lower.Contains("arm64"))
        {
            return "win-arm64";
        }
        if (lower.Contains("win") && (lower.Contains("amd64") || lower.Contains("x64")))
        {
            return "win-x64";
        }
        if (lower.Contains("mac") && lower.Contains("arm64"))
        {
            return "osx-arm64";
        }
        if (lower.Contains("mac") && lower.Contains("x64"))
        {
            return "osx-x64";
        }
        if (lower.Contains("linux") && lower.Contains("x64"))
        {
            return "linux-x64";
        }
        return null;
    }

    /// <summary>
    /// Lists every file under rootPath by walking the contents API, with RelativePath values
    /// relative to rootPath. Slashes are trimmed from both ends, so '/model/' and 'model' list the
    /// same directory.
    /// </summary>
    public async Task<IReadOnlyList<RepoEntry>> ListTreeAsync(string rootPath, CancellationToken ct)
    {
        List<RepoEntry> result = [];
        await WalkAsync(rootPath.Trim('/'), "", result, ct, 0);
        return result;
    }

    /// <summary>
    /// Depth-first walk in which directories more than 8 levels below the root are skipped without
    /// notice. A directory's files are added before its subdirectories are visited in sequence, so
    /// the order is stable for a given tree. A failed request is logged and rethrown, which aborts
    /// the whole listing.
    /// </summary>
    private async Task WalkAsync(string apiPath, string relPrefix, List<RepoEntry> sink, CancellationToken ct, int depth)
    {
        if (depth > 8)
        {
            return;
        }
        string url = $"{RepoContentsUrl()}/{apiPath}";
        List<(string ApiPath, string RelPrefix)> dirs = new();

        string body;
        try
        {
            body = await Http.GetStringAsync(url, ct);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"[gitea] 列目录失败 {apiPath}: {ex.Message}");
            throw;
        }

        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // An object response means apiPath names a single file, so it is recorded directly under
        // relPrefix.
        if (root.ValueKind == JsonValueKind.Object)
        {
            AddFile(root, relPrefix, sink);
            return;
        }
        if (root.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement item in root.EnumerateArray())
        {
            string type = item.TryGetProperty("type", out JsonElement t) ? t.GetString() ?? "" : "";
            string name = item.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            if (type == "dir")
            {
                if (!IsIgnoredDir(name))
                {
                    dirs.Add((apiPath + "/" + name, relPrefix + name + "/"));
                }
            }
            else
            {
                // Every entry not typed dir is recorded as a file.
                AddFile(item, relPrefix, sink);
            }
        }

        foreach ((string ApiPath, string RelPrefix) dir in dirs)
        {
            await WalkAsync(dir.ApiPath, dir.RelPrefix, sink, ct, depth + 1);
        }
    }

    private string RepoContentsUrl() => $"{RepoApi}/contents";

    private static void AddFile(JsonElement item, string relPrefix, List<RepoEntry> sink)
    {
        string name = item.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "";
        // Path falls back to the bare name when the API omits it. DownloadAsync builds a raw URL
        // from Path when download_url is absent.
        string path = item.TryGetProperty("path", out JsonElement p) ? p.GetString() ?? "" : name;
        long size = item.TryGetProperty("size", out JsonElement s) && s.TryGetInt64(out long sz) ? sz : 0;
        string? download = item.TryGetProperty("download_url", out JsonElement d) ? d.GetString() : null;
        string? sha = item.TryGetProperty("sha", out JsonElement h) ? h.GetString() : null;
        sink.Add(new RepoEntry
        {
            Name = name,
            Path = path,
            RelativePath = relPrefix + name,
            IsDirectory = false,
            DownloadUrl = download,
            Size = size,
            Sha = sha
        });
    }

    /// <summary>
    /// Directory names skipped during the walk, matched exactly and case-sensitively.
    /// </summary>
    private static bool IsIgnoredDir(string name) => name switch
    {
        "src" or "bin" or "obj" or ".vs" or "node_modules" or ".git" or ".idea" or ".vscode" => true,
        _ => false
    };

    /// <summary>
    /// Prefers the API's download_url and falls back to the preset's raw URL for entry.Path. It
    /// uses the long-timeout client, and HTTP errors propagate to the caller.
    /// </summary>
    public async Task<byte[]> DownloadAsync(RepoEntry entry, CancellationToken ct)
    {
        string? url = entry.DownloadUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            url = _preset.RawUrl(entry.Path);
        }
        return await DownloadHttp.GetByteArrayAsync(url, ct);
    }

    /// <summary>
    /// Tries the package's own URL first, then raw-repository paths from CandidateFiles. Version is
    /// passed as empty, so only the declared path and the declared name in each candidate directory
    /// are tried, not versioned dist/ names. A source that fails, returns no bytes or hashes
    /// differently is logged and skipped. Null means no source qualified. Without a Sha256, the
    /// first non-empty download is accepted.
    /// </summary>
    public async Task<byte[]?> DownloadPackageAsync(RepoPackage package, CancellationToken ct)
    {
        List<string> candidates = [];
        if (!string.IsNullOrWhiteSpace(package.Url))
        {
            candidates.Add(package.Url.Trim());
        }
        foreach (string rel in LauncherArtifacts.CandidateFiles(package.Rid, package.Dir, package.Path, package.Name, ""))
        {
            candidates.Add(_preset.RawUrl(rel));
        }

        foreach (string candidate in candidates)
        {
            byte[] data;
            try
            {
                data = await DownloadHttp.GetByteArrayAsync(candidate, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                await Console.Error.WriteLineAsync($"[gitea] 下载失败，换下一个来源: {candidate}: {ex.Message}");
                continue;
            }
            if (data.Length == 0)
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(package.Sha256))
            {
                // The hex digest is compared case-insensitively with the trimmed expected value,
                // so upper-case and lower-case hashes both match.
                string actual = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
                if (!string.Equals(actual, package.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    await Console.Error.WriteLineAsync($"[gitea] 包校验不符，换下一个来源: {candidate}");
                    continue;
                }
            }
            Console.WriteLine($"[gitea] 启动器包来源: {candidate}");
            return data;
        }
        return null;
    }
}
