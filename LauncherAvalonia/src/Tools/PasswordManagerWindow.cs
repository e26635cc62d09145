/*
 * Builds one window with four tabs: a password generator, a vault browser, an encrypted generation
 * history, and security settings. Every vault operation goes through static `PasswordVault`
 * members, so vault state is not owned by this window. Vault state changes arrive through
 * `StateChanged` and are shown by `RefreshVaultState`. Generated or edited passwords are queued in
 * pending fields, and a one-second timer writes the last queued value to history 10 seconds after
 * the latest change. A second timer locks the vault after the configured idle minutes, and most
 * user actions call `Touch` to postpone that.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Reactive;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace LauncherAvalonia.Tools
{
    /// <summary>
    /// Independent encrypted password manager plus plaintext password generator.
    /// The generator works without unlocking.
    /// </summary>
    public sealed class PasswordManagerWindow : ToolWindow
    {
        /// <summary>
        /// Owner window whose `OptSettings` supply the generator presets and the auto-lock minutes;
        /// this window both changes those values and calls `Save` on them.
        /// </summary>
        private readonly MainWindow _main;

        // Header.
        private readonly TextBlock _vaultStatus;
        /// <summary>
        /// Its caption is set in `RefreshVaultState` to lock, unlock or create, depending on the
        /// vault state.
        /// </summary>
        private readonly Button _lockButton;

        // Tabs.
        private readonly TabControl _tabs;

        // Generator controls.
        private readonly StackPanel _presetButtons = new() { Orientation = Orientation.Horizontal, Spacing = 7 };
        /// <summary>
        /// The bounds 4–128 match the clamp in `ApplyRule`, so a preset with an out-of-range length
        /// is pulled into range before the control sees it.
        /// </summary>
        private readonly NumericUpDown _length = new() { Minimum = 4, Maximum = 128, Increment = 1, Value = 20, Width = 120 };
        private readonly CheckBox _lower = new() { Content = "小写字母", IsChecked = true };
        private readonly CheckBox _upper = new() { Content = "大写字母", IsChecked = true };
        private readonly CheckBox _digits = new() { Content = "数字", IsChecked = true };
        private readonly CheckBox _symbols = new() { Content = "符号", IsChecked = true };
        private readonly CheckBox _requireEach = new() { Content = "每种已选类型至少出现一次", IsChecked = true };
        private readonly CheckBox _avoidAmbiguous = new() { Content = "排除易混淆字符（I、l、1、O、0 等）", IsChecked = true };
        /// <summary>
        /// Default symbol alphabet offered when a rule leaves it blank. Each rule carries its own
        /// copy, which `ApplyRule` replaces.
        /// </summary>
        private readonly TextBox _symbolChars = new() { Text = "!@#$%^&*-_=+?", Width = 260 };
        private readonly TextBox _excludedChars = new() { PlaceholderText = "可选，例如：{}[]/\\", Width = 260 };
        /// <summary>
        /// The one place the current password lives on the generator page. The code writes into it
        /// through `SetGeneratedText`, and any other change counts as a manual edit.
        /// </summary>
        private readonly TextBox _generated = new()
        {
            PlaceholderText = "生成后可在这里直接修改",
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 19,
            MinHeight = 46,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        private readonly TextBlock _entropy = new() { FontSize = 12, Foreground = Brushes.Gray };
        private readonly TextBlock _generateStatus = new() { FontSize = 12, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        private readonly Button _copyGenerated = new() { Content = "复制", IsEnabled = false };
        private readonly Button _saveGenerated = new() { Content = "保存为…", IsEnabled = false };

        // Vault panel.
        private readonly Border _vaultLockedHost = new();
        private readonly Grid _vaultUnlockedHost = new();
        /// <summary>
        /// Bound to `_entryList`. It holds only the entries that pass the current search, and
        /// `RefreshVaultState` empties it on lock so no decrypted entry stays in the list.
        /// </summary>
        private readonly ObservableCollection<PasswordEntry> _entryItems = new();
        private readonly ListBox _entryList = new() { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        private readonly TextBox _entrySearch = new() { PlaceholderText = "搜索名称、网站或用户名…" };
        private readonly Border _entryDetail = new();

        // History panel.
        private readonly Border _historyLockedHost = new();
        private readonly Grid _historyUnlockedHost = new();
        /// <summary>
        /// Copy of `PasswordVault.History`, rebuilt by `RefreshHistory` and cleared on lock.
        /// </summary>
        private readonly ObservableCollection<PasswordGenerationRecord> _historyItems = new();
        private readonly ListBox _historyList = new() { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        private readonly TextBlock _historyCount = new()
        {
            FontSize = 12,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Settings panel.
        private readonly StackPanel _securityRoot = new() { Margin = new Thickness(18), Spacing = 12 };
        private readonly TextBlock _securityState = new() { TextWrapping = TextWrapping.Wrap };

        // Background logic.
        private readonly DispatcherTimer _historyTimer;
        /// <summary>
        /// Ticks every 20 seconds, so the idle lock can fire up to about 20 seconds after the
        /// configured limit.
        /// </summary>
        private readonly DispatcherTimer _idleTimer;
        /// <summary>
        /// Password waiting to be written to history. Null means nothing is pending, and the
        /// history timer stops itself when it sees null.
        /// </summary>
        private string? _pendingPassword;
        private string _pendingRuleName = "当前规则";
        /// <summary>
        /// UTC time at which the pending password becomes due. Each new generation or edit pushes
        /// it 10 seconds forward.
        /// </summary>
        private DateTimeOffset _pendingDueUtc;
        /// <summary>
        /// Set while `AddHistoryAsync` is awaited, so ticks that arrive meanwhile do not start a
        /// second write.
        /// </summary>
        private bool _historyWriteBusy;
        /// <summary>
        /// Re-entrancy guard for `EnsureUnlockedAsync`. A second request made while an unlock or
        /// create dialog is open gets `false` instead of a second dialog.
        /// </summary>
        private bool _unlockPromptOpen;
        /// <summary>
        /// Suppresses the auto-lock combo's handler while code sets its selection, so that no
        /// setting is saved during setup.
        /// </summary>
        private bool _refreshingIdleChoice;
        /// <summary>
        /// True only while `SetGeneratedText` assigns `_generated.Text`, so a `TextChanged` raised
        /// inside the setter is not taken for a user edit.
        /// </summary>
        private bool _settingGeneratedText;
        // TextChanged is raised after the setter returns, so the text set by code is kept as well.
        private string? _generatedByCode;
        /// <summary>
        /// Name of the rule behind the current result. A manual edit is recorded under this name
        /// with a "manually edited" suffix.
        /// </summary>
        private string _lastGeneratedRuleName = "当前规则";
        /// <summary>
        /// Rule last applied or read from the controls. Presets are cloned into it, so editing the
        /// controls never changes a stored preset.
        /// </summary>
        private PasswordRuleConfig _workingRule = new();

        /// <summary>
        /// Normalizes the generator settings and clamps auto-lock minutes first, because the page
        /// builders below read both. It then builds the header and the four tabs, wires the timers
        /// and subscribes to vault state changes.
        /// </summary>
        public PasswordManagerWindow(MainWindow main) : base("密码管理", 980, 700)
        {
            _main = main;
            MinWidth = 760;
            MinHeight = 540;
            ApplyInputStyles(this);
            // Creates the generator config if the stored settings lack one. `BuildGeneratorPage`
            // later indexes `Presets[0]`, so at least one preset must exist after `Normalize`.
            _main.OptSettings.PasswordGenerator ??= new PasswordGeneratorConfig();
            _main.OptSettings.PasswordGenerator.Normalize();
            // A stored value of 0 becomes 1 and 90 becomes 60. The clamped value is held in memory
            // only; it is written to disk the next time something calls `Save`.
            _main.OptSettings.PasswordAutoLockMinutes =
                Math.Clamp(_main.OptSettings.PasswordAutoLockMinutes, 1, 60);

            _vaultStatus = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            _lockButton = new Button { MinWidth = 78 };
            _lockButton.Classes.Add("outline");
            // One button both locks and unlocks. When the vault is locked, `EnsureUnlockedAsync`
            // chooses between the unlock and create dialogs.
            _lockButton.Click += async (_, _) =>
            {
                if (PasswordVault.IsUnlocked) PasswordVault.Lock();
                else await EnsureUnlockedAsync();
            };

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(14, 8, 14, 4)
            };
            var title = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Children.Add(GlyphIcon.Make(59182, 18, Brush("B.Accent", Colors.DodgerBlue)));
            title.Children.Add(new TextBlock
            {
                Text = "独立加密密码库",
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
            title.Children.Add(_vaultStatus);
            Grid.SetColumn(title, 0);
            header.Children.Add(title);
            Grid.SetColumn(_lockButton, 1);
            header.Children.Add(_lockButton);

            _tabs = new TabControl
            {
                Margin = new Thickness(8, 0, 8, 8)
            };
            // Tab order matters: the `SelectionChanged` handler treats indices 1 and 2 (vault and
            // history) as the tabs that need an unlocked vault.
            _tabs.Items.Add(new TabItem { Header = "生成密码", Content = BuildGeneratorPage() });
            _tabs.Items.Add(new TabItem { Header = "密码库", Content = BuildVaultPage() });
            _tabs.Items.Add(new TabItem { Header = "生成历史", Content = BuildHistoryPage() });
            _tabs.Items.Add(new TabItem { Header = "安全", Content = BuildSecurityPage() });
            _tabs.SelectionChanged += async (_, e) =>
            {
                // The lists inside the pages raise SelectionChanged too, and it bubbles up to here.
                if (e.Source != _tabs) return;
                var index = _tabs.SelectedIndex;
                // Switching to the vault or history tab opens the unlock or create prompt. If the
                // user cancels, the tab still opens but shows its locked panel, because visibility
                // comes from `RefreshVaultState`.
                if (index is 1 or 2 && !PasswordVault.IsUnlocked) await EnsureUnlockedAsync();
                PasswordVault.Touch();
            };

            // Two rows: the header at its natural height, and the tabs filling the rest.
            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Grid.SetRow(header, 0);
            root.Children.Add(header);
            Grid.SetRow(_tabs, 1);
            root.Children.Add(_tabs);
            SetBody(root);

            // The timer is started only by `QueueHistory`. Once running it drives
            // `OnHistoryTickAsync`, which stops it again.
            _historyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _historyTimer.Tick += async (_, _) => await OnHistoryTickAsync();
            // The idle timer starts here and again on `Opened`. `CheckIdleLock` returns at once
            // while the vault is locked, so extra ticks do no work.
            _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _idleTimer.Tick += (_, _) => CheckIdleLock();
            _idleTimer.Start();
            // Vault changes made anywhere, such as a lock from the idle check or an unlock from a
            // dialog, reach the UI through this handler.
            PasswordVault.StateChanged += OnVaultStateChanged;
            // Refreshes on open so the header and panels match a vault that may already be
            // unlocked or locked elsewhere.
            Opened += (_, _) =>
            {
                _idleTimer.Start();
                RefreshVaultState();
            };
            // Any click or key press in the window counts as activity while unlocked, which
            // postpones the idle lock.
            PointerPressed += (_, _) => { if (PasswordVault.IsUnlocked) PasswordVault.Touch(); };
            KeyDown += (_, _) => { if (PasswordVault.IsUnlocked) PasswordVault.Touch(); };
        }

        /// <summary>
        /// Closing discards unwritten history, clears the generated password and locks the vault.
        /// Reopening the window therefore always needs the master password again.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            _historyTimer.Stop();
            // Dropping the pending value means a password still inside its 10-second wait is never
            // written to history.
            _pendingPassword = null;
            // Goes through `SetGeneratedText` so clearing the box is not treated as a manual edit,
            // and the copy and save buttons are disabled.
            SetGeneratedText("");
            PasswordVault.Lock();
            base.OnClosing(e);
        }

        // ─── Generator page ───────────────────────────────────────────

        private Control BuildGeneratorPage()
        {
            // Builds the generator tab: preset buttons, rule controls, generate button, editable
            // result box and actions. It ends by loading the first preset into the controls, so
            // the page opens showing that rule.
            var root = new StackPanel { Margin = new Thickness(18), Spacing = 14 };

            // Presets.
            var presetHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var presetText = new StackPanel { Spacing = 3 };
            presetText.Children.Add(SectionTitle("快捷生成"));
            presetText.Children.Add(new TextBlock
            {
                Text = "点击预设会立即生成；可配置 1–5 种常用规则。",
                FontSize = 12,
                Foreground = Brushes.Gray
            });
            Grid.SetColumn(presetText, 0);
            presetHeader.Children.Add(presetText);
            // Opens `ConfigurePresetsAsync`, which rebuilds the preset buttons after a successful
            // save.
            var configure = Btn("配置快捷规则…", "outline");
            configure.Click += async (_, _) => await ConfigurePresetsAsync();
            Grid.SetColumn(configure, 1);
            presetHeader.Children.Add(configure);
            root.Children.Add(presetHeader);
            root.Children.Add(_presetButtons);
            // Fills `_presetButtons` from the enabled presets now, while the page is built.
            RebuildPresetButtons();

            // Current rule.
            root.Children.Add(new Border
            {
                Height = 1,
                Background = Brush("B.Border", Color.Parse("#e5e7eb"))
            });
            root.Children.Add(SectionTitle("当前生成规则"));

            // A 4-column grid so that each row holds two label/control pairs. `AddField` puts a
            // label in column c and its control in column c+1.
            var rule = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 9
            };
            // Row 0: length in columns 0–1, character-type checkboxes in columns 2–3.
            AddField(rule, 0, 0, "长度", _length);
            var flags = new WrapPanel();
            flags.Children.Add(_lower);
            flags.Children.Add(_upper);
            flags.Children.Add(_digits);
            flags.Children.Add(_symbols);
            // Margins are set on each checkbox so the `WrapPanel` keeps a gap between them.
            foreach (var control in flags.Children)
            {
                if (control is CheckBox checkBox)
                    checkBox.Margin = new Thickness(0, 0, 14, 0);
            }
            AddField(rule, 0, 2, "字符类型", flags);
            AddField(rule, 1, 0, "符号集", _symbolChars);
            AddField(rule, 1, 2, "排除字符", _excludedChars);
            var options = new WrapPanel();
            options.Children.Add(_requireEach);
            options.Children.Add(_avoidAmbiguous);
            _requireEach.Margin = new Thickness(0, 0, 18, 0);
            Grid.SetRow(options, 2);
            Grid.SetColumn(options, 0);
            Grid.SetColumnSpan(options, 4);
            rule.Children.Add(options);
            root.Children.Add(rule);

            // Uses the name "current rule", so the history shows it as a custom rule rather than a
            // preset's name.
            var generate = Btn("立即生成", "new");
            generate.MinWidth = 110;
            // Reads the rule from the controls at click time, so unsaved edits to the controls
            // take effect without changing any preset.
            generate.Click += (_, _) => GenerateFromCurrent("当前规则");
            root.Children.Add(generate);
            root.Children.Add(SectionTitle("生成结果（可直接编辑）"));
            // Every text change, typed or pasted, goes through `OnGeneratedTextChanged`, which
            // drops changes made by `SetGeneratedText`.
            _generated.TextChanged += (_, _) => OnGeneratedTextChanged();
            ToolTip.SetTip(_generated, "可以直接修改生成结果；停止修改满 10 秒后，最终内容才会进入加密历史。");
            root.Children.Add(_generated);

            var actions = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8
            };
            Grid.SetColumn(_entropy, 0);
            actions.Children.Add(_entropy);
            _copyGenerated.Classes.Add("outline");
            _saveGenerated.Classes.Add("new");
            // Copies the box's current text, including manual edits. `CopySensitiveAsync` ignores
            // empty text.
            _copyGenerated.Click += async (_, _) => await CopySensitiveAsync(_generated.Text ?? "");
            // Saving needs an unlocked vault, so the prompt appears first. The editor opens as a
            // new entry prefilled with the current text.
            _saveGenerated.Click += async (_, _) =>
            {
                if (string.IsNullOrEmpty(_generated.Text)) return;
                if (!await EnsureUnlockedAsync()) return;
                await ShowEntryEditorAsync(null, _generated.Text);
            };
            Grid.SetColumn(_copyGenerated, 1);
            actions.Children.Add(_copyGenerated);
            Grid.SetColumn(_saveGenerated, 2);
            actions.Children.Add(_saveGenerated);
            root.Children.Add(actions);

            _generateStatus.Text = "生成器无需解锁；密码库锁定时可以生成和复制，但不会把结果写入历史。";
            root.Children.Add(_generateStatus);

            // Requires at least one preset. The rule is cloned so that editing the controls cannot
            // change the stored preset.
            _workingRule = _main.OptSettings.PasswordGenerator.Presets[0].Clone();
            ApplyRule(_workingRule);
            return new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Builds the vault tab. A locked panel and an unlocked layout (search, entry list, detail
        /// pane) share one `Grid` cell, and `RefreshVaultState` shows exactly one of them.
        /// </summary>
        private Control BuildVaultPage()
        {
            _entryList.ItemsSource = _entryItems;
            // Each list row shows the title and a subtitle. The title's tooltip repeats the full
            // title, because the row trims it with an ellipsis.
            _entryList.ItemTemplate = new FuncDataTemplate<PasswordEntry>((entry, _) =>
            {
                var item = new StackPanel { Margin = new Thickness(9, 7), Spacing = 2 };
                var title = new TextBlock
                {
                    Text = entry.Title,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                ToolTip.SetTip(title, entry.Title);
                item.Children.Add(title);
                // Joins only the non-blank values. Username "bob" with an empty website gives
                // "bob"; both blank gives the "no account or website" placeholder.
                var subtitle = string.Join(" · ", new[] { entry.Username, entry.Website }.Where(x => !string.IsNullOrWhiteSpace(x)));
                item.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(subtitle) ? "未填写账号或网站" : subtitle,
                    FontSize = 11.5,
                    Foreground = Brushes.Gray,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                return new Border { Child = item, CornerRadius = new CornerRadius(4), Margin = new Thickness(2) };
            }, supportsRecycling: true);
            // Selecting a row redraws the detail pane. A null selection, for example while the
            // list is cleared, shows the empty placeholder.
            _entryList.SelectionChanged += (_, _) => ShowEntryDetail(_entryList.SelectedItem as PasswordEntry);
            // Filtering reruns on every keystroke. `RefreshEntries` does nothing while the vault
            // is locked.
            _entrySearch.GetObservable(TextBox.TextProperty).Subscribe(new AnonymousObserver<string?>(_ => RefreshEntries()));
            var newEntry = Btn("+ 新建条目", "new");
            newEntry.Click += async (_, _) => await ShowEntryEditorAsync(null, "");
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(10), ColumnSpacing = 8 };
            Grid.SetColumn(_entrySearch, 0);
            top.Children.Add(_entrySearch);
            Grid.SetColumn(newEntry, 1);
            top.Children.Add(newEntry);
            var leftUnlocked = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Grid.SetRow(top, 0);
            leftUnlocked.Children.Add(top);
            var scrollUnlocked = new ScrollViewer { Content = _entryList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(scrollUnlocked, 1);
            leftUnlocked.Children.Add(scrollUnlocked);
            _entryDetail.Background = Brush("B.Surface2", Color.Parse("#fbfcfe"));
            _entryDetail.BorderBrush = Brush("B.Border", Color.Parse("#e5e7eb"));
            _entryDetail.BorderThickness = new Thickness(1, 0, 0, 0);
            // A fixed 320-pixel list column on the left; the detail pane takes the remaining
            // width.
            _vaultUnlockedHost.ColumnDefinitions = new ColumnDefinitions("320,*");
            Grid.SetColumn(leftUnlocked, 0);
            _vaultUnlockedHost.Children.Add(leftUnlocked);
            Grid.SetColumn(_entryDetail, 1);
            _vaultUnlockedHost.Children.Add(_entryDetail);
            // The locked panel's button calls `EnsureUnlockedAsync`, which creates a vault instead
            // when none exists yet.
            _vaultLockedHost.Child = BuildLockedPanel(
                "密码库已锁定", "输入独立主密码后才能查看、修改或复制保存的账号。", "解锁密码库");
            // Adding both hosts to the same cell overlays them, so `IsVisible` alone decides which
            // one is shown.
            var host = new Grid();
            host.Children.Add(_vaultLockedHost);
            host.Children.Add(_vaultUnlockedHost);
            return host;
        }

        /// <summary>
        /// Builds the history tab with the same locked/unlocked overlay as the vault tab. Each
        /// record shows its time, its rule name, a masked password, and show, copy and save-as
        /// actions.
        /// </summary>
        private Control BuildHistoryPage()
        {
            _historyList.ItemsSource = _historyItems;
            _historyList.ItemTemplate = new FuncDataTemplate<PasswordGenerationRecord>((record, _) =>
            {
                // Masked by default. The "show" checkbox switches `PasswordChar` to '\0', which
                // displays the plain text.
                var password = new TextBox { Text = record.Password, IsReadOnly = true, PasswordChar = '●' };
                password.FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace");
                password.MinWidth = 250;
                var show = new CheckBox { Content = "显示", VerticalAlignment = VerticalAlignment.Center };
                show.IsCheckedChanged += (_, _) => password.PasswordChar = show.IsChecked == true ? '\0' : '●';
                var copy = Btn("复制", "outline");
                copy.Click += async (_, _) => await CopySensitiveAsync(record.Password);
                var saveAsEntry = Btn("保存为…", "cmd");
                // `ShowEntryEditorAsync` checks the unlock state itself, so this handler needs no
                // separate unlock step.
                saveAsEntry.Click += async (_, _) => await ShowEntryEditorAsync(null, record.Password);
                var meta = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
                // Times are stored in UTC and shown in the local time zone.
                var time = new TextBlock
                {
                    Text = record.GeneratedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(time, 0);
                meta.Children.Add(time);
                var rule = new TextBlock
                {
                    Text = record.RuleName,
                    Foreground = Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(rule, 1);
                meta.Children.Add(rule);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                actions.Children.Add(show);
                actions.Children.Add(copy);
                actions.Children.Add(saveAsEntry);
                Grid.SetColumn(actions, 2);
                meta.Children.Add(actions);
                var body = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(10, 7), RowSpacing = 6 };
                Grid.SetRow(meta, 0);
                body.Children.Add(meta);
                Grid.SetRow(password, 1);
                body.Children.Add(password);
                return new Border
                {
                    Child = body,
                    CornerRadius = new CornerRadius(5),
                    BorderBrush = Brush("B.Border", Color.Parse("#e5e7eb")),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(4, 3)
                };
            }, supportsRecycling: true);

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 10, 14, 4) };
            var titleStack = new StackPanel { Spacing = 2 };
            titleStack.Children.Add(SectionTitle("最近生成的密码"));
            titleStack.Children.Add(new TextBlock
            {
                Text = "最多保留 500 条；连续重试时只有停止生成满 10 秒的最后一条会进入这里。",
                FontSize = 12,
                Foreground = Brushes.Gray
            });
            Grid.SetColumn(titleStack, 0);
            header.Children.Add(titleStack);
            Grid.SetColumn(_historyCount, 1);
            header.Children.Add(_historyCount);

            // Row 0 holds the title and the count shown as "n / 500"; row 1 holds the scrolling
            // record list.
            _historyUnlockedHost.RowDefinitions = new RowDefinitions("Auto,*");
            Grid.SetRow(header, 0);
            _historyUnlockedHost.Children.Add(header);
            var scroll = new ScrollViewer
            {
                Content = _historyList,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(8, 0, 8, 8)
            };
            Grid.SetRow(scroll, 1);
            _historyUnlockedHost.Children.Add(scroll);

            // Shown instead of the history list while locked; its button starts the unlock or
            // create flow.
            _historyLockedHost.Child = BuildLockedPanel(
                "生成历史已加密", "先解锁密码库，才能查看最近 500 条生成记录。", "解锁并查看");
            var host = new Grid();
            host.Children.Add(_historyLockedHost);
            host.Children.Add(_historyUnlockedHost);
            return host;
        }

        /// <summary>
        /// Builds the security tab: a state line, master password change, auto-lock choice,
        /// biometric notes with a disabled button, and a warning that a lost master password cannot
        /// be recovered.
        /// </summary>
        private Control BuildSecurityPage()
        {
            _securityRoot.Children.Add(SectionTitle("密码库安全"));
            _securityRoot.Children.Add(_securityState);

            var change = Btn("修改主密码…", "outline");
            // Changing the master password needs an unlocked vault. If the prompt is cancelled, no
            // dialog opens.
            change.Click += async (_, _) =>
            {
                if (!await EnsureUnlockedAsync()) return;
                await ChangeMasterPasswordAsync();
            };
            _securityRoot.Children.Add(change);

            _securityRoot.Children.Add(new Border { Height = 1, Background = Brush("B.Border", Color.Parse("#e5e7eb")) });
            _securityRoot.Children.Add(SectionTitle("自动锁定"));
            // The labels and `idleValues` are parallel arrays, and the combo's `SelectedIndex` is
            // used directly to index `idleValues`.
            var idleChoices = new[] { "1 分钟", "5 分钟", "10 分钟", "15 分钟", "30 分钟", "60 分钟" };
            var idleValues = new[] { 1, 5, 10, 15, 30, 60 };
            var idle = new ComboBox { ItemsSource = idleChoices, Width = 130, HorizontalAlignment = HorizontalAlignment.Left };
            // Finds the stored minutes among the offered values. Any value not in the list gives
            // -1.
            var idleIndex = Array.IndexOf(idleValues, _main.OptSettings.PasswordAutoLockMinutes);
            _refreshingIdleChoice = true;
            // Falls back to index 1 (5 minutes) for display only. A stored 7 shows "5 minutes",
            // but the setting stays 7 until the user picks a choice, because the flag below blocks
            // saving.
            idle.SelectedIndex = idleIndex >= 0 ? idleIndex : 1;
            _refreshingIdleChoice = false;
            idle.SelectionChanged += (_, _) =>
            {
                // A negative index means no selection, which has no value to store.
                if (_refreshingIdleChoice || idle.SelectedIndex < 0) return;
                _main.OptSettings.PasswordAutoLockMinutes = idleValues[idle.SelectedIndex];
                _main.OptSettings.Save();
                // Counts the change as activity, so a shorter timeout does not lock the vault
                // right away on the next idle tick.
                PasswordVault.Touch();
            };
            var idleStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            idleStack.Children.Add(new TextBlock { Text = "无操作后：", VerticalAlignment = VerticalAlignment.Center });
            idleStack.Children.Add(idle);
            idleStack.Children.Add(new TextBlock
            {
                Text = "关闭密码管理窗口也会立即锁定",
                Foreground = Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            });
            _securityRoot.Children.Add(idleStack);

            _securityRoot.Children.Add(new Border { Height = 1, Background = Brush("B.Border", Color.Parse("#e5e7eb")) });
            _securityRoot.Children.Add(SectionTitle("指纹 / 系统生物识别"));
            _securityRoot.Children.Add(new TextBlock
            {
                Text = BiometricDesignText(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.Gray,
                FontSize = 12,
                MaxWidth = 760,
                HorizontalAlignment = HorizontalAlignment.Left
            });
            // The button is always disabled; the platform text above explains what biometric
            // unlock would need.
            var bioButton = new Button
            {
                Content = "当前版本暂不可启用",
                IsEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            bioButton.Classes.Add("outline");
            ToolTip.SetTip(bioButton,
                "必须完成系统密钥库的设备绑定后才会开放，不能只弹一个指纹框再读取普通本地密钥。主密码始终保留为恢复入口。");
            _securityRoot.Children.Add(bioButton);

            _securityRoot.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#fff7ed"), 1),
                BorderBrush = new SolidColorBrush(Color.Parse("#fdba74"), 1),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Child = new TextBlock
                {
                    Text = "主密码不会保存，也无法找回。请把它记在可靠的离线位置；忘记主密码后，密码库内容无法恢复。",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#9a3412"), 1)
                }
            });

            return new ScrollViewer
            {
                Content = _securityRoot,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }

        // ─── Generator behavior ───────────────────────────────────────

        private void RebuildPresetButtons()
        {
            // Rebuilding starts from empty, so calling this again after the presets change never
            // duplicates buttons.
            _presetButtons.Children.Clear();
            // Normalizes again because the presets may have just been replaced by
            // `ConfigurePresetsAsync`.
            _main.OptSettings.PasswordGenerator.Normalize();
            foreach (var preset in _main.OptSettings.PasswordGenerator.Presets.Where(x => x.Enabled))
            {
                // Each button keeps its own preset reference in `captured`.
                var captured = preset;
                var button = Btn(captured.Name, "outline");
                ToolTip.SetTip(button, RuleSummary(captured));
                button.Click += (_, _) =>
                {
                    // The preset is cloned and loaded into the controls, and generation then reads
                    // the rule back from those controls. The result therefore matches what the
                    // page displays.
                    _workingRule = captured.Clone();
                    ApplyRule(_workingRule);
                    GenerateFromCurrent(captured.Name);
                };
                _presetButtons.Children.Add(button);
            }
            // With no enabled preset, a hint replaces the buttons so the row is not left empty.
            if (_presetButtons.Children.Count == 0)
            {
                _presetButtons.Children.Add(new TextBlock
                {
                    Text = "没有启用的快捷规则，可点右上角配置。",
                    Foreground = Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
        }

        /// <summary>
        /// Reads the rule from the controls, generates, shows the result and its estimated entropy,
        /// then queues it for history. Any exception from generation is shown in the status line
        /// and leaves the previous result in place.
        /// </summary>
        private void GenerateFromCurrent(string ruleName)
        {
            try
            {
                // `_workingRule` is overwritten before generation, so even a rule that fails to
                // generate becomes the working rule.
                _workingRule = ReadRuleFromControls(ruleName);
                var password = PasswordGeneratorEngine.Generate(_workingRule);
                _lastGeneratedRuleName = ruleName;
                // Writing through `SetGeneratedText` keeps this result from being treated as a
                // manual edit.
                SetGeneratedText(password);
                _entropy.Text = $"估算熵约 {PasswordGeneratorEngine.EstimateEntropyBits(_workingRule):0} bit";
                // Queues the result whether or not the vault is unlocked. If the vault gets
                // unlocked within the 10-second wait, the result is still written.
                QueueHistory(password, ruleName, false);
            }
            catch (Exception ex)
            {
                // Shown in orange-red. `QueueHistory` resets the colour to gray on the next
                // successful generation.
                _generateStatus.Foreground = Brushes.OrangeRed;
                _generateStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Writes text into the result box without it counting as a user edit. The flag covers
        /// change events raised inside the setter, and `_generatedByCode` covers those raised after
        /// it returns.
        /// </summary>
        private void SetGeneratedText(string value)
        {
            _settingGeneratedText = true;
            _generatedByCode = value;
            try { _generated.Text = value; }
            finally { _settingGeneratedText = false; }
            // Called directly because `OnGeneratedTextChanged` returns early for code-set text and
            // would not update the buttons.
            UpdateGeneratedActions(value);
        }

        /// <summary>
        /// Handles user edits to the result box. Clearing it cancels any pending history write; any
        /// other change queues the edited text under the last rule's name plus a manual-edit
        /// suffix.
        /// </summary>
        private void OnGeneratedTextChanged()
        {
            var current = _generated.Text ?? "";
            // After `SetGeneratedText("abc")`, a later `TextChanged` with "abc" is ignored. Typing
            // "abcd" differs, so it goes on as an edit.
            if (_settingGeneratedText || current == _generatedByCode) return;
            UpdateGeneratedActions(current);
            // An empty box clears the pending value and stops the timer, so nothing is written to
            // history.
            if (current.Length == 0)
            {
                _pendingPassword = null;
                _historyTimer.Stop();
                _entropy.Text = "";
                _generateStatus.Foreground = Brushes.Gray;
                _generateStatus.Text = "生成结果已清空，不会写入历史。";
                return;
            }
            _entropy.Text = "已人工修改，不再按原生成规则估算熵值";
            // Each keystroke calls `QueueHistory` again and pushes the due time forward. Only the
            // text left after 10 quiet seconds is written.
            QueueHistory(current, _lastGeneratedRuleName + "（手工修改）", true);
        }

        /// <summary>
        /// Copy and save stay disabled while the result is empty.
        /// </summary>
        private void UpdateGeneratedActions(string value)
        {
            var hasValue = value.Length > 0;
            _copyGenerated.IsEnabled = hasValue;
            _saveGenerated.IsEnabled = hasValue;
        }

        /// <summary>
        /// Replaces any earlier pending value and due time with these. The status line tells the
        /// user whether a write will follow, which depends on the lock state at queue time.
        /// </summary>
        private void QueueHistory(string password, string ruleName, bool manuallyEdited)
        {
            _pendingPassword = password;
            _pendingRuleName = ruleName;
            // Due time is 10 seconds from now. A result queued at 12:00:00 is written by the first
            // tick at or after 12:00:10.
            _pendingDueUtc = DateTimeOffset.UtcNow.AddSeconds(10);
            _generateStatus.Foreground = Brushes.Gray;
            // The locked message is shown now, but the tick checks the lock state again when the
            // value becomes due.
            _generateStatus.Text = PasswordVault.IsUnlocked
                ? manuallyEdited
                    ? "停止修改满 10 秒后，最终内容会自动写入加密历史。"
                    : "10 秒内不再生成或修改时，这一条会自动写入加密历史。"
                : "密码库尚未解锁：本次结果不会写入历史，但仍可编辑、复制或“保存为”。";
            // Starting a timer that is already running leaves it running, so repeated queuing
            // keeps a single ticking timer.
            _historyTimer.Start();
        }

        /// <summary>
        /// Runs each second while something is pending. Before the due time it shows a countdown
        /// when unlocked. At the due time it takes the pending value and writes it to history if
        /// the vault is unlocked, or drops it with a status message if not.
        /// </summary>
        private async Task OnHistoryTickAsync()
        {
            // While a write is being awaited the tick returns without stopping the timer, so a
            // value queued during the write is still handled on a later tick.
            if (_historyWriteBusy || _pendingPassword is null)
            {
                // Nothing pending means nothing left to do, so the timer stops until
                // `QueueHistory` starts it again.
                if (_pendingPassword is null) _historyTimer.Stop();
                return;
            }
            // Negative or zero remaining time means the pending value is due.
            var remaining = _pendingDueUtc - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                if (PasswordVault.IsUnlocked)
                {
                    // The countdown rounds up, so 3.4 seconds left shows as 4. `Math.Max` keeps
                    // the shown number at 1 or more.
                    _generateStatus.Text =
                        $"{Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))} 秒后写入加密历史；继续生成或修改会更新待记录结果。";
                }
                return;
            }
            // The timer stops and the pending slot is cleared before any await, so the same value
            // can never be written twice.
            _historyTimer.Stop();
            var password = _pendingPassword;
            var rule = _pendingRuleName;
            _pendingPassword = null;
            // A vault locked at the due time loses this result; it is not kept for a later unlock.
            if (!PasswordVault.IsUnlocked)
            {
                _generateStatus.Text = "密码库未解锁，本次生成结果未写入历史。";
                return;
            }
            // Stays true until the write finishes or fails, which blocks ticks started by a
            // `QueueHistory` made in the meantime.
            _historyWriteBusy = true;
            try
            {
                await PasswordVault.AddHistoryAsync(password, rule);
                _generateStatus.Foreground = Brushes.Gray;
                _generateStatus.Text = "已写入加密生成历史（最多保留 500 条）。";
            }
            catch (Exception ex)
            {
                _generateStatus.Foreground = Brushes.OrangeRed;
                _generateStatus.Text = "生成历史保存失败：" + ex.Message;
            }
            finally
            {
                _historyWriteBusy = false;
            }
        }

        /// <summary>
        /// Builds a new rule from the current control values. A cleared length box falls back to
        /// 20. The `decimal` value is cast to `int`, which cuts off any fraction.
        /// </summary>
        private PasswordRuleConfig ReadRuleFromControls(string name) => new()
        {
            Name = name,
            Length = (int)(_length.Value ?? 20),
            Lowercase = _lower.IsChecked == true,
            Uppercase = _upper.IsChecked == true,
            Digits = _digits.IsChecked == true,
            Symbols = _symbols.IsChecked == true,
            RequireEverySelectedType = _requireEach.IsChecked == true,
            AvoidAmbiguous = _avoidAmbiguous.IsChecked == true,
            SymbolCharacters = _symbolChars.Text ?? "",
            ExcludedCharacters = _excludedChars.Text ?? ""
        };

        /// <summary>
        /// Pushes a rule's values into the generator controls. Nothing is generated; callers that
        /// want a password call `GenerateFromCurrent` afterwards.
        /// </summary>
        private void ApplyRule(PasswordRuleConfig rule)
        {
            // Keeps the length inside the range the control allows.
            _length.Value = Math.Clamp(rule.Length, 4, 128);
            _lower.IsChecked = rule.Lowercase;
            _upper.IsChecked = rule.Uppercase;
            _digits.IsChecked = rule.Digits;
            _symbols.IsChecked = rule.Symbols;
            _requireEach.IsChecked = rule.RequireEverySelectedType;
            _avoidAmbiguous.IsChecked = rule.AvoidAmbiguous;
            _symbolChars.Text = rule.SymbolCharacters;
            _excludedChars.Text = rule.ExcludedCharacters;
        }

        /// <summary>
        /// Opens a modal editor with one card per preset. Save succeeds only if at least one preset
        /// is enabled and every enabled preset can generate a password. It then stores and
        /// normalizes the presets, saves settings and rebuilds the buttons; errors stay in the
        /// dialog.
        /// </summary>
        private async Task ConfigurePresetsAsync()
        {
            // The editors work on clones, so cancelling or closing the dialog leaves the stored
            // presets untouched.
            var editors = _main.OptSettings.PasswordGenerator.Presets
                .Select(x => new PresetEditor(x.Clone()))
                .ToList();
            var panel = new StackPanel { Margin = new Thickness(16), Spacing = 12 };
            panel.Children.Add(new TextBlock
            {
                Text = "可启用 1–5 个快捷规则。这里只保存规则，不保存密码。",
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap
            });
            for (var i = 0; i < editors.Count; i++)
            {
                var editor = editors[i];
                var card = new Border
                {
                    BorderBrush = Brush("B.Border", Color.Parse("#e5e7eb")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12),
                    Child = editor.Build(i + 1)
                };
                panel.Children.Add(card);
            }
            var status = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(status);
            var cancel = Btn("取消", "outline");
            var save = Btn("保存", "new");
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            actions.Children.Add(cancel);
            actions.Children.Add(save);
            panel.Children.Add(actions);
            // The dialog is created before the handlers are wired, because both handlers close it.
            var dialog = DialogWindow("配置快捷生成规则", 700, 720,
                new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            cancel.Click += (_, _) => dialog.Close();
            save.Click += (_, _) =>
            {
                try
                {
                    // All cards are read, disabled ones included, so turning a preset off keeps
                    // its settings.
                    var updated = editors.Select(x => x.Read()).ToList();
                    // Refuses a set with no enabled preset; the message appears in the dialog's
                    // status line.
                    if (!updated.Any(x => x.Enabled))
                        throw new InvalidOperationException("请至少启用一个快捷规则。");
                    // Generates once from each enabled rule and discards the results. A rule the
                    // generator rejects throws here, before anything is saved.
                    foreach (var rule in updated.Where(x => x.Enabled)) _ = PasswordGeneratorEngine.Generate(rule);
                    // Settings change only after every check has passed.
                    _main.OptSettings.PasswordGenerator.Presets = updated;
                    _main.OptSettings.PasswordGenerator.Normalize();
                    _main.OptSettings.Save();
                    RebuildPresetButtons();
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    status.Text = ex.Message;
                }
            };
            await dialog.ShowDialog(this);
        }

        // ─── Vault behavior ───────────────────────────────────────────

        private void RefreshVaultState()
        {
            // The header, the lock button, both tab overlays and the security text all follow from
            // two flags: `IsUnlocked` and `IsInitialized`.
            var unlocked = PasswordVault.IsUnlocked;
            _vaultStatus.Text = unlocked
                ? "已解锁"
                : PasswordVault.IsInitialized ? "已锁定" : "尚未创建";
            _vaultStatus.Foreground = unlocked ? new SolidColorBrush(Color.Parse("#15803d"), 1) : Brushes.Gray;
            _lockButton.Content = unlocked ? "锁定" : PasswordVault.IsInitialized ? "解锁" : "创建密码库";
            // Each tab shows exactly one of its two hosts: the lists when unlocked, the locked
            // panel otherwise.
            _vaultLockedHost.IsVisible = !unlocked;
            _vaultUnlockedHost.IsVisible = unlocked;
            _historyLockedHost.IsVisible = !unlocked;
            _historyUnlockedHost.IsVisible = unlocked;
            // On unlock the entries and history are reloaded from the vault. On lock they are
            // cleared, so no decrypted data stays in the lists or the detail pane.
            if (unlocked)
            {
                RefreshEntries();
                RefreshHistory();
            }
            else
            {
                _entryItems.Clear();
                _historyItems.Clear();
                _entryDetail.Child = EmptyDetail("");
            }
            RefreshSecurityState();
        }

        /// <summary>
        /// Handler for `PasswordVault.StateChanged`.
        /// </summary>
        private void OnVaultStateChanged()
        {
            // Posting queues the refresh on the UI thread, so the controls are only touched there,
            // whichever thread raises the event.
            Dispatcher.UIThread.Post(RefreshVaultState);
        }

        /// <summary>
        /// Rebuilds the visible entry list from the vault using the trimmed search text. It keeps
        /// the selected entry by `Id` if it still matches, otherwise selects the first entry, and
        /// then redraws the detail pane.
        /// </summary>
        private void RefreshEntries()
        {
            if (!PasswordVault.IsUnlocked) return;
            // The selection is captured before the list is cleared, because clearing it also
            // clears the selection.
            var selected = (_entryList.SelectedItem as PasswordEntry)?.Id;
            // Trimmed, so a search of " mail " finds a title such as "Gmail". An empty search
            // shows every entry.
            var query = (_entrySearch.Text ?? "").Trim();
            IEnumerable<PasswordEntry> items = PasswordVault.Entries;
            // Title, website and username are matched as substrings, ignoring case.
            if (query.Length > 0)
            {
                items = items.Where(x =>
                    x.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.Website.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.Username.Contains(query, StringComparison.OrdinalIgnoreCase));
            }
            _entryItems.Clear();
            foreach (var item in items) _entryItems.Add(item);
            // With no earlier selection, or one that no longer matches, the first item is
            // selected; an empty list gives null.
            _entryList.SelectedItem = selected is null
                ? _entryItems.FirstOrDefault()
                : _entryItems.FirstOrDefault(x => x.Id == selected) ?? _entryItems.FirstOrDefault();
            ShowEntryDetail(_entryList.SelectedItem as PasswordEntry);
        }

        /// <summary>
        /// Draws the detail pane for one entry, or a placeholder when the vault is locked or
        /// nothing is selected. The website is shown without a copy button, while the username, the
        /// password and each named custom field get one.
        /// </summary>
        private void ShowEntryDetail(PasswordEntry? entry)
        {
            // Checked first, so a stale selection can never show entry data while the vault is
            // locked.
            if (!PasswordVault.IsUnlocked)
            {
                _entryDetail.Child = EmptyDetail("");
                return;
            }
            if (entry is null)
            {
                _entryDetail.Child = EmptyDetail("", 59182);
                return;
            }
            // Viewing an entry counts as activity for the idle lock.
            PasswordVault.Touch();

            var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
            panel.Children.Add(new TextBlock
            {
                Text = entry.Title,
                FontSize = 21,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            // Blank website or username lines are left out instead of being shown empty.
            if (!string.IsNullOrWhiteSpace(entry.Website))
                panel.Children.Add(DetailLine("网站", entry.Website, false));
            if (!string.IsNullOrWhiteSpace(entry.Username))
                panel.Children.Add(DetailLine("用户名", entry.Username, true));
            // The password box starts masked and changes only through the checkbox next to it.
            var password = new TextBox { Text = entry.Password, IsReadOnly = true, PasswordChar = '●' };
            password.FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace");
            var show = new CheckBox { Content = "显示", VerticalAlignment = VerticalAlignment.Center };
            show.IsCheckedChanged += (_, _) => password.PasswordChar = show.IsChecked == true ? '\0' : '●';
            var copy = Btn("复制密码", "outline");
            copy.Click += async (_, _) => await CopySensitiveAsync(entry.Password);
            var passwordGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
            Grid.SetColumn(password, 0);
            passwordGrid.Children.Add(password);
            Grid.SetColumn(show, 1);
            passwordGrid.Children.Add(show);
            Grid.SetColumn(copy, 2);
            passwordGrid.Children.Add(copy);
            panel.Children.Add(Labeled("密码", passwordGrid));
            // Custom fields with a blank name are not shown.
            foreach (var field in entry.Fields.Where(x => !string.IsNullOrWhiteSpace(x.Name)))
                panel.Children.Add(DetailLine(field.Name, field.Value, true));
            if (!string.IsNullOrWhiteSpace(entry.Notes))
            {
                panel.Children.Add(Labeled("备注", new TextBlock
                {
                    Text = entry.Notes,
                    TextWrapping = TextWrapping.Wrap
                }));
            }
            panel.Children.Add(new TextBlock
            {
                Text = $"更新：{entry.UpdatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}",
                Foreground = Brushes.Gray,
                FontSize = 11.5
            });

            var edit = Btn("修改", "new");
            // Edits the entry, with its own password as the prefill.
            edit.Click += async (_, _) => await ShowEntryEditorAsync(entry, entry.Password);
            var delete = Btn("删除", "outline");
            delete.Foreground = Brushes.OrangeRed;
            // Deletion asks for confirmation first. It then deletes by `Id` and refreshes the
            // list, which moves the selection to another entry. A failure is shown in a message
            // dialog.
            delete.Click += async (_, _) =>
            {
                if (!await ConfirmAsync("删除密码条目", $"确定删除“{entry.Title}”吗？此操作会立即写入密码库。")) return;
                try
                {
                    await PasswordVault.DeleteEntryAsync(entry.Id);
                    RefreshEntries();
                }
                catch (Exception ex) { await ShowMessageAsync("删除失败", ex.Message); }
            };
            var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            actionPanel.Children.Add(edit);
            actionPanel.Children.Add(delete);
            panel.Children.Add(actionPanel);
            _entryDetail.Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// A read-only, non-wrapping box with a label. When `copyable` is true, a copy button is
        /// placed beside it.
        /// </summary>
        private Control DetailLine(string label, string value, bool copyable)
        {
            var text = new TextBox { Text = value, IsReadOnly = true, TextWrapping = TextWrapping.NoWrap };
            // Non-copyable lines, such as the website, get no button.
            if (!copyable) return Labeled(label, text);
            var copy = Btn("复制", "outline");
            copy.Click += async (_, _) => await CopySensitiveAsync(value);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
            Grid.SetColumn(text, 0);
            grid.Children.Add(text);
            Grid.SetColumn(copy, 1);
            grid.Children.Add(copy);
            return Labeled(label, grid);
        }

        /// <summary>
        /// Reloads all history records into the list and updates the "n / 500" count; it does
        /// nothing while locked.
        /// </summary>
        private void RefreshHistory()
        {
            if (!PasswordVault.IsUnlocked) return;
            _historyItems.Clear();
            foreach (var item in PasswordVault.History) _historyItems.Add(item);
            _historyCount.Text = $"{_historyItems.Count} / 500";
        }

        /// <summary>
        /// Returns true at once if the vault is unlocked, and counts that as activity. Otherwise it
        /// opens the unlock dialog, or the create dialog if no vault exists, and returns that
        /// dialog's result.
        /// </summary>
        private async Task<bool> EnsureUnlockedAsync()
        {
            if (PasswordVault.IsUnlocked)
            {
                PasswordVault.Touch();
                return true;
            }
            // A second request while a prompt is open, such as the lock button pressed during a
            // tab-switch prompt, returns false without opening another dialog.
            if (_unlockPromptOpen) return false;
            _unlockPromptOpen = true;
            try
            {
                // `IsInitialized` decides the dialog: a vault that already exists is unlocked, a
                // missing one is created.
                return PasswordVault.IsInitialized
                    ? await PromptUnlockAsync()
                    : await PromptCreateVaultAsync();
            }
            finally
            {
                _unlockPromptOpen = false;
            }
        }

        /// <summary>
        /// Shows a modal master-password dialog and returns true only after `UnlockAsync` succeeds.
        /// Cancelling or closing it returns false.
        /// </summary>
        private async Task<bool> PromptUnlockAsync()
        {
            // Set inside the handlers and returned after `ShowDialog` completes, so the result is
            // known once the dialog has closed.
            bool success = false;
            var password = SecretBox("主密码");
            var show = new CheckBox { Content = "显示主密码" };
            show.IsCheckedChanged += (_, _) => password.PasswordChar = show.IsChecked == true ? '\0' : '●';
            var status = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
            var cancel = Btn("取消", "outline");
            var unlock = Btn("解锁", "new");
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 11 };
            panel.Children.Add(new TextBlock { Text = "输入密码库独立主密码", FontWeight = FontWeight.SemiBold, FontSize = 16 });
            panel.Children.Add(new TextBlock
            {
                Text = "主密码只用于本机解锁，不会上传或保存。",
                Foreground = Brushes.Gray,
                FontSize = 12
            });
            panel.Children.Add(password);
            panel.Children.Add(show);
            panel.Children.Add(status);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(unlock);
            panel.Children.Add(buttons);
            var dialog = DialogWindow("解锁密码库", 440, 275, panel);
            cancel.Click += (_, _) => dialog.Close();
            // Shared by the button and the Enter key. Both buttons are disabled during the await
            // so a second attempt cannot start. On failure the error is shown, the buttons come
            // back, and the text is selected for retyping.
            async Task TryUnlockAsync()
            {
                unlock.IsEnabled = false;
                cancel.IsEnabled = false;
                status.Foreground = Brushes.Gray;
                status.Text = "正在校验主密码…";
                try
                {
                    await PasswordVault.UnlockAsync(password.Text ?? "");
                    success = true;
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    status.Foreground = Brushes.OrangeRed;
                    status.Text = ex.Message;
                    unlock.IsEnabled = true;
                    cancel.IsEnabled = true;
                    password.SelectAll();
                    password.Focus();
                }
            }
            unlock.Click += async (_, _) => await TryUnlockAsync();
            // Enter and Return both submit. Marking the event handled keeps the key from reaching
            // other controls.
            password.KeyDown += async (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Return)
                {
                    e.Handled = true;
                    await TryUnlockAsync();
                }
            };
            // Clears the typed master password from the box when the dialog closes, whether the
            // unlock succeeded or not.
            dialog.Closed += (_, _) => password.Text = "";
            await dialog.ShowDialog(this);
            return success;
        }

        /// <summary>
        /// Shows the create-vault dialog and returns true only if `CreateAsync` succeeds. The two
        /// entries must match and the recovery warning must be ticked before creation is tried.
        /// </summary>
        private async Task<bool> PromptCreateVaultAsync()
        {
            bool success = false;
            var password = SecretBox("至少 10 个字符的主密码");
            var confirm = SecretBox("再次输入主密码");
            var show = new CheckBox { Content = "显示主密码" };
            show.IsCheckedChanged += (_, _) =>
            {
                var chars = show.IsChecked == true ? '\0' : '●';
                password.PasswordChar = chars;
                confirm.PasswordChar = chars;
            };
            var acknowledge = new CheckBox { Content = "我知道：忘记主密码后，密码库无法恢复" };
            var status = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
            var cancel = Btn("取消", "outline");
            var create = Btn("创建密码库", "new");
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
            panel.Children.Add(new TextBlock { Text = "创建独立加密密码库", FontWeight = FontWeight.SemiBold, FontSize = 16 });
            panel.Children.Add(new TextBlock
            {
                Text = "建议使用容易记住的长密码短语。它不需要与系统登录密码相同。",
                Foreground = Brushes.Gray,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(password);
            panel.Children.Add(confirm);
            panel.Children.Add(show);
            panel.Children.Add(acknowledge);
            panel.Children.Add(status);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(create);
            panel.Children.Add(buttons);
            var dialog = DialogWindow("创建密码库", 470, 355, panel);
            cancel.Click += (_, _) => dialog.Close();
            create.Click += async (_, _) =>
            {
                // Only equality and the acknowledgement are checked here. Any other rejection from
                // `CreateAsync` arrives as an exception, and its message is shown.
                if (password.Text != confirm.Text)
                {
                    status.Text = "两次输入的主密码不一致。";
                    return;
                }
                if (acknowledge.IsChecked != true)
                {
                    status.Text = "请先确认已经了解主密码无法找回。";
                    return;
                }
                // Buttons are disabled while creation runs and come back only on failure, because
                // success closes the dialog.
                create.IsEnabled = false;
                cancel.IsEnabled = false;
                status.Foreground = Brushes.Gray;
                status.Text = "正在创建加密密码库…";
                try
                {
                    await PasswordVault.CreateAsync(password.Text ?? "");
                    success = true;
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    status.Foreground = Brushes.OrangeRed;
                    status.Text = ex.Message;
                    create.IsEnabled = true;
                    cancel.IsEnabled = true;
                }
            };
            // Clears both secret boxes when the dialog closes, whatever the outcome.
            dialog.Closed += (_, _) => { password.Text = ""; confirm.Text = ""; };
            await dialog.ShowDialog(this);
            return success;
        }

        /// <summary>
        /// Opens the entry editor for an existing entry, or for a new entry prefilled with
        /// `prefillPassword`. On save it parses custom fields, requires a password, copies the form
        /// into the working entry, upserts it and refreshes the list.
        /// </summary>
        private async Task ShowEntryEditorAsync(PasswordEntry? existing, string prefillPassword)
        {
            // Returns without opening the editor if the vault stays locked.
            if (!PasswordVault.IsUnlocked && !await EnsureUnlockedAsync()) return;
            // An existing entry is edited as a clone, so cancelling or a failed save leaves the
            // listed entry unchanged.
            var working = existing?.Clone() ?? new PasswordEntry { Password = prefillPassword };
            var title = new TextBox { Text = working.Title, PlaceholderText = "例如：公司邮箱" };
            var website = new TextBox { Text = working.Website, PlaceholderText = "https://example.com" };
            var username = new TextBox { Text = working.Username, PlaceholderText = "用户名 / 邮箱" };
            var password = SecretBox("密码");
            password.Text = working.Password;
            var show = new CheckBox { Content = "显示密码" };
            show.IsCheckedChanged += (_, _) => password.PasswordChar = show.IsChecked == true ? '\0' : '●';
            var generate = Btn("重新生成", "outline");
            // Regenerates with the rule currently on the generator page, not a preset. A
            // generation error is shown as the button's tooltip.
            generate.Click += (_, _) =>
            {
                try { password.Text = PasswordGeneratorEngine.Generate(ReadRuleFromControls("当前规则")); }
                catch (Exception ex) { ToolTip.SetTip(generate, ex.Message); }
            };
            var passwordRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
            Grid.SetColumn(password, 0);
            passwordRow.Children.Add(password);
            Grid.SetColumn(show, 1);
            passwordRow.Children.Add(show);
            Grid.SetColumn(generate, 2);
            passwordRow.Children.Add(generate);
            var notes = new TextBox
            {
                Text = working.Notes,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 90,
                PlaceholderText = "备注（可选）"
            };
            // Custom fields are shown one per line as "name=value", the same format that
            // `ParseCustomFields` reads back.
            var custom = new TextBox
            {
                Text = string.Join(Environment.NewLine, working.Fields.Select(x => x.Name + "=" + x.Value)),
                AcceptsReturn = true,
                MinHeight = 85,
                PlaceholderText = "每行一个：字段名=内容\n例如：安全问题=答案"
            };
            var status = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
            var cancel = Btn("取消", "outline");
            var save = Btn("保存", "new");
            var panel = new StackPanel { Margin = new Thickness(18), Spacing = 9 };
            panel.Children.Add(Labeled("名称", title));
            panel.Children.Add(Labeled("网站", website));
            panel.Children.Add(Labeled("用户名", username));
            panel.Children.Add(Labeled("密码", passwordRow));
            panel.Children.Add(Labeled("其它字段（每行“名称=内容”）", custom));
            panel.Children.Add(Labeled("备注", notes));
            panel.Children.Add(status);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);
            var dialog = DialogWindow(existing is null ? "新建密码条目" : "修改密码条目", 620, 650,
                new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            cancel.Click += (_, _) => dialog.Close();
            save.Click += async (_, _) =>
            {
                try
                {
                    // Parsed before anything is assigned, so a bad line throws before the working
                    // entry is modified.
                    var fields = ParseCustomFields(custom.Text ?? "");
                    if (string.IsNullOrEmpty(password.Text)) throw new InvalidOperationException("密码不能为空。");
                    working.Title = title.Text ?? "";
                    working.Website = website.Text ?? "";
                    working.Username = username.Text ?? "";
                    working.Password = password.Text ?? "";
                    working.Notes = notes.Text ?? "";
                    working.Fields = fields;
                    save.IsEnabled = false;
                    cancel.IsEnabled = false;
                    status.Foreground = Brushes.Gray;
                    status.Text = "正在加密保存…";
                    // The dialog closes and the list refreshes only after the upsert succeeds. On
                    // failure the error is shown and both buttons are enabled again.
                    await PasswordVault.UpsertEntryAsync(working);
                    dialog.Close();
                    RefreshEntries();
                }
                catch (Exception ex)
                {
                    status.Foreground = Brushes.OrangeRed;
                    status.Text = ex.Message;
                    save.IsEnabled = true;
                    cancel.IsEnabled = true;
                }
            };
            // Clears the password and custom-field boxes when the dialog closes.
            dialog.Closed += (_, _) =>
            {
                password.Text = "";
                custom.Text = "";
            };
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// Parses "name=value" lines into fields. Blank lines are skipped, a line with no '=' or a
        /// leading '=' throws, and only the first '=' splits the line.
        /// </summary>
        private static List<PasswordCustomField> ParseCustomFields(string text)
        {
            var result = new List<PasswordCustomField>();
            // Removing '\r' first lets text with either line-ending style split the same way on
            // '\n'.
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                // The line is trimmed before splitting, so only the space around the '=' survives.
                // "Question = answer=x" gives the name "Question" and the value " answer=x".
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var equals = line.IndexOf('=');
                // An index of -1 means no '='; an index of 0 means there is no name before it.
                // Both are rejected.
                if (equals <= 0)
                    throw new InvalidOperationException($"其它字段格式不正确：“{line}”。请使用“字段名=内容”。");
                var name = line[..equals].Trim();
                if (name.Length == 0) throw new InvalidOperationException("其它字段的名称不能为空。");
                // The value is everything after the first '=', so values may themselves contain
                // '='.
                result.Add(new PasswordCustomField { Name = name, Value = line[(equals + 1)..] });
            }
            return result;
        }

        /// <summary>
        /// Shows the change-master-password dialog; the callers check that the vault is unlocked
        /// before this runs. Only matching entries are checked here, and other errors from the
        /// vault are shown in the dialog.
        /// </summary>
        private async Task ChangeMasterPasswordAsync()
        {
            var password = SecretBox("新的主密码（至少 10 个字符）");
            var confirm = SecretBox("再次输入新的主密码");
            var show = new CheckBox { Content = "显示主密码" };
            show.IsCheckedChanged += (_, _) =>
            {
                var chars = show.IsChecked == true ? '\0' : '●';
                password.PasswordChar = chars;
                confirm.PasswordChar = chars;
            };
            var status = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
            var cancel = Btn("取消", "outline");
            var save = Btn("修改", "new");
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
            panel.Children.Add(new TextBlock
            {
                Text = "修改后，原主密码将立即失效。密码条目本身无需重新加密。",
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(password);
            panel.Children.Add(confirm);
            panel.Children.Add(show);
            panel.Children.Add(status);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);
            var dialog = DialogWindow("修改主密码", 460, 300, panel);
            cancel.Click += (_, _) => dialog.Close();
            save.Click += async (_, _) =>
            {
                // A mismatch is reported without calling the vault.
                if (password.Text != confirm.Text)
                {
                    status.Text = "两次输入的新主密码不一致。";
                    return;
                }
                save.IsEnabled = false;
                cancel.IsEnabled = false;
                status.Foreground = Brushes.Gray;
                status.Text = "正在重新包裹密码库密钥…";
                try
                {
                    // The dialog closes only on success. On failure the exception message is shown
                    // and both buttons are enabled again.
                    await PasswordVault.ChangeMasterPasswordAsync(password.Text ?? "");
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    status.Foreground = Brushes.OrangeRed;
                    status.Text = ex.Message;
                    save.IsEnabled = true;
                    cancel.IsEnabled = true;
                }
            };
            dialog.Closed += (_, _) => { password.Text = ""; confirm.Text = ""; };
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// Copies a secret through `SensitiveClipboard` and counts it as activity. Empty text is
        /// ignored, and a failure is shown in a message dialog. The confirmation always goes to the
        /// generator page's status line, even when the copy comes from the vault or history tab.
        /// </summary>
        private async Task CopySensitiveAsync(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                await LauncherAvalonia.Platform.SensitiveClipboard.CopyAsync(Clipboard, text);
                _generateStatus.Foreground = Brushes.Gray;
                _generateStatus.Text = "已复制；若剪贴板内容未被替换，30 秒后自动清除。本次复制不会进入 LightExplorer 剪贴板历史。";
                PasswordVault.Touch();
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("复制失败", ex.Message);
            }
        }

        /// <summary>
        /// Locks the vault once the time since `LastActivityUtc` reaches the configured minutes,
        /// then writes the reason to the generator status.
        /// </summary>
        private void CheckIdleLock()
        {
            if (!PasswordVault.IsUnlocked) return;
            // Clamped again, so an out-of-range stored value still gives a limit between 1 and 60
            // minutes.
            var minutes = Math.Clamp(_main.OptSettings.PasswordAutoLockMinutes, 1, 60);
            // With a 5-minute limit, activity 4 min 50 s ago keeps the vault open. The next tick
            // 20 seconds later sees 5 min 10 s and locks it.
            if (DateTimeOffset.UtcNow - PasswordVault.LastActivityUtc < TimeSpan.FromMinutes(minutes)) return;
            PasswordVault.Lock();
            _generateStatus.Text = $"密码库因 {minutes} 分钟无操作已自动锁定。";
        }

        /// <summary>
        /// Three messages, for unlocked, locked, and not yet created.
        /// </summary>
        private void RefreshSecurityState()
        {
            _securityState.Text = PasswordVault.IsUnlocked
                ? "密码库已解锁。磁盘文件为 AES-256-GCM 认证加密，数据密钥由 Argon2id 主密码密钥包裹。"
                : PasswordVault.IsInitialized
                    ? "密码库已锁定；内存中的数据密钥已清除。"
                    : "尚未创建密码库。第一次进入“密码库”或“生成历史”时会引导设置独立主密码。";
        }

        /// <summary>
        /// Explanatory text only: picks a message by the running OS, and nothing here turns on
        /// biometric unlock.
        /// </summary>
        private static string BiometricDesignText()
        {
            if (OperatingSystem.IsWindows())
            {
                return "Windows 端将使用绑定当前窗口的 Windows Hello（可由系统选择 PIN、面容或指纹），并把快速解锁密钥交给系统安全存储保护。当前跨平台 net8 构建尚未加入 Windows 专用投影，因此先不提供不安全的本地密钥模拟。";
            }
            if (OperatingSystem.IsMacOS())
            {
                return "macOS 端将使用 Keychain 的 userPresence / biometryCurrentSet 访问控制，让 Touch ID 直接保护快速解锁密钥；指纹集合变化后自动失效。当前版本先保留主密码解锁。";
            }
            if (OperatingSystem.IsLinux())
            {
                return "Linux 没有统一的指纹 API；后续只在 Secret Service 能触发系统认证时提供“系统解锁”，不会把普通密钥环解锁冒充成指纹。当前版本先保留主密码解锁。";
            }
            return "当前平台没有可安全接入的系统生物识别接口，使用主密码解锁。";
        }

        /// <summary>
        /// Builds the centered locked-state panel used by the vault and history tabs. Its button
        /// calls `EnsureUnlockedAsync`.
        /// </summary>
        private Control BuildLockedPanel(string title, string message, string buttonText)
        {
            var button = Btn(buttonText, "new");
            button.HorizontalAlignment = HorizontalAlignment.Center;
            // The shared `EnsureUnlockedAsync` guard means a click here while another prompt is
            // open does nothing.
            button.Click += async (_, _) => await EnsureUnlockedAsync();
            var panel = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 460
            };
            panel.Children.Add(GlyphIcon.Make(59182, 42, Brush("B.Accent", Colors.DodgerBlue)));
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Foreground = Brushes.Gray
            });
            panel.Children.Add(button);
            return panel;
        }

        /// <summary>
        /// Centered placeholder with an icon and a line of text; `glyph` picks the icon.
        /// </summary>
        private static Control EmptyDetail(string text, int glyph = 59557)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10
            };
            panel.Children.Add(GlyphIcon.Make(glyph, 34, Brushes.Gray));
            panel.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 360
            });
            return panel;
        }

        // ─── Small UI helpers ─────────────────────────────────────────

        private static TextBlock SectionTitle(string text) =>
            new() { Text = text, FontSize = 15, FontWeight = FontWeight.SemiBold };

        /// <summary>
        /// Creates a button carrying one style class, such as "outline", "new" or "cmd".
        /// </summary>
        private static Button Btn(string text, string style)
        {
            var b = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center };
            b.Classes.Add(style);
            return b;
        }

        /// <summary>
        /// Masked text box used for every master password and entry password input.
        /// </summary>
        private static TextBox SecretBox(string placeholder) =>
            new() { PasswordChar = '●', PlaceholderText = placeholder };

        /// <summary>
        /// Stacks a small gray label above its content.
        /// </summary>
        private static Control Labeled(string label, Control content)
        {
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                Foreground = Brushes.Gray
            });
            panel.Children.Add(content);
            return panel;
        }

        /// <summary>
        /// Puts a label at (row, column) and its control at (row, column + 1) of a grid.
        /// </summary>
        private static void AddField(Grid grid, int row, int column, string label, Control content)
        {
            var labelBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray
            };
            Grid.SetRow(labelBlock, row);
            Grid.SetColumn(labelBlock, column);
            grid.Children.Add(labelBlock);
            Grid.SetRow(content, row);
            Grid.SetColumn(content, column + 1);
            grid.Children.Add(content);
        }

        /// <summary>
        /// Text for a preset's tooltip. Length 20 with lowercase and digits gives "20 位 · 小写 + 数字".
        /// With no character types ticked, nothing follows the separator.
        /// </summary>
        private static string RuleSummary(PasswordRuleConfig rule)
        {
            var sets = new List<string>();
            if (rule.Lowercase) sets.Add("小写");
            if (rule.Uppercase) sets.Add("大写");
            if (rule.Digits) sets.Add("数字");
            if (rule.Symbols) sets.Add("符号");
            return $"{rule.Length} 位 · {string.Join(" + ", sets)}";
        }

        private Window DialogWindow(string title, double width, double height, Control content)
        {
            // The minimum size never exceeds the requested size. A 440×210 dialog gets a 420×210
            // minimum, a 700×720 one gets 420×240.
            var window = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                MinWidth = Math.Min(width, 420),
                MinHeight = Math.Min(height, 240),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = Brush("B.WinBg", Colors.White),
                Foreground = Brush("B.Text", Colors.Black),
                FontFamily = FontFamily,
                Content = content
            };
            // A dialog is a separate window, so the styles on this window do not reach it; they
            // are applied to the dialog again.
            ApplyInputStyles(window);
            return window;
        }

        /// <summary>
        /// Adds type-wide `TextBox` and `NumericUpDown` styles to a window: colours from the
        /// `Brush` lookups and minimum sizes. Every control of those types in that window uses
        /// them.
        /// </summary>
        private void ApplyInputStyles(Window window)
        {
            var textBrush = Brush("B.Text", Colors.Black);
            var fieldBg = Brush("B.Surface", Colors.White);
            var border = Brush("B.BorderStrong", Color.Parse("#cbd2dc"));
            var selectionBg = Brush("B.SelBg", Color.Parse("#d8ecfd"));

            // The caret and selection brushes are set along with foreground and background, so
            // text and selection stay readable on the chosen field background.
            window.Styles.Add(new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TextBox.ForegroundProperty, textBrush),
                    new Setter(TextBox.BackgroundProperty, fieldBg),
                    new Setter(TextBox.BorderBrushProperty, border),
                    new Setter(TextBox.CaretBrushProperty, textBrush),
                    new Setter(TextBox.SelectionBrushProperty, selectionBg),
                    new Setter(TextBox.SelectionForegroundBrushProperty, textBrush),
                    new Setter(MinHeightProperty, 34d)
                }
            });

            // The minimum width of 116 matches the width used for the preset length boxes.
            window.Styles.Add(new Style(x => x.OfType<NumericUpDown>())
            {
                Setters =
                {
                    new Setter(NumericUpDown.ForegroundProperty, textBrush),
                    new Setter(NumericUpDown.BackgroundProperty, fieldBg),
                    new Setter(NumericUpDown.BorderBrushProperty, border),
                    new Setter(MinWidthProperty, 116d),
                    new Setter(MinHeightProperty, 34d)
                }
            });
        }

        /// <summary>
        /// Returns true only when OK is clicked. Cancel or closing the window returns false.
        /// </summary>
        private async Task<bool> ConfirmAsync(string title, string message)
        {
            bool yes = false;
            var cancel = Btn("取消", "outline");
            var ok = Btn("确定", "new");
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            panel.Children.Add(buttons);
            var dialog = DialogWindow(title, 440, 210, panel);
            cancel.Click += (_, _) => dialog.Close();
            // Sets the result before closing, because `ShowDialog` returns only after the dialog
            // has closed.
            ok.Click += (_, _) => { yes = true; dialog.Close(); };
            await dialog.ShowDialog(this);
            return yes;
        }

        /// <summary>
        /// Modal message with a single OK button; it completes when the dialog closes.
        /// </summary>
        private async Task ShowMessageAsync(string title, string message)
        {
            var ok = Btn("确定", "new");
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            var buttons = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            panel.Children.Add(buttons);
            var dialog = DialogWindow(title, 460, 220, panel);
            ok.Click += (_, _) => dialog.Close();
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// One card of the preset dialog. It holds its own controls, initialised from a cloned
        /// rule, and `Read` turns their values back into a new rule.
        /// </summary>
        private sealed class PresetEditor
        {
            private readonly TextBox _name;
            private readonly CheckBox _enabled;
            private readonly NumericUpDown _length;
            private readonly CheckBox _lower, _upper, _digits, _symbols, _require, _ambiguous;
            private readonly TextBox _symbolChars, _excluded;

            /// <summary>
            /// Copies each rule value into its own control once. Later edits stay in these controls
            /// until `Read` is called.
            /// </summary>
            public PresetEditor(PasswordRuleConfig rule)
            {
                _name = new TextBox { Text = rule.Name, Width = 150 };
                _enabled = new CheckBox { Content = "启用", IsChecked = rule.Enabled };
                _length = new NumericUpDown { Minimum = 4, Maximum = 128, Value = rule.Length, Width = 116, FormatString = "0" };
                _lower = new CheckBox { Content = "小写", IsChecked = rule.Lowercase };
                _upper = new CheckBox { Content = "大写", IsChecked = rule.Uppercase };
                _digits = new CheckBox { Content = "数字", IsChecked = rule.Digits };
                _symbols = new CheckBox { Content = "符号", IsChecked = rule.Symbols };
                _require = new CheckBox { Content = "每种至少一个", IsChecked = rule.RequireEverySelectedType };
                _ambiguous = new CheckBox { Content = "排除易混淆", IsChecked = rule.AvoidAmbiguous };
                _symbolChars = new TextBox { Text = rule.SymbolCharacters, Width = 210 };
                _excluded = new TextBox { Text = rule.ExcludedCharacters, Width = 160, PlaceholderText = "排除字符" };
            }

            /// <summary>
            /// Lays out a card: a header with the index, enabled flag, name and length, then the
            /// flags row, then the symbol and exclusion boxes. `index` is 1-based and used only for
            /// display.
            /// </summary>
            public Control Build(int index)
            {
                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                header.Children.Add(new TextBlock { Text = $"规则 {index}", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
                header.Children.Add(_enabled);
                header.Children.Add(new TextBlock { Text = "名称", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
                header.Children.Add(_name);
                header.Children.Add(new TextBlock { Text = "长度", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
                header.Children.Add(_length);
                var flags = new WrapPanel();
                flags.Children.Add(_lower); flags.Children.Add(_upper); flags.Children.Add(_digits);
                flags.Children.Add(_symbols); flags.Children.Add(_require); flags.Children.Add(_ambiguous);
                // Each flag gets a right margin so the wrapped checkboxes do not touch.
                foreach (var flag in flags.Children) flag.Margin = new Thickness(0, 0, 12, 0);
                var second = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                second.Children.Add(new TextBlock { Text = "符号集", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
                second.Children.Add(_symbolChars);
                second.Children.Add(new TextBlock { Text = "排除", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
                second.Children.Add(_excluded);
                var content = new StackPanel { Spacing = 8 };
                content.Children.Add(header);
                content.Children.Add(flags);
                content.Children.Add(second);
                return content;
            }

            /// <summary>
            /// A blank name becomes the default name and other names are trimmed. A cleared length
            /// falls back to 16, and the `decimal` value is cast to `int`.
            /// </summary>
            public PasswordRuleConfig Read() => new()
            {
                Name = string.IsNullOrWhiteSpace(_name.Text) ? "快捷规则" : _name.Text.Trim(),
                Enabled = _enabled.IsChecked == true,
                Length = (int)(_length.Value ?? 16),
                Lowercase = _lower.IsChecked == true,
                Uppercase = _upper.IsChecked == true,
                Digits = _digits.IsChecked == true,
                Symbols = _symbols.IsChecked == true,
                RequireEverySelectedType = _require.IsChecked == true,
                AvoidAmbiguous = _ambiguous.IsChecked == true,
                SymbolCharacters = _symbolChars.Text ?? "",
                ExcludedCharacters = _excluded.Text ?? ""
            };
        }
    }
}
