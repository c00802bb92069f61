/*
 * Builds a fixed-size update window in code and lets the caller push download progress and status
 * text into it. The constructor assembles the visual tree once and keeps four controls in fields.
 * SetProgress and SetStatus only rewrite those controls, so they must run after construction and
 * on the window's UI thread. Both methods write the bar and the percentage, so whichever runs last
 * decides what is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using DllFix.Core;

namespace DllFix.Ui
{
    /// <summary>应用内更新弹窗：下载更新 / 进度 / 完成后自动弹出安装程序。</summary>
    public class UpdateDialog : Window
    {
        /// <summary>
        /// These are fields so the update methods can reach them after the constructor places them
        /// in the tree.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly TextBlock _pct = new TextBlock();
        private readonly TextBlock _detail = new TextBlock();
        private readonly TextBlock _status = new TextBlock();

        public UpdateDialog(UpdateInfo info)
        {
            Title = "正在更新 DllSmith";
            Width = 520; Height = 236; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no window style, a zero caption and a zero resize border in the chrome below,
            // the window shows no title bar, system buttons or resize edges.
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = false;
            Background = new SolidColorBrush(Color.FromRgb(243, 247, 254));
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
                GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false
            });
            // Kept off the taskbar and above other windows, so it stays visible during the
            // download.
            ShowInTaskbar = false;
            Topmost = true;

            var root = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(18),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 234, 247)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(28, 24, 28, 22)
            };

            var stack = new StackPanel();

            // ---- 顶部图标 + 标题 ----
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            // An angle of 90 degrees runs the gradient vertically, from the lighter blue at the
            // top to the darker blue at the bottom.
            var icon = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(11),
                Background = new LinearGradientBrush(Color.FromRgb(66, 142, 248), Color.FromRgb(24, 92, 208), 90)
            };
            icon.Child = new TextBlock
            {
                Text = "DS", Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            var titles = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The version is concatenated as it is after the "v", so a null version leaves only
            // the "v".
            titles.Children.Add(new TextBlock
            {
                Text = "正在下载更新 v" + info.Version, FontSize = 15.5, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(18, 35, 61))
            });
            titles.Children.Add(new TextBlock
            {
                Text = "请不要关闭窗口，下载完成后会自动启动安装程序", FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(122, 140, 164))
            });
            head.Children.Add(icon);
            head.Children.Add(titles);
            stack.Children.Add(head);

            // ---- 进度条 ----
            _bar.Height = 9; _bar.Minimum = 0; _bar.Maximum = 100; _bar.Value = 0;
            _bar.Margin = new Thickness(0, 22, 0, 0);
            _bar.Foreground = new LinearGradientBrush(Color.FromRgb(90, 160, 250), Color.FromRgb(31, 111, 224), 0);
            _bar.Background = new SolidColorBrush(Color.FromRgb(233, 239, 249));
            _bar.BorderThickness = new Thickness(0);
            stack.Children.Add(_bar);

            var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // The second column sizes to fit the percentage text, and the first column takes the
            // remaining width for the byte counts.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _detail.Text = "正在连接…"; _detail.FontSize = 11.5;
            _detail.Foreground = new SolidColorBrush(Color.FromRgb(138, 155, 178));
            _detail.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(_detail);
            _pct.Text = "0%"; _pct.FontSize = 13; _pct.FontWeight = FontWeights.SemiBold;
            _pct.Foreground = new SolidColorBrush(Color.FromRgb(31, 111, 224));
            Grid.SetColumn(_pct, 1);
            row.Children.Add(_pct);
            stack.Children.Add(row);

            // ---- 状态文字 ----
            _status.Text = ""; _status.FontSize = 11.5;
            _status.Margin = new Thickness(0, 14, 0, 0);
            _status.Foreground = new SolidColorBrush(Color.FromRgb(154, 169, 188));
            stack.Children.Add(_status);

            root.Child = stack;
            Content = root;
        }

        /// <summary>
        /// Clamps percent into the bar's 0–100 range before it is shown, so 130 shows as 100% and
        /// -5 shows as 0%.
        /// </summary>
        public void SetProgress(int percent, long got, long total)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            _bar.Value = percent;
            _pct.Text = percent + "%";
            // Sizes are divided by 1048576 and shown with one decimal, so 5242880 of 10485760
            // reads "5.0 MB / 10.0 MB". With no known total, only the received amount is shown.
            // With neither a total nor any received bytes, the earlier detail text stays.
            if (total > 0)
                _detail.Text = string.Format("{0:0.0} MB / {1:0.0} MB", got / 1048576.0, total / 1048576.0);
            else if (got > 0)
                _detail.Text = string.Format("{0:0.0} MB", got / 1048576.0);
        }

        /// <summary>
        /// When the text contains the installer phrase (ordinal match), the bar is forced to full
        /// whatever percent was last reported. A null text skips that check, and a later
        /// SetProgress call can lower the bar again.
        /// </summary>
        public void SetStatus(string text)
        {
            _status.Text = text;
            if (text != null && text.IndexOf("安装程序", System.StringComparison.Ordinal) >= 0)
            {
                _bar.Value = 100;
                _pct.Text = "100%";
            }
        }
    }
}
