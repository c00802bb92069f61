/*
 * Opens a modal window that lists the backups found by BackupStore.Scan and overwrites a chosen
 * target with its backup through BackupStore.Restore. Before it builds any UI it stops with a
 * message if there are no entries or the process is not elevated, so the window appears only when
 * a restore can actually run. Restore returns null on success. The window then closes and Show is
 * called again, so the list is rebuilt from a fresh scan. Any other returned string is shown as
 * the failure reason.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DllFix.Core;

namespace DllFix.Ui
{
    // 「还原被替换的文件」：列出所有 .rebuild.bak 备份，一键回滚系统原版文件。
    public static class RollbackDialog
    {
        public static void Show(Window owner)
        {
            // The scan runs before the elevation check, so a non-admin user is still told when
            // there is nothing to restore at all.
            var entries = BackupStore.Scan();
            if (entries.Count == 0)
            {
                Dlg.Info("没有可还原的备份", "本机没有找到 .rebuild.bak 备份文件。\n\n覆盖系统文件时会自动留档，路径写进 Logs\\rebuild-backups.json。");
                return;
            }
            if (!SystemProbe.IsElevated)
            {
                Dlg.Error("需要管理员权限", "还原系统目录文件需要以管理员身份运行本程序。");
                return;
            }

            var w = new Window
            {
                Title = "还原被替换的系统文件",
                Width = 760, Height = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(243, 247, 254))
            };
            if (owner != null) w.Owner = owner;

            // Three rows: the hint and the button bar size to their content, and the list takes
            // the remaining height.
            var panel = new Grid { Margin = new Thickness(16) };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition());
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var hint = new TextBlock
            {
                Text = $"以下 {entries.Count} 个文件曾被本工具替换，原始版本仍保留在 .rebuild.bak 中。\n选择条目后点「还原」，文件会回到原版本。",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 70, 92)),
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(hint);

            var lb = new ListBox
            {
                ItemsSource = entries,
                BorderThickness = new Thickness(1),
                Background = Brushes.White
            };
            // The row template is parsed from XAML at runtime. The presentation namespace is
            // required, or XamlReader cannot resolve the elements. It binds Target, SizeText and
            // TimeText on each entry into a stretching path column with ellipsis trimming, plus
            // fixed 110 and 140 wide columns.
            lb.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "  <Grid Height='44'>" +
                "    <Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='110'/><ColumnDefinition Width='140'/></Grid.ColumnDefinitions>" +
                "    <TextBlock Text='{Binding Target}' FontSize='12' Foreground='#22344F' VerticalAlignment='Center' TextTrimming='CharacterEllipsis'/>" +
                "    <TextBlock Grid.Column='1' Text='{Binding SizeText}' FontSize='12' Foreground='#8B9BB0' VerticalAlignment='Center'/>" +
                "    <TextBlock Grid.Column='2' Text='{Binding TimeText}' FontSize='12' Foreground='#8B9BB0' VerticalAlignment='Center'/>" +
                "  </Grid></DataTemplate>");
            Grid.SetRow(lb, 1);
            panel.Children.Add(lb);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var btnRestore = new Button { Content = "还原选中", Width = 108, Height = 34, Margin = new Thickness(0, 0, 8, 0) };
            var btnClose = new Button { Content = "关闭", Width = 88, Height = 34 };
            btnClose.Click += delegate { w.Close(); };
            btnRestore.Click += delegate
            {
                // The `as` cast yields null when nothing is selected, which triggers the prompt
                // below.
                var entry = lb.SelectedItem as BackupEntry;
                if (entry == null) { Dlg.Info("提示", "请先在上方列表里选择一个条目。"); return; }
                // Declining the confirmation returns before any file is touched.
                if (!Dlg.Confirm("确认还原", "将用备份覆盖：\n" + entry.Target + "\n\n继续？")) return;
                string err = BackupStore.Restore(entry);
                if (err == null)
                {
                    Dlg.Info("还原完成", "已还原：\n" + entry.Target);
                    w.Close();
                    // Reopening runs a new scan. If the last backup was just restored, the user
                    // gets the "nothing to restore" message instead of an empty list.
                    Show(owner); // 刷新列表
                }
                else Dlg.Error("还原失败", err);
            };
            actions.Children.Add(btnRestore);
            actions.Children.Add(btnClose);
            Grid.SetRow(actions, 2);
            panel.Children.Add(actions);
            w.Content = panel;
            // ShowDialog blocks the caller until this window closes.
            w.ShowDialog();
        }
    }
}
