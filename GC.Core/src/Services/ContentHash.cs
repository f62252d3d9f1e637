/*
 * Fingerprints installed content. MapFiles walks a directory recursively and keeps only the
 * relative paths that pass Distributable. It maps each forward-slash relative path to the
 * lowercase SHA-256 hex of that file. DirectoryHash joins those entries in ordinal path order and
 * hashes the joined text. Because of the fixed order and separator, the hash does not depend on
 * file enumeration order or on the OS path separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GC.Services;

/// <summary>
/// 目录内容哈希：把"已安装内容"指纹化。可分发文件逐个取 sha256，
/// 按相对路径 Ordinal 序拼接 `${relativePath}\0${sha256}\n` 后再整体取 sha256。
/// </summary>
public static class ContentHash
{
    public static string Sha256Hex(byte[] data)
    {
        // Produces a 64-character lowercase hex string.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    public static string Sha256Hex(string text)
    {
        return Sha256Hex(Encoding.UTF8.GetBytes(text));
    }

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Hashes from a stream, so large files are not loaded into memory at once.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static Dictionary<string, string> MapFiles(string directory)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(directory))
        {
            return map;
        }
        foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
        {
            // Backslashes become '/', so map keys and Distributable checks look the same on every
            // platform.
            string rel = Path.GetRelativePath(directory, file).Replace('\\', '/');
            if (!Distributable(rel))
            {
                continue;
            }
            map[rel] = Sha256File(file);
        }
        return map;
    }

    public static string DirectoryHash(string directory)
    {
        return DirectoryHash(MapFiles(directory));
    }

    public static string DirectoryHash(IReadOnlyDictionary<string, string> files)
    {
        var sb = new StringBuilder();
        foreach (KeyValuePair<string, string> kv in files.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Each entry looks like "a/b.txt\0<hex>\n". An empty map hashes the empty string.
            sb.Append(kv.Key).Append('\0').Append(kv.Value).Append('\n');
        }
        return Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    public static string DirectoryHashOrEmpty(string directory)
    {
        // A missing directory gives "" rather than the hash of an empty map, which keeps "not
        // installed" distinct from "installed but empty".
        return Directory.Exists(directory) ? DirectoryHash(directory) : "";
    }

    /// <summary>可分发文件过滤：排除隐藏段、bin/obj 目录与 .user 文件。relativePath 用正斜杠。</summary>
    public static bool Distributable(string relativePath)
    {
        string normalized = relativePath.Replace('\\', '/');
        // A path that starts with '.' or has any segment starting with '.' is excluded, for
        // example ".git/config" or "src/.vs/x".
        if (normalized.StartsWith('.')) return false;
        if (normalized.Contains("/.")) return false;
        // bin and obj are matched case-insensitively, both as the first segment and as any later
        // directory segment.
        if (normalized.StartsWith("bin/", StringComparison.OrdinalIgnoreCase)) return false;
        if (normalized.StartsWith("obj/", StringComparison.OrdinalIgnoreCase)) return false;
        if (normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase)) return false;
        if (normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase)) return false;
        if (normalized.EndsWith(".user", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}
