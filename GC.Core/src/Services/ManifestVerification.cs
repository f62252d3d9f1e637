/*
 * Models the outcome of a manifest signature check as a trust state, a signing key id and an error
 * text. The factory methods build the verified, skipped and invalid cases. Unsigned and Oversize
 * have no factory here. Unsigned counts as neither trusted nor rejected, so callers need to handle
 * it separately.
 */
using System;

namespace GC.Services;

/// <summary>清单验签状态。</summary>
public enum ManifestTrust
{
    /// <summary>跳过验签。</summary>
    Skipped,

    /// <summary>验签通过。</summary>
    Verified,

    /// <summary>签名非法或验签失败。</summary>
    Invalid,

    /// <summary>清单体积超限。</summary>
    Oversize,

    /// <summary>清单没有签名。</summary>
    Unsigned,
}

/// <summary>
/// 清单验签结果：Trust 态 + 签名者 KeyId + 失败原因。
/// Skipped/Verified 为信任态（IsTrusted），Invalid/Oversize 为拒绝态（IsRejected）。
/// </summary>
public sealed record ManifestVerification(
    ManifestTrust Trust,
    string KeyId,
    string Error)
{
    /// <summary>信任态：跳过或验签通过。</summary>
    public bool IsTrusted => Trust is ManifestTrust.Skipped or ManifestTrust.Verified;

    /// <summary>拒绝态：签名非法/验签失败或体积超限。</summary>
    public bool IsRejected => Trust is ManifestTrust.Invalid or ManifestTrust.Oversize;

    public static ManifestVerification Ok(string keyId)
        => new ManifestVerification(ManifestTrust.Verified, keyId, null);

    /// <summary>
    /// Skip counts as trusted yet still carries an explanatory message in Error.
    /// </summary>
    public static ManifestVerification Skip()
        => new ManifestVerification(ManifestTrust.Skipped, null, "未配置受信任公钥，已跳过验签");

    public static ManifestVerification Bad(string error)
        => new ManifestVerification(ManifestTrust.Invalid, null, error);
}
