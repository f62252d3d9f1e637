using System.Text.Json.Serialization;

namespace GC.UI.Server;

/// <summary>Result of checking whether a model or the launcher itself needs an update.</summary>
public sealed record UpdateCheckDto(string Outcome, string Message, int UpdatedModels, IReadOnlyList<string> ModelNames,
    string? LauncherMessage, string? Error, string? LauncherLatest, string? SourceName, IReadOnlyList<LatencyDto> Latency);

// --- Auth ------------------------------------------------------------------

/// <summary>Account registration with an optional captcha answer.</summary>
public sealed record RegisterRequest(string Username, string Password, string? CaptchaId = null, string? Captcha = null);

/// <summary>Account login (password-based).</summary>
public sealed record LoginRequest(string Username, string Password);

/// <summary>Select (or buy) a theme color for the signed-in account.</summary>
public sealed record ThemeRequest(string Color, int? Cost = null);

/// <summary>
/// A captcha challenge for registration. Id is the value that pairs with RegisterRequest.CaptchaId,
/// and the user's reply to Question goes in RegisterRequest.Captcha; both request fields default to
/// null, so sign-up can also be sent without a captcha.
/// </summary>
public sealed record CaptchaDto(string Id, string Question);

// --- Launcher re-download --------------------------------------------------

/// <summary>Progress of the launcher self-repair job.</summary>
public sealed record LauncherRedownloadDto(string State, string Version, string Message, IReadOnlyList<string> Steps);
