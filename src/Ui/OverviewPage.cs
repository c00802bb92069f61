/*
 * Builds a code-only WPF overview page that checks each category on a background thread and
 * mirrors the results into per-category cards and three summary totals. Build creates one Section
 * per category, and each Section carries its own controls, loader and state. The constructor then
 * refills the cards from ScanStore without touching the disk and computes the totals. A check,
 * started from a card or from the check-all button, runs RunCheck off the UI thread, stores
 * catalog results in ScanStore, and marshals every control update back through the Dispatcher.
 * Progress reaches the host through the progress strip and the StatusChanged event, and detail
 * buttons raise Navigate with the section's page index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using DllFix.Core;

namespace DllFix.Ui
{
    /// <summary>全面体检首页：运行库 / DirectX / 系统DLL / API集 / 空间。</summary>
    public class OverviewPage : UserControl, IProgressHost
    {
        /// <summary>
        /// Raised on the UI thread by Report with a status text, a percent and a busy flag.
        /// CheckAll always passes 0 as the percent.
        /// </summary>
        public event Action<string, int, bool> StatusChanged;
        /// <summary>
        /// Raised with a Section's PageIndex when its detail or cleanup button is clicked. On this
        /// page the indices are 1, 2, 3, 4 and 6.
        /// </summary>
        public event Action<int> Navigate;

        /// <summary>
        /// Per-category card: holds the controls AddSection builds and the result counts that
        /// RestoreFromStore, RunCheck and UpdateSummary read and write.
        /// </summary>
        private class Section
        {
            public string Title, Glyph, Desc;
            /// <summary>
            /// Null marks the disk-cleanup section. RunCheck then scans caches instead,
            /// RestoreFromStore skips it, and its buttons read as space check and clean.
            /// </summary>
            public Func<List<CatalogItem>> Loader;
            public Border Card;
            public TextBlock Status;
            public Button CheckBtn, GoBtn;
            public ListBox List;
            /// <summary>
            /// Busy is set at the start of RunCheck and cleared when its UI update runs. Checked
            /// decides whether UpdateSummary counts the section, and it stays false after a failed
            /// first check.
            /// </summary>
            public bool Busy, Checked, Checking;
            /// <summary>
            /// Missing counts items left in the Absent state. Total is the catalog item count, or
            /// the number of cache entries for the cleanup section.
            /// </summary>
            public int Missing, Total;
            /// <summary>
            /// Only the cleanup section sets this. It is not restored from ScanStore, so it reads 0
            /// after the page is rebuilt until that section is checked again.
            /// </summary>
            public long CleanBytes;
            /// <summary>对应左侧导航的页签索引；GoBtn 跳到这一类。</summary>
            public int PageIndex = -1;
        }

        /// <summary>
        /// Kept in the order AddSection is called in Build, which is also the order CheckAll runs
        /// the sections.
        /// </summary>
        private readonly List<Section> _sections = new List<Section>();
        private readonly Button _all = new Button();
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly TextBlock _barText = new TextBlock();
        private readonly Border _barHost = new Border();
        /// <summary>
        /// Points at the percent label created inside Build.
        /// </summary>
        private TextBlock _barPct;
        private readonly TextBlock _sumTotal = new TextBlock();
        private readonly TextBlock _sumMissing = new TextBlock();
        private readonly TextBlock _sumFree = new TextBlock();
        /// <summary>
        /// True while CheckAll's worker is running. Per-section completions read it and leave the
        /// shared progress bar visible between sections.
        /// </summary>
        private bool _busyAll;

        public OverviewPage()
        {
            // Build must run first: it fills _sections and creates each Status and List control
            // that RestoreFromStore writes to. UpdateSummary runs last so the totals include the
            // restored sections, replacing the placeholder dashes.
            Build();
            RestoreFromStore();
            UpdateSummary();
        }

        /// <summary>切回时把上次的检查结果摆回卡片，不做磁盘扫描。</summary>
        private void RestoreFromStore()
        {
            foreach (Section s in _sections)
            {
                if (s.Loader == null) continue;
                // Returns the list the last RunCheck stored under the same PageIndex. Null or
                // empty means never checked, so the card stays as built.
                List<CatalogItem> last = ScanStore.Get(s.PageIndex);
                if (last == null || last.Count == 0) continue;
                int miss = 0; int n = 0;
                List<CatalogItem> show = new List<CatalogItem>();
                // Same selection as RunCheck: every absent item is counted, but at most 40 are
                // listed. Example: 100 items with 55 absent gives the status 100 items, 55
                // missing, and a 40-row list.
                foreach (CatalogItem it in last)
                {
                    if (it.State == ItemState.Absent)
                    {
                        miss++;
                        if (show.Count < 40) show.Add(it);
                    }
                }
                // With nothing absent, the first 12 items are shown instead so the card is not
                // empty. n++ compares before incrementing, so exactly 12 are taken when at least
                // 12 exist.
                if (show.Count == 0)
                {
                    foreach (CatalogItem it in last)
                    {
                        if (n++ >= 12) break;
                        show.Add(it);
                    }
                }
                s.Checked = true;
                s.Missing = miss;
                s.Total = last.Count;
                if (miss > 0)
                {
                    s.Status.Text = string.Format("共 {0} 项，缺失 {1} 项", last.Count, miss);
                    // Red when items are missing and green when all are present; RunCheck uses the
                    // same two colors.
                    s.Status.Foreground = new SolidColorBrush(Color.FromRgb(208, 90, 90));
                }
                else
                {
                    s.Status.Text = string.Format("共 {0} 项，全部正常", last.Count);
                    s.Status.Foreground = new SolidColorBrush(Color.FromRgb(30, 154, 90));
                }
                s.List.ItemsSource = show;
                s.List.Visibility = Visibility.Visible;
                // The list is built collapsed with Height 0. A fixed 150 lets longer results
                // scroll inside the card.
                s.List.Height = 150;
            }
        }

        private void Report(string text, int percent, bool busy)
        {
            // Called from worker threads, so it re-posts itself to the UI thread and handlers may
            // touch controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Report(text, percent, busy)));
                return;
            }
            // Copied to a local so a handler removed between the null check and the call cannot
            // cause a null invocation.
            Action<string, int, bool> h = StatusChanged;
            if (h != null) h(text, percent, busy);
        }

        private void Build()
        {
            // Rows: header, summary cards, progress strip, then the scrolling sections taking the
            // remaining height.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 头部
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel lpHead = new StackPanel { Orientation = Orientation.Horizontal };
            Border glyph = new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(12),
                Background = Theme.PrimarySoft
            };
            TextBlock gi = new TextBlock
            {
                Text = "\uE80F", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 19,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            glyph.Child = gi;
            StackPanel txt = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            TextBlock tit = new TextBlock
            {
                Text = "全面体检", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextStrong
            };
            TextBlock desc = new TextBlock
            {
                Text = "按分类检查：点哪一类的「检查」就只扫这一类，避免一进页面就全量扫描。",
                FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0),
                Foreground = Theme.TextMuted
            };
            txt.Children.Add(tit);
            txt.Children.Add(desc);
            lpHead.Children.Add(glyph);
            lpHead.Children.Add(txt);
            head.Children.Add(lpHead);

            // The only primary-styled button. CheckAll ignores further clicks while a run is
            // active.
            StyleBtn(_all, "全部检查", true);
            _all.Height = 36;
            _all.Margin = new Thickness(0, 0, 2, 0);
            _all.Click += delegate { CheckAll(); };
            Grid.SetColumn(_all, 1);
            head.Children.Add(_all);
            head.Margin = new Thickness(0, 0, 0, 12);
            root.Children.Add(head);

            // 导语“体检”保持独立行，汇总卡片横排，避免右侧挤压
            StackPanel statsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // StatCard writes its initial text into these shared TextBlocks, which UpdateSummary
            // later overwrites.
            statsRow.Children.Add(StatCard("已检查项", _sumTotal, Color.FromRgb(31, 111, 224)));
            statsRow.Children.Add(StatCard("缺失合计", _sumMissing, Color.FromRgb(208, 90, 90)));
            statsRow.Children.Add(StatCard("可清理空间", _sumFree, Color.FromRgb(30, 154, 90)));
            Grid.SetRow(statsRow, 1);
            root.Children.Add(statsRow);

            // 进度（默认隐藏）
            _barHost.Background = new SolidColorBrush(Color.FromRgb(247, 250, 255));
            _barHost.BorderBrush = new SolidColorBrush(Color.FromRgb(231, 239, 251));
            _barHost.BorderThickness = new Thickness(1);
            _barHost.CornerRadius = new CornerRadius(12);
            _barHost.Padding = new Thickness(14, 10, 14, 10);
            _barHost.Margin = new Thickness(0, 0, 0, 12);
            // Collapsed until SetProgress shows it.
            _barHost.Visibility = Visibility.Collapsed;
            Grid barGrid = new Grid();
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _barText.Text = "准备检查…";
            _barText.FontSize = 12;
            _barText.Foreground = Theme.TextBody;
            _barText.VerticalAlignment = VerticalAlignment.Center;
            _barText.Margin = new Thickness(0, 0, 12, 0);
            barGrid.Children.Add(_barText);
            _bar.Height = 8;
            // The 0 to 100 range matches the percent SetProgress receives.
            _bar.Minimum = 0; _bar.Maximum = 100; _bar.Value = 0;
            _bar.Foreground = Theme.PrimarySoft;
            _bar.Background = new SolidColorBrush(Color.FromRgb(230, 236, 246));
            _bar.BorderThickness = new Thickness(0);
            _bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_bar, 1);
            barGrid.Children.Add(_bar);
            TextBlock pct = new TextBlock();
            pct.Name = "pct";
            pct.Text = "0%";
            pct.FontSize = 12;
            pct.Foreground = Theme.Primary;
            pct.VerticalAlignment = VerticalAlignment.Center;
            pct.Margin = new Thickness(12, 0, 0, 0);
            _barPct = pct;
            Grid.SetColumn(pct, 2);
            barGrid.Children.Add(pct);
            _barHost.Child = barGrid;
            Grid.SetRow(_barHost, 2);
            root.Children.Add(_barHost);

            // The ScrollBar style in Resources applies implicitly to every scroll bar inside this
            // viewer. Horizontal scrolling is disabled, so cards are measured to the viewport
            // width.
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Resources = { { typeof(ScrollBar), ScrollBarStyle() } }
            };
            StackPanel sections = new StackPanel();
            scroll.Content = sections;
            // The number before each loader is the PageIndex used both for navigation and as the
            // ScanStore key. Loaders run later on the worker thread inside RunCheck, with file
            // system redirection disabled.
            AddSection(sections, "运行库", "\uE74C",
                "Microsoft Visual C++ 2005–2022 与 .NET 运行库", 1,
                delegate
                {
                    // Three catalog groups are merged into the first returned list; all three
                    // calls take the OS bitness flag.
                    List<CatalogItem> l = Catalog.LoadRuntime("运行库", "VC_Scan", Environment.Is64BitOperatingSystem);
                    l.AddRange(Catalog.LoadRuntime("运行库", "VC_DLL_Scan", Environment.Is64BitOperatingSystem));
                    l.AddRange(Catalog.LoadRuntime("运行库", "NETWORK", Environment.Is64BitOperatingSystem));
                    return l;
                });
            AddSection(sections, "DirectX", "\uE7FC", "DirectX 组件与 d3dcompiler 系列", 2,
                delegate { return Catalog.LoadRuntime("DirectX", "DirectX", Environment.Is64BitOperatingSystem); });
            AddSection(sections, "系统 DLL", "\uE8A5", "System32 下常见系统组件完整性", 3,
                delegate { return Catalog.LoadSystemDll(Environment.Is64BitOperatingSystem); });
            AddSection(sections, "系统 API", "\uE896", "DownLevel API 集（api-ms-win-*）", 4,
                delegate { return Catalog.LoadRuntime("DownLevel", "downlevel", Environment.Is64BitOperatingSystem); });
            // A null loader makes this the cache-space section.
            AddSection(sections, "C 盘清理", "\uEDA2", "临时文件、更新缓存、日志、回收站等可释放空间", 6, null);
            Grid.SetRow(scroll, 3);
            root.Children.Add(scroll);

            Content = root;
        }

        /// <summary>
        /// Styles the caller's TextBlock in place and sets a dash, so the field stays the same
        /// object UpdateSummary writes to.
        /// </summary>
        private Border StatCard(string title, TextBlock value, Color accent)
        {
            Border b = new Border
            {
                Width = 194, Height = 78,
                Margin = new Thickness(0, 0, 12, 0),
                Background = Theme.Card, CornerRadius = new CornerRadius(18),
                BorderBrush = Theme.CardLine, BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 12, 18, 12)
            };
            StackPanel sp = new StackPanel();
            TextBlock t = new TextBlock { Text = title, FontSize = 12, Foreground = Theme.TextMuted };
            value.Text = "—";
            value.FontSize = 19;
            value.FontWeight = FontWeights.SemiBold;
            value.Foreground = new SolidColorBrush(accent);
            value.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(t);
            sp.Children.Add(value);
            b.Child = sp;
            return b;
        }

        /// <summary>
        /// Builds one card and registers its Section. The click handlers close over s, so each card
        /// acts only on its own Section.
        /// </summary>
        private void AddSection(StackPanel host, string title, string glyph, string desc,
            int pageIndex, Func<List<CatalogItem>> loader)
        {
            Section s = new Section
            {
                Title = title, Glyph = glyph, Desc = desc, Loader = loader, PageIndex = pageIndex
            };
            Border card = new Border
            {
                Background = Theme.Card,
                CornerRadius = new CornerRadius(18),
                BorderBrush = Theme.CardLine,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 12)
            };
            s.Card = card;

            StackPanel lp = new StackPanel();
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Border gl = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromRgb(234, 242, 255))
            };
            TextBlock gi = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15,
                Foreground = Theme.Primary, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            gl.Child = gi;
            head.Children.Add(gl);
            StackPanel ht = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            TextBlock tt = new TextBlock
            {
                Text = title, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextStrong
            };
            TextBlock td = new TextBlock
            {
                Text = desc, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Foreground = Theme.TextMuted
            };
            ht.Children.Add(tt);
            ht.Children.Add(td);
            Grid.SetColumn(ht, 1);
            head.Children.Add(ht);

            StackPanel right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            s.Status = new TextBlock
            {
                Text = "未检查", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0), Foreground = Theme.TextMuted
            };
            s.CheckBtn = new Button();
            // The button labels switch on whether a loader exists, matching the two branches in
            // RunCheck.
            StyleBtn(s.CheckBtn, loader == null ? "检查空间" : "检查", false);
            s.CheckBtn.Height = 32; s.CheckBtn.MinWidth = 84;
            s.CheckBtn.Click += delegate { CheckSection(s); };
            s.GoBtn = new Button();
            StyleBtn(s.GoBtn, loader == null ? "去清理" : "详情", false);
            s.GoBtn.Height = 32; s.GoBtn.MinWidth = 72;
            s.GoBtn.Margin = new Thickness(8, 0, 0, 0);
            // Navigation needs no check result; it only passes this section's PageIndex.
            s.GoBtn.Click += delegate
            {
                Action<int> h = Navigate;
                if (h != null) h(s.PageIndex);
            };
            right.Children.Add(s.Status);
            right.Children.Add(s.CheckBtn);
            right.Children.Add(s.GoBtn);
            Grid.SetColumn(right, 2);
            head.Children.Add(right);

            lp.Children.Add(head);
            // Stays collapsed with zero height until a check or a restore sets ItemsSource and
            // height.
            s.List = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                Margin = new Thickness(0, 10, 0, 0),
                Height = 0,
                Visibility = Visibility.Collapsed,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = RowTemplate(),
                ItemContainerStyle = RowStyle(),
                Resources = { { typeof(ScrollBar), ScrollBarStyle() } }
            };
            // Recycling virtualization means only visible rows get containers, which are reused
            // while scrolling; scrolling moves by pixels rather than whole items.
            VirtualizingPanel.SetIsVirtualizing(s.List, true);
            VirtualizingPanel.SetVirtualizationMode(s.List, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(s.List, ScrollUnit.Pixel);
            lp.Children.Add(s.List);

            card.Child = lp;
            host.Children.Add(card);
            _sections.Add(s);
        }

        /// <summary>
        /// Primary buttons are filled and borderless. The others are white with a primary-colored
        /// border and text.
        /// </summary>
        private void StyleBtn(Button b, string text, bool primary)
        {
            b.Content = text;
            b.Padding = new Thickness(14, 0, 14, 0);
            b.FontSize = 12.5;
            b.FontWeight = FontWeights.SemiBold;
            b.Cursor = System.Windows.Input.Cursors.Hand;
            b.BorderThickness = new Thickness(primary ? 0 : 1);
            b.BorderBrush = Theme.Primary;
            b.Foreground = primary ? Brushes.White : Theme.Primary;
            b.Background = primary ? Theme.PrimarySoft : Brushes.White;
        }

        private DataTemplate RowTemplate()
        {
            // Binds Name, Arch and StateText on each row item. The cleanup section binds CleanItem
            // entries, and any property an item lacks renders as an empty column.
            string xaml = @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
  <Grid Height='34' Background='Transparent'>
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width='*'/><ColumnDefinition Width='80'/><ColumnDefinition Width='90'/>
    </Grid.ColumnDefinitions>
    <TextBlock Text='{Binding Name}' FontSize='12.5' Foreground='#22344F' VerticalAlignment='Center'
               TextTrimming='CharacterEllipsis'/>
    <TextBlock Grid.Column='1' Text='{Binding Arch}' FontSize='11.5' Foreground='#8B9BB0'
               VerticalAlignment='Center'/>
    <TextBlock Grid.Column='2' Text='{Binding StateText}' FontSize='11.5' VerticalAlignment='Center'/>
  </Grid>
</DataTemplate>";
            // A fresh template is parsed for every card.
            return (DataTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        private Style RowStyle()
        {
            Style s = new Style(typeof(ListBoxItem));
            s.Setters.Add(new Setter(ListBoxItem.PaddingProperty, new Thickness(0)));
            s.Setters.Add(new Setter(ListBoxItem.MarginProperty, new Thickness(0)));
            s.Setters.Add(new Setter(ListBoxItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            s.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, Brushes.White));
            return s;
        }

        private Style ScrollBarStyle()
        {
            // An 8-pixel bar with only a rounded thumb on a track and no arrow buttons.
            // IsDirectionReversed keeps the vertical minimum at the top.
            string xaml = @"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ScrollBar'><Setter Property='Width' Value='8'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'><Grid Background='Transparent'><Track IsDirectionReversed='true'><Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'><Border CornerRadius='4' Background='#C9D6E8' Margin='1,0'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Grid></ControlTemplate></Setter.Value></Setter></Style>";
            return (Style)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        private void UpdateSummary()
        {
            // Can be reached from worker-side code, so it re-posts to the UI thread before reading
            // section fields and writing labels.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateSummary));
                return;
            }
            int total = 0, miss = 0;
            long free = 0;
            foreach (Section s in _sections)
            {
                // Unchecked sections add nothing. With none checked, all three cards show 0.
                if (!s.Checked) continue;
                total += s.Total;
                miss += s.Missing;
                free += s.CleanBytes;
            }
            _sumTotal.Text = total + " 项";
            _sumMissing.Text = miss + " 项";
            // FormatSize turns the byte total into the displayed size text.
            _sumFree.Text = CleanEngine.FormatSize(free);
        }

        private void SetProgress(bool visible, int percent, string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetProgress(visible, percent, text)));
                return;
            }
            _barHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible) return;
            // A negative percent, as CheckSection passes, switches the bar to indeterminate with
            // an ellipsis label. Null text keeps the previous caption.
            if (percent < 0) _bar.IsIndeterminate = true;
            else { _bar.IsIndeterminate = false; _bar.Value = percent; }
            if (_barPct != null) _barPct.Text = percent < 0 ? "…" : percent + "%";
            if (text != null) _barText.Text = text;
        }

        private void CheckAll()
        {
            // Reached only from the button click on the UI thread, so the flag is read and set on
            // one thread.
            if (_busyAll) return;
            _busyAll = true;
            _all.IsEnabled = false;
            // Snapshot of the section list for the worker thread.
            List<Section> sections = new List<Section>(_sections);
            new System.Threading.Thread(delegate ()
            {
                for (int i = 0; i < sections.Count; i++)
                {
                    Section s = sections[i];
                    Report(string.Format("正在检查 {0}/{1}：{2}", i + 1, sections.Count, s.Title), 0, true);
                    // The percent is the share of sections finished. With five sections, the third
                    // shows 40 before its check and 60 after.
                    SetProgress(true, (int)(i * 100.0 / sections.Count),
                        string.Format("正在检查：{0}（{1}/{2}）", s.Title, i + 1, sections.Count));
                    // Called directly on this thread, so sections run one after another rather
                    // than in parallel.
                    RunCheck(s);
                    SetProgress(true, (int)((i + 1) * 100.0 / sections.Count),
                        string.Format("已完成：{0}（{1}/{2}）", s.Title, i + 1, sections.Count));
                }
                // Posted after every section's own completion callback at the same priority, so
                // those callbacks still see _busyAll true and leave the bar up. This callback then
                // resets the flag, refreshes totals and shows 100.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    _busyAll = false;
                    _all.IsEnabled = true;
                    UpdateSummary();
                    SetProgress(true, 100, "全部检查完成");
                    Report("全部检查完成", 0, false);
                    Dlg.Info("检查完成", "缺失合计与可清理空间见上方汇总卡。");
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Single-card check. The bar is indeterminate because one category reports no intermediate
        /// percent.
        /// </summary>
        private void CheckSection(Section s)
        {
            // Returns while this section is marked busy by RunCheck.
            if (s.Busy) return;
            SetProgress(true, -1, "正在检查：" + s.Title);
            new System.Threading.Thread(delegate () { RunCheck(s); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on a worker thread. The scan and the counts are computed here, while every control
        /// change is posted through the Dispatcher.
        /// </summary>
        private void RunCheck(Section s)
        {
            // Claimed under a lock, so a second click or check-all never scans a section twice at
            // once.
            lock (s) { if (s.Busy) return; s.Busy = true; }
            // Posted rather than waited on, so the scan can start before the card shows its
            // checking state.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                s.Checking = true;
                s.Status.Text = "检查中…";
                s.Status.Foreground = Theme.Primary;
                s.CheckBtn.IsEnabled = false;
            }));
            try
            {
                // C 盘清理：统计可释放空间
                if (s.Loader == null)
                {
                    // Cleanup branch: sums Bytes over all cache entries, so entries of 300 and 700
                    // bytes give 1000. Total is the entry count and Missing stays 0, so this
                    // section adds to checked items but never to missing. A stop request left by
                    // the clean page is cleared first, as its own scans do.
                    CleanEngine.CancelRequested = false;
                    List<CleanItem> caches = CleanEngine.ScanCaches(null, null);
                    long bytes = 0;
                    foreach (CleanItem it in caches) bytes += it.Bytes;
                    s.CleanBytes = bytes;
                    s.Missing = 0;
                    s.Total = caches.Count;
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        s.Checked = true;
                        s.Status.Text = "可释放 " + CleanEngine.FormatSize(bytes);
                        s.Status.Foreground = new SolidColorBrush(Color.FromRgb(30, 154, 90));
                        s.List.ItemsSource = caches;
                        s.List.Visibility = Visibility.Visible;
                        s.List.Height = 150;
                        s.CheckBtn.IsEnabled = true;
                        s.Busy = false;
                        UpdateSummary();
                        if (!_busyAll) SetProgress(false, 0, null);
                    }));
                    // Returning from inside try skips the catalog path below.
                    return;
                }

                // Disable reports whether redirection was turned off, and it is re-enabled only in
                // that case. The finally restores it even when the loader or Scan throws.
                bool wow = Wow64.Disable();
                List<CatalogItem> items;
                // Both the loader and Scan run with redirection off. The States read below are
                // those Scan leaves on the items.
                try { items = s.Loader(); Scanner.Scan(items, null); }
                finally { if (wow) Wow64.Enable(); }

                int miss = 0;
                List<CatalogItem> show = new List<CatalogItem>();
                foreach (CatalogItem it in items)
                {
                    if (it.State == ItemState.Absent)
                    {
                        miss++;
                        if (show.Count < 40) show.Add(it);
                    }
                }
                if (show.Count == 0)
                {
                    int n = 0;
                    foreach (CatalogItem it in items)
                    {
                        if (n++ >= 12) break;
                        show.Add(it);
                    }
                }
                int total = items.Count;
                // Stores the full list, not only the shown rows, so RestoreFromStore can recount
                // it later.
                ScanStore.Put(s.PageIndex, items);

                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Counts are applied on the UI thread together with the labels, so
                    // UpdateSummary reads them after they are set.
                    s.Checked = true;
                    s.Missing = miss;
                    s.Total = total;
                    if (miss > 0)
                    {
                        s.Status.Text = string.Format("共 {0} 项，缺失 {1} 项", total, miss);
                        s.Status.Foreground = new SolidColorBrush(Color.FromRgb(208, 90, 90));
                    }
                    else
                    {
                        s.Status.Text = string.Format("共 {0} 项，全部正常", total);
                        s.Status.Foreground = new SolidColorBrush(Color.FromRgb(30, 154, 90));
                    }
                    s.List.ItemsSource = show;
                    s.List.Visibility = Visibility.Visible;
                    s.List.Height = 150;
                    s.CheckBtn.IsEnabled = true;
                    s.Busy = false;
                    UpdateSummary();
                    // During CheckAll the bar stays up; only a single-card check hides it here.
                    if (!_busyAll) SetProgress(false, 0, null);
                }));
            }
            catch (Exception ex)
            {
                // Any loader, scan or store failure lands here. Checked, Missing and Total keep
                // their previous values, and the bar is hidden unless CheckAll is running.
                Log.Error("overview check failed: " + s.Title, ex);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    s.Status.Text = "检查失败";
                    s.Status.Foreground = new SolidColorBrush(Color.FromRgb(208, 90, 90));
                    s.CheckBtn.IsEnabled = true;
                    s.Busy = false;
                    if (!_busyAll) SetProgress(false, 0, null);
                }));
            }
        }
    }
}
