namespace GC.Savedog;

/// <summary>apply 子命令的参数（见 Program.Apply）。</summary>
internal sealed class ApplyOptions
{
    /// <summary>.GC/update：申请、更新包、状态与日志所在的目录。</summary>
    public string UpdateDir { get; set; } = "";
    /// <summary>为 null 时按申请里的 InstallRelative 从更新目录推出。</summary>
    public string? InstallDir { get; set; }
    /// <summary>先等这个进程（旧版启动器）退出；0 表示不等。</summary>
    public int WaitPid { get; set; }
    /// <summary>等新版健康标记的秒数。</summary>
    public int TimeoutSeconds { get; set; } = 45;
    public bool DryRun { get; set; }
    /// <summary>源码树（有 GC.sln）里也照样替换。</summary>
    public bool Force { get; set; }
    public bool RequireSignature { get; set; } = true;
}
