using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using GC.Models;

namespace GC.Services;

/// <summary>按源下载 / 缓存 / 扫描可发现的模型清单（不会静默输出虚假数据）。</summary>
public sealed class ModelSourceClient : IModelSourceClient
{
    /// <summary>
    /// One long-timeout client is shared by every instance for all archive downloads.
    /// </summary>
    private static readonly HttpClient Http = SharedHttpClientFactory.GetLongTimeout();
    private readonly AppPaths _paths;

    public ModelSourceClient(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Fetch failures never escape as exceptions. An empty URL, cancellation and any other
    /// exception all return a SourceIndex with Error set to either a message key or the exception
    /// text. On success, Root and ResolvedFrom both hold the resolved folder.
    /// </summary>
    public async Task<SourceIndex> FetchAsync(ModelSource source, bool force, IProgress<string>? log, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(source.Url))
        {
            return new SourceIndex { SourceId = source.Id, Error = "dl.error.emptyUrl" };
        }

        try
        {
            var (root, fromCache) = await ResolveRootAsync(source, force, log, ct).ConfigureAwait(false);
            // Models are looked for only inside the model subfolder of the resolved root, so a
            // source without it yields an empty list.
            var modelDir = Path.Combine(root, "model");
            var items = new List<RemoteModel>();
            foreach (var (manifest, dir) in ModelScanner.Scan(modelDir))
            {
                items.Add(new RemoteModel
                {
                    Manifest = manifest,
                    Directory = dir,
                    SizeBytes = ModelScanner.DirectorySize(dir),
                    SourceId = source.Id,
                });
            }
            return new SourceIndex
            {
                SourceId = source.Id,
                Root = root,
                Models = items,
                FromCache = fromCache,
                ResolvedFrom = root,
            };
        }
        catch (OperationCanceledException)
        {
            return new SourceIndex { SourceId = source.Id, Error = "dl.error.canceled" };
        }
        catch (Exception exception)
        {
            return new SourceIndex { SourceId = source.Id, Error = exception.Message };
        }
    }

