/*
 * Applies a staged update to an install directory and keeps the previous files so it can roll
 * back. Run reads the JSON request from the update directory, checks the manifest signature, then
 * the package size and sha256, inspects the archive, extracts it into "stage" and finds the new
 * launcher there. It moves the staged top-level entries into the install root, and each entry it
 * displaces goes to updateDir/backup. The replaced list is the shared record that
 * ReplaceInstallDirectory, MergeGcBin and RestoreFromBackup fill or consume. After launch it waits
 * for a matching health record: on success it deletes the backup, and on failure it restores the
 * backup and restarts the old launcher. Each outcome writes a state file and returns its own exit
 * code.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using GC.Services;

namespace GC.Savedog;

/// <summary>
/// Exit codes from Run follow the stage that stopped it: 0 success or dry run, 2 signature refused,
/// 3 bad request, 4 bad install root, 5 package checks, 6 extraction or no launcher, 7 replacement
/// failed, 8 rolled back.
/// </summary>
internal sealed class Applier
{
    private readonly ApplyOptions _options;
    private readonly Log _log;

    /// <summary>
    /// Matches names such as "GC-1.2.3-abc-def.exe" or "gcl-2.0-x-y.exe", in any case: a GC or GCL
    /// prefix, at least two dot-separated numeric parts, then two alphanumeric segments. These
    /// names get the top priority of 110 in MainExecutablePriority.
    /// </summary>
    private static readonly Regex VersionedExePattern = new(
        @"^(?:GC|GCL)-\d+(?:\.\d+)+-[A-Za-z0-9]+-[A-Za-z0-9]+\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Allows 1 to 199 characters: an ASCII letter or digit first, then letters, digits, dots,
    /// underscores or hyphens. Without separators, and with no leading dot to form "..",
    /// Path.Combine(stageDir, name) stays a direct child of the stage directory.
    /// </summary>
    private static readonly Regex SafeNamePattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{0,198}$",
        RegexOptions.CultureInvariant);

    public Applier(ApplyOptions options, Log log)
    {
        _options = options;
        _log = log;
    }

    /// <summary>返回退出码：0 成功，非 0 失败。</summary>
    public int Run()
    {
        // Made absolute once so that the relative request paths, and later the IsSameOrInside
        // checks against the install root, all resolve against a fixed base.
        var updateDir = Path.GetFullPath(_options.UpdateDir);
        var requestPath = Path.Combine(updateDir, SavedogFiles.ApplyRequest);
        if (!File.Exists(requestPath))
        {
            return Fail(updateDir, "找不到更新申请 apply-request.json",
                3,
                "Update request not found: apply-request.json");
        }

        // A null result or a blank Version both end with code 3, before anything else is read or
        // changed.
        var request = Json.Read<SavedogRequest>(requestPath);
        if (request == null || string.IsNullOrWhiteSpace(request.Version))
        {
            return Fail(updateDir, "更新申请内容不完整",
                3,
                "The update request is incomplete");
        }

        // 文件名只允许 ASCII：不合法直接拒绝。
        if (!ValidName(request.PackageName))
        {
            return Fail(updateDir, "更新包名不合法: " + request.PackageName,
                3,
                "Invalid package name: " + request.PackageName);
        }

        _log.Info($"开始应用 v{request.Version}（{request.Rid}，{request.PackageName}）",
            $"Starting apply of v{request.Version} ({request.Rid}, {request.PackageName})");

        // 等主程序退出。
        if (_options.WaitPid > 0 && !WaitForExit(_options.WaitPid, TimeSpan.FromSeconds(60)))
            _log.Warn($"等待进程 {_options.WaitPid} 退出超时，继续尝试",
                $"Timed out waiting for process {_options.WaitPid} to exit; continuing anyway");

        // An explicit InstallDir wins. Otherwise InstallRelative is resolved from the update
        // directory: for example, updateDir /a/b/update with ".." gives /a/b.
        var installRoot = string.IsNullOrWhiteSpace(_options.InstallDir)
            ? Path.GetFullPath(Path.Combine(updateDir, request.InstallRelative))
            : Path.GetFullPath(_options.InstallDir);
        if (!Directory.Exists(installRoot))
        {
            return Fail(updateDir, "安装目录不存在: " + installRoot,
                4,
                "Install directory does not exist: " + installRoot);
        }

        // 开发机上不替换源码树：源码树里有 GC.sln。
        if (!_options.Force && File.Exists(Path.Combine(installRoot, "GC.sln")))
        {
            // Only the Force option gets past this check, which looks for GC.sln in the install
            // root.
            return Fail(updateDir, "检测到源码目录，拒绝在源码树里替换程序",
                4,
                "Source tree detected; refusing to replace files inside it");
        }

        // === 1. 清单：先验签名（签名就是真正的防线）。
        var requireSignature = request.RequireSignature && SignatureKeyring.Enforced;
        // The manifest path is relative to the update directory. A missing file passes null to
        // Verify, which then decides the trust level. A signature is required only when the
        // request asks for one and the keyring is enforced.
        var manifestPath = Path.Combine(updateDir, request.ManifestPath);
        var manifestJson = File.Exists(manifestPath) ? File.ReadAllText(manifestPath) : null;
        var verification = ManifestSignature.Verify(manifestJson, requireSignature);

        // 验签失败绝不静默放行：申请要求验签却失败，拒绝应用。
        if (verification.Trust == ManifestTrust.Invalid
            || (!verification.IsTrusted && requireSignature))
        {
            _log.Error($"清单验签失败（{verification.Trust}）：{verification.Error}",
                $"Manifest signature check failed ({verification.Trust}): {verification.Error}");
            // Refuse writes a "refused" state and returns 2. It does not log anything itself,
            // which is why the error is logged just above.
            return Refuse(updateDir, request, verification);
        }

        // Reaching this point untrusted means the trust level was not Invalid and no signature was
        // required.
        if (!verification.IsTrusted)
            _log.Warn("清单未签名，按调用方要求放行：" + verification.Error,
                "Manifest is unsigned; continuing as requested: " + verification.Error);

        _log.Info($"清单可信度：{verification.Trust}" +
            (verification.KeyId != null ? $"（{verification.KeyId}）" : ""),
            $"Manifest trust: {verification.Trust}" +
            (verification.KeyId != null ? $" ({verification.KeyId})" : ""));

        // === 2. 更新包：存在性、size、sha256（sha256 只由本地哈希说了算）。
        var packagePath = Path.Combine(updateDir, request.PackageZip);
        // Every package-level failure from here to the archive inspection returns code 5.
        if (!File.Exists(packagePath))
        {
            return Fail(updateDir, "更新包不存在: " + request.PackageZip,
                5, "Package not found: " + request.PackageZip);
        }

        var info = new FileInfo(packagePath);
        // A PackageSize of zero or less turns the size check off.
        if (request.PackageSize > 0 && info.Length != request.PackageSize)
        {
            return Fail(updateDir,
                $"更新包体积不符（期望 {request.PackageSize}，实际 {info.Length}）",
                5,
                $"Package size mismatch (expected {request.PackageSize}, got {info.Length})");
        }

        // 清单验签通过时，sha256 以已签名清单里本平台的发布包为准：申请文件本身没有签名。
        var expectedHash = request.PackageSha256;
        // With a verified manifest, the unsigned request's own sha256 is discarded. The hash comes
        // from the signed launcher package for request.Rid, or for "default" when that is missing.
        // If neither exists, or the value is blank, the apply is refused.
        if (verification.Trust == ManifestTrust.Verified)
        {
            // A null result from Parse leaves packages null, so expectedHash becomes "" and the
            // blank check below fails the apply.
            var packages = ManifestLoader.Parse(manifestJson, out _)?.Launcher.Packages;
            expectedHash = packages != null && (packages.TryGetValue(request.Rid, out var signed) ||
                packages.TryGetValue("default", out signed)) ? signed.Sha256.Trim() : "";
            if (string.IsNullOrWhiteSpace(expectedHash))
                return Fail(updateDir, "已签名清单缺少该平台的 sha256，拒绝应用",
                    5, "The signed manifest has no sha256 for this platform; refusing to apply");
        }

        // The local hash is always computed. It is compared without regard to case only when an
        // expected value exists. A blank expected value skips the comparison and only produces the
        // warning below.
        var actualHash = ContentHash.Sha256File(packagePath);
        if (!string.IsNullOrWhiteSpace(expectedHash) &&
            !string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            return Fail(updateDir, "更新包 sha256 与清单不符，已丢弃",
                5,
                "Package sha256 does not match the manifest; discarded");
        }

        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            _log.Warn("清单没有提供 sha256，仅依赖签名与解压校验",
                "Manifest has no sha256; relying on the signature and extraction checks only");
        }

        // === 3. 压缩包安全性（不假定压缩包可信）。
        SafeArchive.Inspection inspection;
        try
        {
            // Inspect reports an unsafe archive by throwing, and any exception becomes code 5. The
            // size is logged in whole MB by integer division: 5,000,000 bytes shows as 4 MB.
            inspection = SafeArchive.Inspect(packagePath);
            _log.Info(
                $"更新包检查通过：{inspection.Entries} 个条目，{inspection.UncompressedBytes / 1024 / 1024} MB，压缩比 {inspection.Ratio:0.0}:1",
                $"Package inspection passed: {inspection.Entries} entries, {inspection.UncompressedBytes / 1024 / 1024} MB, ratio {inspection.Ratio:0.0}:1");
        }
        catch (Exception ex)
        {
            return Fail(updateDir, "更新包安全性检查失败: " + ex.Message,
                5,
                "Package safety check failed: " + ex.Message);
        }

        // === 4. 先解到暂存目录，暂存目录也受同样的约束。
        var stageDir = Path.Combine(updateDir, "stage");
        // The stage directory is wiped first so that leftovers from an earlier run cannot mix with
        // this package.
        ClearDirectory(stageDir);
        try
        {
            SafeArchive.ExtractToDirectory(packagePath, stageDir);
            // Flattening runs after extraction so that FindArtifact and the replacement step see
            // the real top-level entries.
            FlattenSingleDirectory(stageDir);
        }
        catch (Exception ex)
        {
            // Failed extraction leaves nothing staged and returns code 6.
            ClearDirectory(stageDir);
            return Fail(updateDir, "解压失败: " + ex.Message,
                6, "Extraction failed: " + ex.Message);
        }

        // === 5. 暂存目录里必须自带一份新版 GC，否则这个包没法替换。
        var artifact = FindArtifact(stageDir, request.PackageName);
        // Without a launcher in the stage, the install directory is never touched.
        if (artifact == null)
        {
            ClearDirectory(stageDir);
            return Fail(updateDir, "更新包里没有找到新版程序（" + request.PackageName + "）",
                6,
                "No new launcher found in the package (" + request.PackageName + ")");
        }

        // Only the name is kept, because the top-level stage entry moves to installRoot under that
        // same name. Later launch paths are built from it.
        var artifactName = Path.GetFileName(artifact);

        // === 6. 演练模式只校验，不改动任何文件。
        if (_options.DryRun)
        {
            // A dry run returns 0 after every check, leaving the install root untouched. Only the
            // stage directory is cleared. The package and the request file stay in place.
            _log.Info($"[dry-run] 校验全部通过，将整目录安装到 {installRoot}（{Directory.GetFileSystemEntries(stageDir).Length} 个顶层条目）",
                $"[dry-run] All checks passed; would install the whole directory to {installRoot} " +
                $"({Directory.GetFileSystemEntries(stageDir).Length} top-level entries)");
            ClearDirectory(stageDir);
            return 0;
        }

        // 上次启动已经验证过的目标版本：重复提交时不必再折腾一遍安装目录。
        var lastGood = ReadLastGood(updateDir);
        // This is a shortcut for a repeated request. SameVersion normalizes both sides, so
        // "v1.2.0" matches "1.2". The shortcut needs a last-good record for that version and the
        // launcher name already present in the install root. It then skips replacement and launch,
        // cleans up, and reports success without PreviousVersion.
        if (lastGood != null && SameVersion(lastGood.Version, request.Version) &&
            (File.Exists(Path.Combine(installRoot, artifactName)) ||
             Directory.Exists(Path.Combine(installRoot, artifactName))))
        {
            _log.Info($"v{request.Version} 已安装且上次启动正常，视为已安装",
                $"v{request.Version} is already installed and started fine last time; treating as installed");
            ClearDirectory(stageDir);
            TryDelete(packagePath);
            TryDelete(requestPath);
            WriteState(updateDir, new SavedogState
            {
                Status = "applied",
                Version = request.Version,
                PackageName = artifactName,
                Verified = true,
                Message = "目标版本已存在，无需替换",
            });
            return 0;
        }

        // === 7. 真正的替换。
        var replaced = new List<(string Name, string BackupResult)>();
        // ReplaceInstallDirectory appends to replaced as it moves entries. That lets a failure
        // halfway through be undone entry by entry with the same list.
        if (!ReplaceInstallDirectory(stageDir, installRoot, updateDir, replaced, out var replaceError))
        {
            // 还原：把备份搬回来。
            RestoreFromBackup(installRoot, replaced);
            ClearDirectory(stageDir);
            return Fail(updateDir, "安装失败: " + replaceError,
                7, "Installation failed: " + replaceError);
        }

        _log.Info($"新版已就位：{artifactName}（替换 {replaced.Count} 个条目）",
            $"New version in place: {artifactName} (replaced {replaced.Count} entries)");

        // === 8. 清掉旧健康状态，然后启动新版。
        StartupHealth.Clear(updateDir);

        // The startup health marker was cleared just before this, so a marker left by the old
        // version cannot satisfy WaitForHealth for the new one.
        Process? launched = null;
        try
        {
            // A launch exception leaves launched null, which makes healthy false and sends the run
            // into rollback.
            launched = Launch(artifactPath: Path.Combine(installRoot, artifactName));
        }
        catch (Exception ex)
        {
            _log.Error("启动新版失败: " + ex.Message, "Failed to start the new version: " + ex.Message);
        }

        var healthy = launched != null &&
                      WaitForHealth(updateDir, request.Version, launched,
                          TimeSpan.FromSeconds(_options.TimeoutSeconds));

        if (healthy)
        {
            _log.Info($"v{request.Version} 启动正常，更新完成",
                $"v{request.Version} started successfully; update complete");

            // The backup is deleted only after health passes. The last-good record written next
            // feeds both the repeat shortcut and the rollback candidate order.
            CleanupBackup(updateDir);
            WriteLastGood(updateDir, request.Version, artifactName);
            WriteState(updateDir, new SavedogState
            {
                Status = "applied",
                Version = request.Version,
                PreviousVersion = lastGood?.Version,
                PackageName = artifactName,
                Verified = true,
                Message = "更新已应用",
            });

            ClearDirectory(stageDir);
            TryDelete(packagePath);
            TryDelete(requestPath);
            return 0;
        }

        // === 9. 没通过：杀掉新版、还原备份、再顶一个回来。
        _log.Error($"v{request.Version} 启动后未通过健康检查（{_options.TimeoutSeconds}s），开始回滚",
            $"v{request.Version} did not pass the health check after {_options.TimeoutSeconds}s; rolling back");

        // The whole process tree of the new version is stopped before its files are deleted or
        // moved back.
        TryKill(launched);
        // The same record is replayed: entries the package added are deleted, and displaced
        // entries are moved back.
        var restored = RestoreFromBackup(installRoot, replaced);
        _log.Info(restored ? "已还原为更新前的文件" : "部分文件未能还原，请手动重新安装",
            restored ? "Restored the pre-update files" : "Some files could not be restored; please reinstall manually");

        // The previous launcher is started only when every entry was restored, so it never runs
        // against a half-restored directory.
        var revived = restored && TryLaunchPrevious(installRoot, updateDir, lastGood, request.PlatformLabel);

        WriteState(updateDir, new SavedogState
        {
            Status = "rolledback",
            Version = request.Version,
            PreviousVersion = lastGood?.Version,
            PackageName = artifactName,
            Verified = true,
            Message = revived
                ? "新版本未通过启动检查，已回滚到上一个版本"
                : "新版本未通过启动检查，已移除；未找到可回滚的旧版本，请手动重新安装",
        });

        ClearDirectory(stageDir);
        TryDelete(packagePath);
        TryDelete(requestPath);
        // The package and the request are deleted after a rollback, so the same request is not
        // applied again. The state file records the outcome.
        return 8;
    }

    private static bool ValidName(string name) => SafeNamePattern.IsMatch(name);

    /// <summary>轮询等待父进程退出。返回 false 表示超时。</summary>
    private static bool WaitForExit(int pid, TimeSpan timeout)
    {
        // Polls every 200 ms. An ArgumentException from GetProcessById, and any other exception,
        // is treated as an exit. It returns false only once the deadline passes.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                if (proc.HasExited) return true;
            }
            catch (ArgumentException)
            {
                return true; // 进程已经不存在
            }
            catch
            {
                return true;
            }

            Thread.Sleep(200);
        }

        return false;
    }

    /// <summary>
    /// 有些打包工具会在压缩包里多包一层目录；
    /// 只有唯一的那一层目录才需要展平，展平之后仍然是完整目录。
    /// </summary>
    private static void FlattenSingleDirectory(string stageDir)
    {
        // Only a stage holding exactly one directory is flattened: stage/GC-1.2/{GC.exe, lib}
        // becomes stage/{GC.exe, lib}.
        var entries = Directory.GetFileSystemEntries(stageDir);
        if (entries.Length != 1 || !Directory.Exists(entries[0]))
            return;

        var inner = entries[0];
        if (Path.GetFileName(inner).EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            return; // macOS .app 包本身也是目录，不能当成多余的一层

        // The inner directory cannot be moved onto its own parent's path. So it goes to a sibling
        // "-flat" directory first, the stage is deleted, and the sibling is renamed back. A stale
        // sibling from an earlier run is removed first.
        var tmp = stageDir + "-flat";
        if (Directory.Exists(tmp))
            Directory.Delete(tmp, true);

        Directory.Move(inner, tmp);
        Directory.Delete(stageDir, true);
        Directory.Move(tmp, stageDir);
    }

    /// <summary>
    /// 在暂存目录里找到新版启动器：先找包名对应的条目；
    /// 找不到时取优先级最高的 exe，再退回到 .app 包。
    /// </summary>
    private static string? FindArtifact(string stageDir, string packageName)
    {
        // packageName has already passed ValidName in Run, so this lookup stays at the top level
        // of the stage.
        if (!string.IsNullOrWhiteSpace(packageName))
        {
            var named = Path.Combine(stageDir, packageName);
            if (File.Exists(named) || Directory.Exists(named))
                return named;
        }

        var candidates = Directory.GetFileSystemEntries(stageDir);

        // Only top-level files with a priority above zero count. The highest priority wins, and
        // ties go to the name without regard to case. For example, GC-UI.exe (100) beats GC.exe
        // (90), and a versioned exe (110) beats both.
        var mainExe = candidates
            .Where(File.Exists)
            .OrderByDescending(e => MainExecutablePriority(Path.GetFileName(e)))
            .ThenBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(e => MainExecutablePriority(Path.GetFileName(e)) > 0);
        if (mainExe != null)
            return mainExe;

        // The .app fallback takes the first bundle in enumeration order.
        foreach (var entry in candidates)
        {
            if (Directory.Exists(entry) &&
                Path.GetFileName(entry).EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                return entry;
        }

        return null;
    }

    private static int MainExecutablePriority(string fileName)
    {
        // Non-.exe names score 0, except that on non-Windows systems a file named exactly "GC"
        // passes. On Linux "GC" scores 90 and "GC-UI" scores 0, while on Windows "GC" scores 0.
        if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && (OperatingSystem.IsWindows() || fileName != "GC"))
            return 0;
        if (VersionedExePattern.IsMatch(fileName))
            return 110;

        // Helper names are excluded with 0. Any other .exe scores 10, so it is still picked when
        // no known name is present.
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return stem switch
        {
            "GC-UI" => 100,
            "GC" => 90,
            "GC.UI.Server" => 80,
            "GC-SAVEDOG" => 0,
            "createdump" => 0,
            "singlefilehost" => 0,
            _ => 10,
        };
    }

    /// <summary>启动新版。.app 包优先直接启动 Contents/MacOS 里的程序，否则走 open。</summary>
    private Process? Launch(string artifactPath)
    {
        // A directory artifact is treated as an .app bundle. Ordering by a bool puts the file
        // named exactly "GC" first; otherwise the first file in Contents/MacOS is used.
        if (Directory.Exists(artifactPath))
        {
            // .app 包
            var macosDir = Path.Combine(artifactPath, "Contents", "MacOS");
            if (Directory.Exists(macosDir))
            {
                var exe = Directory.GetFiles(macosDir)
                    .OrderByDescending(f => Path.GetFileName(f) == "GC")
                    .FirstOrDefault();
                if (exe != null)
                {
                    MakeExecutable(exe);
                    return StartProcess(exe, Path.GetDirectoryName(exe)!);
                }
            }

            // The Process returned here belongs to the "open" command and not to the bundle's
            // program, and WaitForHealth watches that process.
            MakeExecutable(Path.Combine(artifactPath, "Contents", "MacOS", "GC"));
            var psi = new ProcessStartInfo("open") { UseShellExecute = false };
            psi.ArgumentList.Add("-n");
            psi.ArgumentList.Add(artifactPath);
            return Process.Start(psi);
        }

        // A plain file is started with its own directory as the working directory.
        return StartProcess(artifactPath, Path.GetDirectoryName(artifactPath)!);
    }

    private static Process StartProcess(string file, string cwd)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = cwd };
        return Process.Start(psi)!;
    }

    private static void MakeExecutable(string file)
    {
    }

    /// <summary>
    /// Polls every 250 ms. Success needs an Ok record whose version matches after normalization. If
    /// the process exits first, the result is false. At the deadline, a process that is still
    /// running counts as healthy. With a timeout of 0 the loop never runs, and only that last check
    /// decides.
    /// </summary>
    private bool WaitForHealth(string updateDir, string expectedVersion, Process process, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var record = StartupHealth.Read(updateDir);
            if (record != null && record.Ok && SameVersion(record.Version, expectedVersion))
            {
                _log.Info($"收到健康标记（pid {record.Pid}）", $"Health marker received (pid {record.Pid})");
                return true;
            }

            if (process.HasExited)
            {
                _log.Error($"新版进程已退出（退出码 {process.ExitCode}）",
                    $"The new process exited (code {process.ExitCode})");
                return false;
            }

            Thread.Sleep(250);
        }

        // 超时：新版还活着但没打标记。
        if (!process.HasExited)
        {
            _log.Warn("未收到健康标记，但进程仍在运行，按成功处理",
                "No health marker, but the process is still running; treating as success");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Both sides are normalized first, and two blank or null versions compare equal.
    /// </summary>
    private static bool SameVersion(string? a, string? b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips a leading v and keeps numeric parts up to the first non-integer part, then drops
    /// trailing zeros. "v1.2.0" gives "1.2", "1.02" gives "1.2", and "1.2.0-beta" stops at "0-beta"
    /// and gives "1.2". When nothing numeric is left, as with "abc" or "0.0", the trimmed text is
    /// returned as it is.
    /// </summary>
    private static string? Normalize(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;
        var trimmed = version.Trim().TrimStart('v', 'V');
        var parts = trimmed.Split('.');
        var list = new List<string>();
        foreach (var p in parts)
        {
            if (!int.TryParse(p, out var n))
                break;
            list.Add(n.ToString());
        }

        while (list.Count > 0 && list[^1] == "0")
            list.RemoveAt(list.Count - 1);

        return list.Count == 0 ? trimmed : string.Join('.', list);
    }

    /// <summary>
    /// Kills the whole process tree. It ignores the race where the process exits between the check
    /// and the kill.
    /// </summary>
    private static void TryKill(Process? process)
    {
        if (process == null)
            return;
        try
        {
            if (!process.HasExited)
                process.Kill(true);
        }
        catch
        {
            // 已经退出或没权限，都无所谓
        }
    }

    /// <summary>
    /// 把暂存目录里的条目移进安装目录，替换掉同名的旧条目，并把被顶掉的条目放进备份目录。
    /// 任何一项失败，调用方就用 backupRecord 还原。
    /// </summary>
    private bool ReplaceInstallDirectory(
        string stageDir, string installRoot, string updateDir,
        List<(string Name, string BackupResult)> backupRecord,
        out string? error)
    {
        error = null;
        var backupDir = Path.Combine(updateDir, "backup");

        try
        {
            Directory.CreateDirectory(installRoot);
            // The backup directory is recreated empty, so it only ever holds entries displaced by
            // this run.
            ClearDirectory(backupDir);
            Directory.CreateDirectory(backupDir);

            var stageEntries = new List<string>();

            // 1) 先处理 .GC：它需要"合并"式更新，其余条目一律整体覆盖。
            foreach (var entry in Directory.GetFileSystemEntries(stageDir))
            {
                var name = Path.GetFileName(entry);

                // .GC is merged before the protection check, because IsProtected would otherwise
                // skip it.
                if (string.Equals(name, ".GC", StringComparison.OrdinalIgnoreCase))
                {
                    MergeGcBin(entry, installRoot, backupDir, backupRecord);
                    continue;
                }

                // 受保护的条目（包括正在运行的本程序）不能被覆盖。
                if (IsProtected(name))
                {
                    _log.Warn("跳过受保护文件，保留旧版本：" + name,
                        "Skipping protected file, keeping the old one: " + name);
                    continue;
                }

                stageEntries.Add(entry);
            }

            // 2) 新版带来的顶层条目名。
            var rootEntryNames = new HashSet<string>(stageEntries.Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);

            // 2b) 只属于旧版的残留也一起收进备份。
            foreach (var entry in Directory.GetFileSystemEntries(installRoot))
            {
                // Old entries that the new version does not bring are also moved to backup, so the
                // install root ends up matching the stage. Protected names are skipped, as is the
                // update directory itself when it sits inside the install root, e.g.
                // installRoot/update.
                var name = Path.GetFileName(entry);
                if (rootEntryNames.Contains(name) || IsProtected(name))
                    continue;
                if (IsSameOrInside(entry, updateDir))
                    continue;

                var backupEntry = Path.Combine(backupDir, name);
                MoveEntry(entry, backupEntry);
                backupRecord.Add((name, backupEntry));
                _log.Info("旧版残留已备份: " + name, "Old leftover backed up: " + name);
            }

            foreach (var entry in stageEntries)
            {
                var name = Path.GetFileName(entry);
                var target = Path.Combine(installRoot, name);
                var backupEntry = Path.Combine(backupDir, name);

                // An existing target is moved to backup before the new entry takes its place. A
                // missing one is recorded with a null backup, so that restoring deletes the entry
                // the package added.
                if (File.Exists(target) || Directory.Exists(target))
                {
                    MoveEntry(target, backupEntry);
                    backupRecord.Add((name, backupEntry));
                }
                else
                {
                    backupRecord.Add((name, null!));
                }

                MoveEntry(entry, target);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception stops the loop and returns the message. Entries recorded so far stay
            // in backupRecord for the caller's restore.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 把新版 .GC/bin 里的文件更新进现有 .GC/bin：被顶掉的文件也进备份，便于还原。
    /// </summary>
    private void MergeGcBin(string stageGcDir, string installRoot, string backupDir,
        List<(string Name, string BackupResult)> backupRecord)
    {
        try
        {
            var stageBin = Path.Combine(stageGcDir, "bin");
            if (!Directory.Exists(stageBin))
                return;

            var targetBin = Path.Combine(installRoot, ".GC", "bin");
            Directory.CreateDirectory(targetBin);

            foreach (var file in Directory.GetFiles(stageBin))
            {
                var fileName = Path.GetFileName(file);
                var recordName = Path.Combine(".GC", "bin", fileName);
                var backupFile = Path.Combine(backupDir, ".GC-bin", fileName);
                var target = Path.Combine(targetBin, fileName);

                if (File.Exists(target))
                {
                    MoveEntry(target, backupFile);
                    backupRecord.Add((recordName, backupFile));
                }
                else
                {
                    backupRecord.Add((recordName, null!));
                }

                MoveEntry(file, target);
                _log.Info("已更新非本体文件: " + recordName, "Updated non-core file: " + recordName);
            }
        }
        catch (Exception ex)
        {
            // 合并失败不整体回滚主程序，但已挪进备份的 .GC/bin 文件要搬回来：成功后备份会被删掉。
            var merged = backupRecord.Where(r => r.Name.StartsWith(Path.Combine(".GC", "bin"), StringComparison.Ordinal)).ToList();
            // Only the .GC/bin records are replayed and then removed from the shared list. The
            // merge failure does not fail ReplaceInstallDirectory, and the main replacement goes
            // on.
            RestoreFromBackup(installRoot, merged);
            backupRecord.RemoveAll(merged.Contains);
            _log.Warn("合并 .GC/bin 失败（继续使用已有版本）：" + ex.Message,
                "Failed to merge .GC/bin (keeping the existing one): " + ex.Message);
        }
    }

    /// <summary>把备份记录里的条目搬回安装目录；新增的条目要先删掉。</summary>
    private bool RestoreFromBackup(string installRoot, List<(string Name, string BackupResult)> backupRecord)
    {
        // For each record it deletes what is installed, then moves the backup back if one exists.
        // A null backup means the entry was new, and a backup that has vanished is skipped. A
        // failure marks the result false but the loop continues. An empty list returns true.
        var allRestored = true;
        foreach (var (name, backup) in backupRecord)
        {
            var installed = Path.Combine(installRoot, name);
            try
            {
                DeleteEntry(installed);
                if (string.IsNullOrWhiteSpace(backup))
                    continue; // 新版带来的新条目，删掉即可

                if (!File.Exists(backup) && !Directory.Exists(backup))
                    continue;

                MoveEntry(backup, installed);
                _log.Info("已还原: " + name, "Restored: " + name);
            }
            catch (Exception ex)
            {
                allRestored = false;
                _log.Warn("还原 " + name + " 失败: " + ex.Message,
                    "Failed to restore " + name + ": " + ex.Message);
            }
        }

        return allRestored;
    }

    private void CleanupBackup(string updateDir)
    {
        // Failing to delete the backup is only logged. The update has already succeeded by the
        // time this runs.
        var backupDir = Path.Combine(updateDir, "backup");
        try
        {
            if (Directory.Exists(backupDir))
                Directory.Delete(backupDir, true);
        }
        catch (Exception ex)
        {
            _log.Warn("清理备份失败: " + ex.Message, "Failed to clean up the backup: " + ex.Message);
        }
    }

    /// <summary>
    /// Three names are protected: .GC, the running executable's own file name, and "backup". When
    /// ProcessPath is null the name is empty and that check is skipped.
    /// </summary>
    private static bool IsProtected(string name)
    {
        // .GC 只做合并式更新，任何包都不能整体替换它。
        if (string.Equals(name, ".GC", StringComparison.OrdinalIgnoreCase))
            return true;

        var selfName = Path.GetFileName(Environment.ProcessPath ?? "");
        if (!string.IsNullOrWhiteSpace(selfName) &&
            string.Equals(name, selfName, StringComparison.OrdinalIgnoreCase))
            return true;

        return string.Equals(name, "backup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 判断 path 是否就是 container 本身或位于其内部。
    /// </summary>
    private static bool IsSameOrInside(string path, string container)
    {
        try
        {
            // Both paths are made absolute and trailing separators are removed. The separator
            // appended in the prefix test keeps "/x/update2" from counting as inside "/x/update".
            // Comparison ignores case, and any path error returns false.
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            var fullContainer = Path.GetFullPath(container).TrimEnd(Path.DirectorySeparatorChar);
            return fullPath.Equals(fullContainer, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(fullContainer + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void MoveEntry(string source, string destination)
    {
        // The destination's parent is created first, which backup/.GC-bin relies on.
        var parent = Path.GetDirectoryName(destination);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);

        if (Directory.Exists(source))
        {
            Directory.Move(source, destination);
            return;
        }

        try
        {
            // Files overwrite an existing destination. On an IOException the move falls back to
            // copy and delete.
            File.Move(source, destination, true);
        }
        catch (IOException)
        {
            // File.Move 失败时，复制后删除源文件。
            File.Copy(source, destination, true);
            File.Delete(source);
        }
    }

    private static void DeleteEntry(string path)
    {
        // A missing path is a no-op, so restoring a record whose entry is already gone does not
        // fail.
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
            return;
        }

        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>新版起不来时，重新启动安装目录里的旧版本。</summary>
    private bool TryLaunchPrevious(
        string installRoot,
        string updateDir,
        LastGoodVersion? lastGood,
        string platform)
    {
        // 优先启动上一个已验证的包名；再收集安装目录里的可执行文件与 .app 包。
        var candidates = new List<string>();
        // The last verified package name is tried first. After it come install-root entries that
        // qualify as a launcher or an .app bundle, minus protected names.
        if (lastGood != null && !string.IsNullOrWhiteSpace(lastGood.PackageName))
            candidates.Add(Path.Combine(installRoot, lastGood.PackageName));

        foreach (var entry in Directory.GetFileSystemEntries(installRoot))
        {
            var name = Path.GetFileName(entry);
            if (IsProtected(name))
                continue;
            if (MainExecutablePriority(name) > 0 ||
                (Directory.Exists(entry) && name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(entry);
            }
        }

        // Distinct keeps first-seen order, so the last-good name keeps its lead. The first
        // candidate that exists and launches without throwing ends the search, with no health
        // wait.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                continue;

            try
            {
                Launch(candidate);
                _log.Info("已回滚启动: " + Path.GetFileName(candidate),
                    "Rolled back and started: " + Path.GetFileName(candidate));
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("回滚启动失败 " + Path.GetFileName(candidate) + ": " + ex.Message,
                    "Failed to start rollback candidate " + Path.GetFileName(candidate) + ": " + ex.Message);
            }
        }

        return false;
    }

    // === 状态与结果

    private void WriteState(string updateDir, SavedogState state)
    {
        try
        {
            // A failed state write is only logged, so it never changes Run's exit code.
            Json.Write(Path.Combine(updateDir, SavedogFiles.State), state);
        }
        catch (Exception ex)
        {
            _log.Warn("写状态失败: " + ex.Message, "Failed to write state: " + ex.Message);
        }
    }

    private int Fail(string updateDir, string zh, int code, string? en = null)
    {
        // The English text falls back to the Chinese one. The state records only the Chinese
        // message and the status "failed", with no version.
        _log.Error(zh, en ?? zh);
        WriteState(updateDir, new SavedogState { Status = "failed", Message = zh });
        return code;
    }

    private int Refuse(string updateDir, SavedogRequest request, ManifestVerification verification)
    {
        WriteState(updateDir, new SavedogState
        {
            Status = "refused",
            Version = request.Version,
            PackageName = request.PackageName,
            Verified = false,
            Message = "清单验签失败：" + verification.Error,
        });
        return 2;
    }

    private static LastGoodVersion? ReadLastGood(string updateDir)
        => Json.Read<LastGoodVersion>(Path.Combine(updateDir, SavedogFiles.LastGood));

    private static void WriteLastGood(string updateDir, string version, string packageName)
    {
        try
        {
            // Read back by ReadLastGood on the next run for the repeat shortcut and the rollback
            // order.
            Json.Write(Path.Combine(updateDir, SavedogFiles.LastGood),
                new LastGoodVersion { Version = version, PackageName = packageName });
        }
        catch
        {
            // 写失败不影响更新结果。
        }
    }

    // === 文件清理

    private static void ClearDirectory(string path)
    {
        // Deletes the whole directory recursively and ignores errors, so callers cannot assume it
        // is gone afterwards.
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
            // 清不掉也不影响后续操作。
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Removes files only, and ignores errors.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
