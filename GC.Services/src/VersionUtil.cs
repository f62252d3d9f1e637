/*
 * Turns release tags into System.Version values: it strips a GC- or release- prefix and leading
 * v's, then keeps the leading digits and dots. Empty or unparsable results become 0.0, and Compare
 * orders two tags by their parsed values.
 */
namespace GC.Services;

/// <summary>版本比较：支持 v2.2.0、2.3.1.1、"2025-11-17 20:53"。</summary>
public static class VersionUtil
{
    public static string Normalize(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return "";
        var s = tag.Trim();
        // 兼容带仓库前缀的发布 tag（如 GC-2.3.1.2）
        if (s.StartsWith("GC-", StringComparison.OrdinalIgnoreCase)) s = s[3..];
        else if (s.StartsWith("release-", StringComparison.OrdinalIgnoreCase)) s = s[8..];
        s = s.TrimStart('v', 'V');
        // 提取数字部分
        int i = 0; while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
        // Dots at the ends are trimmed; for example, "v2.3.1-beta" yields "2.3.1".
        return s[..i].Trim('.');
    }

    public static Version Parse(string? tag)
    {
        var v = Normalize(tag);
        if (string.IsNullOrWhiteSpace(v)) return new Version(0, 0);
        return Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0);
    }

    public static int Compare(string? a, string? b) => Parse(a).CompareTo(Parse(b));
}
