/*
 * Immutable positional records that carry a source's model index with cache and error details, a
 * job's state and progress, and a language code with its label.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GC.UI.Server;

public sealed record SourceIndexDto(
    string SourceId,
    string Root,
    bool FromCache,
    string? Error,
    string? ResolvedFrom,
    IReadOnlyList<RemoteModelDto> Models);

/// <summary>
/// Nothing here limits Progress to a range or keeps IsActive, CanRetry and IsDone consistent with
/// State.
/// </summary>
public sealed record JobDto(
    string Id,
    string ModelId,
    string Name,
    string Version,
    string State,
    double Progress,
    string? StatusText,
    string? DetailText,
    string? Error,
    bool IsActive,
    bool CanRetry,
    bool IsDone);

public sealed record LanguageDto(string Code, string Label);
