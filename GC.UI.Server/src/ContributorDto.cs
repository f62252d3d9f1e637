/*
 * Positional records describing the application and its contributors; AboutDto holds
 * ContributorDto entries through a read-only list interface.
 */
using System.Collections.Generic;

namespace GC.UI.Server;

public sealed record ContributorDto(string Name, int Contributions, string AvatarUrl);

public sealed record AboutDto(
    string AppName,
    string Version,
    string Platform,
    string Repository,
    IReadOnlyList<ContributorDto> Contributors,
    string SourceLanguage,
    string Frontend);
