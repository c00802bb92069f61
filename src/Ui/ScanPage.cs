/*
 * Builds a WPF page that loads a catalogue of items, checks each against the machine, shows the
 * results in a sortable table with three count cards, and downloads or repairs the selected
 * missing items. A scan runs on a worker thread: it deduplicates the loader's list, loads
 * catalogue trust, and posts detection results back to the UI thread in batches of 100. Results
 * are kept in ScanStore under the page index, so a new page with the same index starts from them.
 * A repair is refused unless every catalogue is trusted; it then feeds the picked items to a
 * RepairEngine on another worker thread. Progress goes out through StatusChanged, and log lines
 * arrive through Log.LineWritten.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DllFix.Core;

namespace DllFix.Ui
{
    /// <summary>A scan/fix page: header + 3 stat cards + item table + execute button, like the mockup.</summary>
    public class ScanPage : UserControl, IProgressHost
    {
        /// <summary>
        /// Backing list for the table and the object handed to ScanStore as a snapshot; it is only
        /// changed on the UI thread, and its default collection view carries the custom sort.
        /// </summary>
        private readonly ObservableCollection<CatalogItem> _items = new ObservableCollection<CatalogItem>();
        /// <summary>
        /// Supplies the raw catalogue; it is called on the scan worker thread with WOW64
        /// redirection turned off, never on the UI thread.
        /// </summary>
        private readonly Func<List<CatalogItem>> _loader;
        /// <summary>
        /// When true, the repair button reads as a download action and the engine is told to only
        /// download.
        /// </summary>
        private readonly bool _downloadOnly;
        private readonly ListBox _list = new ListBox();
        private TextBlock _placeholder;
        private readonly TextBox _logBox = new TextBox();
        private readonly TextBlock _logLast = new TextBlock();
        private readonly Button _logToggle = new Button();
        private Border _logCard;
        /// <summary>
        /// Tracks whether the log card is at its tall, expanded height; only ToggleLog flips it.
        /// </summary>
        private bool _logExpanded;
        private readonly Button _btnScan = new Button();
        private readonly Button _btnRepair = new Button();
        private readonly Button _btnStop = new Button();
        private readonly Border _allCheck = new Border();
        private readonly TextBlock _allCheckGlyph = new TextBlock();
        private readonly string _title;
        private TextBlock _cardTotal, _cardMissing, _cardOk;
        /// <summary>
        /// Created fresh by each BeginRepair; the stop button cancels it, and a scan never creates
        /// one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Guards BeginScan and BeginRepair against overlapping runs, and keeps the repair button
        /// disabled in ApplyTrustUi while set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Index that keys this page's results in ScanStore; -1 when the short constructor is used.
        /// </summary>
        private readonly int _page = -1;

        /// <summary>
        /// Per-catalogue trust results; starts empty so repair stays allowed until a scan or cached
        /// load replaces it.
        /// </summary>
        private CatalogTrustSet _trust = new CatalogTrustSet();
        /// <summary>
        /// Default view of _items, fetched once by ApplySort so the comparer is attached only once.
        /// </summary>
        private System.Windows.Data.ListCollectionView _view;

        /// <summary>
        /// Raised with the status text, a percentage from 0 to 100, and whether the page is busy.
        /// </summary>
        public event Action<string, int, bool> StatusChanged;

        /// <summary>
        /// Chains to the full constructor with page index -1.
        /// </summary>
        public ScanPage(string title, string glyph, string desc, Func<List<CatalogItem>> loader, bool downloadOnly)
            : this(title, glyph, desc, loader, downloadOnly, -1) { }

        public ScanPage(string title, string glyph, string desc, Func<List<CatalogItem>> loader, bool downloadOnly, int pageIndex)
        {
            _title = title;
            _loader = loader;
            _downloadOnly = downloadOnly;
            _page = pageIndex;
            // The UI must exist before the cached path below, because that path writes to the
            // cards, buttons and placeholder.
            Build(title, glyph, desc);
            // The matching unsubscribe is on Unloaded below, so the static log event does not keep
            // a dead page alive.
            Log.LineWritten += OnLogLine;
            // Reuse an earlier check (e.g. from the Overview) so switching pages doesn't re-scan.
            var cached = ScanStore.Get(_page);
            // An empty cached list is treated like no cache, so the page stays on its placeholder.
            if (cached != null && cached.Count > 0)
            {
                foreach (var i in cached) _items.Add(i);
                ApplySort();
                UpdateCards();
                SetButtonText(_btnScan, "重新检查");
                if (_placeholder != null) _placeholder.Visibility = Visibility.Collapsed;
                // Trust is rebuilt from the cached items because it is not stored with them;
                // without this step the repair gate would pass on an empty trust set.
                if (_trust == null || _trust.ByKey.Count == 0) _trust = CatalogTrustSet.LoadAll(cached);
                ApplyTrustUi();
                // Percent 0 and busy false: loading from the cache finishes at once and starts no
                // work.
                Report(string.Format("已载入总览的检查结果：{0} 项", cached.Count), 0, false);
            }
            Unloaded += (s, e) => Log.LineWritten -= OnLogLine;
        }

        /// <summary>
        /// Lays out a four-row grid: header, stat cards with buttons, the table, and the log panel;
        /// the table row takes all remaining height.
        /// </summary>
        private void Build(string title, string glyph, string desc)
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            // Only the third row is star-sized, so the header, card row and log keep their natural
            // height and the table stretches.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Header: circle icon + title + description
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 0, 16) };
            var circle = new Border { Width = 50, Height = 50, CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromRgb(233, 242, 255)) };
            var gly = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 22, Foreground = Theme.Primary, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            circle.Child = gly;
            var titles = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var t = new TextBlock { Text = title, FontSize = 23, FontWeight = FontWeights.Bold, Foreground = Theme.TextStrong };
            var d = new TextBlock { Text = desc, FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(0, 5, 0, 0) };
            titles.Children.Add(t);
            titles.Children.Add(d);
            header.Children.Add(circle);
            header.Children.Add(titles);
            root.Children.Add(header);

            // Stat cards row
            var cardRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            // The star column holds the three cards and the auto column holds the action buttons,
            // so the buttons keep their width and the cards share what is left.
            cardRow.ColumnDefinitions.Add(new ColumnDefinition());
            cardRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var cards = new Grid();
            for (int i = 0; i < 3; i++) cards.ColumnDefinitions.Add(new ColumnDefinition());
            // The value blocks are fields so UpdateCards can rewrite their text later; StatCard
            // only styles them and puts them in the card.
            _cardTotal = new TextBlock(); _cardMissing = new TextBlock(); _cardOk = new TextBlock();
            cards.Children.Add(StatCard(0, "\uE73E", Theme.Ok, Theme.OkBg, "检测完成", _cardTotal, "0 项"));
            cards.Children.Add(StatCard(1, "\uE7BA", new SolidColorBrush(Color.FromRgb(239, 142, 31)), new SolidColorBrush(Color.FromRgb(255, 243, 226)), "缺失 / 待修复", _cardMissing, "0 项"));
            cards.Children.Add(StatCard(2, "\uE930", Theme.Ok, Theme.OkBg, "正常", _cardOk, "0 项"));
            cardRow.Children.Add(cards);

            // Action buttons
            var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            StyleButton(_btnScan, "开始检查", false, "\uE72C");
            _btnScan.Click += (s, e) => BeginScan();
            StyleButton(_btnRepair, _downloadOnly ? "一键下载" : "一键修复", true, "\uE8B0");
            _btnRepair.Click += (s, e) => BeginRepair();
            StyleButton(_btnStop, "停止", false, "\uE71A");
            _btnStop.Margin = new Thickness(8, 0, 0, 0);
            _btnStop.Visibility = Visibility.Collapsed;
            // Disabling the button straight away stops a second click; the actual stop happens
            // when the engine sees the cancelled token, and with no repair running _cts is null
            // and only the status text changes.
            _btnStop.Click += (s, e) => { if (_cts != null) _cts.Cancel(); _btnStop.IsEnabled = false; Report("正在停止…", 0, true); };
            btns.Children.Add(_btnScan);
            btns.Children.Add(_btnRepair);
            btns.Children.Add(_btnStop);
            Grid.SetColumn(btns, 1);
            cardRow.Children.Add(btns);
            root.Children.Add(cardRow);
            // Row 1 can be set after the card row is added; the grid reads attached properties
            // during layout.
            Grid.SetRow(cardRow, 1);

            // Table card
            var table = new Border { Background = Theme.Card, CornerRadius = new CornerRadius(18),
                BorderBrush = Theme.CardLine, BorderThickness = new Thickness(1), ClipToBounds = true };
            var grid = new Grid();
            // Header height is fixed and the list row has a minimum height, so an empty or short
            // table still shows the placeholder with room.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            grid.RowDefinitions.Add(new RowDefinition { MinHeight = 180 });

            // Header row with column boundaries
            var headerRow = new Grid { Background = new SolidColorBrush(Color.FromRgb(245, 249, 255)) };
            // The same column widths are used again in the row template, which keeps header cells
            // lined up with row cells.
            BuildColumns(headerRow);
            // header col 0 holds a working "select all" checkbox
            AddCell(headerRow, 0, AllCheckBox());
            // The first-column label is chosen by exact title match, while the version column
            // below uses the looser substring test in IsSystemPage.
            AddText(headerRow, 1, _title == "系统 DLL 修复" || _title == "系统文件下载" ? "系统文件" : "运行库组件", 12.5, Theme.TextBody, true, new Thickness(8, 0, 0, 0));
            AddText(headerRow, 2, "架构", 12.5, Theme.TextBody, true, new Thickness(8, 0, 0, 0));
            AddText(headerRow, 3, IsSystemPage() ? "版本 / 目标路径" : "版本", 12.5, Theme.TextBody, true, new Thickness(8, 0, 0, 0));
            AddText(headerRow, 4, "状态", 12.5, Theme.TextBody, true, new Thickness(8, 0, 0, 0));
            AddText(headerRow, 5, "进度", 12.5, Theme.TextBody, true, new Thickness(8, 0, 0, 0));
            AddText(headerRow, 6, "校验", 12.5, Theme.TextBody, true, new Thickness(8, 0, 0, 0));
            grid.Children.Add(headerRow);

            // List
            _list.ItemsSource = _items;
            // Attaches the custom sort before any rows exist, so every later Refresh orders the
            // table.
            ApplySort();
            _list.BorderThickness = new Thickness(0);
            _list.Background = Brushes.White;
            _list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Rows come from a data template, and with recycling below containers are reused
            // between items, so everything shown must come from bindings and not from per-row
            // code.
            _list.ItemTemplate = BuildRowTemplate();
            _list.ItemContainerStyle = BuildRowStyle();
            _list.Resources.Add(typeof(ScrollBar), BuildScrollBarStyle(false));
            // Virtualization keeps large catalogues cheap, because only visible rows get
            // containers.
            VirtualizingPanel.SetIsVirtualizing(_list, true);
            VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
            // Pixel scrolling gives smooth movement; CanContentScroll must stay true, because
            // turning it off would switch virtualization off.
            VirtualizingPanel.SetScrollUnit(_list, ScrollUnit.Pixel);
            ScrollViewer.SetCanContentScroll(_list, true);
            Grid.SetRow(_list, 1);
            grid.Children.Add(_list);

            // Empty placeholder (shown until a check runs)
            _placeholder = new TextBlock
            {
                Text = "尚未检查：点击右上角「开始检查」开始检测这一类。",
                FontSize = 13, Foreground = Theme.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 24, 0, 24)
            };
            // The placeholder sits in the same cell as the list and overlays it; scans and the
            // cached load collapse it once rows exist.
            Grid.SetRow(_placeholder, 1);
            grid.Children.Add(_placeholder);

            table.Child = grid;
            root.Children.Add(table);
            Grid.SetRow(table, 2);

            // Bottom log panel
            root.Children.Add(BuildLogPanel());
            // Index 3 is the log panel, because it is the fourth child added to root; adding
            // another child to root before it would move the wrong element.
            Grid.SetRow(root.Children[3], 3);

            Content = root;
        }

        /// <summary>
        /// Builds the select-all control from a Border and a glyph; it starts in the checked look.
        /// </summary>
        private UIElement AllCheckBox()
        {
            // A working "select all" checkbox styled like the row checkboxes.
            _allCheckGlyph.Text = "\uE73A"; // checked
            _allCheckGlyph.FontFamily = new FontFamily("Segoe MDL2 Assets");
            _allCheckGlyph.FontSize = 14;
            _allCheckGlyph.Foreground = Theme.Primary;
            _allCheckGlyph.HorizontalAlignment = HorizontalAlignment.Center;
            _allCheckGlyph.VerticalAlignment = VerticalAlignment.Center;
            _allCheck.Background = Brushes.Transparent;
            _allCheck.Cursor = Cursors.Hand;
            _allCheck.Child = _allCheckGlyph;
            _allCheck.MouseLeftButtonUp += (s, e) =>
            {
                // Selects all if any item is unselected, otherwise clears all: with 3 of 5 items
                // ticked, a click ticks all 5, and a second click clears them.
                bool allOn = _items.Any(i => !i.Selected);
                foreach (var i in _items) i.Selected = allOn;
                // The glyph is set only here, so it can go out of step with the boxes when single
                // rows are toggled.
                _allCheckGlyph.Text = allOn ? "\uE73A" : "\uE739";
            };
            return _allCheck;
        }

        /// <summary>
        /// Seven columns: checkbox, name (star width), architecture, version, status, progress, and
        /// check; the row template repeats these widths and both must change together.
        /// </summary>
        private static void BuildColumns(Grid g)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        }

        /// <summary>
        /// Sets the column before adding, and leaves the row at its default.
        /// </summary>
        private static void AddCell(Grid g, int col, UIElement el)
        {
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }

        private static void AddText(Grid g, int col, string text, double size, Brush fg, bool bold, Thickness margin)
        {
            // A bold request gives SemiBold, not Bold.
            var tb = new TextBlock { Text = text, FontSize = size, Foreground = fg,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center, Margin = margin };
            AddCell(g, col, tb);
        }

        /// <summary>
        /// Builds one count card; the outer cards lose their outer margin and keep 10 on the inner
        /// side, so the three cards sit flush with the row edges and have a 20-unit gap between
        /// them.
        /// </summary>
        private UIElement StatCard(int col, string glyph, Brush fg, Brush bg, string label, TextBlock valueBlock, string init)
        {
            var card = new Border { Background = Theme.Card, CornerRadius = new CornerRadius(14),
                BorderBrush = Theme.CardLine, BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 14, 20, 14), Margin = new Thickness(col == 0 ? 0 : 10, 0, col == 2 ? 0 : 10, 0) };
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            inner.ColumnDefinitions.Add(new ColumnDefinition());
            var circle = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = bg, VerticalAlignment = VerticalAlignment.Center };
            var gly = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16, Foreground = fg, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            circle.Child = gly;
            inner.Children.Add(circle);
            var texts = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var l = new TextBlock { Text = label, FontSize = 12, Foreground = Theme.TextMuted };
            // The caller's value block is styled here and put in the card, so it must not already
            // belong to another parent.
            valueBlock.Text = init; valueBlock.FontSize = 22; valueBlock.FontWeight = FontWeights.Bold;
            valueBlock.Foreground = Theme.TextStrong; valueBlock.Margin = new Thickness(0, 3, 0, 0);
            texts.Children.Add(l);
            texts.Children.Add(valueBlock);
            Grid.SetColumn(texts, 1);
            inner.Children.Add(texts);
            card.Child = inner;
            Grid.SetColumn(card, col);
            return card;
        }

        /// <summary>
        /// Gets the default view on first use, attaches CatalogComparer, and re-sorts on every
        /// call.
        /// </summary>
        private void ApplySort()
        {
            if (_view == null)
            {
                _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_items) as System.Windows.Data.ListCollectionView;
                // The view can be null in the cast; in that case the table stays in insertion
                // order.
                if (_view != null) _view.CustomSort = new CatalogComparer();
            }
            // Needed after state changes, because changing a property on an item does not move it
            // in a view without live sorting.
            if (_view != null) _view.Refresh();
        }

        /// <summary>
        /// True when the title contains the marker text by ordinal, case-sensitive match; a null
        /// title gives false.
        /// </summary>
        private bool IsSystemPage()
        {
            return _title != null && (_title.IndexOf("DLL", StringComparison.Ordinal) >= 0
                || _title.IndexOf("系统文件", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Sets the repair button from the trust state; it runs after EnterBusy(false) in a scan,
        /// so it can disable the button again when a catalogue failed.
        /// </summary>
        private void ApplyTrustUi()
        {
            if (_btnRepair == null) return;
            bool ok = _trust != null && _trust.CanRepair;
            // A trusted catalogue still leaves the button off while a run is in progress.
            _btnRepair.IsEnabled = ok && !_busy;
            // Only a set that exists and fails its check switches the page to read-only; the label
            // change and log message happen only then.
            if (!ok && _trust != null)
            {
                SetButtonText(_btnRepair, "只读：目录未通过校验");
                string r = _trust.Reason;
                // An empty reason is replaced with a hint to rescan.
                if (string.IsNullOrEmpty(r)) r = "请重新检查以校验目录签名";
                Report("目录完整性校验失败，已切换为只读：" + r, 0, false);
            }
            else SetButtonText(_btnRepair, _downloadOnly ? "一键下载" : "一键修复");
        }

        /// <summary>
        /// Turns the per-catalogue trust set into the single CatalogTrust the engine takes.
        /// </summary>
        private CatalogTrust MultiTrustAdapter()
        {
            // No trust entries means no trust object, so the engine gets null.
            if (_trust == null || _trust.ByKey.Count == 0) return null;
            // When the set cannot repair, the first failing per-catalogue entry is returned, so
            // the engine sees that entry's own state; if none is marked failing, the aggregate
            // below is built anyway.
            if (!_trust.CanRepair)
            {
                foreach (var t in _trust.ByKey.Values)
                    if (!t.CanRepair) return t;
            }
            // Otherwise a page-wide Trusted entry is built from the set's counts; LineCount reuses
            // TotalEntries.
            return new CatalogTrust
            {
                Key = "(page)",
                State = CatalogTrustState.Trusted,
                HashedEntries = _trust.HashedEntries,
                TotalEntries = _trust.TotalEntries,
                LineCount = _trust.TotalEntries
            };
        }

        /// <summary>
        /// Switches the page in or out of the busy state: the stop button shows only while busy,
        /// and both action buttons are disabled and repainted.
        /// </summary>
        private void EnterBusy(bool on)
        {
            _busy = on;
            if (_btnStop != null) { _btnStop.Visibility = on ? Visibility.Visible : Visibility.Collapsed; _btnStop.IsEnabled = on; }
            _btnScan.IsEnabled = !on;
            _btnRepair.IsEnabled = !on;
            PaintButton(_btnScan, false, on);
            PaintButton(_btnRepair, true, on);
        }

        private static void PaintButton(Button b, bool primary, bool disabled)
        {
            // WPF doesn't reliably re-tint Content bindings on IsEnabled change, so set brushes explicitly.
            if (disabled)
            {
                b.Background = new SolidColorBrush(Color.FromRgb(236, 241, 249));
                b.Foreground = new SolidColorBrush(Color.FromRgb(126, 144, 169));
                b.BorderBrush = new SolidColorBrush(Color.FromRgb(216, 227, 242));
            }
            else
            {
                // The restore colours match StyleButton's starting colours, so a button returns to
                // the look it had before the run.
                b.Background = primary ? Theme.PrimarySoft : Brushes.White;
                b.Foreground = primary ? Brushes.White : Theme.Primary;
                b.BorderBrush = Theme.Primary;
            }
        }

        /// <summary>
        /// Creates the button content as [glyph, text] in a horizontal StackPanel; SetButtonText
        /// depends on that order.
        /// </summary>
        private void StyleButton(Button b, string text, bool primary, string glyph)
        {
            b.Height = 44; b.MinWidth = 132; b.Margin = new Thickness(10, 0, 0, 0); b.Padding = new Thickness(18, 0, 18, 0);
            b.FontSize = 13.5; b.FontWeight = FontWeights.SemiBold; b.BorderThickness = new Thickness(primary ? 0 : 1);
            b.BorderBrush = Theme.Primary; b.Foreground = primary ? Brushes.White : Theme.Primary;
            b.Background = primary ? Theme.PrimarySoft : Brushes.White; b.Cursor = Cursors.Hand;
            var holder = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var gly = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // The glyph and text follow the button's Foreground through bindings, so the brush
            // that PaintButton sets reaches both.
            gly.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = b });
            var txt = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            txt.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = b });
            holder.Children.Add(gly);
            holder.Children.Add(txt);
            b.Content = holder;
        }

        private static void SetButtonText(Button b, string text)
        {
            // Content is a horizontal StackPanel: [icon, text...]. Update the visible text.
            var sp = b.Content as StackPanel;
            // Returns quietly when the content is not the two-child panel from StyleButton.
            if (sp == null || sp.Children.Count < 2) return;
            var txt = sp.Children[1] as TextBlock;
            if (txt != null) txt.Text = text;
        }

        /// <summary>
        /// The row highlight follows the ListBox's own selection, which is separate from the item's
        /// Selected checkbox property.
        /// </summary>
        private Style BuildRowStyle()
        {
            var style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            var trig = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            trig.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(242, 247, 255))));
            style.Triggers.Add(trig);
            return style;
        }

        /// <summary>Slim, themed scroll bar applied to the table and log (thumb only, no chrome).</summary>
        private static Style BuildScrollBarStyle(bool dark)
        {
            // The thumb colour is the only difference: dark for the log panel, light for the
            // table.
            string thumb = dark ? "#3C4B61" : "#C9D6E8";
            string xaml = "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ScrollBar'>" +
                "<Setter Property='Width' Value='9'/>" +
                "<Setter Property='Background' Value='Transparent'/>" +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>" +
                "<Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='true'>" +
                "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'>" +
                "<Border CornerRadius='5' Background='" + thumb + "' Margin='1,0'/>" +
                "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Grid>" +
                "</ControlTemplate></Setter.Value></Setter></Style>";
            // Parsed from markup because the template needs a named PART_Track, which is awkward
            // to build in code; it is a fresh Style on each call.
            return (Style)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Builds one table row with the same seven column widths as BuildColumns; the status and
        /// check cells get their colours from DataTriggers on item properties.
        /// </summary>
        private DataTemplate BuildRowTemplate()
        {
            // Data-bound row mirroring the mockup table.
            string xaml =
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "<Border BorderBrush='#F0F4FA' BorderThickness='0,0,0,1' Padding='0,9'>" +
                "<Grid>" +
                "<Grid.ColumnDefinitions><ColumnDefinition Width='48'/><ColumnDefinition Width='*'/><ColumnDefinition Width='100'/><ColumnDefinition Width='150'/><ColumnDefinition Width='120'/><ColumnDefinition Width='104'/><ColumnDefinition Width='96'/></Grid.ColumnDefinitions>" +
            "<CheckBox IsChecked='{Binding Selected, Mode=TwoWay}' HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "<StackPanel Grid.Column='1' Orientation='Horizontal' Margin='8,0,12,0'><TextBlock Text='&#xE74C;' FontFamily='Segoe MDL2 Assets' FontSize='15' Foreground='#7A4DFF' VerticalAlignment='Center' Margin='0,0,10,0'/><TextBlock Text='{Binding Name}' FontSize='13.5' Foreground='#1B2B42' VerticalAlignment='Center' TextTrimming='CharacterEllipsis'/></StackPanel>" +
            "<Border Grid.Column='2' HorizontalAlignment='Left' VerticalAlignment='Center' CornerRadius='9' Padding='9,2' Background='#ECF3FF' BorderBrush='#D8E7FF' BorderThickness='1'><TextBlock Text='{Binding Arch}' FontSize='11.5' Foreground='#2A6CD8'/></Border>" +
            "<TextBlock Grid.Column='3' Text='{Binding InfoText}' FontFamily='Consolas' FontSize='12.5' Foreground='#5A6B80' VerticalAlignment='Center' Margin='8,0,0,0'/>" +
            "<StackPanel Grid.Column='5' Orientation='Horizontal' VerticalAlignment='Center' Visibility='{Binding HasPercent}'>" +
                "<ProgressBar Width='54' Height='5' Minimum='0' Maximum='100' Value='{Binding Percent}' Foreground='#2A6CD8' Background='#E6ECF6' BorderThickness='0' VerticalAlignment='Center'/>" +
                "<TextBlock Text='{Binding PercentText}' FontSize='11' Foreground='#5A6B80' Margin='7,0,0,0' VerticalAlignment='Center'/>" +
            "</StackPanel>" +
            "<Border Grid.Column='4' HorizontalAlignment='Left' VerticalAlignment='Center' CornerRadius='10' Padding='11,3' BorderThickness='1'>" +
                "<Border.Style><Style TargetType='Border'><Setter Property='Background' Value='#E9F8F0'/><Setter Property='BorderBrush' Value='#CFEBD9'/><Style.Triggers>" +
                "<DataTrigger Binding='{Binding IsMissing}' Value='True'><Setter Property='Background' Value='#FDECEC'/><Setter Property='BorderBrush' Value='#F5C7C7'/></DataTrigger>" +
                "<DataTrigger Binding='{Binding StateKey}' Value='downloading'><Setter Property='Background' Value='#FFF3E2'/><Setter Property='BorderBrush' Value='#F7DCB5'/></DataTrigger>" +
                "<DataTrigger Binding='{Binding StateKey}' Value='installing'><Setter Property='Background' Value='#FFF3E2'/><Setter Property='BorderBrush' Value='#F7DCB5'/></DataTrigger>" +
                "</Style.Triggers></Style></Border.Style>" +
                "<TextBlock Text='{Binding StateText}' FontSize='12'>" +
                "<TextBlock.Style><Style TargetType='TextBlock'><Setter Property='Foreground' Value='#189652'/><Style.Triggers>" +
                "<DataTrigger Binding='{Binding IsMissing}' Value='True'><Setter Property='Foreground' Value='#D13B3B'/></DataTrigger>" +
                "<DataTrigger Binding='{Binding StateKey}' Value='downloading'><Setter Property='Foreground' Value='#B26A00'/></DataTrigger>" +
                "<DataTrigger Binding='{Binding StateKey}' Value='installing'><Setter Property='Foreground' Value='#B26A00'/></DataTrigger>" +
                "</Style.Triggers></Style></TextBlock.Style></TextBlock>" +
            "</Border>" +
            "<Border Grid.Column='6' HorizontalAlignment='Left' VerticalAlignment='Center' CornerRadius='9' Padding='9,3' BorderThickness='1'>" +
                "<Border.Style><Style TargetType='Border'><Setter Property='Background' Value='#E9F8F0'/><Setter Property='BorderBrush' Value='#CFEBD9'/><Style.Triggers>" +
                "<DataTrigger Binding='{Binding HashCovered}' Value='False'><Setter Property='Background' Value='#FFF7E8'/><Setter Property='BorderBrush' Value='#F0D9A8'/></DataTrigger>" +
                "</Style.Triggers></Style></Border.Style>" +
                "<TextBlock Text='{Binding HashText}' FontSize='11'>" +
                "<TextBlock.Style><Style TargetType='TextBlock'><Setter Property='Foreground' Value='#189652'/><Style.Triggers>" +
                "<DataTrigger Binding='{Binding HashCovered}' Value='False'><Setter Property='Foreground' Value='#B26A00'/></DataTrigger>" +
                "</Style.Triggers></Style></TextBlock.Style></TextBlock>" +
            "</Border>" +
            "</Grid></Border></DataTemplate>";
            // In the status styles, IsMissing and the two StateKey triggers can both match; WPF
            // applies the later trigger, so the downloading or installing colours win over the
            // missing colours.
            return (DataTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Builds the dark log card: a header with title, last-line preview and two buttons, and a
        /// read-only text box that shows only when the card is expanded.
        /// </summary>
        private UIElement BuildLogPanel()
        {
            var panel = new Border { Margin = new Thickness(0, 14, 0, 0), CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromRgb(15, 27, 45)), Padding = new Thickness(16, 10, 16, 10), Height = 46 };
            _logCard = panel;
            var inner = new Grid();
            inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
            inner.RowDefinitions.Add(new RowDefinition());
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var icon = new TextBlock { Text = "\uE756", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(143, 180, 232)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var caption = new TextBlock { Text = "执行日志", FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(201, 216, 234)), VerticalAlignment = VerticalAlignment.Center };
            title.Children.Add(icon);
            title.Children.Add(caption);
            head.Children.Add(title);
            // last-line preview
            _logLast.Text = ""; _logLast.FontFamily = new FontFamily("Consolas"); _logLast.FontSize = 11.5;
            _logLast.Foreground = new SolidColorBrush(Color.FromRgb(159, 179, 203));
            _logLast.VerticalAlignment = VerticalAlignment.Center;
            _logLast.Margin = new Thickness(14, 0, 8, 0);
            _logLast.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(_logLast, 1);
            head.Children.Add(_logLast);
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _logToggle.Content = "展开"; _logToggle.FontSize = 11.5;
            _logToggle.Foreground = new SolidColorBrush(Color.FromRgb(185, 200, 218));
            _logToggle.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
            _logToggle.BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
            _logToggle.BorderThickness = new Thickness(1);
            _logToggle.Padding = new Thickness(12, 3, 12, 3);
            _logToggle.Cursor = Cursors.Hand;
            _logToggle.Click += (s, e) => ToggleLog();
            right.Children.Add(_logToggle);
            var clear = new Button { Content = "清空", FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0) };
            clear.Foreground = new SolidColorBrush(Color.FromRgb(185, 200, 218));
            clear.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
            clear.BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
            clear.BorderThickness = new Thickness(1);
            clear.Padding = new Thickness(12, 3, 12, 3);
            clear.Cursor = Cursors.Hand;
            // Clears the text box and the preview; entries already written through Log are not
            // affected.
            clear.Click += (s, e) => { _logBox.Clear(); _logLast.Text = ""; };
            right.Children.Add(clear);
            Grid.SetColumn(right, 2);
            head.Children.Add(right);
            inner.Children.Add(head);
            _logBox.Background = Brushes.Transparent;
            _logBox.Foreground = new SolidColorBrush(Color.FromRgb(183, 198, 218));
            _logBox.BorderThickness = new Thickness(0);
            _logBox.FontFamily = new FontFamily("Consolas");
            _logBox.FontSize = 11.5;
            _logBox.IsReadOnly = true;
            _logBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _logBox.Margin = new Thickness(0, 6, 0, 0);
            _logBox.Resources.Add(typeof(ScrollBar), BuildScrollBarStyle(true));
            // Starts collapsed so the collapsed card height fits.
            _logBox.Visibility = Visibility.Collapsed;
            Grid.SetRow(_logBox, 1);
            inner.Children.Add(_logBox);
            panel.Child = inner;
            return panel;
        }

        /// <summary>
        /// Flips the log card between 46 and 176 units, showing either the preview line or the full
        /// text box.
        /// </summary>
        private void ToggleLog()
        {
            _logExpanded = !_logExpanded;
            _logCard.Height = _logExpanded ? 176 : 46;
            _logBox.Visibility = _logExpanded ? Visibility.Visible : Visibility.Collapsed;
            _logLast.Visibility = _logExpanded ? Visibility.Collapsed : Visibility.Visible;
            _logToggle.Content = _logExpanded ? "收起" : "展开";
            // Scrolls to the newest line on expand, because lines that arrived while collapsed may
            // be below the fold.
            if (_logExpanded) _logBox.ScrollToEnd();
        }

        /// <summary>
        /// Runs a full check on a background thread and posts every UI change back through the
        /// Dispatcher.
        /// </summary>
        private void BeginScan()
        {
            if (_busy) return;
            // Only _busy and the two buttons are set here, not EnterBusy, so the stop button stays
            // hidden during a scan.
            _busy = true;
            // Clears on the UI thread before the worker starts, so old rows never mix with the new
            // load.
            _items.Clear();
            _btnScan.IsEnabled = false; _btnRepair.IsEnabled = false;
            Report("正在加载目录…", 0, true);

            // The loader, trust check and detection all run off the UI thread; each UI change
            // below is queued with BeginInvoke.
            var thread = new Thread(() =>
            {
                bool wow = false;
                try
                {
                    // IMPORTANT: disable WOW64 redirection on THIS worker so System32
                    // resolves to the real 64-bit directory, not SysWOW64.
                    wow = Wow64.Disable();
                    // Called after redirection is off, so paths the loader or Scanner resolve
                    // under System32 point at the native folder.
                    var all = _loader();
                    // Drop duplicate catalog entries.
                    var dedup = new List<CatalogItem>();
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var i in all)
                    {
                        // Entries count as duplicates only when category, file name, download and
                        // path all match, ignoring case.
                        string key = i.Category + "|" + i.FileName + "|" + i.Download + "|" + i.FilePath;
                        if (seen.Add(key)) dedup.Add(i);
                    }

                    // Rows are posted before trust and detection run, so the table fills while the
                    // slower checks continue; detection changes the same item objects later.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        foreach (var i in dedup) _items.Add(i);
                        Report(string.Format("正在校验目录签名…（{0} 条）", dedup.Count), 0, true);
                    }));

                    CatalogTrustSet trust = CatalogTrustSet.LoadAll(dedup);
                    // Written from the worker; until the final UI callback runs, the repair button
                    // is still disabled, so BeginRepair cannot read it half-done.
                    _trust = trust;

                    // Stream detection results back in batches of 100 so the user sees
                    // progress while not flooding the dispatcher queue with one message per item.
                    var batchItems = new List<CatalogItem>();
                    var batchMissing = new List<bool>();
                    int scanned = 0;
                    int absent = 0;
                    foreach (var item in dedup)
                    {
                        bool miss = Scanner.IsAbsent(item);
                        if (miss) absent++;
                        batchItems.Add(item);
                        batchMissing.Add(miss);
                        scanned++;
                        // A full batch is copied and the working lists are cleared, because the
                        // worker goes on filling them while the posted callback still has to read
                        // its own values.
                        if (batchItems.Count >= 100)
                        {
                            var localItems = new List<CatalogItem>(batchItems);
                            var localMiss = new List<bool>(batchMissing);
                            batchItems.Clear();
                            batchMissing.Clear();
                            // Counters are copied into locals so each callback reports the numbers
                            // at the moment of its batch, not the worker's later totals.
                            int s = scanned;
                            int a = absent;
                            int total = dedup.Count;
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                for (int i = 0; i < localItems.Count; i++)
                                {
                                    localItems[i].State = localMiss[i] ? ItemState.Absent : ItemState.Present;
                                    localItems[i].Detail = localMiss[i] ? "缺失" : "已安装";
                                }
                                // Percent is the share scanned so far: 250 of 1000 gives
                                // 250*100/1000 = 25; an empty catalogue gives 0 and no division.
                                Report(string.Format("检测中 {0}/{1}，缺失 {2}", s, total, a), total == 0 ? 0 : s * 100 / total, false);
                            }));
                        }
                    }
                    // The last partial batch, for example the final 37 of 1037 items, is flushed
                    // here; it sets states only and reports no progress.
                    if (batchItems.Count > 0)
                    {
                        var tailItems = new List<CatalogItem>(batchItems);
                        var tailMiss = new List<bool>(batchMissing);
                        batchItems.Clear();
                        batchMissing.Clear();
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            for (int i = 0; i < tailItems.Count; i++)
                            {
                                tailItems[i].State = tailMiss[i] ? ItemState.Absent : ItemState.Present;
                                tailItems[i].Detail = tailMiss[i] ? "缺失" : "已安装";
                            }
                        }));
                    }

                    // Posted last at the same priority, so it runs after every batch callback
                    // above and sees final states.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        foreach (var i in _items)
                        {
                            // Source-dead and driver items get a fixed explanation in place of the
                            // detection text; BeginRepair also leaves them out.
                            if (i.SourceDead) i.Detail = "源缺失，暂不支持自动修复";
                            else if (i.IsDriver) i.Detail = "驱动文件，不在修复范围";
                            else if (i.State == ItemState.Present
                                && i.Kind != ItemKind.SystemDll
                                && (i.Version == null || i.Version == "—"))
                            {
                                // The catalog may leave the version blank; look up the installed version instead.
                                string query = string.IsNullOrEmpty(i.DisplayName) ? i.DisplayVersion : i.DisplayName;
                                // Only present non-system-DLL items with a blank or dash version
                                // are looked up; the query is DisplayName, or DisplayVersion when
                                // there is no name.
                                string v = SystemProbe.FindInstalledVersion(query);
                                if (!string.IsNullOrEmpty(v)) i.Version = v;
                            }
                        }
                        // Clears the busy state before ApplyTrustUi, so a failed trust check can
                        // disable the repair button again after EnterBusy has turned it on.
                        EnterBusy(false);
                        ApplySort();
                        UpdateCards();
                        // Saves a copy, so later changes to _items do not alter what another page
                        // reads from the store.
                        ScanStore.Put(_page, new List<CatalogItem>(_items));
                        SetButtonText(_btnScan, "重新检查");
                        // The placeholder comes back when the catalogue turned out empty.
                        if (_placeholder != null) _placeholder.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                        ApplyTrustUi();
                        // Reads the local trust object, not the field, so the message matches the
                        // trust set loaded in this scan.
                        string mark = trust.CanRepair ? "" : "（只读：目录未通过完整性校验）";
                        Report(string.Format("扫描完成：共 {0} 项，缺失/待修复 {1} 项{2}", dedup.Count, absent, mark), 100, false);
                    }));
                }
                catch (Exception ex)
                {
                    // Any failure in load, trust or detection ends the scan here; rows already
                    // posted stay in the table.
                    Log.Error("scan failed", ex);
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Restores the buttons so the user can try again.
                        EnterBusy(false);
                        ApplySort();
                        Report("扫描失败：" + ex.Message, 0, false);
                    }));
                }
                finally
                {
                    // Restore redirection no matter how the scan ended.
                    if (wow) Wow64.Enable();
                }
            });
            // A background thread does not keep the process alive if the window closes during a
            // scan.
            thread.IsBackground = true;
            // STA is set before Start, because the apartment cannot change once the thread runs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Lower rank = sorted earlier. Absent (missing) items always top the list, unchecked items go last.</summary>
        private static int StateRank(CatalogItem i)
        {
            // Every state other than Absent and Unknown, such as Present or a repair result,
            // shares the middle rank.
            if (i.State == ItemState.Absent) return 0;
            if (i.State == ItemState.Unknown) return 2;
            return 1;
        }

        /// <summary>
        /// Recounts from _items; anything not Absent, including unchecked or failed items, counts
        /// toward the third card, e.g. 120 items with 7 absent shows 120, 7 and 113.
        /// </summary>
        private void UpdateCards()
        {
            int total = _items.Count;
            int missing = _items.Count(i => i.State == ItemState.Absent);
            if (_cardTotal != null) _cardTotal.Text = total + " 项";
            if (_cardMissing != null) _cardMissing.Text = missing + " 项";
            if (_cardOk != null) _cardOk.Text = (total - missing) + " 项";
        }

        /// <summary>
        /// Checks trust, picks the eligible items, asks for confirmation and if needed for
        /// elevation, then runs the engine on a worker thread.
        /// </summary>
        private void BeginRepair()
        {
            if (_busy) { Dlg.Info("提示", "正在检测或处理中，请稍候…"); return; }
            // A null trust set does not block; only a set whose check failed stops the repair.
            if (_trust != null && !_trust.CanRepair)
            {
                Dlg.Error("目录未通过完整性校验，已切换为只读",
                    "本次不执行修复。\n\n原因：" + _trust.Reason +
                    "\n\n目录可能被篡改、清单覆盖不全，或当前不是 HTTPS 连接。\n可以继续扫描查看状态；请稍后重试或联系发布方。");
                return;
            }
            // Skip already-present items and never try to repair driver files or source-dead items.
            var picked = _items
                .Where(i => i.Selected && i.State == ItemState.Absent && !i.SourceDead && !i.IsDriver)
                .ToList();
            // Counts selected missing items that are left out because their source is dead, so the
            // dialogs can mention them.
            int deadAbsent = _items.Count(i => i.Selected && i.State == ItemState.Absent && i.SourceDead);
            if (picked.Count == 0)
            {
                // With nothing to repair, the extra sentence appears only when dead-source items
                // explain why.
                string tail = deadAbsent > 0 ? string.Format("另有 {0} 项「源缺失」，暂不支持自动修复。", deadAbsent) : string.Empty;
                Dlg.Info("提示", "没有可以自动修复的项：当前结果里没有可下载的缺失组件。" + "\n" + tail);
                return;
            }

            // The skipped count covers all present items, ticked or not.
            int present = _items.Count(i => i.State == ItemState.Present);
            // Items without hash coverage are still repaired; they are only listed in the
            // confirmation.
            int unverified = picked.Count(i => !i.HashCovered);
            var info = new StringBuilder();
            info.AppendFormat("将修复 {0} 项缺失组件，自动跳过 {1} 项正常组件。", picked.Count, present);
            if (deadAbsent > 0) info.AppendFormat("\n其中 {0} 项「源缺失」已跳过（暂不支持自动修复）。", deadAbsent);
            // This line is fixed text and is added whenever the trust gate above passed, including
            // when _trust is null.
            info.Append("\n\n目录完整性：已通过签名校验（HTTPS）。");
            if (_trust != null) info.Append("\n" + _trust.CoverageText);
            if (unverified > 0) info.AppendFormat("\n注意：{0} 项内容未做哈希校验（目录已签名、走 HTTPS）。", unverified);
            info.Append("\n\n继续？");
            if (!Dlg.Confirm("确认修复", info.ToString())) return;

            // Real (non-dry-run) repairs that touch system files need admin rights.
            // Ask instead of failing with a wall of "permission denied" errors.
            if (!RepairEngineHolder.DryRun && !SystemProbe.IsElevated)
            {
                bool needsAdmin = picked.Any(i => i.Kind == ItemKind.SystemDll);
                if (needsAdmin)
                {
                    if (Dlg.Confirm("需要管理员权限",
                        "覆盖系统目录文件需要管理员权限。\n\n" +
                        "确定 = 以管理员身份重新启动\n" +
                        "取消 = 只处理不需要提权的项"))
                    {
                        // Nothing is queued in this instance; the elevated copy must be scanned
                        // and repaired again.
                        RelaunchElevated();
                        return;
                    }
                    // Declining keeps only non-system items; when none remain the method returns
                    // without a message.
                    picked = picked.Where(i => i.Kind != ItemKind.SystemDll).ToList();
                    if (picked.Count == 0) return;
                }
            }

            // EnterBusy shows the stop button before the token exists, but the button cannot be
            // clicked until this method returns to the dispatcher, after _cts is set.
            EnterBusy(true);
            _cts = new CancellationTokenSource();

            var engine = new RepairEngine();
            engine.DryRun = RepairEngineHolder.DryRun;
            engine.DownloadOnly = _downloadOnly;
            // Null when no trust was loaded, otherwise the failing entry or the page-wide Trusted
            // aggregate.
            engine.Trust = MultiTrustAdapter();
            // Post runs the action inline on the UI thread, or blocks the worker with Invoke until
            // the UI thread has run it, so the engine continues only after the change is applied.
            engine.Post = a =>
            {
                if (Dispatcher.CheckAccess()) a();
                else Dispatcher.Invoke(a);
            };
            // Overall and per-item progress are queued without waiting, so the worker never stalls
            // on these UI updates.
            engine.Overall += (d, total) => Dispatcher.BeginInvoke((Action)(() =>
                Report(string.Format("处理中 {0}/{1}", d, total), total == 0 ? 0 : d * 100 / total, false)));
            engine.ItemProgress += (item, pct, msg) => Dispatcher.BeginInvoke((Action)(() =>
            {
                item.Percent = pct;
                Report(string.Format("{0}：{1}", item.Title, msg), pct, false);
            }));

            // The token is captured before the thread starts, so the worker is not affected if the
            // field changes later.
            var token = _cts.Token;
            var t = new Thread(() =>
            {
                try
                {
                    // Runs on the worker; cancellation reaches the engine only through this token.
                    engine.Run(picked, token);
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        EnterBusy(false);
                        ApplySort();
                        UpdateCards();
                        // Success and Failed are read after Run returns, so they are final.
                        Report(string.Format("完成：成功 {0}，失败 {1}", engine.Success, engine.Failed), 100, false);
                        if (engine.Failed > 0)
                        {
                            // Point the user at the reason instead of a bare "X failed".
                            var sb = new StringBuilder();
                            int shown = 0;
                            // Lists at most five failed items in picked order; 8 failures gives
                            // five lines plus a closing line with the total of 8.
                            foreach (var it in picked)
                            {
                                if (it.State != ItemState.Failed) continue;
                                if (shown >= 5) break;
                                shown++;
                                // An item with no detail is shown with a fixed fallback text.
                                sb.AppendLine("· " + it.Title + "：" + (it.Detail ?? "未知原因"));
                            }
                            if (shown < engine.Failed)
                                sb.AppendLine("… 共 " + engine.Failed + " 项，见执行日志");
                            Dlg.Error("部分条目修复失败",
                                Str.F("失败 {0} 项，前几条原因如下（完整明细见执行日志）：\n\n{1}",
                                      engine.Failed, sb.ToString()));
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // A crash in the engine still clears the busy state, so the page is not left
                    // locked.
                    Log.Error("repair thread crashed", ex);
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        EnterBusy(false);
                        ApplySort();
                        Report("修复异常：" + ex.Message, 0, false);
                    }));
                }
            }) { IsBackground = true };
            // Unlike the scan worker, this thread keeps the default apartment.
            t.Start();
        }

        /// <summary>Restart the app with UAC elevation and close the current instance.</summary>
        private void RelaunchElevated()
        {
            try
            {
                // The runas verb needs UseShellExecute; if the user refuses the UAC prompt,
                // Process.Start throws and the catch below leaves this instance running.
                string exe = System.Reflection.Assembly.GetEntryAssembly().Location;
                var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" };
                System.Diagnostics.Process.Start(psi);
                // Shutdown comes only after Start returned, so a failed relaunch never closes the
                // app.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Error("elevate failed", ex);
                Dlg.Error("提权失败", ex.Message);
            }
        }

        /// <summary>
        /// Log lines can come from any thread; calls off the UI thread re-queue themselves through
        /// BeginInvoke, and the line is applied only on the UI thread.
        /// </summary>
        private void OnLogLine(string line)
        {
            if (line == null) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => OnLogLine(line)));
                return;
            }
            // The preview is trimmed, but the full log keeps the line as written.
            _logLast.Text = line.Trim();
            _logBox.AppendText(line + Environment.NewLine);
            // Keeps the newest line in view in the expanded log.
            _logBox.ScrollToEnd();
        }

        private void Report(string text, int percent, bool busy)
        {
            // Copies the handler into a local so a subscriber removed between the check and the
            // call cannot cause a null call.
            var h = StatusChanged;
            if (h != null) h(text, percent, busy);
        }

        /// <summary>
        /// Order the list: 缺失/待修复 (Absent) first, then the other checked states, then unchecked items.
        /// Within a group keep the alphabetical order.
        /// </summary>
        private sealed class CatalogComparer : System.Collections.IComparer
        {
            /// <summary>
            /// Orders by StateRank first, then by Name in the current culture, ignoring case; for
            /// example, a missing "zlib" sorts before a present "abc".
            /// </summary>
            public int Compare(object x, object y)
            {
                var a = x as CatalogItem;
                var b = y as CatalogItem;
                // Anything that is not a CatalogItem compares as equal and keeps its place.
                if (a == null || b == null) return 0;
                int ra = StateRank(a);
                int rb = StateRank(b);
                if (ra != rb) return ra.CompareTo(rb);
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            }
        }
    }
}
