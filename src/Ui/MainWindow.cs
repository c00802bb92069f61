/*
 * Builds the main window in code: a left column with the product name, the seven navigation
 * buttons, the license badge, the rollback button and the site link, and a right area with the
 * title, the shown page and a status line. ShowPage builds a fresh page on every switch, so each
 * page reads earlier results back from ScanStore, and it moves the status-line subscription from
 * the old page to the new one. Once the window has rendered, a worker thread pings the server and
 * checks for an update; the answer is handled on the UI thread, where an accepted update is
 * downloaded into an UpdateDialog, its installer started and the application shut down (a refused
 * start is reported and the window stays). Closing the window ends the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DllFix.Core;

namespace DllFix.Ui
{
    /// <summary>主窗口：左侧导航 + 右侧页面与状态栏。</summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Navigation labels and glyphs, indexed by page number 0–6; OverviewPage and ScanStore use
        /// the same numbers.
        /// </summary>
        private static readonly string[] NavText =
        {
            Str.NavOverview, Str.NavRuntime, Str.NavDirectX, Str.NavSystemDll,
            Str.NavDownLevel, Str.NavDownload, Str.NavClean
        };
        private static readonly string[] NavGlyph =
        {
            "\uE80F", "\uE74C", "\uE7FC", "\uE8A5", "\uE896", "\uE753", "\uEDA2"
        };

        private readonly List<Button> _nav = new List<Button>();
        private readonly ContentControl _pageHost = new ContentControl();
        private readonly TextBlock _status = new TextBlock();
        private readonly TextBlock _pct = new TextBlock();
        private readonly ProgressBar _bar = new ProgressBar();
        /// <summary>The shown page's progress source; unsubscribed before the next page is built.</summary>
        private IProgressHost _current;

        public MainWindow()
        {
            Title = AppInfo.ProductName + " · " + AppInfo.ChineseName;
            Width = 1220; Height = 820; MinWidth = 980; MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Theme.PageBg;
            Content = Build();
            // The update check runs once, after the first frame is on screen.
            ContentRendered += OnFirstRendered;
            // The application runs until an explicit Shutdown, so closing this window ends it.
            Closed += (s, e) => Application.Current.Shutdown();
            ShowPage(0);
        }

        private UIElement Build()
        {
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            // ---- 左栏 ----
            DockPanel left = new DockPanel { LastChildFill = true };
            Border side = new Border
            {
                Background = Theme.Card, BorderBrush = Theme.CardLine,
                BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(16, 22, 16, 18),
                Child = left
            };
            root.Children.Add(side);

            StackPanel brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 24) };
            Border logo = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(12), Background = Theme.PrimarySoft };
            logo.Child = Glyph("\uE90F", 18, Brushes.White);
            StackPanel names = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = AppInfo.ProductName, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Theme.TextStrong });
            names.Children.Add(new TextBlock { Text = AppInfo.ChineseName, FontSize = 12, Foreground = Theme.TextBody, Margin = new Thickness(0, 2, 0, 0) });
            names.Children.Add(new TextBlock { Text = AppInfo.Tagline, FontSize = 11, Foreground = Theme.TextMuted, Margin = new Thickness(0, 2, 0, 0) });
            brand.Children.Add(logo);
            brand.Children.Add(names);
            DockPanel.SetDock(brand, Dock.Top);
            left.Children.Add(brand);

            // Bottom block: badge, rollback and site link; docked before the nav so the nav fills the rest.
            StackPanel foot = new StackPanel();
            Border badge = new Border
            {
                Background = Theme.ArchBg, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10)
            };
            StackPanel badgeText = new StackPanel();
            badgeText.Children.Add(new TextBlock { Text = License.BadgeText, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.ArchFg, TextWrapping = TextWrapping.Wrap });
            badgeText.Children.Add(new TextBlock { Text = Str.GitHubProject, FontSize = 11, Foreground = Theme.TextMuted, Margin = new Thickness(0, 3, 0, 0) });
            badge.Child = badgeText;
            foot.Children.Add(badge);

            Button rollback = SideButton("\uE7A7", Str.BtnRollback);
            rollback.ToolTip = Str.RollbackHint;
            rollback.BorderThickness = new Thickness(1);
            rollback.BorderBrush = Theme.CardLine;
            rollback.Click += delegate { RollbackDialog.Show(this); };
            foot.Children.Add(rollback);

            Button site = SideButton("\uE774", Str.VisitSite);
            site.Foreground = Theme.Primary;
            site.Margin = new Thickness(0, 6, 0, 0);
            site.Click += delegate { Process.Start(new ProcessStartInfo(AppInfo.SiteUrl) { UseShellExecute = true }); };
            foot.Children.Add(site);
            DockPanel.SetDock(foot, Dock.Bottom);
            left.Children.Add(foot);

            StackPanel nav = new StackPanel();
            for (int i = 0; i < NavText.Length; i++)
            {
                int index = i;   // captured per button
                Button b = SideButton(NavGlyph[i], NavText[i]);
                b.Margin = new Thickness(0, 0, 0, 4);
                b.Click += delegate { ShowPage(index); };
                _nav.Add(b);
                nav.Children.Add(b);
            }
            left.Children.Add(nav);

            // ---- 右侧：标题 / 页面 / 状态栏 ----
            Grid right = new Grid { Margin = new Thickness(28, 22, 28, 14) };
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition());
            right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(right, 1);
            root.Children.Add(right);

            StackPanel head = new StackPanel { Margin = new Thickness(2, 0, 0, 18) };
            head.Children.Add(new TextBlock { Text = Str.MainTitle, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Theme.TextStrong });
            head.Children.Add(new TextBlock { Text = Str.MainSubtitle, FontSize = 12.5, Foreground = Theme.TextMuted, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
            right.Children.Add(head);

            Grid.SetRow(_pageHost, 1);
            right.Children.Add(_pageHost);

            // Status line: text, a thin bar shown while busy, and the percent.
            Grid statusRow = new Grid { Margin = new Thickness(2, 12, 0, 0) };
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition());
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock dot = Glyph("\uE946", 12, Theme.Primary);
            dot.Margin = new Thickness(0, 0, 8, 0);
            statusRow.Children.Add(dot);
            _status.Text = Str.Ready;
            _status.FontSize = 12;
            _status.Foreground = Theme.TextBody;
            _status.VerticalAlignment = VerticalAlignment.Center;
            _status.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(_status, 1);
            statusRow.Children.Add(_status);
            _bar.Width = 160; _bar.Height = 6; _bar.Minimum = 0; _bar.Maximum = 100;
            _bar.Foreground = Theme.PrimarySoft;
            _bar.Background = Theme.CardLine;
            _bar.BorderThickness = new Thickness(0);
            _bar.VerticalAlignment = VerticalAlignment.Center;
            _bar.Visibility = Visibility.Collapsed;
            Grid.SetColumn(_bar, 2);
            statusRow.Children.Add(_bar);
            _pct.FontSize = 12; _pct.MinWidth = 40;
            _pct.TextAlignment = TextAlignment.Right;
            _pct.Foreground = Theme.Primary;
            _pct.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_pct, 3);
            statusRow.Children.Add(_pct);
            Grid.SetRow(statusRow, 2);
            right.Children.Add(statusRow);

            return root;
        }

        /// <summary>A flat left-aligned button with a glyph and a label; the glyph follows the button's Foreground.</summary>
        private static Button SideButton(string glyph, string text)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock g = Glyph(glyph, 14, null);
            g.Margin = new Thickness(0, 0, 12, 0);
            sp.Children.Add(g);
            sp.Children.Add(new TextBlock { Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            return new Button
            {
                Content = sp, Height = 40, Padding = new Thickness(14, 0, 10, 0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent, Foreground = Theme.TextBody,
                BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        private static TextBlock Glyph(string glyph, double size, Brush fg)
        {
            TextBlock t = new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            if (fg != null) t.Foreground = fg;
            return t;
        }

        /// <summary>Runtime catalogs, the same three calls as OverviewPage's 运行库 section.</summary>
        private static List<CatalogItem> LoadRuntimeSet()
        {
            bool x64 = Environment.Is64BitOperatingSystem;
            List<CatalogItem> l = Catalog.LoadRuntime("运行库", "VC_Scan", x64);
            l.AddRange(Catalog.LoadRuntime("运行库", "VC_DLL_Scan", x64));
            l.AddRange(Catalog.LoadRuntime("运行库", "NETWORK", x64));
            return l;
        }

        /// <summary>
        /// Builds a new page for the index (called by the nav buttons, OverviewPage.Navigate and,
        /// by reflection, Program.Shot). Results survive the rebuild through ScanStore.
        /// </summary>
        private void ShowPage(int index)
        {
            if (_current != null) _current.StatusChanged -= OnStatus;
            bool x64 = Environment.Is64BitOperatingSystem;
            UIElement page;
            switch (index)
            {
                case 1:
                    page = new ScanPage(Str.NavRuntime, NavGlyph[1], Str.DescRuntime, LoadRuntimeSet, false, 1);
                    break;
                case 2:
                    page = new ScanPage(Str.NavDirectX, NavGlyph[2], Str.DescDirectX,
                        () => Catalog.LoadRuntime("DirectX", "DirectX", x64), false, 2);
                    break;
                case 3:
                    page = new ScanPage(Str.NavSystemDll, NavGlyph[3], Str.DescSystemDll,
                        () => Catalog.LoadSystemDll(x64), false, 3);
                    break;
                case 4:
                    page = new ScanPage(Str.NavDownLevel, NavGlyph[4], Str.DescDownLevel,
                        () => Catalog.LoadRuntime("DownLevel", "downlevel", x64), false, 4);
                    break;
                case 5:
                    page = new ScanPage(Str.NavDownload, NavGlyph[5], Str.DescDownload, delegate
                    {
                        List<CatalogItem> l = Catalog.LoadSystemDll(x64);
                        l.AddRange(LoadRuntimeSet());
                        return l;
                    }, true, 5);
                    break;
                case 6:
                    page = new CleanPage();
                    break;
                default:
                    index = 0;
                    OverviewPage ov = new OverviewPage();
                    ov.Navigate += ShowPage;
                    page = ov;
                    break;
            }
            for (int i = 0; i < _nav.Count; i++)
            {
                bool on = i == index;
                _nav[i].Background = on ? Theme.PrimarySoft : Brushes.Transparent;
                _nav[i].Foreground = on ? Brushes.White : Theme.TextBody;
                _nav[i].FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            }
            OnStatus(Str.Ready, 0, false);
            _current = page as IProgressHost;
            if (_current != null) _current.StatusChanged += OnStatus;
            _pageHost.Content = page;
        }

        /// <summary>Pages raise StatusChanged on the UI thread, so the controls are set directly.</summary>
        private void OnStatus(string text, int percent, bool busy)
        {
            _status.Text = string.IsNullOrEmpty(text) ? Str.Ready : text;
            _bar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // A busy page that reports no percent (the overview passes 0) gets a moving bar.
            _bar.IsIndeterminate = busy && percent <= 0;
            _bar.Value = Math.Max(0, Math.Min(100, percent));
            _pct.Text = percent > 0 ? percent + "%" : "";
        }

        private void OnFirstRendered(object sender, EventArgs e)
        {
            ContentRendered -= OnFirstRendered;
            new Thread(delegate ()
            {
                try { ApiClient.Ping(); }
                catch (Exception ex) { Log.Error("ping failed", ex); }
                string reason;
                UpdateInfo info = UpdateService.CheckEx(AppInfo.Version, out reason);
                Dispatcher.BeginInvoke(new Action(() => OnUpdateChecked(info, reason)));
            }) { IsBackground = true }.Start();
        }

        private void OnUpdateChecked(UpdateInfo info, string reason)
        {
            if (info == null) return;
            if (!info.Trusted)
            {
                Dlg.Error(Str.UpdateRejectedTitle, Str.UpdateRejectedBody + "\n\n原因：" + reason);
                return;
            }
            if (info.Mandatory)
            {
                if (!Dlg.Confirm(Str.UpdateMandatoryTitle, Str.UpdateMandatoryBody
                    + "\n\n确定 = " + Str.UpdateNow + "\n取消 = " + Str.UpdateExit))
                {
                    Application.Current.Shutdown();
                    return;
                }
            }
            else
            {
                string text = "新版本 v" + info.Version + "（当前 v" + AppInfo.Version + "）";
                if (!string.IsNullOrEmpty(info.Notes)) text += "\n\n" + info.Notes;
                if (!Dlg.Confirm(Str.UpdateOptionalTitle, text + "\n\n是否立即更新？")) return;
            }
            StartUpdate(info);
        }

        /// <summary>Downloads on a worker thread; progress and the outcome are posted back to the UI thread.</summary>
        private void StartUpdate(UpdateInfo info)
        {
            UpdateDialog dlg = new UpdateDialog(info) { Owner = this };
            dlg.Show();
            new Thread(delegate ()
            {
                bool ok = UpdateService.Download(info, (p, got, total) =>
                    dlg.Dispatcher.BeginInvoke(new Action(() => dlg.SetProgress(p, got, total))));
                // Posted after the progress calls, so it runs once they have been applied.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (!ok)
                    {
                        dlg.Close();
                        Dlg.Error("更新失败", "更新下载或校验失败，请稍后重试。\n详情见 Logs\\ 目录。");
                        return;
                    }
                    dlg.SetStatus("下载完成，正在启动安装程序…");
                    if (!UpdateService.RunInstaller(info))
                    {
                        dlg.Close();
                        Dlg.Error("更新失败", "安装程序未能启动（文件复核未通过或启动被拒绝）。\n详情见 Logs\\ 目录。");
                        return;
                    }
                    Application.Current.Shutdown();
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
