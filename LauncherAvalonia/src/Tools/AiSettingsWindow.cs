/*
 * A settings window edits the shared AI configuration in place. The constructor copies the values
 * of AiConfig.Current into text boxes and lays them out with Row. Save and Test both go through
 * Apply, which writes the trimmed values back to that same object and persists it. Test then sends
 * a short prompt through AiClient and shows either the reply or the error in the status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LauncherAvalonia.Services;

namespace LauncherAvalonia.Tools
{
    /// <summary>AI 设置。OpenAI 兼容：填端点即可。</summary>
    public sealed class AiSettingsWindow : ToolWindow
    {
        /// <summary>
        /// Edits stay in these boxes until Apply copies them into the config, so closing the window
        /// without saving discards them.
        /// </summary>
        readonly TextBox _endpoint, _apiKey, _model, _vision, _timeout;
        readonly TextBlock _status;

        public AiSettingsWindow() : base("AI 设置", 560, 480)
        {
            MinWidth = 460; MinHeight = 420;
            var c = AiConfig.Current;

            _endpoint = new TextBox { Text = c.Endpoint };
            _apiKey = new TextBox { Text = c.ApiKey, PasswordChar = '•' };
            _model = new TextBox { Text = c.Model };
            _vision = new TextBox { Text = c.VisionModel };
            _timeout = new TextBox { Text = c.TimeoutSeconds.ToString() };
            _status = new TextBlock { Foreground = Brushes.Gray, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

            var showKey = new CheckBox { Content = "显示", VerticalAlignment = VerticalAlignment.Center };
            // A '\0' PasswordChar shows the key as plain text, and unchecking the box puts the
            // mask back.
            showKey.IsCheckedChanged += (_, _) => _apiKey.PasswordChar = showKey.IsChecked == true ? '\0' : '•';

            var keyRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(_apiKey, 0); keyRow.Children.Add(_apiKey);
            showKey.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(showKey, 1); keyRow.Children.Add(showKey);

            // Labels get a fixed 110-pixel column and the fields take the remaining width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*"), Margin = new Thickness(0, 4, 0, 0) };
            // r is the next free grid row, and each Row call uses it and then increments it, so
            // the call order sets the order on screen: Endpoint at row 0 down to the timeout at
            // row 4.
            int r = 0;
            Row(grid, ref r, "Endpoint", _endpoint);
            Row(grid, ref r, "ApiKey", keyRow);
            Row(grid, ref r, "文本模型", _model);
            Row(grid, ref r, "Vision 模型", _vision);
            Row(grid, ref r, "超时(秒)", _timeout);

            var hint = new TextBlock
            {
                Text = "Vision 模型用于截图 OCR/翻译（如 qwen-vl-max）；留空则这两项不可用。\n" +
                       "默认 Endpoint 指向 talrovex 代理，填入 ApiKey 即可。",
                FontSize = 12,
                Foreground = Brushes.Gray,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            };

            var test = new Button { Content = "测试连接" };
            test.Classes.Add("cmd");
            test.Click += async (_, _) => await TestAsync();
            var save = new Button { Content = "保存" };
            save.Classes.Add("new");
            save.Click += (_, _) => { Apply(); _status.Text = "✓ 已保存"; };

            var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            btns.Children.Add(test); btns.Children.Add(save);

            var body = new StackPanel { Margin = new Thickness(20) };
            body.Children.Add(grid);
            body.Children.Add(hint);
            body.Children.Add(btns);
            body.Children.Add(_status);
            SetBody(body);
        }

        /// <summary>
        /// Adds an Auto-height row with the label in column 0 and the field in column 1. It
        /// replaces the field's Margin, so any margin set before this call is lost.
        /// </summary>
        void Row(Grid g, ref int row, string label, Control field)
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brush("B.Text2", Colors.Gray),
                Margin = new Thickness(0, 6, 8, 6)
            };
            Grid.SetRow(l, row); Grid.SetColumn(l, 0); g.Children.Add(l);
            field.Margin = new Thickness(0, 6, 0, 6);
            Grid.SetRow(field, row); Grid.SetColumn(field, 1); g.Children.Add(field);
            row++;
        }

        void Apply()
        {
            var c = AiConfig.Current;
            // A null Text is stored as an empty string rather than skipped.
            c.Endpoint = (_endpoint.Text ?? "").Trim();
            c.ApiKey = (_apiKey.Text ?? "").Trim();
            c.Model = (_model.Text ?? "").Trim();
            c.VisionModel = (_vision.Text ?? "").Trim();
            // The timeout changes only for a positive integer: "30" sets 30, while "0", "-5" or
            // "abc" keep the old value even though the box still shows the rejected text.
            if (int.TryParse(_timeout.Text, out var t) && t > 0) c.TimeoutSeconds = t;
            AiConfig.Save();
        }

        async System.Threading.Tasks.Task TestAsync()
        {
            // Applying first makes the test use what is typed now, which also saves it.
            Apply();
            _status.Text = "测试中…";
            // Any exception from the request, a timeout included, ends up as its message in the
            // status line.
            try
            {
                var r = await AiClient.AskAsync("用一句话回复：连接正常");
                _status.Text = "回复：" + r;
            }
            catch (System.Exception ex) { _status.Text = "失败：" + ex.Message; }
        }
    }
}
