using System.Collections.Generic;

namespace GC.UI.Server;

/// <summary>
/// Positional record, so equality compares all members by value, but the two lists compare by
/// reference, not by their contents.
/// </summary>
public sealed record UpdateCheckDto(
    string Outcome,
    string Message,
    int UpdatedModels,
    IReadOnlyList<string> ModelNames,
    string LauncherMessage,
    string Error,
    string LauncherLatest,
    string SourceName,
    IReadOnlyList<LatencyDto> Latency);
