using System.IO;

namespace GC.Services;

/// <summary>
/// 新版启动器启动后写进更新目录的健康标记（<c>SavedogFiles.Health</c>），GC-SAVEDOG 据此判断新版是否起来了。
/// </summary>
public static class StartupHealth
{
    public sealed class HealthRecord
    {
        public string Version { get; set; } = "";
        public int Pid { get; set; }
        public bool Ok { get; set; }
    }

    /// <summary>没有或读不出标记时返回 null。</summary>
    public static HealthRecord? Read(string updateDir)
        => Json.Read<HealthRecord>(Path.Combine(updateDir, SavedogFiles.Health));

    /// <summary>启动器的后端起来后写下本版本与进程号。</summary>
    public static void Mark(string updateDir)
        => Json.Write(Path.Combine(updateDir, SavedogFiles.Health),
            new HealthRecord { Version = LauncherRuntimeInfo.CurrentLauncherVersion, Pid = Environment.ProcessId, Ok = true });

    public static void Clear(string updateDir)
    {
        try { File.Delete(Path.Combine(updateDir, SavedogFiles.Health)); } catch { }
    }
}
