using GC.Models;

namespace GC.Services;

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
