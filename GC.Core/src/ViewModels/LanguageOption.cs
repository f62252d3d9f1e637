/*
 * Holds one language-dropdown entry whose display text is its label.
 */
namespace GC.ViewModels;

/// <summary>语言下拉的一项：语言代码 + 显示名。</summary>
public sealed class LanguageOption
{
    public string Code { get; init; } = "auto";
    public string Label { get; set; } = "";

    public override string ToString() => Label;
}
