/*
 * Extracts zip archives only after Inspect has passed every entry. Inspect reads entry metadata
 * without decompressing and throws InvalidOperationException on bad names, symbolic-link entries,
 * oversized entries, too many entries, too large a total or an extreme compression ratio.
 * ExtractToDirectory then reopens the archive, resolves each entry against the full destination
 * path and refuses any target outside it. It writes the files and, outside Windows, copies
 * permission bits from the entry. The size limits rest on the sizes each entry declares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace GC.Services;

/// <summary>
/// 安装包与模型包解包的安全封装。
///
/// 压缩包可以被精心构造出“条目名指向解包目录之外”的情形
/// （<c>../../../etc/x</c>、<c>..\\Windows\\…</c>、绝对路径、UNC 路径、符号链接条目），
/// 解包时直接信任 <see cref="ZipArchiveEntry.FullName"/> 会把任意文件写到任意位置。
/// 本类用两层防线一起挡住这类输入：路径层面的校验 + 声明体积上限。
/// </summary>
public static class SafeArchive
{
    /// <summary>单个压缩包最多允许的条目数。</summary>
    public const int MaxEntries = 20000;

    /// <summary>解压后总体积上限。</summary>
    public const long MaxUncompressedBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>单个条目的解压体积上限。</summary>
    public const long MaxSingleEntryBytes = 1L * 1024 * 1024 * 1024;

    /// <summary>压缩比上限；只在解压体积较大时才据此拒绝，以免误伤正常压缩率极高的小包。</summary>
    public const int MaxCompressionRatio = 200;

    /// <summary>体积检查结果。</summary>
    public sealed record Inspection(int Entries, long UncompressedBytes, long CompressedBytes)
    {
        /// <summary>压缩比（解包大小 / 压缩包大小）。极高的比值是 zip 炸弹的经典标记。</summary>
        public double Ratio => CompressedBytes > 0 ? (double)UncompressedBytes / CompressedBytes : 0;
    }

    /// <summary>
    /// 在真正解包之前先摸清里边的底细。
    /// 这一层校验条目名、符号链接、声明体积与条目数量的上限，不碰实际解压，也不会写任何文件。
    /// </summary>
    public static Inspection Inspect(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        long total = 0;
        int entries = 0;
        foreach (var entry in archive.Entries)
        {
            // The counter is checked first, so the 20001st entry throws before its name is
            // examined.
            if (++entries > MaxEntries)
                throw new InvalidOperationException($"压缩包条目过多（>{MaxEntries}），疑似恶意包");
            ValidateName(entry.FullName);
            AssertNotLink(entry);
            if (entry.Length > MaxSingleEntryBytes)
                throw new InvalidOperationException("条目过大: " + entry.FullName);
            // Each entry is at most 1 GiB and the loop stops once the total passes 2 GiB, so the
            // sum cannot overflow a long.
            total += entry.Length;
            if (total > MaxUncompressedBytes)
                throw new InvalidOperationException("解压后体积超出上限，疑似 zip 炸弹");
        }
        long compressed = new FileInfo(zipPath).Length;
        var inspection = new Inspection(entries, total, compressed);
        // Example: 100 MiB stored in 0.4 MiB is 250:1 and over 64 MiB, so it is rejected; 10 MiB
        // at 1000:1 passes because the total is under 64 MiB.
        if (compressed > 0 && inspection.Ratio > MaxCompressionRatio && total > 64L * 1024 * 1024)
            throw new InvalidOperationException($"压缩比异常（{inspection.Ratio:0.#}:1），疑似 zip 炸弹");
        return inspection;
    }

    /// <summary>把压缩包安全地解到指定目录。</summary>
    public static void ExtractToDirectory(string zipPath, string destination)
    {
        // Only the exceptions matter here; Inspect opens and closes its own handle.
        _ = Inspect(zipPath);
        Directory.CreateDirectory(destination);
        // The trailing separator stops the prefix test from accepting a sibling such as
        // "/dest-other" for "/dest".
        string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            string relative = entry.FullName.Replace('\\', '/');
            // Names ending in "/" are directory entries and only create the directory;
            // ValidateName has already checked them during Inspect.
            if (relative.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(Path.GetFullPath(Path.Combine(root, relative)));
                continue;
            }
            string target = Path.GetFullPath(Path.Combine(root, relative));
            // The check runs on the fully resolved path, after any "." segments or separators have
            // been collapsed.
            if (!target.StartsWith(root, StringComparison.Ordinal))
                throw new InvalidOperationException("压缩包条目越界: " + entry.FullName);
            string? dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // FileMode.Create overwrites a file already at the target.
            using (var input = entry.Open())
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.None))
            {
                input.CopyTo(output);
            }
            // Permissions are applied after the output stream is closed.
            TryApplyUnixMode(entry, target);
        }
    }

    /// <summary>校验压缩包条目名（ZIP 条目名可以自带穿越片段，先于路径展开挡掉）。</summary>
    public static void ValidateName(string fullName)
    {
        string n = fullName.Replace('\\', '/');
        if (n.Length == 0) throw new InvalidOperationException("压缩包含空文件名条目");
        if (n.StartsWith('/')) throw new InvalidOperationException("压缩包含绝对路径: " + fullName);
        if (n.StartsWith("//")) throw new InvalidOperationException("压缩包含 UNC 路径: " + fullName);
        // Catches drive-letter names such as "C:/x" or "c:x".
        if (n.Length >= 2 && n[1] == ':')
            throw new InvalidOperationException("压缩包含盘符路径: " + fullName);
        // Only a segment that is exactly ".." is rejected; "a..b" or "..." pass.
        foreach (string seg in n.Split('/'))
            if (seg == "..") throw new InvalidOperationException("压缩包含父目录穿越: " + fullName);
        if (n.Contains('\0')) throw new InvalidOperationException("压缩包含非法字符: " + fullName);
    }

    private static void AssertNotLink(ZipArchiveEntry entry)
    {
        // Unix 模式位里 S_IFLNK=0xA000。
        int mode = (entry.ExternalAttributes >> 16) & 0xF000;
        // The upper 16 bits of ExternalAttributes hold the Unix st_mode, and masking with 0xF000
        // keeps only the file-type field.
        if (mode == 0xA000)
            throw new InvalidOperationException("压缩包含符号链接条目: " + entry.FullName);
    }

    private static void TryApplyUnixMode(ZipArchiveEntry entry, string target)
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // 0x1FF keeps the read, write and execute bits for owner, group and others; a zero
            // leaves the default permissions.
            int mode = (entry.ExternalAttributes >> 16) & 0x1FF;
            if (mode == 0) return;
            File.SetUnixFileMode(target, (UnixFileMode)mode);
        }
        catch
        {
            // 只影响权限位，不影响内容。
        }
    }
}
