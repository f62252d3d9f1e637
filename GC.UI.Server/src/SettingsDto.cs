/*
 * Immutable records carry a full settings snapshot, a partial settings update and a named latency
 * measurement.
 */
using System.Collections.Generic;

namespace GC.UI.Server;

/// <summary>
/// Besides the editable settings, it carries fields a patch cannot set: memory budget, usage text,
/// resolved roots, version, platform and both lists.
/// </summary>
public sealed record SettingsDto(
    string Language,
    string Theme,
    string AccentColor,
    int RenderFps,
    int MemoryMb,
    bool MemoryAuto,
    bool AutoUpdateOnStartup,
    bool RequireSignedManifest,
    string UpdateRepository,
    string UpdateLocalRoot,
    string ModelRootOverride,
    int MemoryBudgetMb,
    string MemoryUsageText,
    string ModelRoot,
    string DataRoot,
    string SettingsFile,
    string Version,
    string Platform,
    IReadOnlyList<SourceDto> Sources,
    IReadOnlyList<LanguageDto> Languages);

/// <summary>
/// Matches only the first eleven snapshot fields, each nullable, so a patch can hold any subset.
/// </summary>
public sealed record SettingsPatch(
    string? Language,
    string? Theme,
    string? AccentColor,
    int? RenderFps,
    int? MemoryMb,
    bool? MemoryAuto,
    bool? AutoUpdateOnStartup,
    bool? RequireSignedManifest,
    string? UpdateRepository,
    string? UpdateLocalRoot,
    string? ModelRootOverride);

public sealed record LatencyDto(string Id, string Name, long Milliseconds);
