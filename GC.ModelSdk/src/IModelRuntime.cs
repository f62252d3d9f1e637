namespace GC.ModelSdk;

/// <summary>
/// 模型运行时接口 — 模型开发者实现此接口
/// 接收 Host 提供的宿主能力，承载模型业务逻辑与界面
/// </summary>
public interface IModelRuntime : IDisposable
{
    /// <summary>
    /// Host 在加载模型后调用，传入宿主上下文
    /// </summary>
    void Prepare(IModelContext context) { }

    /// <summary>
    /// Host 在 Prepare 之后于 UI 线程调用，返回模型的界面
    /// </summary>
    Avalonia.Controls.Control CreateView(IModelContext context);
}
