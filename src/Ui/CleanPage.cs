/*
 * Builds a two-mode page in code and drives CleanEngine from it. In cache mode a scan lists
 * cleanable items and the action deletes the ticked ones. In folder mode a scan lists big folders
 * and the action moves the ticked ones to the target directory. Scans and actions run on
 * background threads, and every result, progress tick and log line is sent back through the
 * Dispatcher before it touches a control. Report keeps the status line and StatusChanged in step,
 * EnterBusy and _busy stop runs from overlapping, and SwitchMode resets the list before each new
 * scan.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;

namespace DllFix.Ui
{
    // C盘清理 / 大文件迁移页。
    public class CleanPage : UserControl, IProgressHost
    {
        /// <summary>
        /// Bound as the ListBox ItemsSource, so it is only changed on the UI thread. Background
        /// scans hand their results to a Dispatcher callback that adds them here.
        /// </summary>
        private readonly ObservableCollection<CleanItem> _items = new ObservableCollection<CleanItem>();
        private readonly ListBox _list = new ListBox();
        private TextBlock _logLast = new TextBlock();
        private Button _logToggle = new Button();
        private TextBox _logBox = new TextBox();
        private Border _logCard;
        /// <summary>
        /// Log panel state flipped by the toggle button: false shows only the latest line in a 46
        /// px bar, true shows the full text box in a 168 px card.
        /// </summary>
        private bool _logExpanded;
        private Button _btnCache = new Button();
        private Button _btnFolder = new Button();
        private Button _btnScan = new Button();
        private Button _btnAction = new Button();
        private Button _btnStop = new Button();
        private TextBox _target = new TextBox();
        private TextBlock _targetLabel = new TextBlock();
        private TextBlock _statFree = new TextBlock();
        private TextBlock _statUsed = new TextBlock();
        private TextBlock _statSel = new TextBlock();
        private Border _barHost = new Border();   // 状态线
        private ProgressBar _bar = new ProgressBar();
        private TextBlock _barText = new TextBlock();
        private TextBlock _barPct = new TextBlock();
        /// <summary>
        /// Set and cleared only through EnterBusy. BeginScan and DoAction return at once while it
        /// is true, so two background runs never overlap.
        /// </summary>
        private bool _busy;
        private long _freeBeforeAction;         // 清理前 C 盘可用，用于展示实际释放
        private int _mode;                       // 0 缓存清理 / 1 大文件夹迁移
        private StackPanel _targetBox;
        private TextBlock _placeholder;          // 未检查时的空态提示，检查后隐藏

        /// <summary>
        /// Raised from Report on the UI thread with the status text, a 0–100 percent and the busy
        /// flag, for a host that mirrors progress outside this page.
        /// </summary>
        public event Action<string, int, bool> StatusChanged;

        public CleanPage() { Build(); }

        // 把文字/百分比汇报出去并更新状态线（线程安全）
        private void Report(string text, int percent, bool busy)
        {
            // Worker threads call this through their progress callbacks. The call is re-posted to
            // the UI thread and returns, so everything below runs on the Dispatcher thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => Report(text, percent, busy))); return; }
            // Copied to a local before the null check, so a handler removed in between cannot
            // leave a null delegate to invoke.
            var ev = StatusChanged;
            if (ev != null) ev(text, percent, busy);
            // Busy, or any positive percent, shows the bar at that value, e.g. (msg, 40, true)
            // gives "40%". An idle 0 is treated as finished: the bar is filled to 100% but its
            // visibility is left unchanged.
            if (busy || percent > 0)
            {
                _barHost.Visibility = Visibility.Visible;
                _bar.IsIndeterminate = false;
                _bar.Value = percent;
                _barPct.Text = percent + "%";
                // A null text keeps the previous caption while the percent moves on.
                if (text != null) _barText.Text = text;
            }
            else
            {
                _bar.Value = 100;
                _barPct.Text = "100%";
                // Without text the caption falls back to the default finished wording.
                _barText.Text = text ?? "完成";
            }
        }

        // 日志：折叠条单行就地更新（最后一条），展开显示完整日志
        private void LogLine(string line)
        {
            // Null lines are dropped, so callers may pass engine output without checking it.
            if (line == null) return;
            // Only the collapsed one-line view is trimmed; the full log below keeps the line
            // unchanged.
            _logLast.Text = line.Trim();           // 最后一条直接显示在折叠条
            // The append is queued rather than run inline, so lines arrive in the order they were
            // posted and the box scrolls to the newest one.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                _logBox.AppendText(line + Environment.NewLine);
                _logBox.ScrollToEnd();
            }));
        }

        /// <summary>
        /// Assembles the whole visual tree in code. The outer grid rows are header, stat cards,
        /// main card (taking the leftover height) and log bar. Every control that later methods
        /// touch is created before SwitchMode(0) runs at the end.
        /// </summary>
        private void Build()
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 页头
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 16) };
            var icon = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(12), Background = Theme.PrimarySoft };
            // Icon glyph drawn with the Segoe MDL2 Assets symbol font.
            icon.Child = new TextBlock { Text = "\uEDA2", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 19, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var stack = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = "C 盘清理", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextStrong });
            stack.Children.Add(new TextBlock { Text = "清理系统缓存 / 迁移大文件夹并建立目录联接，不改分区也能腾出空间。", FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0), Foreground = Theme.TextMuted });
            head.Children.Add(icon); head.Children.Add(stack);
            g.Children.Add(head);

            // 统计卡
            var cards = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
            // The three value TextBlocks are fields, so UpdateStats can rewrite them after the
            // cards are built.
            cards.Children.Add(StatCard("C 盘可用", _statFree, Color.FromRgb(0x1E, 0xA8, 0x5A)));
            cards.Children.Add(StatCard("可清理合计", _statUsed, Color.FromRgb(0x1F, 0x6F, 0xE0)));
            cards.Children.Add(StatCard("已选择", _statSel, Color.FromRgb(0xE0, 0x8A, 0x1F)));
            Grid.SetRow(cards, 1);
            g.Children.Add(cards);

            // 主卡片：模式切换 + 状态线 + 列表
            var card = new Border { Background = Theme.Card, CornerRadius = new CornerRadius(18), BorderBrush = Theme.CardLine, BorderThickness = new Thickness(1), Padding = new Thickness(16, 14, 16, 8) };
            // Inner rows are the mode bar, the status line and the list. The list row takes the
            // remaining height and also holds the empty-state placeholder.
            var inner = new Grid();
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition());

            // 模式胶囊
            var modeBar = new Grid();
            modeBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            modeBar.ColumnDefinitions.Add(new ColumnDefinition());
            modeBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pillPanel = new StackPanel { Orientation = Orientation.Horizontal };
            StylePill(_btnCache, "缓存清理", true);
            StylePill(_btnFolder, "大文件夹迁移", false);
            _btnCache.Margin = new Thickness(0, 0, 8, 0);
            // Each pill only calls SwitchMode; both pills are disabled while busy, so the mode
            // cannot change during a run.
            _btnCache.Click += delegate { SwitchMode(0); };
            _btnFolder.Click += delegate { SwitchMode(1); };
            pillPanel.Children.Add(_btnCache); pillPanel.Children.Add(_btnFolder);
            modeBar.Children.Add(pillPanel);

            var tgtWrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            _targetLabel.Text = "迁移到"; _targetLabel.FontSize = 12.5; _targetLabel.Foreground = Theme.TextMuted; _targetLabel.VerticalAlignment = VerticalAlignment.Center;
            _target.Width = 230; _target.Height = 30; _target.FontSize = 12.5; _target.Padding = new Thickness(8, 0, 8, 0);
            // The target box starts with whatever CleanEngine suggests, and the user may edit it.
            // It is read only when a migration starts.
            _target.Text = CleanEngine.SuggestTarget();
            _target.VerticalContentAlignment = VerticalAlignment.Center; _target.Margin = new Thickness(8, 0, 0, 0);
            tgtWrap.Children.Add(_targetLabel); tgtWrap.Children.Add(_target);
            Grid.SetColumn(tgtWrap, 1);
            modeBar.Children.Add(tgtWrap);
            // Kept so SwitchMode can show the target field in folder mode only.
            _targetBox = tgtWrap;

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            StyleBtn(_btnScan, "检查可用空间", false);
            StyleBtn(_btnAction, "立即清理", true);
            _btnScan.Click += delegate { BeginScan(); };
            _btnAction.Click += delegate { DoAction(); };
            // 停止
            StyleBtn(_btnStop, "停止", false);
            _btnStop.Visibility = Visibility.Collapsed;
            // Sets the shared CleanEngine.CancelRequested flag, which BeginScan and DoAction clear
            // again before each run. The stop button disables itself so it takes only one click,
            // and the status line shows the stopping message at 0%.
            _btnStop.Click += delegate { CleanEngine.CancelRequested = true; _btnStop.IsEnabled = false; Report("正在停止…", 0, true); };
            actions.Children.Add(_btnScan); actions.Children.Add(_btnAction); actions.Children.Add(_btnStop);
            Grid.SetColumn(actions, 2);
            modeBar.Children.Add(actions);
            inner.Children.Add(modeBar);

            // 状态线：模式栏下方
            _barHost.Background = new SolidColorBrush(Color.FromRgb(247, 250, 255));
            _barHost.BorderBrush = new SolidColorBrush(Color.FromRgb(231, 239, 251));
            _barHost.BorderThickness = new Thickness(1); _barHost.CornerRadius = new CornerRadius(12);
            _barHost.Padding = new Thickness(14, 8, 14, 8); _barHost.Margin = new Thickness(0, 10, 0, 0);
            // Hidden until a scan or action reports progress.
            _barHost.Visibility = Visibility.Collapsed;
            var barGrid = new Grid();
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition());
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _barText.Text = "准备中…"; _barText.FontSize = 12; _barText.Foreground = Theme.TextBody;
            _barText.VerticalAlignment = VerticalAlignment.Center; _barText.Margin = new Thickness(0, 0, 12, 0);
            barGrid.Children.Add(_barText);
            // The range is 0–100, the same scale as the percent values passed to Report.
            _bar.Height = 8; _bar.Minimum = 0; _bar.Maximum = 100; _bar.Value = 0;
            _bar.Foreground = Theme.Primary; _bar.Background = new SolidColorBrush(Color.FromRgb(230, 236, 246)); _bar.BorderThickness = new Thickness(0);
            _bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_bar, 1);
            barGrid.Children.Add(_bar);
            _barPct.Text = "0%"; _barPct.FontSize = 12; _barPct.Foreground = Theme.Primary;
            _barPct.VerticalAlignment = VerticalAlignment.Center; _barPct.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(_barPct, 2);
            barGrid.Children.Add(_barPct);
            _barHost.Child = barGrid;
            Grid.SetRow(_barHost, 1);
            inner.Children.Add(_barHost);

            // 列表
            _list.ItemsSource = _items;
            _list.BorderThickness = new Thickness(0); _list.Background = Brushes.White;
            _list.Margin = new Thickness(0, 10, 0, 0);
            _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            _list.ItemTemplate = BuildRow();
            _list.ItemContainerStyle = BuildRowStyle();
            // Keyed by the ScrollBar type, so the style applies to every scrollbar inside the list
            // without naming it.
            _list.Resources.Add(typeof(ScrollBar), BuildScrollBar());
            Grid.SetRow(_list, 2);
            inner.Children.Add(_list);

            // Shares grid row 2 with the list and sits on top of it. It is shown while the list is
            // empty and hidden once a scan finds items.
            _placeholder = new TextBlock { Text = _mode == 0 ? "尚未检查：点击右上角「检查可用空间」统计可清理项。" : "尚未检查：点击右上角「检查可用空间」扫描 AppData 大文件夹。", FontSize = 13, Foreground = Theme.TextMuted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(_placeholder, 2);
            inner.Children.Add(_placeholder);

            card.Child = inner;
            Grid.SetRow(card, 2);
            g.Children.Add(card);

            // 执行日志 —— 深蓝底条，图标 + 标题 + 最新一行 + 展开
            var log = new Border { Margin = new Thickness(0, 14, 0, 0), CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x1B, 0x2D)), Padding = new Thickness(16, 10, 16, 10), Height = 46 };
            // Kept so the toggle handler can change the bar's height between collapsed and
            // expanded.
            _logCard = log;
            var lg = new Grid();
            // The first row is fixed at 24 px for the title line; the second row holds the full
            // log box and gets height only when the card is expanded.
            lg.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            lg.RowDefinitions.Add(new RowDefinition());
            var ll = new Grid();
            ll.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ll.ColumnDefinitions.Add(new ColumnDefinition());
            ll.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var lt = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var lIcon = new TextBlock { Text = "\uE756", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0xB4, 0xE8)), Margin = new Thickness(0, 0, 8, 0) };
            var lTitle = new TextBlock { Text = "执行日志", FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xD8, 0xEA)) };
            lt.Children.Add(lIcon); lt.Children.Add(lTitle);
            ll.Children.Add(lt);
            _logLast.Text = ""; _logLast.FontFamily = new FontFamily("Consolas"); _logLast.FontSize = 11.5;
            _logLast.Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xB3, 0xCB)); _logLast.Margin = new Thickness(14, 0, 8, 0);
            _logLast.VerticalAlignment = VerticalAlignment.Center; _logLast.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(_logLast, 1);
            ll.Children.Add(_logLast);
            _logToggle.Content = "展开"; _logToggle.FontSize = 11.5; _logToggle.Foreground = new SolidColorBrush(Color.FromRgb(0xB9, 0xC8, 0xDA));
            _logToggle.Background = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)); _logToggle.BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
            _logToggle.BorderThickness = new Thickness(1); _logToggle.Padding = new Thickness(12, 3, 12, 3); _logToggle.Cursor = Cursors.Hand;
            // Flips between the two log views. The one-line preview and the full text box are
            // always opposite in visibility, so only one of them shows at a time.
            _logToggle.Click += delegate
            {
                _logExpanded = !_logExpanded;
                _logCard.Height = _logExpanded ? 168 : 46;
                _logBox.Visibility = _logExpanded ? Visibility.Visible : Visibility.Collapsed;
                _logLast.Visibility = _logExpanded ? Visibility.Collapsed : Visibility.Visible;
                _logToggle.Content = _logExpanded ? "收起" : "展开";
            };
            Grid.SetColumn(_logToggle, 2);
            ll.Children.Add(_logToggle);
            lg.Children.Add(ll);
            _logBox.Background = Brushes.Transparent; _logBox.Foreground = new SolidColorBrush(Color.FromRgb(0xB7, 0xC6, 0xDA));
            _logBox.BorderThickness = new Thickness(0); _logBox.FontFamily = new FontFamily("Consolas"); _logBox.FontSize = 11.5;
            _logBox.IsReadOnly = true; _logBox.Margin = new Thickness(0, 6, 0, 0); _logBox.Visibility = Visibility.Collapsed;
            _logBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Grid.SetRow(_logBox, 1);
            lg.Children.Add(_logBox);
            log.Child = lg;
            Grid.SetRow(log, 3);
            g.Children.Add(log);

            Content = g;
            // Runs last because it touches _targetBox, _placeholder and the status bar, which must
            // already exist.
            SwitchMode(0);
        }

        /// <summary>
        /// Wraps a caption and the given value TextBlock in a fixed 194×82 card. The value is reset
        /// to a dash until UpdateStats fills it.
        /// </summary>
        private Border StatCard(string title, TextBlock value, Color accent)
        {
            var b = new Border { Width = 194, Height = 82, Margin = new Thickness(0, 0, 12, 0), Background = Theme.Card, CornerRadius = new CornerRadius(18), BorderBrush = Theme.CardLine, BorderThickness = new Thickness(1), Padding = new Thickness(18, 12, 18, 12) };
            var sp = new StackPanel();
            var t = new TextBlock { Text = title, FontSize = 12, Foreground = Theme.TextMuted };
            value.Text = "—"; value.FontSize = 20; value.FontWeight = FontWeights.SemiBold; value.Foreground = new SolidColorBrush(accent); value.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(t); sp.Children.Add(value);
            b.Child = sp;
            return b;
        }

        /// <summary>
        /// Applied again on every mode switch: the active pill gets the filled primary look, the
        /// other one a white background with a card-line border.
        /// </summary>
        private void StylePill(Button b, string text, bool active)
        {
            b.Content = text; b.Height = 30; b.Padding = new Thickness(16, 0, 16, 0); b.FontSize = 12.5; b.Cursor = Cursors.Hand;
            b.BorderThickness = new Thickness(1);
            b.Foreground = active ? Brushes.White : Theme.TextBody;
            b.Background = active ? Theme.PrimarySoft : Brushes.White;
            b.BorderBrush = active ? Theme.PrimarySoft : Theme.CardLine;
        }

        /// <summary>
        /// A primary button is filled and has no border; a secondary one is white with a
        /// primary-coloured border and text.
        /// </summary>
        private void StyleBtn(Button b, string text, bool primary)
        {
            b.Content = text; b.Height = 34; b.MinWidth = 104; b.Margin = new Thickness(8, 0, 0, 0);
            b.Padding = new Thickness(14, 0, 14, 0); b.FontSize = 12.5; b.FontWeight = FontWeights.SemiBold; b.Cursor = Cursors.Hand;
            b.BorderThickness = new Thickness(primary ? 0 : 1);
            b.Foreground = primary ? Brushes.White : Theme.Primary;
            b.Background = primary ? Theme.PrimarySoft : Brushes.White;
            b.BorderBrush = Theme.Primary;
        }

        /// <summary>
        /// Row template parsed from XAML at runtime. It binds the CleanItem properties Selected
        /// (two-way, so ticking the checkbox writes back to the item), Name, CountText, SizeText,
        /// Detail, Status, Percent and PercentText.
        /// </summary>
        private DataTemplate BuildRow()
        {
            // The six columns are a 48 px checkbox, the name (taking the rest of the width), then
            // 120 size, 110 detail, 120 status and 104 progress. HasPercent is bound straight to
            // Visibility with no converter.
            string xaml =
              "\n<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\n" +
              "              xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n" +
              "  <Grid Height='48' Background='Transparent'>\n" +
              "    <Grid.ColumnDefinitions>\n" +
              "      <ColumnDefinition Width='48'/><ColumnDefinition Width='*'/><ColumnDefinition Width='120'/>\n" +
              "      <ColumnDefinition Width='110'/><ColumnDefinition Width='120'/><ColumnDefinition Width='104'/>\n" +
              "    </Grid.ColumnDefinitions>\n" +
              "    <CheckBox IsChecked='{Binding Selected, Mode=TwoWay}' HorizontalAlignment='Center'\n" +
              "              VerticalAlignment='Center'/>\n" +
              "    <StackPanel Grid.Column='1' VerticalAlignment='Center'>\n" +
              "      <TextBlock Text='{Binding Name}' FontSize='13' Foreground='#22344F'/>\n" +
              "      <TextBlock Text='{Binding CountText}' FontSize='11' Foreground='#8B9BB0' Margin='0,3,0,0'/>\n" +
              "    </StackPanel>\n" +
              "    <TextBlock Grid.Column='2' Text='{Binding SizeText}' FontSize='12.5'\n" +
              "               Foreground='#1F6FE0' VerticalAlignment='Center'/>\n" +
              "    <TextBlock Grid.Column='3' Text='{Binding Detail}' FontSize='11.5'\n" +
              "               Foreground='#8B9BB0' VerticalAlignment='Center' TextTrimming='CharacterEllipsis'/>\n" +
              "    <TextBlock Grid.Column='4' Text='{Binding Status}' FontSize='11.5'\n" +
              "               Foreground='#1E9A5A' VerticalAlignment='Center'/>\n" +
              "    <StackPanel Grid.Column='5' Orientation='Horizontal' VerticalAlignment='Center'\n" +
              "                Visibility='{Binding HasPercent}'>\n" +
              "      <ProgressBar Width='54' Height='5' Minimum='0' Maximum='100' Value='{Binding Percent}'\n" +
              "                   Foreground='#2A6CD8' Background='#E6ECF6' BorderThickness='0'/>\n" +
              "      <TextBlock Text='{Binding PercentText}' FontSize='11' Foreground='#5A6B80' Margin='7,0,0,0'/>\n" +
              "    </StackPanel>\n" +
              "  </Grid>\n" +
              "</DataTemplate>";
            return (DataTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Clears the default item padding and margin and stretches the content, so each 48 px row
        /// grid fills the full list width.
        /// </summary>
        private Style BuildRowStyle()
        {
            var s = new Style(typeof(ListBoxItem));
            s.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
            s.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
            s.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            s.Setters.Add(new Setter(BackgroundProperty, Brushes.White));
            return s;
        }

        /// <summary>
        /// Slim 9 px scrollbar made only of a rounded thumb on a Track, with no arrow buttons.
        /// IsDirectionReversed puts the top of the content at the top of the track.
        /// </summary>
        private Style BuildScrollBar()
        {
            string xaml =
              "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ScrollBar'>" +
              "<Setter Property='Width' Value='9'/><Setter Property='Background' Value='Transparent'/>" +
              "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>" +
              "<Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='true'>" +
              "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'>" +
              "<Border CornerRadius='5' Background='#C9D6E8' Margin='1,0'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track>" +
              "</Grid></ControlTemplate></Setter.Value></Setter>" +
              "</Style>";
            // Only the presentation namespace is declared in this XAML, so the x: prefix could not
            // resolve. The x:Name attribute is stripped from the text before parsing.
            return (Style)XamlReader.Parse(xaml.Replace("<Track x:Name='PART_Track'", "<Track"));
        }

        /// <summary>
        /// Resets the page for mode 0 (caches) or mode 1 (folders): pill styles, target field,
        /// action caption, an empty list, placeholder text and stats.
        /// </summary>
        private void SwitchMode(int mode)
        {
            _mode = mode;
            StylePill(_btnCache, "缓存清理", mode == 0);
            StylePill(_btnFolder, "大文件夹迁移", mode == 1);
            _targetBox.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
            _btnAction.Content = mode == 0 ? "立即清理" : "迁移选中";
            // Old results are dropped because items from one mode are not valid input for the
            // other mode's action.
            _items.Clear();
            _barHost.Visibility = Visibility.Collapsed;
            // 切换到等待检查状态：进度条归零，等用户点「检查可用空间」
            _bar.Value = 0; _barPct.Text = "0%";
            if (_placeholder != null) { _placeholder.Text = mode == 0 ? "尚未检查：点击右上角「检查可用空间」统计可清理项。" : "尚未检查：点击右上角「检查可用空间」扫描 AppData 大文件夹。"; _placeholder.Visibility = Visibility.Visible; }
            UpdateStats();
            // An idle 0% report updates the caption and StatusChanged. As Report's idle branch, it
            // fills the bar to 100%, which the line below keeps hidden.
            Report("就绪：点击「检查可用空间」开始统计", 0, false);
            if (_barHost != null) _barHost.Visibility = Visibility.Collapsed;
        }

        // ---------------- 扫描 ----------------

        private void BeginScan()
        {
            // Ignored while another scan or action runs. The same guard protects the rescan that
            // follows a migration, so that rescan depends on EnterBusy(false) running first.
            if (_busy) return;
            EnterBusy(true);
            _items.Clear();
            // Clears a stop request left from an earlier run, as DoAction does.
            CleanEngine.CancelRequested = false;
            Report("正在扫描…", 0, true);
            // The mode is captured now, so the worker scans the mode that was active at click time
            // even if _mode changes later.
            int modeNow = _mode;
            var th = new System.Threading.Thread(() =>
            {
                // Log lines are posted to the UI thread, and progress goes through Report, which
                // marshals itself.
                Action<string> log = s => Dispatcher.BeginInvoke((Action)(() => LogLine(s)));
                Action<int, string> prog = (pct, msg) => Report(msg, pct, true);
                // Size threshold for big folders: 100 × 1024 × 1024 = 104,857,600 bytes, so only
                // folders of about 100 MB or more are listed.
                long thr = 100L * 1024L * 1024L;
                var found = modeNow == 0 ? CleanEngine.ScanCaches(log, prog) : CleanEngine.ScanBigFolders(log, thr, prog);
                // The results are pushed into the bound collection on the UI thread. The busy
                // state is released before the final report, so the buttons are back when the
                // summary appears.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    foreach (var it in found) _items.Add(it);
                    UpdateStats();
                    EnterBusy(false);
                    // An empty result keeps the placeholder visible instead of showing a blank
                    // list.
                    if (_placeholder != null) _placeholder.Visibility = found.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    // Sums the bytes of every found item for the summary, e.g. items of 300 MB and
                    // 1.2 GB report two items and their total as formatted by FormatSize.
                    Report(string.Format("扫描完成：{0} 项，共 {1}", found.Count, CleanEngine.FormatSize(found.Sum(x => x.Bytes))), 0, false);
                }));
            });
            th.IsBackground = true; th.Start();
        }

        /// <summary>
        /// Recomputes both totals from the current list: every item counts toward the cleanable
        /// total, and only ticked ones count toward the selected total. It also queries free space
        /// again on each call.
        /// </summary>
        private void UpdateStats()
        {
            long total = 0, sel = 0;
            foreach (var i in _items) { total += i.Bytes; if (i.Selected) sel += i.Bytes; }
            _statFree.Text = CleanEngine.FormatSize(CleanEngine.DiskFree());
            _statUsed.Text = CleanEngine.FormatSize(total);
            _statSel.Text = CleanEngine.FormatSize(sel);
        }

        /// <summary>
        /// The single switch for the busy state. It disables scan, action and both mode pills, and
        /// shows an enabled stop button only while busy.
        /// </summary>
        private void EnterBusy(bool on)
        {
            _busy = on;
            _btnScan.IsEnabled = !on; _btnAction.IsEnabled = !on; _btnCache.IsEnabled = !on; _btnFolder.IsEnabled = !on;
            if (_btnStop != null) { _btnStop.Visibility = on ? Visibility.Visible : Visibility.Collapsed; _btnStop.IsEnabled = on; }
        }

        /// <summary>
        /// Runs the action for the current mode on the ticked items. Cache mode may first ask for
        /// elevation, and each mode asks for confirmation. Work then runs on a background thread
        /// and the result is reported on the UI thread.
        /// </summary>
        private void DoAction()
        {
            if (_busy) return;
            // 权限闸：缓存清理里需要管理员权限的项（Windows\Temp、更新缓存、日志等）未提权时跳过
            if (!DllFix.Core.SystemProbe.IsElevated && _mode == 0)
            {
                int elev = 0;
                // Counts only the ticked items that CleanEngine says need admin rights; unticked
                // items never trigger the prompt.
                foreach (var it in _items) if (it.Selected && CleanEngine.NeedsElevation(it)) elev++;
                if (elev > 0)
                {
                    // OK relaunches elevated and stops here. Cancel falls through and goes on with
                    // the same ticked list after a status note with the count.
                    if (Dlg.Confirm("需要管理员权限", Str.F("清理系统缓存（Windows\\Temp、更新缓存、日志等）需要管理员权限。\n\n确定 = 以管理员身份重新启动\n取消 = 只清理当前用户可写的项（跳过 {0} 项）", elev)))
                    { CleanEngine.RelaunchElevated(); return; }
                    Report(string.Format("未提权：将跳过 {0} 个需要管理员权限的项", elev), 0, false);
                }
            }
            // The selection is copied into a list, so the worker thread reads a fixed set of items
            // while the bound collection stays free for the UI.
            var picked = _items.Where(i => i.Selected).ToList();
            // Nothing ticked means no run starts and no busy state is entered.
            if (picked.Count == 0) { Dlg.Info("提示", "请先勾选要处理的项目。"); return; }

            if (_mode == 0)
            {
                long sel = picked.Sum(x => x.Bytes);
                string note = string.Format("将清理 {0} 项缓存，预计释放 {1}。\n\n清理只涉及白名单目录（临时文件、更新缓存、日志、回收站等），被占用的文件会自动跳过。\n\n继续？", picked.Count, CleanEngine.FormatSize(sel));
                if (!Dlg.Confirm("确认清理", note)) return;
                // Clears any stop request left from an earlier run before this run starts.
                CleanEngine.CancelRequested = false;
                // Free space is sampled before cleaning, so the real change can be shown next to
                // the engine's own count.
                _freeBeforeAction = CleanEngine.DiskFree();
                EnterBusy(true);
                Report("正在清理…", 0, true);
                new System.Threading.Thread(() =>
                {
                    long freed = 0;
                    string err = null;
                    try
                    {
                        // CleanCaches returns the byte count it reports as freed. Its progress and
                        // log callbacks are routed the same way as in BeginScan.
                        freed = CleanEngine.CleanCaches(picked, (pct, msg) => Report(msg, pct, true), s => Dispatcher.BeginInvoke((Action)(() => LogLine(s))));
                    }
                    catch (Exception ex) { err = ex.ToString(); DllFix.Core.Log.Error("clean crashed", ex); }
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        EnterBusy(false); UpdateStats();
                        if (err != null)
                        {
                            // Only the first line of the exception text goes on the status line;
                            // the dialog shows the full text.
                            Report("清理中断：" + err.Split('\n')[0], 0, false);
                            Dlg.Error("清理失败", "清理过程中出现异常，已停止：\n" + err);
                            return;
                        }
                        long freeAfter = CleanEngine.DiskFree();
                        // The measured change in free space. For example, 10.0 GB before and 12.5
                        // GB after gives +2.5 GB. A negative result, e.g. when other writes used
                        // space in the meantime, is shown as +0.
                        long delta = freeAfter - _freeBeforeAction;
                        Report("清理完成，释放 " + CleanEngine.FormatSize(freed), 0, false);
                        // A count of zero or less takes the nothing-freed dialog instead of the
                        // summary with sizes.
                        if (freed <= 0)
                        {
                            Dlg.Info("没有可释放的内容", "没有可释放的内容：文件可能正被占用、已在上次清理过，或当前权限不足。\n未被删除的文件不会影响正常使用。");
                        }
                        else
                        {
                            Dlg.Info("清理完成", string.Format("统计释放：{0}\nC 盘可用：{1} → {2}（实际 +{3}）\n\n详情见日志面板。",
                                CleanEngine.FormatSize(freed),
                                CleanEngine.FormatSize(_freeBeforeAction),
                                CleanEngine.FormatSize(freeAfter),
                                CleanEngine.FormatSize(delta < 0 ? 0 : delta)));
                        }
                    }));
                }) { IsBackground = true }.Start();
            }
            else
            {
                // 大文件夹迁移需要管理员权限
                if (!DllFix.Core.SystemProbe.IsElevated)
                {
                    // Migration has no unelevated fallback: OK relaunches, and either answer ends
                    // this call.
                    if (Dlg.Confirm("需要管理员权限", "迁移并建立目录联接需要管理员权限。\n\n确定 = 以管理员身份重新启动\n取消 = 放弃本次迁移"))
                        CleanEngine.RelaunchElevated();
                    return;
                }
                // A null text becomes empty, and surrounding spaces are removed before the empty
                // check.
                string target = (_target.Text ?? "").Trim();
                if (target.Length == 0) { Dlg.Info("提示", "请先填写目标目录（例如 D:\\DllSmithMove）。"); return; }
                long sel = picked.Sum(x => x.Bytes);
                string note = string.Format("将把 {0} 个文件夹（共 {1}）迁移到：\n{2}\n\n迁移完成后会在原位置创建目录联接（Junction），软件照常使用。\n\n继续？", picked.Count, CleanEngine.FormatSize(sel), target);
                if (!Dlg.Confirm("确认迁移", note)) return;
                CleanEngine.CancelRequested = false;
                EnterBusy(true);
                Report("正在迁移…", 0, true);
                new System.Threading.Thread(() =>
                {
                    // Success and failure counts for the closing summary. Items are migrated one
                    // after another in the order they were ticked.
                    int ok = 0, fail = 0;
                    foreach (var it in picked)
                    {
                        // Each item starts with a fixed 10% report and its name; Migrate's own
                        // progress callback then takes over.
                        Report("正在迁移：" + it.Name, 10, true);
                        // Migrate returns null on success and an error message otherwise. The
                        // message goes into the item's Status and into the log.
                        string err = CleanEngine.Migrate(it, target, (pct, msg) => Report(msg, pct, true), s => Dispatcher.BeginInvoke((Action)(() => LogLine(s))));
                        if (err == null) { ok++; it.Status = "已迁移"; }
                        else { fail++; it.Status = "失败：" + err; Dispatcher.BeginInvoke((Action)(() => LogLine("迁移失败 " + it.Name + "：" + err))); }
                    }
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Busy is released before BeginScan, because BeginScan returns at once
                        // while _busy is set.
                        EnterBusy(false); UpdateStats();
                        Report(string.Format("迁移结束：成功 {0}，失败 {1}", ok, fail), 0, false);
                        Dlg.Info("迁移完成", string.Format("成功 {0} 个，失败 {1} 个。\n明细见日志，回滚清单在 Logs\\ 目录。", ok, fail));
                        // The list is scanned again, so the rows are rebuilt from disk and the
                        // per-item statuses set above are replaced.
                        BeginScan();
                    }));
                }) { IsBackground = true }.Start();
            }
        }
    }
}
