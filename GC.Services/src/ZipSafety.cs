/*
 * Extraction checks that the archive exists and throws FileNotFoundException if it does not, then
 * hands the work to SafeArchive; Inspect passes straight through.
 */
using System.IO.Compression;

namespace GC.Services;

/// <summary>zip 解压与检查，委托给 <see cref="SafeArchive"/>。</summary>
public static class ZipSafety
{
    public static void ExtractToDirectory(string zipPath, string destination)
    {
        if (!File.Exists(zipPath)) throw new FileNotFoundException("压缩包不存在", zipPath);
        SafeArchive.ExtractToDirectory(zipPath, destination);
    }

    public static SafeArchive.Inspection Inspect(string zipPath) => SafeArchive.Inspect(zipPath);
}
