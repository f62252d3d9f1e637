/*
 * Example model in which the factory reports API version 1 and returns a runtime. The runtime's
 * view is built in code and shows a greeting and a button that counts clicks. The text is English
 * when the host language starts with "en" and Chinese otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GC.ModelSdk;

namespace HelloModel;

/// <summary>模型入口：宿主按清单的 type 找到它，核对 ApiVersion 后调用 Create。</summary>
public sealed class HelloFactory : IModelFactory
{
    public int ApiVersion => 1;
    public IModelRuntime Create() => new HelloRuntime();
}

/// <summary>界面全用代码搭：一句问候 + 一个按钮。</summary>
public sealed class HelloRuntime : IModelRuntime
{
    public Control CreateView(IModelContext context)
    {
        // The prefix test ignores case, so "en-US" and "EN" both choose English.
        var en = context.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        var greeting = new TextBlock { FontSize = 24, Foreground = Brush.Parse("#EAF2FF"), Text = en ? $"Hello from {context.ModelId} ({context.Language})" : $"你好，我是 {context.ModelId}（{context.Language}）" };
        var clicks = 0;
        var button = new Button { Background = Brush.Parse("#F2A900"), Content = en ? "Click me" : "点我" };
        // Each CreateView call captures its own clicks variable, so every view counts from zero.
        button.Click += (_, _) => greeting.Text = en ? $"Clicked {++clicks} time(s)" : $"点了 {++clicks} 次";
        return new StackPanel { Margin = new Thickness(32), Spacing = 16, Children = { greeting, button } };
    }

    public void Dispose() { }
}
