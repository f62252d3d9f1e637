/*
 * Copies a remote model's directory into a folder under the model root named by the model's id,
 * replacing any existing copy. InstallAsync checks the id and every derived path with
 * SafeChildPath and VerifyUnderRoot, and refuses linked paths with EnsureNoLink. It copies all
 * files into a sibling ".installing" folder while reporting byte progress, then swaps that folder
 * in. The swap renames the existing target to ".old", renames staging to the target and deletes
 * the backup. If the swap fails after the backup rename, the backup is moved back; on any failure
 * the staging folder is removed and the exception is rethrown.
 */
using System.IO;
using System.Text.RegularExpressions;
using GC.Models;

namespace GC.Services;

/// <summary>
/// 原地+备份安装远程模型：先拷到 staging → 旧条目重命名为 .old → staging 重命名为目标 → 删除备份。缺一步回滚。
/// </summary>
public static class ModelInstaller
{
    /// <summary>模型 id 校验：禁止分隔符、盘符、.. 与空白，仅允许字母/数字/_-.</summary>
    private static readonly Regex SafeId = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.Compiled);

    /// <summary>
    /// Returns the full target path once the new copy is in place. A blank root, an unsafe id or a
    /// linked path throws InvalidOperationException. Copy, move and cancellation errors are
    /// rethrown after staging is removed.
    /// </summary>
    public static async Task<string> InstallAsync(
        RemoteModel model,
        string modelRoot,
        IProgress<(long done, long total)>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (string.IsNullOrWhiteSpace(modelRoot))
        {
            throw new InvalidOperationException("模型根目录未配置");
        }

        // target, staging and backup are siblings under the root, e.g. root/m1, root/m1.installing
        // and root/m1.old; each one is resolved to a full path and checked to stay under rootFull.
        var target = SafeChildPath(modelRoot, model.Id);
        var rootFull = Path.GetFullPath(modelRoot);
        var staging = VerifyUnderRoot(target + ".installing", rootFull);
        var backup = VerifyUnderRoot(target + ".old", rootFull);
        EnsureNoLink(model.Directory); // 源目录本身不该是链接
        // Any of the three names that already exists as a link is refused before anything is
        // deleted or moved there.
        foreach (var p in new[] { target, staging, backup })
        {
            EnsureNoLink(p);
        }

        // A staging folder left over from an interrupted run is wiped, so stale files cannot end
        // up in the installed copy.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }
        Directory.CreateDirectory(staging);
        // With IgnoreInaccessible false, an unreadable subdirectory makes GetFiles throw instead
        // of being silently left out.
        var scanOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            // 跳过 symlink/junction：防止枚举逃逸到目录外
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false,
        };
        var files = Directory.GetFiles(model.Directory, "*", scanOptions);
        // total is only used for progress: it is the sum of the sizes that could be read, and a
        // size that cannot be read counts as zero.
        long total = 0;
        foreach (var f in files)
        {
            try { total += new FileInfo(f).Length; } catch { /* 忽略读不到的 */ }
        }

        long done = 0;
        try
        {
            foreach (var src in files)
            {
                // Cancellation is checked between files; CopyToAsync also observes the token while
                // a file is being copied.
                ct.ThrowIfCancellationRequested();
                // Each file's relative path is rebuilt under staging and checked again, so a
                // relative path that climbs out of staging with .. is rejected.
                var rel = Path.GetRelativePath(model.Directory, src);
                var dest = VerifyUnderRoot(Path.Combine(staging, rel), Path.GetFullPath(staging));
                var destDir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                await using (var input = File.OpenRead(src))
                await using (var output = File.Create(dest))
                {
                    await input.CopyToAsync(output, 81920, ct).ConfigureAwait(false);
                }
                // done adds the size read back from the written destination file, not the source
                // size.
                long sz = 0;
                try { sz = new FileInfo(dest).Length; } catch { /* 忽略 */ }
                done += sz;
                // When total is 0, done is sent as both values, e.g. (4096, 4096), so the reported
                // total is never smaller than done.
                progress?.Report((done, total > 0 ? total : done));
            }

            // A leftover .old from an earlier run is removed so the backup rename below has a free
            // name.
            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, true);
            }

            // backedUp records whether the old target was moved aside; it decides both the
            // rollback below and the final backup cleanup.
            var backedUp = false;
            try
            {
                if (Directory.Exists(target))
                {
                    Directory.Move(target, backup);
                    backedUp = true;
                }
                Directory.Move(staging, target);
            }
            catch
            {
                // The backup is restored only if the target name is free again, meaning the
                // staging folder never reached it.
                if (backedUp && !Directory.Exists(target) && Directory.Exists(backup))
                {
                    Directory.Move(backup, target);
                }
                throw;
            }
            if (backedUp)
            {
                // Once the new copy is in place, a failed backup delete is ignored and the install
                // still succeeds; the next run removes the leftover .old before its own swap.
                try { Directory.Delete(backup, true); } catch { /* 备份残留容错 */ }
            }

            progress?.Report((total, total));
            return target;
        }
        catch
        {
            // Any failure, including cancellation, removes the staging folder, ignoring errors
            // from that delete, and then rethrows the original exception.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { /* 忽略 */ }
            throw;
        }
    }

    /// <summary>
    /// Rejects blank, ".", "..", separator, colon and rooted ids, and anything SafeId refuses. For
    /// example, "llama-7b.q4" passes, while "-abc" fails because SafeId needs a letter or digit
    /// first. It returns the full path of root/id after confirming that path stays under the root.
    /// </summary>
    private static string SafeChildPath(string root, string id)
    {
        if (string.IsNullOrWhiteSpace(id)
            || id == "."
            || id == ".."
            || id.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
            || Path.IsPathRooted(id)
            || !SafeId.IsMatch(id))
        {
            throw new InvalidOperationException($"非法的模型标识: {id}");
        }
        var rootFull = Path.GetFullPath(root);
        var candidate = Path.Combine(rootFull, id);
        return VerifyUnderRoot(candidate, rootFull);
    }

    /// <summary>确保解析后的路径仍在 rootFull 之下（防 .. 与绝对路径绕过）。</summary>
    private static string VerifyUnderRoot(string candidate, string rootFull)
    {
        var full = Path.GetFullPath(candidate);
        // The prefix ends with a separator, so a sibling such as C:\mx does not pass for root
        // C:\m, and the root itself does not pass either; the comparison ignores case.
        if (!full.StartsWith(
            rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"路径越界: {candidate}");
        }
        return full;
    }

    /// <summary>拒绝符号链接（Unix）/ 重解析点（Windows junction）路径，防止通过链接逃逸根目录。</summary>
    private static void EnsureNoLink(string path)
    {
        // A path that does not exist yet has nothing to inspect and passes.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return;
        }
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException($"拒绝符号链接路径: {path}");
        }
    }
}
