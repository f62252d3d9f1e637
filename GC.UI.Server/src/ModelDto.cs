using System.Collections.Generic;

namespace GC.UI.Server;

/// <summary>JSON-Spiegelung eines lokalen Modells, einschliesslich seiner Verzeichnis-Pfade.</summary>
public sealed record ModelDto(string Id, string Name, string? Description, string? Version,
    string? Author, long SizeBytes, string? SizeText, IReadOnlyList<string>? Tags,
    bool HasPreview, string? PreviewUrl, string Directory, string DataDirectory);

/// <summary>Eine Modell-Quelle mit Adresse, Host und Aktiv-Status.</summary>
public sealed record SourceDto(string Id, string Name, string Url, bool Enabled,
    bool BuiltIn, string Host);

/// <summary>JSON-Spiegelung eines Remote-Modells samt Quelle und Installationsstand.</summary>
public sealed record RemoteModelDto(string Id, string Name, string? Description, string? Version,
    long SizeBytes, string? SizeText, string? SourceId, bool Installed, string? InstalledVersion);

/// <summary>Zustand des Servers und ob die Oberflaeche (Avalonia) verfuegbar ist.</summary>
public sealed record HealthDto(bool Ok, string Version, string Platform,
    bool UiAvailable, string? UiError, string SessionProof);
