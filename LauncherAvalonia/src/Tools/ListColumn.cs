using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LauncherAvalonia.Tools;

public sealed class ListColumn
{
    public string Title = "";
    public double Width;             // 0=star 比例；>0 固定宽度
    public bool IsStar => Width <= 0;
    /// <summary>
    /// A negative Width is the star weight, for example -2 gives 2*. Zero gives weight 1.
    /// </summary>
    public double StarWeight => Width != 0 ? -Width : 1;   // 使用 -w 表示 star 权重
    public double Min = 56;
    public HorizontalAlignment Align = HorizontalAlignment.Left;
    public required Func<object, string> Text;
    public Func<object, string>? ToolTip;     // 可选 工具提示
    public Func<object, IImage?>? Icon;       // 可选 图标
    public Func<object, string>? Glyph;       // 可选 字形图标
}
