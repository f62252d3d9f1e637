/*
 * Keeps an advisory memory budget in MB, clamped to 256–16384, and compares it with the current
 * managed heap size for display. Changed fires on every Apply and on Refresh.
 */
using System;
using System.Runtime.Versioning;

namespace GC.Services;

/// <summary>
/// 内存预算参考值 + 当前占用。
///
/// 注意：这不是对模型的硬上限，模型代码可以无视参考值。
/// 这里只做展示（UsageRatio/UsageText），并把预算值交给模型参考。
/// </summary>
public sealed class MemoryBudget
{
    public int BudgetMb { get; private set; } = 2048;
    public long BudgetBytes => BudgetMb * 1024L * 1024L;
    /// <summary>当前托管堆占用。</summary>
    public long ManagedBytes => System.GC.GetTotalMemory(forceFullCollection: false);

    public event Action? Changed;

    public void Apply(int mb)
    {
        BudgetMb = Math.Clamp(mb, 256, 16_384);
        Changed?.Invoke();
    }

    /// <summary>
    /// 按系统当前可用内存推荐的预算值：可用的四分之一分给"自动"模式（其余留给系统与正在用的程序）。
    /// 拿工作集当预算没意义——启动时几十 MB，一跑大任务直接顶满，每次都被卡死。
    /// </summary>
    public static int AutoComputeMb()
    {
        try
        {
            var info = System.GC.GetGCMemoryInfo();
            double avail = info.TotalAvailableMemoryBytes / (1024.0 * 1024.0);
            // Example: 16384 MB available gives 4096. 1000 MB gives 250, which rounds to 256 and
            // is raised to 512. 65536 MB gives 16384, which is capped at 8192.
            if (avail > 0)
                return (int)Math.Clamp(Math.Round(avail / 4 / 256) * 256, 512, 8192);
        }
        catch { }
        // Reached when the GC reports no available memory or the call throws.
        return 2048;
    }

    /// <summary>按设置里"自动/手动"决定预算。启动时调用。</summary>
    public void ApplyAuto(bool auto, int manualMb) => Apply(auto ? AutoComputeMb() : manualMb);

    /// <summary>通知界面刷新占用显示。</summary>
    public void Refresh() => Changed?.Invoke();

    /// <summary>
    /// Example: 1 GB managed against the 2048 MB budget gives 0.5; anything above the budget shows
    /// as 1.
    /// </summary>
    public double UsageRatio => BudgetBytes > 0 ? Math.Clamp(ManagedBytes / (double)BudgetBytes, 0, 1) : 0;

    public string UsageText => $"{ModelScanner.HumanSize(ManagedBytes)} / {BudgetMb} MB";
}
