/*
 * Builds and recognizes launcher ZIP names and lists the repository paths where a package may
 * live. LabelOf maps runtime ids to release labels, and PlatformAliases feeds both candidate
 * lists. Both lists keep declared locations first and drop duplicates case-insensitively.
 */
namespace GC.Services;

/// <summary>
/// 启动器 ZIP 产物的命名。
/// </summary>
public static class LauncherArtifacts
{
    /// <summary>
    /// Unknown ids pass through unchanged, e.g. linux-arm64 stays linux-arm64.
    /// </summary>
    public static string LabelOf(string rid)
        => rid switch
        {
            "win-x64" => "win-amd64",
            "win-arm64" => "win-arm64",
            "osx-arm64" => "mac-arm64",
            "osx-x64" => "mac-x64",
            "linux-x64" => "linux-amd64",
            _ => rid
        };

    /// <summary>
    /// Returns the label first, then the runtime id, or a single entry when the two are equal
    /// ignoring case. For example, win-arm64 gives [win-arm64] and win-x64 gives [win-amd64,
    /// win-x64].
    /// </summary>
    public static IReadOnlyList<string> PlatformAliases(string rid)
    {
        string label = LabelOf(rid);
        return string.Equals(label, rid, StringComparison.OrdinalIgnoreCase) ? [rid] : [label, rid];
    }

    /// <summary>
    /// Example: version ' v1.4.0 ' with rid osx-arm64 gives GC-1.4.0-mac-arm64.zip.
    /// </summary>
    public static string PackageFileName(string version, string rid)
        => $"GC-{version.Trim().TrimStart('v', 'V')}-{LabelOf(rid)}.zip";

    /// <summary>
    /// Requires a .zip extension, a GC- prefix, the version without a leading v somewhere in the
    /// name when a version is given, and any platform alias as a substring. For example,
    /// GC-1.4.0-win-amd64.zip matches version 1.4.0 and rid win-x64 through the win-amd64 alias.
    /// </summary>
    public static bool LooksLikePackage(string fileName, string version, string rid)
    {
        if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!fileName.StartsWith("GC-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string ver = version.Trim().TrimStart('v', 'V');
        if (ver.Length > 0 && fileName.IndexOf(ver, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }
        string lower = fileName.ToLowerInvariant();
        foreach (string alias in PlatformAliases(rid))
        {
            if (lower.Contains(alias.ToLowerInvariant(), StringComparison.Ordinal))
            {
                return true;
            }
        }
        return lower.Contains(rid.ToLowerInvariant(), StringComparison.Ordinal);
    }

    /// <summary>
    /// 子目录候选：先用 version.json 中声明的 dir，再用 dist/ 下各平台别名，去重后返回。
    /// </summary>
    public static IReadOnlyList<string> CandidateDirs(string rid, string declaredDir)
    {
        List<string> dirs = [];
        if (!string.IsNullOrWhiteSpace(declaredDir))
        {
            // Example: a declaredDir of '/dist/win/' becomes dist/win.
            dirs.Add(declaredDir.Trim().Trim('/'));
        }
        foreach (string alias in PlatformAliases(rid))
        {
            dirs.Add($"dist/{alias}");
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> result = [];
        foreach (string d in dirs)
        {
            // Empty entries are dropped, such as a declaredDir made only of slashes.
            if (d.Length > 0 && seen.Add(d))
            {
                result.Add(d);
            }
        }
        return result;
    }

    /// <summary>
    /// 启动器主包文件路径候选；优先 version.json 中明确给出的文件，其次是 dist/ 下按各别名命名的包。
    /// </summary>
    public static IReadOnlyList<string> CandidateFiles(string rid, string declaredDir, string declaredPath, string declaredName, string version)
    {
        List<string> files = [];
        if (!string.IsNullOrWhiteSpace(declaredPath))
        {
            files.Add(declaredPath.Trim().Trim('/'));
        }
        if (!string.IsNullOrWhiteSpace(declaredName))
        {
            foreach (string dir in CandidateDirs(rid, declaredDir))
            {
                files.Add($"{dir}/{declaredName.Trim()}");
            }
        }
        // With an empty version, no versioned dist/ names are added and only the declared
        // locations remain. The PackageFileName entry equals the first alias name, so
        // deduplication removes the repeat. For version 1.4.0 and win-x64, the result is
        // dist/GC-1.4.0-win-amd64.zip followed by dist/GC-1.4.0-win-x64.zip.
        if (version.Length > 0)
        {
            files.Add($"dist/{PackageFileName(version, rid)}");
            foreach (string alias in PlatformAliases(rid))
            {
                files.Add($"dist/GC-{version.Trim().TrimStart('v', 'V')}-{alias}.zip");
            }
        }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> result = [];
        foreach (string f in files)
        {
            if (f.Length > 0 && seen.Add(f))
            {
                result.Add(f);
            }
        }
        return result;
    }
}
