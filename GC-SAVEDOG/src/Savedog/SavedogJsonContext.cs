using System.Text.Json.Serialization;
using GC.Services;

namespace GC.Savedog;

/// <summary>GC-SAVEDOG 读写的全部 JSON 类型（源生成，选项由 SavedogJson 从 GC.Services.Json.Options 复制）。</summary>
[JsonSerializable(typeof(SavedogRequest))]
[JsonSerializable(typeof(SavedogState))]
[JsonSerializable(typeof(LastGoodVersion))]
[JsonSerializable(typeof(StartupHealth.HealthRecord))]
[JsonSerializable(typeof(ModelIntegrityFile))]
[JsonSerializable(typeof(VerifyReport))]
[JsonSerializable(typeof(VerifyModelReport))]
[JsonSerializable(typeof(StatusReport))]
internal sealed partial class SavedogJsonContext : JsonSerializerContext
{
}
