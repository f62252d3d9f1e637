/*
 * Records and rechecks hashes for an installed model package. Compute hashes <id>.json and every
 * file under <id>.model through ContentHash and keeps the critical ones (dll, json, dylib, so),
 * keyed by paths relative to the package directory. The caller stores them in a
 * ModelIntegrityFile, written next to the model as <id>.integrity.json. Before loading,
 * VerifyForLoad reads that record and rehashes each listed file, stopping at the first one that is
 * missing or changed; a missing record gives IntegrityResult.Missing rather than a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using GC.Models;

namespace GC.Services;

/// <summary>
/// 类似 <c>models/&lt;id&gt;.integrity.json</c> 的文件，登记的是模型包里关键文件（dll、json、dylib、so）
/// 与模型清单的散列。
///
/// 用于装入前复核，防止已装好的模型被事后篡改。
/// </summary>
public sealed class ModelIntegrityFile
{
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>清单文件 SHA-256。</summary>
    public string ManifestSha256 { get; set; } = "";
    /// <summary>目录内容折叠为一条的散列。</summary>
    public string FilesSha256 { get; set; } = "";
    /// <summary>
    /// Keys are "/"-separated paths relative to the package directory, such as
    /// "&lt;id&gt;.model/lib/x.dll" or "&lt;id&gt;.json"; values are SHA-256 strings from
    /// ContentHash.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } = new();
    public string InstalledAt { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>
/// 模型完整性指纹：生成与复核模型包关键文件的散列。
/// </summary>
public static class ModelIntegrity
{
    public const string FileNameSuffix = ".integrity.json";

    public static string IntegrityPath(string modelDirectory, string id)
        => Path.Combine(modelDirectory, id + FileNameSuffix);

    public static ModelIntegrityFile? Read(string modelDirectory, string id)
        => Json.Read<ModelIntegrityFile>(IntegrityPath(modelDirectory, id));

    public static void Write(string modelDirectory, string id, ModelIntegrityFile data)
        => Json.Write(IntegrityPath(modelDirectory, id), data);

    /// <summary>
    /// 为一个已就位的模型包现场生成完整性记录。
    ///
    /// 生成当下的内容即被当作“可信基线”。
    /// </summary>
    public static (string ManifestSha256, string FilesSha256, Dictionary<string, string> Files) Compute(
        string packageDirectory, string id)
    {
        string json = Path.Combine(packageDirectory, id + ".json");
        string model = Path.Combine(packageDirectory, id + ".model");
        // A missing manifest gives an empty hash, and that empty value also keeps it out of the
        // critical map.
        string manifestSha = File.Exists(json) ? ContentHash.Sha256File(json) : "";
        var files = ContentHash.MapFiles(model);
        // The folded hash covers every mapped file, critical or not, but VerifyForLoad compares
        // only the per-file entries.
        string filesSha = ContentHash.DirectoryHash(files);
        var critical = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in files)
        {
            // The "<id>.model/" prefix lets VerifyForLoad resolve each key against the package
            // directory.
            if (IsCritical(kv.Key)) critical[id + ".model/" + kv.Key] = kv.Value;
        }
        if (manifestSha.Length > 0) critical[id + ".json"] = manifestSha;
        return (manifestSha, filesSha, critical);
    }

    /// <summary>
    /// 装入前的复核：逐一比对登记的文件散列，任何一处文件被改动或删除都返回失败结果。
    /// </summary>
    public static IntegrityResult VerifyForLoad(string packageDirectory, string id)
    {
        // Null covers both an absent record and one that Json.Read cannot read.
        ModelIntegrityFile? file = Read(packageDirectory, id);
        if (file is null) return IntegrityResult.Missing;
        // The comparison is case-sensitive, so a record belonging to another model id is rejected.
        if (!string.Equals(file.Id, id, StringComparison.Ordinal))
            return new IntegrityResult(false, true, "完整性记录与模型 id 不符: " + file.Id);
        // Only the files listed in the record are checked, and the first mismatch ends the loop.
        foreach (var (relative, expected) in file.Files)
        {
            // Stored "/" separators are converted to the platform separator before the path is
            // combined.
            string local = Path.Combine(packageDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(local)) return new IntegrityResult(false, true, "缺少文件: " + relative);
            // Hex case is ignored, so uppercase and lowercase digests both match.
            if (!string.Equals(ContentHash.Sha256File(local), expected, StringComparison.OrdinalIgnoreCase))
                return new IntegrityResult(false, true, "文件已被修改: " + relative);
        }
        return new IntegrityResult(true, true, "完整性校验通过");
    }

    private static bool IsCritical(string relativePath)
    {
        // Backslashes are normalized first; matching is by extension only and ignores case, so
        // "X.DLL" counts.
        string p = relativePath.Replace('\\', '/');
        return p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith(".so", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// <see cref="ModelIntegrity.VerifyForLoad"/> 的结果。
/// <para>
/// <c>Missing</c> 表示没有完整性记录：校验被跳过，<c>Present</c> 为 false。
/// </para>
/// </summary>
public sealed record IntegrityResult(bool Ok, bool Present, string Message)
{
    /// <summary>
    /// Ok is true while Present is false, so a caller that requires a record must check Present as
    /// well as Ok.
    /// </summary>
    public static readonly IntegrityResult Missing =
        new(true, false, "没有完整性记录（本地/开发模型），跳过校验");
}
