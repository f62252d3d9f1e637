/*
 * Defines what a host gives a model at runtime: its identity, directories, language and memory
 * budget, plus calls to close, report progress and log.
 */
namespace GC.ModelSdk;

/// <summary>
/// 模型宿主上下文接口
/// 由 Host 提供给模型运行时，用于读取路径和回报状态
/// </summary>
public interface IModelContext
{
    string ModelId { get; }
    string ModelDirectory { get; }
    string DataDirectory { get; }
    string Language { get; }
    int MemoryBudgetMb { get; }
    void RequestClose();
    void ReportProgress(double value, string? message = null);
    void Log(string message);
}
