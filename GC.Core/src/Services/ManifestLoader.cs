/*
 * Verifies the manifest signature, then deserializes the text into a RepoVersion, fills each
 * launcher package's Rid from its dictionary key, and copies the verification outcome onto the
 * manifest. The out parameter is set even when the text is blank or unparsable and null is
 * returned.
 */
using System;
using System.Text.Json;

namespace GC.Services;

public static class ManifestLoader
{
    /// <summary>
    /// 解析版本清单，并通过 verification 返回验签结论；文本为空或无法解析时返回 null。
    /// </summary>
    public static RepoVersion Parse(string text, out ManifestVerification verification)
    {
        verification = ManifestSignature.Verify(text, true);
        if (string.IsNullOrWhiteSpace(text)) return null;
        RepoVersion manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<RepoVersion>(text, Json.Options);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("版本清单解析失败: " + ex.Message);
            return null;
        }
        if (manifest == null) return null;
        foreach (var pair in manifest.Launcher.Packages)
        {
            // Each package's runtime identifier exists only as its dictionary key, so it is copied
            // onto the package object.
            if (pair.Value != null) pair.Value.Rid = pair.Key;
        }
        // 验签结论挂到清单上，供下游追溯。
        manifest.SignatureTrust = verification.Trust.ToString();
        manifest.SignatureKeyId = verification.KeyId;
        manifest.SignatureError = verification.Error;
        return manifest;
    }
}
