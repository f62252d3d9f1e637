/*
 * Builds a borderless window that hosts a loaded model's view under a hand-drawn title bar whose
 * colours come from the package manifest's chrome block, with built-in defaults when a value is
 * missing or unparsable. The constructor assembles the title text, a help button and
 * minimize/maximize/close buttons, registers them in lists, and hooks size and bounds changes to
 * ApplyChromeScale, which resizes all of them relative to a 1240-wide baseline. Window-state
 * changes drive UpdateMaximizeVisual, which swaps the maximize icon and tooltip. The help button
 * reads data/help.json into a separate owned window. Closing by button or Escape fades the opacity
 * out first, and the Closed handler detaches the content and disposes the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GC.Models;
using GC.Services;

namespace GC.Views;

/// <summary>模型"窗口" —— 自绘标题栏（尺寸 / 颜色由模型 manifest 决定），无系统装饰。</summary>
public sealed class PlayerWindow : Window
{
    /// <summary>
    /// Owned by this window from construction until OnClosed disposes it and clears the field.
    /// </summary>
    private LoadedModel? _model;
    /// <summary>
    /// Set by the first CloseWithAnimationAsync call, so a second Escape or close click during the
    /// fade returns at once.
    /// </summary>
    private bool _closing;
    private Button? _maximizeButton;
    private Border? _frame;
    private TextBlock? _titleText;
    private Border? _titleBar;
    /// <summary>
    /// Buttons whose width, height, font and corner radius ApplyChromeScale rescales; the help
    /// button is kept apart because it scales from its own base sizes.
    /// </summary>
    private readonly List<Button> _titleButtons = new();
    /// <summary>
    /// Icon paths of the title buttons, rescaled in box size and stroke thickness.
    /// </summary>
    private readonly List<Avalonia.Controls.Shapes.Path> _titleGlyphs = new();
    private Avalonia.Controls.Shapes.Path? _maximizeGlyph;
    private Avalonia.Controls.Shapes.Path? _restoreGlyph;
    /// <summary>
    /// Geometry strings that UpdateMaximizeVisual swaps into the maximize icon: the single square
    /// for normal state, the overlapping squares for maximized or full screen.
    /// </summary>
    private string _maxMaxPath = "";
    private string _maxRestorePath = "";
    private Button? _helpButton;

    /// <summary>
    /// Serves both as the initial width and as the width where the chrome scale factor is 1.0, so a
    /// fresh window starts at the base sizes.
    /// </summary>
    private const double BaseWidth = 1240;
    private const double BaseTitleBarHeight = 34;
    private const double BaseButtonWidth = 38;
    private const double BaseButtonHeight = 28;
    private const double BaseTitleFont = 11.5;
    private const double BaseHelpFont = 11.5;

    public PlayerWindow(ModelPackage package, LoadedModel model)
    {
        _model = model;
        Title = package.LocalizedName;
        Width = BaseWidth;
        Height = 820;
        MinWidth = 1000;
        MinHeight = 680;
        Background = Brushes.Transparent;             // 外层透明，露出背后的 GC
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.None;   // 关掉原生标题栏，用自绘的

        // ---- 标题栏（颜色全部取自模型的 manifest.json > chrome 块）----
        var c = package.Manifest.Chrome;
        // Each colour falls back to its default when the manifest has no chrome block, lacks that
        // key, or holds a value Color.Parse rejects.
        var barBg = ParseColor(c?.TitleBar, "#0C1828");
        var barBorder = ParseColor(c?.TitleBorder, "#1B2740");
        var barText = ParseColor(c?.TitleText, "#EAF2FF");
        var btnText = ParseColor(c?.Button, "#9FB4D4");
        var frameBg = ParseColor(c?.Frame, "#0A1524");    // 窗口实际背景色

        // 标题栏上的自绘按钮（最小化 / 最大化 / 关闭），登记后随窗口缩放
        (Button Button, Avalonia.Controls.Shapes.Path Icon) MakeTitleButton(int column, string iconPath)
        {
            // The local function captures btnText and barBg, builds a 10×10 unstretched stroke
            // icon inside a centred grid, and returns both button and icon so a caller can keep
            // the icon for later geometry swaps.
            var icon = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(iconPath),
                Stroke = new SolidColorBrush(btnText),
                StrokeThickness = 1.5,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Fill = null,
                Stretch = Stretch.None,
                Width = 10,
                Height = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var iconHost = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconHost.Children.Add(icon);
            var button = new Button
            {
                Width = BaseButtonWidth,
                Height = BaseButtonHeight,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 0, 0),
                Content = iconHost,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                [Grid.ColumnProperty] = column
            };
            // The hover colour is chosen once per button from the bar brightness: a light tint
            // over a light bar, a dark blue over a dark one.
            var hoverBg = IsLight(barBg)
                ? new SolidColorBrush(Color.Parse("#EEF1F7"))
                : new SolidColorBrush(Color.Parse("#1E2C46"));
            // Column 4 is where the close button is placed, so its hovered icon is always white;
            // the other icons turn dark on a light bar and white on a dark bar.
            var isCloseButton = column == 4;
            button.PointerEntered += (_, _) =>
            {
                button.Background = hoverBg;
                icon.Stroke = new SolidColorBrush(isCloseButton ? Colors.White
                    : IsLight(barBg) ? Color.Parse("#111A2E") : Colors.White);
            };
            // Leaving restores the transparent background and the manifest button colour, undoing
            // both hover changes.
            button.PointerExited += (_, _) =>
            {
                button.Background = Brushes.Transparent;
                icon.Stroke = new SolidColorBrush(btnText);
            };
            button.Classes.Add("model-titlebtn");
            _titleButtons.Add(button);
            _titleGlyphs.Add(icon);
            return (button, icon);
        }

        // Sits in the star column 0, so it takes whatever width the auto-sized buttons leave.
        _titleText = new TextBlock
        {
            Text = package.LocalizedName,
            Foreground = new SolidColorBrush(barText),
            FontSize = BaseTitleFont,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 0
        };

        // 「如何使用」说明书按钮
        _helpButton = new Button
        {
            Content = IsEnglish() ? "How to use?" : "如何使用?",
            Height = 26,
            Padding = new Thickness(12, 0),
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(btnText),
            BorderThickness = new Thickness(0),
            FontSize = BaseHelpFont,
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 6, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            [Grid.ColumnProperty] = 1
        };
        // The manifest colours are passed along so the help window uses the same palette as this
        // title bar.
        _helpButton.Click += (_, _) => ShowHelp(package, barBg, barBorder, barText, btnText, frameBg);

        // Columns 2, 3 and 4 fix the left-to-right order minimize, maximize, close in the bar's
        // grid.
        var (minButton, _) = MakeTitleButton(2, "M2,5 L8,5");
        var (maximizeButton, maximizeGlyph) = MakeTitleButton(3, "M2.2,2.2 L7.8,2.2 L7.8,7.8 L2.2,7.8 Z");
        _maximizeGlyph = maximizeGlyph;
        _restoreGlyph = maximizeGlyph;
        _maxRestorePath = "M2.6,3.6 L7.4,3.6 L7.4,8.4 L2.6,8.4 Z "
                        + "M2.6,3.6 L2.6,1.6 L7.4,1.6 L7.4,6.4";
        _maxMaxPath = "M2.2,2.2 L7.8,2.2 L7.8,7.8 L2.2,7.8 Z";
        var (closeBtn, _) = MakeTitleButton(4, "M2,2 L8,8 M8,2 L2,8");
        minButton.Click += (_, _) => WindowState = WindowState.Minimized;
        maximizeButton.Click += (_, _) => ToggleMaximize();
        // The returned task is discarded; the fade runs on the UI thread and ends by calling
        // Close.
        closeBtn.Click += (_, _) => _ = CloseWithAnimationAsync();
        _maximizeButton = maximizeButton;
        _titleButtons.Add(minButton);
        _titleButtons.Add(maximizeButton);
        _titleButtons.Add(closeBtn);

        var titleBar = new Border
        {
            Height = BaseTitleBarHeight,
            Background = new SolidColorBrush(barBg),
            BorderBrush = new SolidColorBrush(barBorder),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto"),
                Margin = new Thickness(0, 0, 10, 0),
                Children = { _titleText, _helpButton, minButton, maximizeButton, closeBtn }
            }
        };
        // Without system decorations the window has no native drag area, so the bar starts a
        // platform move on a left press.
        titleBar.PointerPressed += OnTitleBarPointerPressed;
        titleBar.DoubleTapped += (_, e) =>
        {
            // Double-taps that start inside any button, including the help button, are ignored, so
            // double-clicking minimize or close does not also toggle maximize.
            if ((e.Source as Visual)?.FindAncestorOfType<Button>(includeSelf: true) is not null)
            {
                return;
            }

            ToggleMaximize();
        };
        _titleBar = titleBar;

        // LastChildFill makes model.View, added after the docked title bar, take all the remaining
        // space.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);
        root.Children.Add(model.View);                // 这里是"电视屏幕"那块，内容由模型自己生成

        // 窗口圆角（CornerRadius 可改「16,16,16,16」逐角定义）
        var frame = new Border
        {
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Background = new SolidColorBrush(frameBg),
            Child = root
        };
        // ClipToBounds on the frame trims the title bar and model view to the 16-unit rounded
        // corners, and the transparent window background lets the area outside those corners show
        // through.
        Content = frame;
        _frame = frame;

        // Every window-state change, including F11 full screen, refreshes the maximize icon and
        // tooltip.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                UpdateMaximizeVisual();
            }
        };
        // ApplyChromeScale derives every value from Bounds alone, so running it from both the size
        // event and the bounds change yields the same sizes.
        SizeChanged += (_, _) => ApplyChromeScale();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
            {
                ApplyChromeScale();
            }
        };

        // Called once up front; if Bounds is still narrower than 100 here, the guard returns and
        // the sizes set at creation stay until the first resize event.
        ApplyChromeScale();
        KeyDown += OnKeyDown;
        Closed += OnClosed;
    }

    /// <summary>随窗口宽度缩放标题栏的按钮 / 字号 / 图案（基准以宽 1240 为 1.0）。</summary>
    private void ApplyChromeScale()
    {
        // Widths under 100 are skipped, so an unmeasured or zero-size window does not shrink the
        // chrome.
        if (Bounds.Width < 100)
        {
            return;
        }

        // The factor is width over 1240, held between 0.85 and 1.9. At the 1000 minimum width,
        // 0.806 clamps to 0.85, giving a 29-unit bar and 32×24 buttons; at 1860 it is 1.5, giving
        // 51 and 57×42; at 2480 it caps at 1.9, giving a 65-unit bar.
        var factor = Math.Clamp(Bounds.Width / BaseWidth, 0.85, 1.9);
        if (_titleBar is not null)
        {
            _titleBar.Height = Math.Round(BaseTitleBarHeight * factor);
        }

        foreach (var button in _titleButtons)
        {
            // Width and height round to whole units while font size and corner radius keep one
            // decimal; the radius base here is 7, not the 9 set at creation, so the first scaled
            // pass changes the button rounding.
            button.Width = Math.Round(BaseButtonWidth * factor);
            button.Height = Math.Round(BaseButtonHeight * factor);
            button.FontSize = Math.Round(13 * factor, 1);
            button.CornerRadius = new CornerRadius(Math.Round(7 * factor, 1));
        }

        if (_helpButton is not null)
        {
            // The help button scales from its own bases of height 26, padding 12 and radius 7
            // rather than the title-button constants.
            _helpButton.Height = Math.Round(26 * factor);
            _helpButton.FontSize = Math.Round(BaseHelpFont * factor, 1);
            _helpButton.Padding = new Thickness(Math.Round(12 * factor), 0);
            _helpButton.CornerRadius = new CornerRadius(Math.Round(7 * factor, 1));
        }

        foreach (var glyph in _titleGlyphs)
        {
            // Icons use Stretch.None, so a larger box only adds room around the fixed geometry;
            // the stroke thickness, rounded to two decimals, is what visibly grows, e.g. 1.5
            // becomes 2.25 at factor 1.5.
            glyph.Width = Math.Round(10 * factor, 1);
            glyph.Height = Math.Round(10 * factor, 1);
            glyph.StrokeThickness = Math.Round(1.5 * factor, 2);
        }

        if (_titleText is not null)
        {
            // Title font and left margin scale together; at factor 1.2 they become 13.8 and 17.
            _titleText.FontSize = Math.Round(BaseTitleFont * factor, 1);
            _titleText.Margin = new Thickness(Math.Round(14 * factor), 0, 0, 0);
        }
    }

    /// <summary>按感知亮度判断颜色是否偏亮。</summary>
    private static bool IsLight(Color c)
        => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255 > 0.6;

    /// <summary>
    /// From full screen this goes to Maximized, since only the Maximized state maps back to Normal.
    /// </summary>
    private void ToggleMaximize() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void UpdateMaximizeVisual()
    {
        // Full screen counts as maximized, so after F11 the button shows the restore icon and
        // tooltip.
        var isMaximized = WindowState is WindowState.Maximized or WindowState.FullScreen;
        if (_maximizeGlyph is not null)
        {
            // The geometry is parsed again from the stored string on each state change rather than
            // cached.
            _maximizeGlyph.Data = Avalonia.Media.Geometry.Parse(isMaximized ? _maxRestorePath : _maxMaxPath);
        }

        if (_maximizeButton is not null)
        {
            ToolTip.SetTip(_maximizeButton, isMaximized ? (IsEnglish() ? "Restore" : "还原")
                                                        : (IsEnglish() ? "Maximize" : "最大化"));
        }

        if (_frame is not null)
        {
            _frame.CornerRadius = new CornerRadius(16);
        }
    }

    /// <summary>解析 manifest 里的颜色（Color.Parse 支持 #RGB / #RRGGBB / #AARRGGBB），失败回退默认值。</summary>
    private static Color ParseColor(string? hex, string fallback)
    {
        // Null, empty or whitespace values skip parsing and any exception from Color.Parse is
        // swallowed; only the fallback literal is parsed without a guard, so every fallback must
        // be a valid colour.
        if (!string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                return Color.Parse(hex);
            }
            catch
            {
                // 格式不对就用回退色
            }
        }

        return Color.Parse(fallback);
    }

    /// <summary>
    /// Any language code starting with en in any letter case, such as en-US, counts as English;
    /// every other language gets the Chinese texts.
    /// </summary>
    private static bool IsEnglish()
        => L.I.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>点「如何使用」：弹一个小窗，列出模型 data/help.json 里该语言的要点。</summary>
    private void ShowHelp(ModelPackage package, Color barBg, Color barBorder,
                          Color barText, Color btnText, Color frameBg)
    {
        // Only en and zh-CN are looked up, so every non-English language reads the zh-CN block.
        var language = IsEnglish() ? "en" : "zh-CN";
        var title = IsEnglish() ? "How to use" : "如何使用";
        var sections = new List<(string? Heading, List<string> Lines)>(); // Heading==null → 无小标题的那段
        // A missing file skips parsing entirely and leads to the placeholder line below.
        var helpFile = Path.Combine(package.DataDirectory, "help.json");
        if (File.Exists(helpFile))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(helpFile));
                var jsonRoot = doc.RootElement;
                // 取 language 段；没有就回退 zh-CN，再不行就用根本身
                var b = jsonRoot.TryGetProperty(language, out var v1) ? v1
                      : jsonRoot.TryGetProperty("zh-CN", out var v2) ? v2 : jsonRoot;
                // A title in the chosen block replaces the localized default; a JSON null keeps
                // the default through the ?? fallback.
                if (b.TryGetProperty("title", out var t))
                {
                    title = t.GetString() ?? title;
                }
                // With a sections array, each entry's h becomes a heading and its string lines the
                // bullets; the lines-only form below is used only when sections is absent or not
                // an array.
                if (b.TryGetProperty("sections", out var secs) && secs.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var s in secs.EnumerateArray())
                    {
                        // A missing h yields an empty heading, which later renders no heading text
                        // because empty and whitespace headings are skipped.
                        var heading = s.TryGetProperty("h", out var h) ? (h.GetString() ?? "") : "";
                        var lines = new List<string>();
                        if (s.TryGetProperty("lines", out var ls) && ls.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var ln in ls.EnumerateArray())
                            {
                                // Non-string entries such as numbers or objects are skipped
                                // without error.
                                if (ln.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    lines.Add(ln.GetString() ?? "");
                                }
                            }
                        }
                        // Sections with no string lines are dropped, so a heading without bullets
                        // never appears.
                        if (lines.Count > 0)
                        {
                            sections.Add((heading, lines));
                        }
                    }
                }
                else if (b.TryGetProperty("lines", out var linesOnly) && linesOnly.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var lines = new List<string>();
                    foreach (var ln in linesOnly.EnumerateArray())
                    {
                        if (ln.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            lines.Add(ln.GetString() ?? "");
                        }
                    }
                    if (lines.Count > 0)
                    {
                        // A null heading marks the untitled block; it renders the same way as an
                        // empty heading.
                        sections.Add((null, lines));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as invalid JSON, a block that is not an object or a non-string h end
                // parsing here; sections added before the error are kept and shown.
                Console.Error.WriteLine("读取模型帮助失败 " + helpFile + ": " + ex.Message);
            }
        }

        // The placeholder guarantees the window shows at least one bullet.
        if (sections.Count == 0)
        {
            sections.Add((null, new List<string>
            {
                IsEnglish() ? "This model has no usage notes yet." : "该模型暂未提供使用说明。"
            }));
        }

        // Headings and bullets are stacked in reading order, six units apart, inside the scrolling
        // area built below.
        var info = new StackPanel { Spacing = 6 };
        foreach (var (heading, lines) in sections)
        {
            if (!string.IsNullOrWhiteSpace(heading))
            {
                info.Children.Add(new TextBlock
                {
                    Text = heading,
                    Foreground = new SolidColorBrush(barText),
                    FontSize = 13.5,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 12, 0, 2)
                });
            }

            foreach (var line in lines)
            {
                // Each line becomes its own wrapping TextBlock prefixed with a bullet and two
                // spaces.
                info.Children.Add(new TextBlock
                {
                    Text = "•  " + line,
                    Foreground = new SolidColorBrush(btnText),
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19
                });
            }
        }

        // —— 帮助×：和标题栏帮助/最小化/最大化/关闭同一套自绘丸 ——
        var helpCross = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M2,2 L8,8 M8,2 L2,8"),
            Stroke = new SolidColorBrush(btnText),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            Fill = null,
            Stretch = Stretch.None,
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The width reuses the main title bar's base height constant, making this close pill 34
        // wide and 26 tall.
        var helpClose = new Button
        {
            Content = helpCross,
            Width = BaseTitleBarHeight,
            Height = 26,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // hover 反馈（只改 hover，不改 pressed）
        helpClose.PointerEntered += (_, _) =>
        {
            // The hover tint is picked from the frame colour here, not the bar colour as in the
            // main title buttons, and the cross turns white either way.
            helpClose.Background = new SolidColorBrush(IsLight(frameBg)
                ? Color.Parse("#EEF1F7") : Color.Parse("#1E2C46"));
            helpCross.Stroke = new SolidColorBrush(Colors.White) ;
        };
        helpClose.PointerExited += (_, _) =>
        {
            helpClose.Background = Brushes.Transparent;
            helpCross.Stroke = new SolidColorBrush(btnText);
        };

        var helpTitleText = new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(barText),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        var helpTitleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(22, 0, 14, 0)
        };
        helpTitleRow.Children.Add(helpTitleText);
        Grid.SetColumn(helpClose, 1);
        helpTitleRow.Children.Add(helpClose);

        var helpTitleBar = new Border
        {
            Height = 48,
            Background = new SolidColorBrush(barBg),
            BorderBrush = new SolidColorBrush(barBorder),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = helpTitleRow
        };
        helpTitleBar.PointerPressed += (_, e) =>
        {
            // Dragging the help header moves the help window, because the nearest Window ancestor
            // of helpClose is that window, not this one.
            if (e.GetCurrentPoint(helpTitleBar).Properties.IsLeftButtonPressed)
            {
                helpClose.FindAncestorOfType<Window>()?.BeginMoveDrag(e);
            }
        };

        // —— 底部「知道了」按钮 ——
        var closeBtn = new Button
        {
            Content = IsEnglish() ? "Got it" : "知道了",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(20, 8),
            Background = new SolidColorBrush(Color.Parse("#2F6BFF")),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        var footer = new Border
        {
            Padding = new Thickness(24, 10, 24, 14),
            BorderBrush = new SolidColorBrush(barBorder),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = closeBtn
        };

        // —— 组合 ——
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(helpTitleBar, Dock.Top);
        root.Children.Add(helpTitleBar);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var scroll = new ScrollViewer
        {
            Content = new Border { Margin = new Thickness(24, 14, 24, 10), Child = info },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        root.Children.Add(scroll);

        // Height grows with content: 230 plus 24 per line and 40 per section, capped at 760. Two
        // sections of three lines give 230 + 2×(72+40) = 454; the placeholder alone gives 294,
        // below the 320 minimum height.
        var win = new Window
        {
            Title = title,
            Width = 660,
            Height = Math.Min(760, 230 + sections.Sum(s => s.Lines.Count * 24 + 40)),
            MinWidth = 480,
            MinHeight = 320,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            SystemDecorations = SystemDecorations.None,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true,
                Background = new SolidColorBrush(frameBg),
                BorderBrush = new SolidColorBrush(barBorder),
                BorderThickness = new Thickness(1),
                Child = root
            }
        };
        // Both the footer button and the header cross close only the help window, leaving the
        // model window open.
        closeBtn.Click += (_, _) => win.Close();
        helpClose.Click += (_, _) => win.Close();
        // Shown non-modally with this window as owner; each click on the help button builds and
        // shows another such window.
        win.Show(this);
    }


    /// <summary>无边框窗口必须自己响应拖标题栏，这里调用平台移动。</summary>
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move; right or middle presses on the bar do nothing.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Escape closes through the same fade as the close button and marks the key handled.
            case Key.Escape:
                _ = CloseWithAnimationAsync();
                e.Handled = true;
                break;
            // F11 toggles between full screen and Normal; from Maximized it goes to full screen,
            // and leaving full screen returns to Normal, not to Maximized.
            case Key.F11:
                WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
                e.Handled = true;
                break;
        }
    }

    /// <summary>关闭窗口：先淡出，再真正关闭。</summary>
    private async Task CloseWithAnimationAsync()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        // Installing the transition right before setting Opacity makes the change animate over 180
        // ms instead of jumping straight to invisible.
        Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(180),
                Easing = new Avalonia.Animation.Easings.CubicEaseIn()
            }
        };
        Opacity = 0;
        // The 190 ms wait outlasts the 180 ms fade by 10 ms, and ConfigureAwait(true) resumes on
        // the UI thread so Close runs where window calls belong.
        await Task.Delay(190).ConfigureAwait(true);
        Close();
    }

    /// <summary>
    /// Runs on every close path, including ones that skip the fade, so disposal of the model does
    /// not depend on CloseWithAnimationAsync.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        Content = null;                      // 先掐掉内容引用
        _model?.Dispose();                   // 再释放模型
        // Clearing the field means a repeated run finds nothing left to dispose.
        _model = null;
    }
}
