/*
 * Holds the report shapes for key verification, status and model checks, and points the shared
 * JSON helper's type lookup at a serializer context built from that helper's own settings.
 */
using GC.Services;
using System.Collections.Generic;
using System.Text.Json.Serialization.Metadata;

namespace GC.Savedog;

internal sealed class VerifyReport
{
    public string Trust { get; set; } = "";
    public string? KeyId { get; set; }
    public string? Error { get; set; }
    public List<TrustedKey> TrustedKeys { get; set; } = new();
}

internal sealed class TrustedKey
{
    public string KeyId { get; set; } = "";
    public string Fingerprint { get; set; } = "";
}

internal sealed class StatusReport
{
    public SavedogState State { get; set; }
    public LastGoodVersion LastGood { get; set; }
    public StartupHealth.HealthRecord Health { get; set; }
}

internal sealed class VerifyModelReport
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public bool Present { get; set; }
}

internal static class SavedogJson
{
    /// <summary>
    /// The context gets a copy of the shared options, so it keeps the same settings without binding
    /// the shared instance itself.
    /// </summary>
    private static readonly SavedogJsonContext Context = new(new System.Text.Json.JsonSerializerOptions(GC.Services.Json.Options));

    public static void Initialize()
    {
        // After this runs, the helper resolves metadata for every type through this context,
        // replacing any provider assigned before.
        GC.Services.Json.TypeInfoProvider =
            type => Context.GetTypeInfo(type);
    }
}
