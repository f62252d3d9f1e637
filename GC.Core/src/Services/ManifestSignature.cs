/*
 * Verifies and produces ECDSA P-256 / SHA-256 signatures stored in a manifest's top-level
 * "signature" object. Verify and SignDocument both pass the text through CanonicalJson.Normalize
 * with that field excluded, so the signed bytes are the same whether or not a signature is already
 * present. Verify checks, in order, the keyring, the JSON shape, the signature fields, the
 * algorithm and the key, then the signature itself, and returns each failure as a
 * ManifestVerification instead of throwing. Keys come from SignatureKeyring; the last helpers load
 * a PEM private key and derive public-key strings from it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GC.Services;

/// <summary>
/// 清单签名——防供应链投毒的核心。
///
/// 清单必须带一条用 ECDSA-P256 + SHA-256 生成的签名，且签名公钥硬编码在本程序里（见 <see cref="SignatureKeyring"/>），
/// 攻击者即使控制了清单本身也无法伪造一把新的“合法”签名。
/// </summary>
public static class ManifestSignature
{
    public const string Algorithm = "ECDSA-P256-SHA256";

    public static ManifestVerification Verify(string text, bool requireSignature)
    {
        // With an empty keyring verification is skipped before the text is looked at, so
        // requireSignature has no effect in that case.
        if (SignatureKeyring.Keys.Count == 0)
        {
            return ManifestVerification.Skip();
        }
        if (string.IsNullOrWhiteSpace(text)) return ManifestVerification.Bad("清单内容为空");

        JsonObject root;
        try
        {
            // A root that parses but is not an object, such as an array, becomes an exception so
            // it reaches the same catch as malformed JSON.
            root = JsonNode.Parse(text) as JsonObject ?? throw new JsonException("根节点不是对象");
        }
        catch (Exception ex)
        {
            return ManifestVerification.Bad("清单不是合法 JSON: " + ex.Message);
        }

        if (root["signature"] is not JsonObject sigNode)
        {
            // A missing or non-object signature gives Unsigned either way; requireSignature
            // changes only the message.
            return requireSignature
                ? new ManifestVerification(ManifestTrust.Unsigned, null, "清单缺少签名")
                : new ManifestVerification(ManifestTrust.Unsigned, null, "清单未签名");
        }

        string keyId, value, alg;
        try
        {
            // GetValue<string> throws when a field holds a number or another non-string, and the
            // catch reports it; an absent keyId or value becomes "", and an absent alg defaults to
            // Algorithm.
            keyId = sigNode["keyId"]?.GetValue<string>() ?? "";
            value = sigNode["value"]?.GetValue<string>() ?? "";
            alg = sigNode["alg"]?.GetValue<string>() ?? Algorithm;
        }
        catch (Exception ex)
        {
            return ManifestVerification.Bad("签名字段不是字符串: " + ex.Message);
        }

        // The comparison ignores case, so "ecdsa-p256-sha256" is accepted.
        if (!string.Equals(alg, Algorithm, StringComparison.OrdinalIgnoreCase))
            return new ManifestVerification(ManifestTrust.Invalid, keyId, "不支持的签名算法: " + alg);
        if (value.Length == 0)
            return new ManifestVerification(ManifestTrust.Invalid, keyId, "签名为空");

        // An empty keyId still resolves when the keyring holds exactly one key.
        SignatureKeyring.KeyEntry? key = SignatureKeyring.Find(keyId);
        if (key is null)
            return new ManifestVerification(ManifestTrust.Invalid, keyId, "未知签名密钥: " + keyId);

        // 规范化：去掉 `signature` 字段，得到与签名者一致的字节序列。
        byte[]? bytes = CanonicalJson.Normalize(text, excludeTopLevelSignature: true);
        if (bytes is null)
            return new ManifestVerification(ManifestTrust.Invalid, keyId, "无法规范化清单");

        try
        {
            // Invalid Base64 in either the signature or the stored public key throws here and is
            // reported as Invalid.
            byte[] sig = Convert.FromBase64String(value);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeyBase64), out _);
            // IEEE P1363 means the raw 64-byte r||s form for P-256, not DER; SignDocument produces
            // the same form.
            bool ok = ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // The id comes from the found entry, so in the single-key case it is filled in even
            // when the manifest gave none.
            return ok
                ? ManifestVerification.Ok(key.KeyId)
                : new ManifestVerification(ManifestTrust.Invalid, keyId, "签名与内容不符");
        }
        catch (Exception ex)
        {
            return new ManifestVerification(ManifestTrust.Invalid, keyId, "验签异常: " + ex.Message);
        }
    }

    /// <summary>
    /// 签名端：用私钥为清单生成签名，并写回 `signature` 字段。
    /// </summary>
    public static string SignDocument(string text, ECDsa key, string keyId)
    {
        byte[] bytes = CanonicalJson.Normalize(text, excludeTopLevelSignature: true)
                      ?? throw new InvalidOperationException("清单不是合法 JSON，无法签名");
        byte[] sig = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // contentSha256 hashes the canonical bytes and is written for reference; Verify does not
        // read it.
        string sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // Any existing signature object is replaced; because it was excluded from the canonical
        // bytes, re-signing signs the same content.
        var root = JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException("清单根节点不是对象");
        root["signature"] = new JsonObject
        {
            ["alg"] = Algorithm,
            ["keyId"] = keyId,
            ["value"] = Convert.ToBase64String(sig),
            ["contentSha256"] = sha,
            ["signedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
        };
        // Relaxed escaping keeps non-ASCII text readable; a trailing newline is appended.
        return root.ToJsonString(WriteOptions) + "\n";
    }

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static ECDsa? TryLoadPrivateKey(string path)
    {
        try
        {
            // A missing file, text without a PEM marker, or a key that fails to import all give
            // null instead of an exception.
            if (!File.Exists(path)) return null;
            string pem = File.ReadAllText(path);
            if (!pem.Contains("BEGIN", StringComparison.Ordinal)) return null;
            var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            return ecdsa;
        }
        catch
        {
            return null;
        }
    }

    public static string ExportPublicKeyBase64(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The result is the first 16 lowercase hex characters, that is 8 bytes, of the SHA-256 of the
    /// DER SubjectPublicKeyInfo; invalid Base64 throws.
    /// </summary>
    public static string PublicKeyFingerprint(string publicKeyBase64)
        => Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(publicKeyBase64))).ToLowerInvariant()[..16];
}
