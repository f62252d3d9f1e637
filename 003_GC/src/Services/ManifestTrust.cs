namespace GC.Services;

/// <summary>
/// Trust values a signature check can report for a manifest.
/// </summary>
public enum ManifestTrust
{
    Verified,
    Skipped,
    Unsigned,
    Invalid
}