    /// <summary>
    /// Returns the folder to scan and whether it was an existing copy rather than a fresh download;
    /// a plain local directory is also reported with FromCache true.
    /// </summary>
    private async Task<(string Root, bool FromCache)> ResolveRootAsync(ModelSource source, bool force, IProgress<string>? log, CancellationToken ct)
    {
        var raw = source.Url.Trim();
        // file:// 协议可能携带空格与 URL 编码，必须用 LocalPath 还原；纯绝对路径直接使用
        var localUrl = raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            ? new Uri(raw).LocalPath
            : raw;
        // An existing directory is used in place: nothing is copied into the cache and nothing is
        // downloaded.
        if (Directory.Exists(localUrl))
        {
            log?.Report("local");
            return (localUrl, true);
        }

        // Each source gets its own cache folder keyed by its id, so sources never overwrite one
        // another.
        var cacheDir = Path.Combine(_paths.CacheRoot, "sources", source.Id);
        // 默认优先读取缓存（cache-first），force=true 时强制刷新缓存；这避免冷启动依赖外部 git，
        // 也避免每次刷新都重新下载完整 zip。
        if (!force && Directory.Exists(Path.Combine(cacheDir, "model")))
        {
            log?.Report("cache");
            return (cacheDir, true);
        }

        // Reaching here means force was set or the cache had no model folder, so the whole cache
        // folder is emptied before any download writes into it.
        if (Directory.Exists(cacheDir))
        {
            Directory.Delete(cacheDir, true);
        }
        Directory.CreateDirectory(cacheDir);

        // 按平台依次尝试 GitHub/GitLab/Gitee 的 archive 下载
        foreach (var candidate in ArchiveCandidates(raw, source.Branch))
        {
            ct.ThrowIfCancellationRequested();
            // Candidates are tried in order, and the first one whose extraction leaves a model
            // folder in cacheDir wins. A download that succeeds without producing model/ falls
            // through to the next candidate. Any error other than cancellation is logged and
            // skipped.
            try
            {
                log?.Report("zip:" + candidate);
                await DownloadZipAsync(candidate, cacheDir, ct).ConfigureAwait(false);
                if (Directory.Exists(Path.Combine(cacheDir, "model")))
                {
                    return (cacheDir, FromCache: false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of counting as a failed candidate, so it stops
                // the whole fetch.
                throw;
            }
            catch (Exception exception)
            {
                log?.Report("zip-failed:" + exception.Message);
            }
        }

        // 兜底：让用户本机 git 自己拉取
        log?.Report("git");
        if (await TryGitCloneAsync(raw, cacheDir, source.Branch, ct).ConfigureAwait(false))
        {
            return (cacheDir, FromCache: false);
        }

        // The message is a key; FetchAsync's catch places it into SourceIndex.Error.
        throw new InvalidOperationException("dl.error.unreachable");
    }

    /// <summary>
    /// A URL ending in .zip is returned as it is. Otherwise the first two path segments become
    /// owner and repo, and one archive URL is produced per branch. A URL that cannot be parsed, or
    /// has fewer than two segments, yields nothing and leaves only the git fallback.
    /// </summary>
    private static IEnumerable<string> ArchiveCandidates(string url, string? branch)
    {
        if (url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            yield return url;
            yield break;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            yield break;
        }

        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
        {
            yield break;
        }

        var owner = segments[0];
        // A trailing .git is cut from the repo name, e.g. "models.git" becomes "models".
        var repo = segments[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? segments[1][..^4]
            : segments[1];
        var host = uri.Host.ToLowerInvariant();
        var branches = new List<string>();
        // An explicit branch is the only one tried. Without one, Gitee hosts try master before
        // main and all other hosts try main before master.
        if (!string.IsNullOrWhiteSpace(branch))
        {
            branches.Add(branch);
        }
        else if (host.Contains("gitee"))
        {
            branches.Add("master");
            branches.Add("main");
        }
        else
        {
            branches.Add("main");
            branches.Add("master");
        }

        foreach (var b in branches)
        {
            // For example, owner acme, repo models and branch main on github.com give the codeload
            // path acme/models/zip/refs/heads/main.
            if (host.Contains("github.com"))
            {
                yield return $"https://codeload.github.com/{owner}/{repo}/zip/refs/heads/{b}";
            }
            else if (host.Contains("gitlab"))
            {
                yield return $"https://gitlab.com/{owner}/{repo}/-/archive/{b}/{repo}-{b}.zip";
            }
            else if (host.Contains("gitee.com"))
            {
                yield return $"https://gitee.com/{owner}/{repo}/repository/archive/{b}.zip";
            }
            else
            {
                // 私有部署：标准 gogs/gitea archive 格式
                yield return $"{uri.GetLeftPart(UriPartial.Authority)}/{owner}/{repo}/archive/{b}.zip";
            }
        }
    }

    /// <summary>
    /// Downloads one archive and extracts it in a fresh temp folder. It then moves the contents of
    /// the folder that holds model/ into cacheDir, replacing entries there that have the same name.
    /// </summary>
    private async Task DownloadZipAsync(string url, string cacheDir, CancellationToken ct)
    {
        // The part file is named from the first 8 bytes of the URL's SHA-256 as 16 lowercase hex
        // characters. A repeated call for the same URL therefore resumes the same .part file,
        // while every call still gets its own GUID-named temp folder.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)), 0, 8).ToLowerInvariant();
        var partPath = Path.Combine(_paths.CacheRoot, "tmp", "downloads", $"{key}.part");
        var tmpRoot = Path.Combine(_paths.CacheRoot, "tmp", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmpRoot);
        var zipPath = Path.Combine(tmpRoot, "source.zip");
        try
        {
            await ResumableDownloader.DownloadAsync(Http, url, partPath, progress: null, ct).ConfigureAwait(false);
            // Once complete, the part file is moved into the temp folder, so a later call cannot
            // resume from it and it is removed together with tmpRoot.
            File.Move(partPath, zipPath, overwrite: true);

            var extractDir = Path.Combine(tmpRoot, "extract");
            Directory.CreateDirectory(extractDir);
            ZipSafety.ExtractToDirectory(zipPath, extractDir);

            // zip 顶层是 "<repo>-<branch>/"，需要下探一层；最多下探 2 层防恶意嵌套
            var innerRoot = FindModelRoot(extractDir) ?? extractDir;
            // 把里面的内容搬到 cacheDir 下，保留 model/ 结构
            foreach (var entry in Directory.GetFileSystemEntries(innerRoot))
            {
                // Each top-level entry replaces a file or folder of the same name in cacheDir;
                // other entries already in cacheDir are left as they are.
                var name = Path.GetFileName(entry);
                var dest = Path.Combine(cacheDir, name);
                if (Directory.Exists(dest))
                {
                    Directory.Delete(dest, true);
                }
                else if (File.Exists(dest))
                {
                    File.Delete(dest);
                }
                if (Directory.Exists(entry))
                {
                    Directory.Move(entry, dest);
                }
                else
                {
                    File.Move(entry, dest);
                }
            }
        }
        finally
        {
            // Removal of the temp folder, along with anything extracted but not moved, is
            // attempted whether or not the steps above succeeded, and any error from it is
            // swallowed.
            try
            {
                if (Directory.Exists(tmpRoot)) Directory.Delete(tmpRoot, true);
            }
            catch
            {
                // 临时目录清理失败不阻塞
            }
        }
    }

    /// <summary>
    /// Depth-first search for the first folder that contains model/. It checks dir itself and then
    /// its subfolders, at most two levels below the starting folder. For example,
    /// extract/repo-main/model is found at depth 1. It returns null when nothing matches.
    /// </summary>
    private static string? FindModelRoot(string dir, int depth = 0)
    {
        if (Directory.Exists(Path.Combine(dir, "model")))
        {
            return dir;
        }
        if (depth >= 2)
        {
            return null;
        }
        foreach (var sub in Directory.GetDirectories(dir))
        {
            var found = FindModelRoot(sub, depth + 1);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>git init + sparse-checkout，再 fetch --depth 1 --filter=blob:none 仅拉 model/，把内容搬到 cacheDir；失败返回 false。</summary>
    private static async Task<bool> TryGitCloneAsync(string url, string cacheDir, string? branch, CancellationToken ct)
    {
        // 先清空目标 cacheDir
        if (cacheDir.Length > 0 && Directory.Exists(cacheDir))
        {
            // Only the entries inside cacheDir are removed here; the folder itself stays.
            foreach (var entry in Directory.GetFileSystemEntries(cacheDir))
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
        }

        // The repository is built in a sibling .tmp folder, so a failed fetch leaves cacheDir
        // empty instead of half-written.
        var tmpDir = cacheDir + ".tmp";
        try
        {
            if (Directory.Exists(tmpDir))
            {
                Directory.Delete(tmpDir, true);
            }

            // git init + remote add + sparse-checkout 设置
            if (!await RunGitAsync(new List<string> { "init", "--quiet", tmpDir }, ct).ConfigureAwait(false))
            {
                return false;
            }
            if (!await RunGitAsync(new List<string> { "-C", tmpDir, "remote", "add", "origin", url }, ct).ConfigureAwait(false))
            {
                return false;
            }
            // The exit results of this config step and of the later checkout are not checked;
            // success is judged by whether model/ exists afterwards.
            await RunGitAsync(new List<string> { "-C", tmpDir, "config", "core.sparseCheckout", "true" }, ct).ConfigureAwait(false);
            var sparseFile = Path.Combine(tmpDir, ".git", "info", "sparse-checkout");
            Directory.CreateDirectory(Path.GetDirectoryName(sparseFile)!);
            // This sparse-checkout pattern limits the checkout to paths under model/.
            File.WriteAllText(sparseFile, "model/\n");

            // With no branch given, only main is fetched, whereas the archive path also tries
            // master.
            var targetBranch = string.IsNullOrWhiteSpace(branch) ? "main" : branch;
            // 分支名不得以 '-' 开头，防止被 git 当作命令行选项解析
            if (targetBranch.StartsWith('-'))
            {
                return false;
            }
            // --depth 1 fetches a single commit, and --filter=blob:none defers file contents until
            // the checkout needs them.
            if (!await RunGitAsync(new List<string> { "-C", tmpDir, "fetch", "--depth", "1", "--filter=blob:none", "origin", targetBranch }, ct).ConfigureAwait(false))
            {
                return false;
            }
            await RunGitAsync(new List<string> { "-C", tmpDir, "checkout", "FETCH_HEAD" }, ct).ConfigureAwait(false);

            var modelDir = Path.Combine(tmpDir, "model");
            if (!Directory.Exists(modelDir))
            {
                Console.Error.WriteLine("git sparse-checkout 后未找到 model/ 目录");
                return false;
            }

            // 切换 cacheDir 内容
            if (Directory.Exists(cacheDir))
            {
                // cacheDir is recreated so that it holds only the fetched model folder; the rest
                // of the clone is discarded with tmpDir.
                Directory.Delete(cacheDir, true);
            }
            Directory.CreateDirectory(cacheDir);
            Directory.Move(modelDir, Path.Combine(cacheDir, "model"));
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Errors become false so that ResolveRootAsync can report the source as unreachable;
            // cancellation is still rethrown above.
            Console.Error.WriteLine($"git 拉取异常: {exception.Message}");
            return false;
        }
        finally
        {
            try
            {
                if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            }
            catch
            {
                // 清理失败不阻塞
            }
        }
    }

    /// <summary>
    /// Runs git from PATH, passing each argument separately through ArgumentList so no shell
    /// quoting applies. It returns true only for exit code 0 and logs stderr when git fails. It
    /// returns false if git cannot be started, and rethrows cancellation.
    /// </summary>
    private static async Task<bool> RunGitAsync(List<string> args, CancellationToken ct)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("git")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }
            using var process = System.Diagnostics.Process.Start(psi);
            if (process == null)
            {
                return false;
            }
            // A canceled fetch ends git as well.
            using var registration = ct.Register(() => { try { process.Kill(true); } catch { } });
            // Reading stderr starts before the wait, so the error text is collected while git
            // writes it.
            var errTask = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            var err = await errTask.ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                Console.Error.WriteLine($"git {string.Join(' ', args)} 失败: {err.Trim()}");
            }
            return process.ExitCode == 0;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"git 执行失败: {exception.Message}");
            return false;
        }
    }
}
