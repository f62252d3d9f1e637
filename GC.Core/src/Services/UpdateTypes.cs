/*
 * Declares the data shapes that update code passes around: enums for outcomes and run states, plus
 * result and progress classes with settable properties. String properties start empty and
 * ModelNames starts as an empty array, so only the properties marked nullable can be null.
 */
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

public sealed class UpdateResult
{
    /// <summary>
    /// A new UpdateResult reports NoChange until this is set, because that is the enum's first
    /// member and so its default value.
    /// </summary>
    public UpdateOutcome Outcome { get; set; }
    public string Message { get; set; } = "";
    public int UpdatedModels { get; set; }
    public IReadOnlyList<string> ModelNames { get; set; } = Array.Empty<string>();
    public string? LauncherMessage { get; set; }
    public string? Error { get; set; }
}

public sealed class UpdateProgress
{
    public double Value { get; set; }
    public string Message { get; set; } = "";
    public string? Detail { get; set; }
}

public sealed class UpdateProgressInfo
{
    public double Value { get; set; }
    public string Stage { get; set; } = "";
}

public sealed class UpdateRunResult
{
    /// <summary>
    /// A new UpdateRunResult reports UpToDate until this is set, because that is the enum's default
    /// value.
    /// </summary>
    public UpdateRunState State { get; set; }
    public string Message { get; set; } = "";
    public string? Version { get; set; }
    public string? PackageName { get; set; }
    public string? NewAppPath { get; set; }
}
