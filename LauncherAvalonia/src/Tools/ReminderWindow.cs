using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LauncherAvalonia.Reminders;

namespace LauncherAvalonia.Tools;

/// <summary>
/// 提醒：列表 + 编辑区。所有改动经 ReminderService；列表随其 Changed/Fired 刷新，
/// 因此别处（通知按钮、AI 能力、同步）做的改动也会显示出来。
/// </summary>
public sealed class ReminderWindow : ToolWindow
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm";
    private static readonly string[] DayNames = { "日", "一", "二", "三", "四", "五", "六" };

    private readonly DataListView _list;
    private readonly TextBox _title = new() { PlaceholderText = "标题" };
    private readonly TextBox _body = new() { PlaceholderText = "备注(可选)" };
    private readonly TextBox _when = new() { PlaceholderText = TimeFormat, Width = 150 };
    private readonly ComboBox _repeat = new() { ItemsSource = new[] { "一次", "每隔", "每天", "每周" }, SelectedIndex = 0, Width = 90 };
    private readonly TextBox _interval = new() { Text = "60", Width = 70 };
    private readonly CheckBox[] _days = DayNames.Select(d => new CheckBox { Content = d, MinWidth = 0 }).ToArray();
    private readonly CheckBox _network = new() { Content = "网络(多设备)" };
    private readonly TextBlock _status = new() { Foreground = Brushes.Firebrick, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _intervalRow, _daysRow, _editor = new() { Spacing = 6, Margin = new Thickness(10) };
    private string? _editingId;   // null: the editor makes a new reminder
    private bool _refreshing;     // a reload keeps what is being typed in the editor

    public ReminderWindow() : base("提醒", 820, 580)
    {
        _list = new DataListView(
            new ListColumn { Title = "标题", Width = 0, Text = o => ((Reminder)o).Title },
            new ListColumn { Title = "时间", Width = 145, Text = o => ((Reminder)o).EffectiveDueUtc.ToLocalTime().ToString(TimeFormat) },
            new ListColumn { Title = "重复", Width = 140, Text = o => ((Reminder)o).Repeat.Describe() },
            new ListColumn { Title = "状态", Width = 70, Text = o => StateText((Reminder)o) },
            new ListColumn { Title = "范围", Width = 60, Text = o => ((Reminder)o).Scope == ReminderScope.Network ? "网络" : "本机" });
        _list.RowForeground = o => ((Reminder)o).Enabled ? null : Brushes.Gray;
        _list.SelectionChanged += (_, _) => { if (!_refreshing && _list.SelectedItem is Reminder r) LoadEditor(r); };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(10, 6) };
        bar.Children.Add(Btn("新建", () => LoadEditor(null)));
        bar.Children.Add(Btn("启用/停用", () => OnSelected(r => ReminderService.SetEnabled(r.Id, !r.Enabled))));
        bar.Children.Add(Btn("稍后 10 分钟", () => OnSelected(r => ReminderService.Snooze(r.Id, TimeSpan.FromMinutes(10)))));
        bar.Children.Add(Btn("已处理", () => OnSelected(r => ReminderService.Complete(r.Id))));
        bar.Children.Add(Btn("删除", () => OnSelected(r => { ReminderService.Delete(r.Id); LoadEditor(null); })));

        _repeat.SelectionChanged += (_, _) => ShowRepeatFields();
        _intervalRow = Row(new TextBlock { Text = "间隔(分钟)", VerticalAlignment = VerticalAlignment.Center }, _interval);
        _daysRow = Row(_days);
        _editor.Children.Add(_title);
        _editor.Children.Add(_body);
        _editor.Children.Add(Row(new TextBlock { Text = "时间", VerticalAlignment = VerticalAlignment.Center }, _when, _repeat, _network));
        _editor.Children.Add(_intervalRow);
        _editor.Children.Add(_daysRow);
        _editor.Children.Add(Row(Btn("保存", Save), _status));

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Grid.SetRow(_list, 1); Grid.SetRow(_editor, 2);
        grid.Children.Add(bar); grid.Children.Add(_list); grid.Children.Add(_editor);
        SetBody(grid);

        // Both events may come from the scheduler's timer or the sync thread.
        ReminderService.Changed += () => Dispatcher.UIThread.Post(Refresh);
        ReminderService.Fired += _ => Dispatcher.UIThread.Post(Refresh);
        Opened += (_, _) => Refresh();
        LoadEditor(null);
        Refresh();
    }

    /// <summary>Reloads the list, keeping the selection on the same reminder.</summary>
    public void Refresh()
    {
        var selId = (_list.SelectedItem as Reminder)?.Id;
        var rows = ReminderService.List(true).OrderBy(r => r.EffectiveDueUtc).ToList();
        _refreshing = true;
        _list.ItemsSource = rows;
        _list.SelectedItem = rows.FirstOrDefault(r => r.Id == selId);
        _refreshing = false;
        // The shown reminder changed elsewhere (fired, advanced, snoozed): reload it unless it is being edited.
        if (_list.SelectedItem is Reminder shown && shown.Id == _editingId && !Typing) LoadEditor(shown);
        _network.IsEnabled = ReminderSync.IsConfigured || _network.IsChecked == true;
    }

    private static string StateText(Reminder r) => r.State switch
    {
        ReminderState.Done => "已处理",
        ReminderState.Missed => "已过期",
        _ when !r.Enabled => "已停用",
        ReminderState.Fired => "已响",
        _ => r.SnoozeUntilUtc > r.TriggerAtUtc ? "稍后" : "待触发",
    };

    private bool Typing => _title.IsFocused || _body.IsFocused || _when.IsFocused || _interval.IsFocused;

    private void OnSelected(Action<Reminder> act)
    {
        if (_list.SelectedItem is Reminder r) { act(r); _status.Text = ""; }
        else _status.Text = "请先选择一条提醒";
    }

    private void LoadEditor(Reminder? r)
    {
        _editingId = r?.Id;
        _title.Text = r?.Title ?? "";
        _body.Text = r?.Body ?? "";
        _when.Text = (r?.TriggerAtUtc.ToLocalTime() ?? DateTime.Now.AddMinutes(5)).ToString(TimeFormat);
        var rep = r?.Repeat ?? Recurrence.Once();
        _repeat.SelectedIndex = (int)rep.Kind;
        _interval.Text = (rep.IntervalMinutes > 0 ? rep.IntervalMinutes : 60).ToString(CultureInfo.InvariantCulture);
        for (int i = 0; i < 7; i++) _days[i].IsChecked = rep.Days.Contains(i);
        _network.IsChecked = r?.Scope == ReminderScope.Network;
        _status.Text = "";
        if (r == null) _list.SelectedItem = null;
        ShowRepeatFields();
    }

    private void ShowRepeatFields()
    {
        _intervalRow.IsVisible = _repeat.SelectedIndex == (int)RepeatKind.Every;
        _daysRow.IsVisible = _repeat.SelectedIndex == (int)RepeatKind.Weekly;
    }

    private void Save()
    {
        var title = (_title.Text ?? "").Trim();
        if (title.Length == 0) { _status.Text = "请填写标题"; return; }
        if (!DateTime.TryParseExact((_when.Text ?? "").Trim(), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local))
        { _status.Text = "时间格式应为 " + TimeFormat; return; }
        var kind = (RepeatKind)Math.Max(0, _repeat.SelectedIndex);
        int interval = 0;
        if (kind == RepeatKind.Every && (!int.TryParse(_interval.Text, out interval) || interval < 1))
        { _status.Text = "间隔应为正整数分钟"; return; }
        var network = _network.IsChecked == true;
        if (network && !ReminderSync.IsConfigured) { _status.Text = "未登录云同步,无法保存网络提醒"; return; }

        var existing = _editingId == null ? null : ReminderService.Get(_editingId);
        var at = local.ToUniversalTime();
        // A new or re-timed reminder must lie ahead; other edits may keep a past time.
        bool timeChanged = existing == null || existing.TriggerAtUtc.ToLocalTime().ToString(TimeFormat) != local.ToString(TimeFormat);
        if (timeChanged && at <= DateTime.UtcNow) { _status.Text = "提醒时间必须晚于当前时间"; return; }

        var days = Enumerable.Range(0, 7).Where(i => _days[i].IsChecked == true).ToArray();
        var m = existing ?? new Reminder();
        m.Title = title;
        m.Body = string.IsNullOrWhiteSpace(_body.Text) ? null : _body.Text;
        m.Scope = network ? ReminderScope.Network : ReminderScope.Local;
        m.Repeat = new Recurrence
        {
            Kind = kind, IntervalMinutes = interval, TimeOfDayMinutes = local.Hour * 60 + local.Minute,
            // A weekly rule with no day ticked repeats on the first time's weekday.
            Days = kind == RepeatKind.Weekly ? (days.Length > 0 ? days : [(int)local.DayOfWeek]) : [],
        };
        if (timeChanged)
        {
            m.TriggerAtUtc = at; m.SnoozeUntilUtc = null;
            m.State = ReminderState.Pending; m.Enabled = true;
        }
        if (existing == null) m = ReminderService.Create(m);
        else ReminderService.Update(m);
        Refresh();
        _list.SelectedItem = (_list.ItemsSource as System.Collections.Generic.List<Reminder>)?.FirstOrDefault(r => r.Id == m.Id);
    }

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text };
        b.Classes.Add("cmd");
        b.Click += (_, _) => click();
        return b;
    }

    private static StackPanel Row(params Control[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var c in items) p.Children.Add(c);
        return p;
    }
}
