/*
 * Checks the release sources for a newer launcher, downloads and verifies a package, stages it,
 * and hands the file swap to either the GC-SAVEDOG helper or a generated shell or batch script
 * that runs after this process exits. CheckAsync only reports a newer version. DownloadAsync does
 * the work: it fetches the manifest, falls back to GetBestReleaseAsync when the given source has
 * nothing usable, checks the signature and sha256, writes package.zip, version.json and an apply
 * request, and, when no GC-SAVEDOG is found, extracts into payload/ and writes the update.txt
 * marker. ScheduleApply, run at exit, and TryApplyPending, run at startup, read those files back.
 * They try the request first and the marker second. All shared state lives in files under
 * paths.UpdateRoot, so DownloadAsync must complete before either apply method can find anything.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace GC.Services;

public static class LauncherUpdater
{
    /// <summary>
    /// Compared against remote versions here and against the version in a pending GC-SAVEDOG
    /// request in TryApplyPending.
    /// </summary>
    public static string RunningVersion => LauncherRuntimeInfo.CurrentLauncherVersion;

    public static string CurrentRid => LauncherRuntimeInfo.CurrentRid;

    /// <summary>
    /// Maps runtime ids to the labels used in package file names, e.g. "win-x64" becomes
    /// "win-amd64" in GC-1.2.0-win-amd64.exe. Unknown ids pass through unchanged. The cleanup
    /// scripts take the last two dash-separated parts of a name as the platform, so a label with
    /// one dash matches itself.
    /// </summary>
    public static string PlatformLabel => CurrentRid switch
    {
        "win-x64" => "win-amd64",
        "win-arm64" => "win-arm64",
        "osx-arm64" => "mac-arm64",
        "osx-x64" => "mac-x64",
        "linux-x64" => "linux-amd64",
        _ => CurrentRid
    };

    /// <summary>
    /// Every preset gets a freshly created remote.
    /// </summary>
    public static async Task<string?> CheckAsync(CancellationToken ct = default) =>
        await CheckAllAsync(null, ct);

    /// <summary>
    /// The given remote is reused for the preset its DisplayName is detected as; the other presets
    /// get new remotes.
    /// </summary>
    public static async Task<string?> CheckAsync(IModelRemote remote, CancellationToken ct = default) =>
        await CheckAllAsync(remote, ct);

    /// <summary>
    /// Returns the highest remote launcher version only when it is strictly greater than
    /// RunningVersion. It returns null when no source answered, when the best version is older, or
    /// when the versions are equal. In the equal case the sha256 comparison only adds a log line.
    /// </summary>
    private static async Task<string?> CheckAllAsync(IModelRemote? preferred, CancellationToken ct)
    {
        var candidates = new List<(string name, string version)>();
        foreach (var preset in SourcePreset.All)
        {
            // Each preset is tried separately, so one unreachable source is logged and skipped
            // instead of ending the whole check.
            try
            {
                var remote = preferred is not null &&
                             SourcePreset.Detect(preferred.DisplayName).Id == preset.Id
                    ? preferred
                    : SourceSelector.CreateRemote(preset);
                var v = await remote.GetVersionAsync(ct);
                // A null snapshot and a blank version both collapse to "", which counts as no
                // release from that source.
                var ver = (v?.Launcher.Version ?? "").Trim();
                if (ver.Length == 0)
                {
                    await Console.Out.WriteLineAsync($"[update] {preset.Name}: 没有版本信息（可能还没发 Release）");
                    continue;
                }
                await Console.Out.WriteLineAsync($"[update] {preset.Name}: {ver}");
                candidates.Add((preset.Name, ver));
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"[update] {preset.Name} 检查失败: {ex.Message}");
            }
        }

        if (candidates.Count == 0) return null;
        // Ordering uses VersionUtil.Parse rather than plain string order. OrderByDescending is
        // stable, so on equal versions the preset listed first in SourcePreset.All wins.
        var best = candidates.OrderByDescending(c => VersionUtil.Parse(c.version)).First();
        await Console.Out.WriteLineAsync($"[update] 最新版：{best.version}（来自 {best.name}）");

        // A positive result means the remote version is newer; a negative one means the local
        // version is newer.
        var cmp = VersionUtil.Compare(best.version, RunningVersion);
        if (cmp > 0)
        {
            await Console.Out.WriteLineAsync($"[update] 远端 {best.version} > 本地 {RunningVersion}，提示更新");
            return best.version;
        }
        if (cmp < 0)
        {
            await Console.Out.WriteLineAsync($"[update] 远端 {best.version} < 本地 {RunningVersion}，不提示");
            return null;
        }

        // 版本号相同：按 sha256 比对，仅记录结果，不提示更新
        var same = await SameFingerprintAsync(best.name, best.version, ct);
        // All three outcomes of an equal version return null. Null from SameFingerprintAsync means
        // the hashes could not be compared, true means they match, and false means they differ.
        if (same is null)
        {
            await Console.Out.WriteLineAsync("[update] 版本相同但无法比对 sha256，按最新处理");
            return null;
        }
        if (same is true)
        {
            await Console.Out.WriteLineAsync("[update] 版本相同且 sha256 一致，已是最新");
            return null;
        }
        await Console.Out.WriteLineAsync("[update] 版本相同但 sha256 不一致，不提示更新");
        return null;
    }

    /// SHA256 比对：本地自身 vs 远端发布包。
    private static async Task<bool?> SameFingerprintAsync(string sourceName, string version, CancellationToken ct)
    {
        try
        {
            // Only the preset name survives from CheckAllAsync, so the preset is looked up again
            // by name, ignoring case. An unknown name yields null.
            var preset = SourcePreset.All.FirstOrDefault(p =>
                string.Equals(p.Name, sourceName, StringComparison.OrdinalIgnoreCase));
            if (preset is null) return null;

            var rid = CurrentRid;
            await Console.Out.WriteLineAsync($"[update] 抓取 {preset.Name} 的 {rid} 发布包用于比对…");

            var selfPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(selfPath)) return null;
            var comparePath = selfPath;
            // When the launcher runs through the dotnet host, ProcessPath points at the dotnet
            // executable, so the launcher's own assembly is hashed instead. Otherwise the running
            // executable file itself is hashed.
            if (Path.GetFileNameWithoutExtension(comparePath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                comparePath = typeof(LauncherUpdater).Assembly.Location;
            var selfHash = await HashFileAsync(comparePath, ct);
            // Only the first 16 of the 64 hex characters are logged.
            await Console.Out.WriteLineAsync($"[update] 本地程序 sha256 = {selfHash[..16]}…");

            // A new remote is created and the manifest is fetched again, which costs one more
            // round trip on top of CheckAllAsync's request.
            var remote = SourceSelector.CreateRemote(preset);
            var snapshot = await remote.GetVersionAsync(ct);
            if (snapshot is null) return null;
            // Only the exact runtime id is looked up here, with no "default" package fallback, so
            // a source that ships only "default" yields null.
            if (!snapshot.Launcher.Packages.TryGetValue(rid, out var pkg) || pkg is null) return null;
            // The whole package is downloaded just to hash one entry inside it.
            var packageBytes = await remote.DownloadPackageAsync(pkg, ct);
            if (packageBytes is null || packageBytes.Length == 0) return null;
            var remoteHash = await HashZipPayloadAsync(packageBytes, ct);
            if (remoteHash is null) return null;
            await Console.Out.WriteLineAsync($"[update] 远端包 sha256 = {remoteHash[..16]}…");
            // Both sides come from Convert.ToHexString and are uppercase, and the comparison also
            // ignores case.
            return string.Equals(selfHash, remoteHash, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            await Console.Out.WriteLineAsync($"[update] sha256 比对失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Streams the file through SHA256 and returns 64 uppercase hex characters.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash);
    }

    /// 把包里的 GC.dll 取出来算 SHA256
    private static async Task<string?> HashZipPayloadAsync(byte[] zip, CancellationToken ct)
    {
        try
        {
            using var ms = new MemoryStream(zip);
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
            // Entries are searched in this order: exactly "GC.dll", then an extensionless "GC"
            // executable, then any .dll whose name starts with "GC". Each rule takes the first
            // match in archive order. Name is the file-name part, so entries in subfolders also
            // match.
            var entry =
                archive.Entries.FirstOrDefault(e => e.Name.Equals("GC.dll", StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault(e => e.Name.Equals("GC", StringComparison.OrdinalIgnoreCase))
                ?? archive.Entries.FirstOrDefault(e =>
                    e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
                    e.Name.StartsWith("GC", StringComparison.OrdinalIgnoreCase));
            if (entry is null) return null;

            // The entry is copied into memory and then hashed. Any archive or read error falls to
            // the catch and gives null.
            await using var es = entry.Open();
            using var buf = new MemoryStream();
            await es.CopyToAsync(buf, ct);
            var hash = SHA256.HashData(buf.ToArray());
            return Convert.ToHexString(hash);
        }
        catch { return null; }
    }

    /// <summary>
    /// Scans every preset and keeps a release only if it has a version, at least one package, and a
    /// package for this runtime id or for "default". The winning manifest is returned together with
    /// the remote that produced it, so the download comes from the same source.
    /// </summary>
    private static async Task<(RepoVersion ver, IModelRemote remote)?> GetBestReleaseAsync(
        IModelRemote fallback, CancellationToken ct)
    {
        var rid = CurrentRid;
        var found = new List<(string name, RepoVersion ver, IModelRemote remote)>();
        foreach (var preset in SourcePreset.All)
        {
            try
            {
                // Every preset gets a new remote, including the source whose failure led here.
                var remote = SourceSelector.CreateRemote(preset);
                var ver = await remote.GetVersionAsync(ct);
                if (ver is null)
                {
                    await Console.Out.WriteLineAsync($"[update] {preset.Name}: 无 Release");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(ver.Launcher.Version) ||
                    ver.Launcher.Packages.Count == 0)
                {
                    await Console.Out.WriteLineAsync(
                        $"[update] {preset.Name}: 没有可用的启动器发布包");
                    continue;
                }
                // A "default" package counts as covering any runtime id, matching the lookup in
                // DownloadAsync.
                if (!ver.Launcher.Packages.ContainsKey(rid) &&
                    !ver.Launcher.Packages.ContainsKey("default"))
                {
                    await Console.Out.WriteLineAsync(
                        $"[update] {preset.Name}: v{ver.Launcher.Version} 缺少 {rid} 发布包");
                    continue;
                }
                await Console.Out.WriteLineAsync(
                    $"[update] {preset.Name}: v{ver.Launcher.Version} 可用");
                found.Add((preset.Name, ver, remote));
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"[update] {preset.Name} 读取失败: {ex.Message}");
            }
        }
        if (found.Count == 0) return null;
        // The ordering is stable, so ties go to the preset listed first.
        var best = found.OrderByDescending(f => VersionUtil.Parse(f.ver.Launcher.Version)).First();
        await Console.Out.WriteLineAsync(
            $"[update] 选中最新的可用发布包：v{best.ver.Launcher.Version}（{best.name}）");
        return (best.ver, best.remote);
    }

    /// <summary>
    /// Reports failures through the result instead of throwing, and cancellation becomes the
    /// "cancelled" result. Progress runs 0.05, 0.20, 0.55, 0.70 on the script route only, then 1.
    /// </summary>
    public static async Task<UpdateRunResult> DownloadAsync(
        AppPaths paths, IModelRemote remote,
        IProgress<UpdateProgressInfo>? progress = null, CancellationToken ct = default)
    {
        try
        {
            progress?.Report(new UpdateProgressInfo { Value = 0.05, Stage = "正在读取最新版本" });
            var version = await remote.GetVersionAsync(ct);
            // Only these three conditions switch sources. A manifest that has packages but none
            // for this platform goes straight to the platform failure below.
            if (version is null ||
                string.IsNullOrWhiteSpace(version.Launcher.Version) ||
                version.Launcher.Packages.Count == 0)
            {
                // 这个源没有可用的启动器发布包 → 试另一个源
                var badSource = SourcePreset.Find(remote.SourceId)?.Name ?? remote.DisplayName;
                await Console.Out.WriteLineAsync(
                    $"[update] {badSource} 没有可用的启动器发布包，换另一个源");
                var best = await GetBestReleaseAsync(remote, ct);
                if (best is null) return Fail("两个源都没有可用的 Release 发布包");
                (version, remote) = best.Value;
            }

            // The trimmed version is used in file names, the request and the marker, so " 1.2.0 "
            // becomes "1.2.0".
            var latest = (version.Launcher.Version ?? "").Trim();
            var rid = CurrentRid;
            // The runtime id is tried first and "default" second; if both are missing the download
            // fails before anything is written.
            if (!version.Launcher.Packages.TryGetValue(rid, out var pkg) &&
                !version.Launcher.Packages.TryGetValue("default", out pkg))
                return Fail("该平台（" + rid + "）没有对应发布包");

            // 清单必须通过签名验证，才允许安装新启动器。开发期可用
            // GC_ALLOW_UNSIGNED_MANIFEST=1 放行。
            var allowUnsigned = Environment.GetEnvironmentVariable("GC_ALLOW_UNSIGNED_MANIFEST") == "1";
            // Only the exact value "1" lifts the signature requirement. SignatureTrust "Invalid"
            // is reported as a bad signature; any other untrusted state is reported as unsigned.
            if (!version.IsTrusted && !allowUnsigned)
            {
                var why = version.SignatureTrust == "Invalid" ? "清单签名无效" : "清单未签名";
                await Console.Error.WriteLineAsync("[update] 启动器更新被拒绝：" + why);
                return Fail(why + "，已拒绝下载启动器更新");
            }
            // 包的 sha256 必须来自清单；缺失按不可信处理。
            if (string.IsNullOrWhiteSpace(pkg.Sha256))
            {
                await Console.Error.WriteLineAsync("[update] 清单没有提供 sha256，拒绝下载启动器更新");
                return Fail("清单缺少该平台的 sha256，已拒绝下载（无法校验完整性）");
            }

            progress?.Report(new UpdateProgressInfo { Value = 0.20, Stage = "正在下载 v" + latest });

            // 整个包一次性读进内存，先校验再落盘。
            var bytes = await remote.DownloadPackageAsync(pkg, ct);
            // An empty byte array fails the same way a null download does.
            if (bytes is null || bytes.Length == 0)
                return Fail("下载失败：发布包为空");
            // The lowercase hex is compared, ignoring case, with the trimmed manifest value, so a
            // manifest hash in uppercase still matches.
            var gotHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (!string.Equals(gotHash, pkg.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return Fail("下载文件校验失败（sha256 与已签名清单不符）");

            progress?.Report(new UpdateProgressInfo { Value = 0.55, Stage = "正在校验更新包" });

            // Nothing reaches disk until the hash check has passed.
            var updateRoot = paths.UpdateRoot;
            Directory.CreateDirectory(updateRoot);

            // package.zip keeps a fixed name because the apply request refers to it by that
            // relative name.
            var zip = Path.Combine(updateRoot, "package.zip");
            if (File.Exists(zip)) File.Delete(zip);
            await File.WriteAllBytesAsync(zip, bytes, ct);

            // 校验包结构
            try
            {
                // If the inspection throws, the zip is deleted and the method fails before any
                // apply request is written in this run.
                var inspection = SafeArchive.Inspect(zip);
                await Console.Out.WriteLineAsync(
                    $"[update] 更新包检查通过：{inspection.Entries} 个条目，" +
                    $"{inspection.UncompressedBytes / 1024 / 1024} MB");
            }
            catch (Exception ex)
            {
                try { File.Delete(zip); } catch { }
                return Fail("更新包安全性检查失败: " + ex.Message);
            }

            // 把仓库的 version.json 原样落到 update 目录
            var manifestText = await remote.GetRawVersionTextAsync(ct);
            var manifestPath = Path.Combine(updateRoot, "version.json");
            if (!string.IsNullOrWhiteSpace(manifestText))
                File.WriteAllText(manifestPath, manifestText);
            else if (File.Exists(manifestPath))
                File.Delete(manifestPath);

            // The name is computed for the SAVEDOG route. For example, version "1.2.0" on
            // osx-arm64 gives "GC-1.2.0-mac-arm64.app", and on win-x64 gives
            // "GC-1.2.0-win-amd64.exe". Every platform other than macOS gets ".exe".
            var packageName = "GC-" + latest + "-" + PlatformLabel + (OperatingSystem.IsMacOS() ? ".app" : ".exe");
            // Package, payload and manifest paths are relative to UpdateRoot. InstallRelative is
            // also relative: with UpdateRoot /opt/app/.GC/update and the install at /opt/app, it
            // becomes "../..". CreatedAt is a fixed-width UTC string, and TryApplyPending compares
            // it ordinally with the GC-SAVEDOG state time.
            var request = new SavedogRequest
            {
                Version = latest,
                Rid = rid,
                PlatformLabel = PlatformLabel,
                PackageName = packageName,
                PackageZip = "package.zip",
                PayloadDir = "payload",
                ManifestPath = "version.json",
                PackageSha256 = pkg.Sha256.Trim().ToLowerInvariant(),
                PackageSize = bytes.Length,
                RequireSignature = version.IsTrusted,
                InstallRelative = Path.GetRelativePath(updateRoot, paths.InstallDirectory),
                CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };
            // Written on both routes. The script route rewrites it below once the real package
            // name is known.
            Json.Write(Path.Combine(updateRoot, SavedogFiles.ApplyRequest), request);

            string? staged = null;
            if (SavedogLauncher.Find(paths) is null)
            {
                await Console.Out.WriteLineAsync("[update] 未找到 GC-SAVEDOG，使用兼容脚本流程");
                progress?.Report(new UpdateProgressInfo { Value = 0.70, Stage = "正在解压更新包" });
                // Extraction goes into a scratch folder under CacheRoot that is wiped before use,
                // so files from an earlier attempt cannot mix in.
                var staging = Path.Combine(paths.CacheRoot, "launcher-staging");
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                SafeArchive.ExtractToDirectory(zip, staging);

                // A single wrapper folder is removed before payload/ is filled.
                FlattenStaging(staging);

                var payload = Path.Combine(updateRoot, "payload");
                if (Directory.Exists(payload)) Directory.Delete(payload, true);
                Directory.CreateDirectory(payload);

                // Returns the name of the first .app or .exe that was moved. Null means the
                // archive held no launcher.
                var packageRoot = MoveToPayload(staging, payload);
                try { Directory.Delete(staging, true); } catch { }
                if (packageRoot is null)
                    return Fail("解压结果里没有找到新版启动器");

                // 新版启动器放在 payload/ 下，由替换脚本移到安装目录
                packageName = packageRoot;
                request.PackageName = packageName;
                Json.Write(Path.Combine(updateRoot, SavedogFiles.ApplyRequest), request);
                staged = Path.Combine(payload, packageRoot);
                // The scripts read these four keys from the marker. NAME and INSTALL_REL are
                // required by both scripts, and VERSION by the Unix one.
                File.WriteAllText(Path.Combine(updateRoot, "update.txt"),
                    $"NAME={packageRoot}\nVERSION={latest}\nPLATFORM={PlatformLabel}\n" +
                    $"INSTALL_REL={request.InstallRelative}\n");
            }
            progress?.Report(new UpdateProgressInfo { Value = 1, Stage = "下载完成" });

            // NewAppPath stays null on the SAVEDOG route, where nothing has been extracted.
            return new UpdateRunResult
            {
                State = UpdateRunState.Ready, Version = latest,
                Message = "v" + latest + " 已暂存到 .GC/update",
                PackageName = packageName, NewAppPath = staged
            };
        }
        catch (OperationCanceledException)
        {
            return Fail("已取消");
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    private static UpdateRunResult Fail(string msg) => new()
    {
        State = UpdateRunState.Failed,
        Message = msg
    };

    /// 退出时执行：起替换脚本，脚本在本程序退出后完成覆盖
    /// 只清理本平台旧版本；不同平台（mac/win/linux）的文件一律不动。
    public static bool ScheduleApply(AppPaths paths, string packageName)
    {
        // A GC.sln in the install directory marks a source checkout, where replacement is refused.
        if (File.Exists(Path.Combine(paths.InstallDirectory, "GC.sln")))
        {
            Console.Error.WriteLine("源码版：新版已下载，但拒绝在源码目录执行替换");
            return false;
        }

        // 优先使用 GC-SAVEDOG 监管模式
        if (File.Exists(Path.Combine(paths.UpdateRoot, SavedogFiles.ApplyRequest)))
        {
            // Receives this process's id. A successful start ends here without writing any script.
            if (SavedogLauncher.TryStart(paths, Environment.ProcessId, out var savedogError))
            {
                return true;
            }
            // Falls through to the script route, which still needs update.txt.
            Console.Error.WriteLine($"[update] {savedogError}，改用兼容脚本");
        }

        var marker = Path.Combine(paths.UpdateRoot, "update.txt");
        // On the SAVEDOG route no marker is written, so a failed GC-SAVEDOG start returns false
        // here.
        if (!File.Exists(marker)) return false;
        try
        {
            var isWin = OperatingSystem.IsWindows();
            var scriptFile = Path.Combine(paths.UpdateRoot, isWin ? "apply.bat" : "apply.sh");
            var script = isWin ? WindowsScript() : UnixScript();
            // Written as UTF-8 without a BOM, because a BOM in front of "#!" or "@echo off" would
            // break the script's first line.
            File.WriteAllText(scriptFile, script, new UTF8Encoding(false));

            if (!isWin)
            {
                try
                {
                    // Failure is ignored, since the script is run as an argument to /bin/sh, which
                    // needs no execute bit.
                    File.SetUnixFileMode(scriptFile,
                        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                }
                catch { }
            }

            // The process is started and not waited on, so true only means the script was
            // launched; the swap happens after this process exits.
            var psi = new ProcessStartInfo(isWin ? "cmd.exe" : "/bin/sh")
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            if (isWin) psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(scriptFile);

            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("启动替换脚本失败: " + ex.Message);
            return false;
        }
    }

    /// 启动时检查：如果上次更新的包还留在 .GC/update 里就装上去
    public static bool TryApplyPending(AppPaths paths)
    {
        // Development installs never apply updates.
        if (paths.IsDevelopment) return false;
        // 自检或禁用自更新时不执行
        if (Environment.GetEnvironmentVariable("EMS_SELFTEST") == "1") return false;
        if (Environment.GetEnvironmentVariable("EMS_NO_SELF_UPDATE") == "1") return false;

        // A request left by DownloadAsync takes priority over update.txt.
        var savedogReq = Path.Combine(paths.UpdateRoot, SavedogFiles.ApplyRequest);
        if (File.Exists(savedogReq))
        {
            // When GC-SAVEDOG starts the new version, the request still names the version now
            // running, so it is not handed over a second time.
            var savedogApply = Json.Read<SavedogRequest>(savedogReq);
            // GC-SAVEDOG 启动新版时申请还在（健康检查通过后它才删）：申请的就是正在运行的版本，不再重复交接。
            if (savedogApply is not null && VersionUtil.Compare(savedogApply.Version, RunningVersion) == 0) return false;
            // GC-SAVEDOG 拒绝或失败后不删申请：它已答复过的申请不再交接（否则每次启动都只交接、不出界面）。
            if (savedogApply is not null && SavedogLauncher.ReadState(paths) is { Status: "refused" or "failed" } state &&
                string.CompareOrdinal(state.At, savedogApply.CreatedAt) >= 0)
            {
                Console.Error.WriteLine($"[update] GC-SAVEDOG 未应用这次更新（{state.Status}: {state.Message}），已清理申请");
                try { File.Delete(savedogReq); } catch { }
                return false;
            }
            // The request is handed over only if its package.zip still exists.
            var savedogZip = savedogApply is null ? null : Path.Combine(paths.UpdateRoot, savedogApply.PackageZip);
            if (savedogApply is not null && savedogZip is not null && File.Exists(savedogZip))
                return ScheduleApply(paths, savedogApply.PackageName);

            // An unreadable request or a missing zip deletes the request, and the method then
            // falls through to the marker check.
            Console.Error.WriteLine("[update] 更新申请不完整，已清理");
            try { File.Delete(savedogReq); } catch { }
        }

        var marker = Path.Combine(paths.UpdateRoot, "update.txt");
        if (!File.Exists(marker)) return false;
        var name = ReadMarker(marker, "NAME");
        if (string.IsNullOrWhiteSpace(name)) return false;

        // The payload can be a file (.exe) or a directory (.app bundle), so both are accepted.
        var payload = Path.Combine(paths.UpdateRoot, "payload", name);
        if (!File.Exists(payload) && !Directory.Exists(payload)) return false;

        return ScheduleApply(paths, name);
    }

    // ───────────────────────────── 替换脚本 ─────────────────────────────

    /// Unix 脚本：安装路径用相对路径记录
    private static string UnixScript()
    {
        // The script resolves its own folder, reads the marker, turns INSTALL_REL into an absolute
        // target, waits, moves the payload in, starts it, removes older builds for the same
        // platform, and finally deletes the marker and itself.
        var sb = new StringBuilder();
        sb.AppendLine("#!/bin/sh");
        sb.AppendLine("# script lives in .GC/update/ ; install path is recorded relatively");
        // Clearing CDPATH keeps cd from printing a path into the captured value.
        sb.AppendLine("HERE=$(CDPATH= cd -- \"$(dirname -- \"$0\")\" && pwd)");
        sb.AppendLine("MARKER=\"$HERE/update.txt\"");
        sb.AppendLine();
        sb.AppendLine("# read marker");
        // Each key takes the text after "KEY=" on the first matching line only.
        sb.AppendLine("NEWNAME=$(sed -n 's/^NAME=//p' \"$MARKER\" 2>/dev/null | head -1)");
        sb.AppendLine("NEWVER=$(sed -n 's/^VERSION=//p' \"$MARKER\" 2>/dev/null | head -1)");
        sb.AppendLine("NEWPLAT=$(sed -n 's/^PLATFORM=//p' \"$MARKER\" 2>/dev/null | head -1)");
        sb.AppendLine("INSTALLREL=$(sed -n 's/^INSTALL_REL=//p' \"$MARKER\" 2>/dev/null | head -1)");
        sb.AppendLine("if [ -z \"$NEWNAME\" ] || [ -z \"$NEWVER\" ] || [ -z \"$INSTALLREL\" ]; then");
        sb.AppendLine("  echo \"marker incomplete, abort\"; rm -f \"$HERE\"/*.sh 2>/dev/null; exit 1");
        sb.AppendLine("fi");
        // The install directory is found relative to the script's folder, matching how
        // DownloadAsync recorded it.
        sb.AppendLine("DST=$(CDPATH= cd -- \"$HERE/$INSTALLREL\" && pwd)");
        sb.AppendLine("PAYLOAD=\"$HERE/payload/$NEWNAME\"");
        sb.AppendLine("if [ ! -e \"$PAYLOAD\" ]; then");
        sb.AppendLine("  echo \"new package missing, abort\"; rm -f \"$HERE\"/*.sh 2>/dev/null; exit 1");
        sb.AppendLine("fi");
        sb.AppendLine();
        sb.AppendLine("# wait for old process to exit (this script is started by it)");
        // A fixed two-second delay is the only wait for the old process to exit.
        sb.AppendLine("sleep 2");
        sb.AppendLine();
        sb.AppendLine("# move the staged package into the install directory");
        sb.AppendLine("NEW=\"$DST/$NEWNAME\"");
        // An existing item with the new name is removed first, so mv does not move the payload
        // inside a directory of the same name.
        sb.AppendLine("rm -rf \"$NEW\"");
        sb.AppendLine("mv \"$PAYLOAD\" \"$NEW\" || { echo \"failed to install update\"; exit 1; }");
        sb.AppendLine();
        sb.AppendLine("# launch new version");
        // A directory (a .app bundle) is launched with open; an executable file is run in the
        // background with its output discarded.
        sb.AppendLine("if [ -d \"$NEW\" ]; then open \"$NEW\" 2>/dev/null &");
        sb.AppendLine("elif [ -x \"$NEW\" ]; then \"$NEW\" >/dev/null 2>&1 &");
        sb.AppendLine("fi");
        sb.AppendLine();
        sb.AppendLine("# delete old GC-* files: SAME platform only, version != latest");
        sb.AppendLine("# files of OTHER platforms are NEVER touched");
        // Example: "GC-1.1.0-mac-arm64.app" gives stem "1.1.0-mac-arm64", ver "1.1.0", rest
        // "mac-arm64" and plat "mac-arm64". A pattern with no matches stays literal and is skipped
        // by the -e test.
        sb.AppendLine("for item in \"$DST\"/GC-*.app \"$DST\"/GC-*.exe; do");
        sb.AppendLine("  [ -e \"$item\" ] || continue");
        sb.AppendLine("  [ \"$item\" = \"$NEW\" ] && continue");
        sb.AppendLine("  base=$(basename \"$item\")");
        sb.AppendLine("  stem=${base#GC-}");
        sb.AppendLine("  case \"$base\" in");
        sb.AppendLine("    *.app) stem=${stem%.app} ;;");
        sb.AppendLine("    *.exe) stem=${stem%.exe} ;;");
        sb.AppendLine("    *) continue ;;");
        sb.AppendLine("  esac");
        sb.AppendLine("  ver=${stem%%-*}");
        sb.AppendLine("  rest=${stem#*-}");
        sb.AppendLine("  plat=\"${rest%-*}-${rest##*-}\"");
        sb.AppendLine("  # skip other platforms entirely");
        sb.AppendLine("  [ \"$plat\" != \"$NEWPLAT\" ] && continue");
        sb.AppendLine("  # same platform: keep only latest version");
        sb.AppendLine("  if [ \"$ver\" = \"$NEWVER\" ]; then");
        sb.AppendLine("    echo \"keep: $base\"");
        sb.AppendLine("  else");
        sb.AppendLine("    echo \"remove (version $ver != $NEWVER): $base\"");
        sb.AppendLine("    rm -rf \"$item\" 2>/dev/null");
        sb.AppendLine("  fi");
        sb.AppendLine("done");
        sb.AppendLine();
        // Both abort paths and the mv failure exit before this point, leaving the marker in place.
        sb.AppendLine("rm -f \"$MARKER\"");
        sb.AppendLine("rm -f \"$HERE\"/*.sh 2>/dev/null");
        return sb.ToString();
    }

    /// <summary>
    /// The script waits first, then reads the marker, moves the payload, starts the new launcher,
    /// removes older same-platform builds with PowerShell, and deletes the marker and itself.
    /// </summary>
    private static string WindowsScript()
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // Code page 65001 is UTF-8, matching the BOM-less UTF-8 encoding the script is written in.
        sb.AppendLine("chcp 65001 >nul 2>&1");
        sb.AppendLine("set \"HERE=%~dp0\"");
        sb.AppendLine("set \"MARKER=%~dp0update.txt\"");
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        sb.AppendLine();
        sb.AppendLine("set \"NEWNAME=\"");
        sb.AppendLine("set \"NEWVER=\"");
        sb.AppendLine("set \"NEWPLAT=\"");
        sb.AppendLine("set \"INSTALLREL=\"");
        // findstr /b matches lines that begin with the key, and tokens=2 with "=" as delimiter
        // takes the text after the first "=".
        sb.AppendLine("for /f \"tokens=2 delims==\" %%A in ('findstr /b \"NAME=\" \"%MARKER%\" 2^>nul') do set \"NEWNAME=%%A\"");
        sb.AppendLine("for /f \"tokens=2 delims==\" %%A in ('findstr /b \"VERSION=\" \"%MARKER%\" 2^>nul') do set \"NEWVER=%%A\"");
        sb.AppendLine("for /f \"tokens=2 delims==\" %%A in ('findstr /b \"PLATFORM=\" \"%MARKER%\" 2^>nul') do set \"NEWPLAT=%%A\"");
        sb.AppendLine("for /f \"tokens=2 delims==\" %%A in ('findstr /b \"INSTALL_REL=\" \"%MARKER%\" 2^>nul') do set \"INSTALLREL=%%A\"");
        sb.AppendLine("if \"%NEWNAME%\"==\"\" (echo marker incomplete, abort & del /Q \"%~f0\" >nul 2>&1 & exit /b 1)");
        sb.AppendLine("if \"%INSTALLREL%\"==\"\" (echo install path missing, abort & del /Q \"%~f0\" >nul 2>&1 & exit /b 1)");
        // %%~fI expands the script folder plus the relative path into an absolute path.
        sb.AppendLine("for %%I in (\"%HERE%%INSTALLREL%\") do set \"DST=%%~fI\"");
        sb.AppendLine("set \"PAYLOAD=%HERE%payload\\%NEWNAME%\"");
        sb.AppendLine("if not exist \"%PAYLOAD%\" (echo new package missing, abort & del /Q \"%~f0\" >nul 2>&1 & exit /b 1)");
        sb.AppendLine();
        sb.AppendLine("rem move the staged package into the install directory");
        // The old item may be a directory or a file, so rmdir and del are both tried.
        sb.AppendLine("if exist \"%DST%\\%NEWNAME%\" rmdir /S /Q \"%DST%\\%NEWNAME%\" 2>nul");
        sb.AppendLine("if exist \"%DST%\\%NEWNAME%\" del /Q \"%DST%\\%NEWNAME%\" 2>nul");
        sb.AppendLine("move \"%PAYLOAD%\" \"%DST%\\%NEWNAME%\" >nul");
        sb.AppendLine("if errorlevel 1 (echo failed to install update & exit /b 1)");
        sb.AppendLine();
        sb.AppendLine("rem launch new version");
        sb.AppendLine("start \"\" \"%DST%\\%NEWNAME%\"");
        sb.AppendLine();
        sb.AppendLine("rem delete old GC-* files: SAME platform only, version != latest");
        // One line in the batch file: cmd takes ^ inside quotes literally, so a quoted command
        // cannot be continued onto the next line.
        sb.Append("powershell -NoProfile -ExecutionPolicy Bypass -Command \"");
        // The batch variables are expanded by cmd before PowerShell runs, so they arrive as quoted
        // literals.
        sb.Append("$dst='%DST%'; $new='%NEWNAME%'; $ver='%NEWVER%'; $plat='%NEWPLAT%';");
        sb.Append("Get-ChildItem -LiteralPath $dst -Filter 'GC-*' | ForEach-Object {");
        sb.Append("  $n=$_.Name; if($n -eq $new){return};");
        // Example: "GC-1.1.0-win-amd64.exe" gives version "1.1.0" and platform "win" plus "amd64",
        // i.e. "win-amd64". Names that do not fit the pattern are left alone.
        sb.Append("  $m=[regex]::Match($n,'^GC-(.+?)-([^-]+)-([^-]+)\\.(app|exe)$');");
        sb.Append("  if(-not $m.Success){return};");
        sb.Append("  $fver=$m.Groups[1].Value; $fplat=$m.Groups[2].Value+'-'+$m.Groups[3].Value;");
        sb.Append("  if($fplat -ne $plat){return};");
        // The C# escape becomes \" in the batch line, a quote escaped inside the outer quoted
        // -Command string.
        sb.Append("  if($fver -eq $ver){ Write-Host \\\"keep: $n\\\" }");
        sb.Append("  else { Write-Host \\\"remove: $n\\\"; Remove-Item -LiteralPath $_.FullName -Recurse -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("}\"");
        sb.AppendLine();
        sb.AppendLine("del /Q \"%MARKER%\" >nul 2>&1");
        // %~f0 is the script's own full path, so deleting it is the last step.
        sb.AppendLine("del /Q \"%~f0\" >nul 2>&1");
        return sb.ToString();
    }

    // ───────────────────────────── 工具 ─────────────────────────────

    /// 仓库 dist 包外面常常包着一层父目录，这里把唯一的那层剥掉
    private static void FlattenStaging(string dir)
    {
        // Strips one wrapper folder only when the directory holds exactly one entry and that entry
        // is a folder not ending in ".app". Example: staging/GC-1.2.0/GC-1.2.0-win-amd64.exe
        // becomes staging/GC-1.2.0-win-amd64.exe. The folder is moved to a sibling "-flat" path,
        // then renamed back, because it cannot be moved into its own parent while that parent is
        // deleted.
        var entries = Directory.GetFileSystemEntries(dir);
        if (entries.Length != 1 || !Directory.Exists(entries[0])) return;
        var inner = entries[0];
        if (Path.GetFileName(inner).EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return;
        var flat = dir + "-flat";
        if (Directory.Exists(flat)) Directory.Delete(flat, true);
        Directory.Move(inner, flat);
        Directory.Delete(dir, true);
        Directory.Move(flat, dir);
    }

    /// 把解压出来的内容整体放进 payload/
    /// 返回里面那份新版（.app/.exe）的文件名；找不到返回 null
    private static string? MoveToPayload(string staging, string payload)
    {
        try
        {
            // Returns at the first .app or .exe, whichever the unspecified enumeration order
            // reaches first. Entries after it stay in staging and are deleted along with it.
            foreach (var item in Directory.GetFileSystemEntries(staging))
            {
                var name = Path.GetFileName(item);
                // A ".GC" folder in the package is never carried into payload/.
                if (string.Equals(name, ".GC", StringComparison.OrdinalIgnoreCase)) continue;

                // Whatever already sits at the target name is removed first, since Directory.Move
                // and File.Move fail when the destination exists.
                var target = Path.Combine(payload, name);
                if (Directory.Exists(target)) Directory.Delete(target, true);
                else if (File.Exists(target)) File.Delete(target);

                if (Directory.Exists(item))
                    Directory.Move(item, target);
                else
                    File.Move(item, target);

                if (name.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && Directory.Exists(target))
                {
                    // Adds user execute to each top-level file in Contents/MacOS so the bundle can
                    // start. Errors are swallowed, including the exception the Unix mode calls
                    // throw on Windows.
                    var mac = Path.Combine(target, "Contents", "MacOS");
                    if (Directory.Exists(mac))
                    {
                        try
                        {
                            foreach (var f in Directory.GetFiles(mac, "*", SearchOption.TopDirectoryOnly))
                            {
                                var mode = File.GetUnixFileMode(f);
                                File.SetUnixFileMode(f, mode | UnixFileMode.UserExecute);
                            }
                        }
                        catch { }
                    }
                    return name;
                }
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }
        catch (Exception ex)
        {
            // Any move failure is logged and turns into a null result, which DownloadAsync reports
            // as no launcher found.
            Console.Error.WriteLine("安装新版失败: " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Returns the trimmed text after "KEY=" on the first matching line, matching case exactly.
    /// Because "=" is part of the match, key "NAME" does not match a "NAMES=" line. An unreadable
    /// file gives null.
    /// </summary>
    private static string? ReadMarker(string file, string key)
    {
        try
        {
            foreach (var line in File.ReadAllLines(file))
                if (line.StartsWith(key + "=", StringComparison.Ordinal))
                    return line[(key.Length + 1)..].Trim();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Replaces every character invalid in file names, plus '/' and space, with '-'. For example,
    /// "a b/c" becomes "a-b-c".
    /// </summary>
    private static string Safe(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '-');
        return value.Replace('/', '-').Replace(' ', '-');
    }
}
