using GC.Models;

namespace GC.Services;

/// <summary>
/// Records whether a manifest's signature was checked and what the check found.
/// </summary>
public enum ManifestTrust
{
    Verified,
    Skipped,
    Unsigned,
    Invalid
}

public enum UpdateOutcome
{
    NoChange,
    Applied,
    Partial,
    Unavailable,
    Disabled
}

public enum UpdateRunState
{
    UpToDate,
    Ready,
    Failed
}
