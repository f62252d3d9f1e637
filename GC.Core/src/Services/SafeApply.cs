/*
 * Defines the file contract between the host and GC-SAVEDOG: the fixed file names and the JSON
 * shapes of the apply request, the state written back and the last healthy version. The same file
 * holds SignatureKeyring, the set of public keys that ManifestSignature.Verify uses. The keyring
 * starts with one built-in key, and its static constructor merges in entries from GC_TRUSTED_KEYS
 * on first use. Changes made later through Add or ReplaceAll apply to every verification that
 * follows.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using GC.Models;

namespace GC.Services;

/// <summary>
/// GC-SAVEDOG 与宿主之间的文件契约：文件名集中在这一处。
/// </summary>
public static class SavedogFiles
{
    /// <summary>SAVEDOG 应用更新的请求文件。</summary>
    public const string ApplyRequest = "apply-request.json";
    public const string State = "state.json";
    public const string Log = "savedog.log";
    public const string Health = "health.json";
    public const string LastGood = "last-good.json";

    /// <summary>
    /// SAVEDOG 可执行体名（Windows 上带扩展名）。
    /// </summary>
    public static string ExecutableName => OperatingSystem.IsWindows() ? "GC-SAVEDOG.exe" : "GC-SAVEDOG";
}

/// <summary>
/// GC-SAVEDOG 与主程序之间写在文件里的请求（<c>SavedogFiles.ApplyRequest</c>）。
/// </summary>
public sealed class SavedogRequest
{
    public int Schema { get; set; } = 1;
    public string Version { get; set; } = "";
    public string Rid { get; set; } = "";
    public string PlatformLabel { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string PayloadDir { get; set; } = "payload";
    public string ManifestPath { get; set; } = "version.json";
    public string PackageZip { get; set; } = "package.zip";
    public string PackageSha256 { get; set; }
    public long PackageSize { get; set; }
    public bool RequireSignature { get; set; } = true;
    public string InstallRelative { get; set; } = "../..";
    /// <summary>
    /// Timestamps are set in UTC with a literal Z when the object is constructed; deserializing an
    /// existing file overwrites them.
    /// </summary>
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
}

/// <summary>SAVEDOG 写回 <c>SavedogFiles.State</c> 的状态快照。</summary>
public sealed class SavedogState
{
    public string Status { get; set; } = "unknown";
    public string Version { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string PreviousVersion { get; set; }
    public string Message { get; set; } = "";
    public string At { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    /// <summary>健康检查是否已确认通过。</summary>
    public bool Verified { get; set; }
}

/// <summary>最近一次“明确健康”版本。</summary>
public sealed class LastGoodVersion
{
    public string Version { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string At { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
}

/// <summary>
/// 清单公钥环。
///
/// 公钥编在程序里；需要时可通过环境变量
/// <c>GC_TRUSTED_KEYS=id1:base64spki;id2:...</c> 临时补充，不必重编。
///
/// 公钥是 DER 的 `SubjectPublicKeyInfo` 的 Base64（ECDSA P-256），多把钥匙以 keyId 区分。
/// </summary>
public static class SignatureKeyring
{
    // 主发布密钥。
    private static readonly List<KeyEntry> KeysInternal = new()
    {
        new KeyEntry("gc-2026-11",
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEny5YKVBZUzOyRcSiuutlGmBb4+xmPrNDGshilBlpmFyWu5Atq+FGP2tn+8Or8V7OH+/7lhCmXu8jZuC5/5CWSw==",
            "GC 主发布密钥"),
    };

    /// <summary>
    /// The static constructor runs before the first member access, so environment keys are already
    /// merged when Keys, Find or Add first see the list.
    /// </summary>
    static SignatureKeyring() => LoadFromEnvironment();

    public static IReadOnlyList<KeyEntry> Keys => KeysInternal;

    /// <summary>密钥环非空即视为“签名已启用”。</summary>
    public static bool Enforced => KeysInternal.Count > 0;

    public static KeyEntry? Find(string keyId)
    {
        if (KeysInternal.Count == 0) return null;
        // An exact, case-sensitive id match is tried first.
        foreach (var k in KeysInternal) if (string.Equals(k.KeyId, keyId, StringComparison.Ordinal)) return k;
        // 清单可能不写 keyId，此时只有一把钥匙不会产生歧义。
        if (string.IsNullOrWhiteSpace(keyId) && KeysInternal.Count == 1) return KeysInternal[0];
        return null;
    }

    public static void Add(KeyEntry key)
    {
        // Entries with a blank id or key are ignored, and an id that is already present is kept,
        // so the first entry for an id wins.
        if (string.IsNullOrWhiteSpace(key.KeyId) || string.IsNullOrWhiteSpace(key.PublicKeyBase64)) return;
        if (Find(key.KeyId) is not null) return;
        KeysInternal.Add(key);
    }

    /// <summary>替换整组钥匙。</summary>
    public static void ReplaceAll(IEnumerable<KeyEntry> keys)
    {
        // An empty sequence leaves the keyring empty, and ManifestSignature.Verify then returns
        // Skip for every manifest.
        KeysInternal.Clear();
        foreach (var k in keys) KeysInternal.Add(k);
    }

    private static void LoadFromEnvironment()
    {
        string raw = Environment.GetEnvironmentVariable("GC_TRUSTED_KEYS") ?? "";
        if (string.IsNullOrWhiteSpace(raw)) return;
        // Example: "a:KEY1;b:KEY2" adds a and b; "c:" and ":KEY" are dropped because their colon
        // is last or first; only the first colon splits, and any later colon stays in the key
        // text.
        foreach (string part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int split = part.IndexOf(':');
            if (split <= 0 || split >= part.Length - 1) continue;
            string id = part[..split].Trim();
            string pub = part[(split + 1)..].Trim();
            if (id.Length == 0 || pub.Length == 0) continue;
            // An id that matches a key already in the keyring, including the built-in one, is
            // skipped, so the environment cannot replace an existing key.
            if (Find(id) is not null) continue;
            KeysInternal.Add(new KeyEntry(id, pub, "来自 GC_TRUSTED_KEYS"));
        }
    }

    public sealed record KeyEntry(string KeyId, string PublicKeyBase64, string? Note = null);
}
