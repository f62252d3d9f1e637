namespace GC.ModelSdk;

/// <summary>
/// 模型工厂接口 — 模型 DLL 必须实现此接口作为入口
/// </summary>
public interface IModelFactory
{
    /// <summary>
    /// Reported by the factory so the host can check compatibility before calling Create.
    /// </summary>
    int ApiVersion { get; }
    IModelRuntime Create();
}
