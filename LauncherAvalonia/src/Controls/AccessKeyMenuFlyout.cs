/*
 * Adds letter-key access to a context menu. The flyout's presenter gets tunnelling KeyDown and
 * TextInput handlers that turn a key or typed text into a lowercase letter or digit and pass it to
 * TryAccessChar. TryAccessChar searches only the deepest open submenu level and matches the
 * character after the first underscore in each string header. A matching parent item opens its
 * submenu; a matching leaf raises Click and hides the flyout. _keyHandledChar links the two
 * handlers so a letter acted on in KeyDown is swallowed when its TextInput follows.
 */
using System.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace LauncherAvalonia.Controls;

/// 支持 Win11 式"按下 Alt 后显示下划线访问键，再按字母执行菜单项"的右键菜单。
/// 菜单项标题用下划线前缀标出访问键；按下对应字母（可带 Alt）即执行该项或展开其子菜单。
public sealed class AccessKeyMenuFlyout : MenuFlyout
{
    /// <summary>
    /// Set on Opened and cleared on Closed only while it still refers to this instance, so an older
    /// flyout closing after a newer one opened does not clear the newer reference.
    /// </summary>
    public static AccessKeyMenuFlyout? Current;
    // 记录最近一次由 KeyDown 处理的字母，其后同字母的 TextInput 不再重复执行
    char _keyHandledChar;
    public AccessKeyMenuFlyout()
    {
        Opened += (_, _) => Current = this;
        Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };
    }

    protected override Control CreatePresenter()
    {
        var p = base.CreatePresenter();
        // 菜单里禁用输入法，避免字母键被 IME 拦截
        Avalonia.Input.InputMethod.SetIsInputMethodEnabled(p, false);
        // Tunnel routing lets this handler run before the menu items' own key handling. The marker
        // is reset on every key, so a match from an earlier press cannot swallow a later
        // TextInput.
        p.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, ke) =>
        {
            _keyHandledChar = '\0';
            // 只处理不含修饰键或仅含 Alt 的按键
            if (ke.Handled || (ke.KeyModifiers & ~KeyModifiers.Alt) != 0) return;
            char c = KeyCharFromArgs(ke);
            // Keys that map to '\0' never match, because TryAccessChar rejects '\0'.
            if (TryAccessChar(this, c.ToString())) { ke.Handled = true; _keyHandledChar = c; }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // 字母也可能只以 TextInput 的形式到达
        p.AddHandler(Avalonia.Input.InputElement.TextInputEvent, (_, te) =>
        {
            if (te.Handled) return;
            // When the key event has already been handled, the matching TextInput is marked
            // handled here, so the same letter is not acted on twice.
            if (_keyHandledChar != '\0' && !string.IsNullOrEmpty(te.Text)
                && char.ToLowerInvariant(te.Text[0]) == _keyHandledChar)
            {
                // Clearing the marker means only the first TextInput after a handled key is
                // suppressed.
                _keyHandledChar = '\0';
                te.Handled = true;
                return;
            }
            if (TryAccessChar(this, te.Text)) te.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        return p;
    }

    // 优先取虚键码；虚键码缺失时回退到物理键，避免各后端的映射差异。
    public static char KeyCharFromArgs(KeyEventArgs ke)
    {
        char c = MenuKeyChar(ke.Key);
        // Example: Key.F gives 'f'; if Key maps to nothing but PhysicalKey is Digit7, the result
        // is '7'.
        return c != '\0' ? c : PhysicalKeyChar(ke.PhysicalKey);
    }

    // 物理键："A".."Z" / "Digit0".."Digit9" 的形式最稳。
    static char PhysicalKeyChar(PhysicalKey pk)
    {
        string s = pk.ToString();
        if (s.Length == 1 && s[0] >= 'A' && s[0] <= 'Z') return char.ToLowerInvariant(s[0]);
        if (s.Length == 6 && s.StartsWith("Digit")) return s[5];
        return '\0';
    }

    /// <summary>
    /// Follows the first item at each level that has children and an open submenu. When no item at
    /// a level is open, that level's items are returned, so with nothing expanded the top-level
    /// Items are searched.
    /// </summary>
    static IEnumerable DeepestOpenLevel(MenuFlyout mf)
    {
        // 逐层下探已展开的子菜单，返回最深一层的菜单项
        IEnumerable level = mf.Items;
        while (true)
        {
            MenuItem? sub = null;
            foreach (var o in level)
                if (o is MenuItem mi && mi.ItemCount > 0 && mi.IsSubMenuOpen) { sub = mi; break; }
            if (sub is null) return level;
            level = sub.Items;
        }
    }

    public static bool TryAccessChar(MenuFlyout mf, string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var k = char.ToLowerInvariant(text[0]);
        if (k == '\0' || k == ' ') return false;
        // 只匹配最深层已打开的菜单，避免顶层与子菜单同字母项同时触发（如 F 命中"文件"又命中子菜单"复制到文件夹"）
        foreach (var o in DeepestOpenLevel(mf))
        {
            // Items whose Header is not a string get '\0' and never match. When two items share a
            // letter, the first in order wins.
            if (o is MenuItem mi && mi.IsVisible && mi.IsEnabled && AccessKeyOf(mi.Header as string) == k)
            {
                if (mi.ItemCount > 0) { mi.Focus(); mi.Open(); }            // 父项不触发 Click，直接开子菜单
                else { mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); mf.Hide(); }
                return true;
            }
        }
        return false;
    }

    // 虚键码：字母键 → 'a'..'z'，数字键 → '0'..'9'
    static char MenuKeyChar(Key k)
    {
        // Relies on Key.A..Key.Z and Key.D0..Key.D9 being contiguous ranges; e.g. Key.C gives 'a'
        // + 2 = 'c'.
        if (k >= Key.A && k <= Key.Z) return (char)('a' + (k - Key.A));
        if (k >= Key.D0 && k <= Key.D9) return (char)('0' + (k - Key.D0));
        return '\0';
    }

    static char AccessKeyOf(string? header)
    {
        if (string.IsNullOrEmpty(header)) return '\0';
        int i = header.IndexOf('_');
        // Only the first underscore counts: "Save _as" gives 'a', "a__b" gives '_', and a header
        // ending in '_' gives '\0'.
        return i >= 0 && i + 1 < header.Length ? char.ToLowerInvariant(header[i + 1]) : '\0';
    }
}
