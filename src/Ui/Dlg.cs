/*
 * Message boxes for the whole program: information, error, and an OK/Cancel question that answers
 * true for OK. A box is owned by the main window when there is one on this thread.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace DllFix.Ui
{
    public static class Dlg
    {
        // Program.Main calls Info; kept out of line so Mono compiling Main loads no WPF type.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string title, string text) { Show(title, text, MessageBoxButton.OK, MessageBoxImage.Information); }

        public static void Error(string title, string text) { Show(title, text, MessageBoxButton.OK, MessageBoxImage.Error); }

        public static bool Confirm(string title, string text)
        {
            return Show(title, text, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        static MessageBoxResult Show(string title, string text, MessageBoxButton buttons, MessageBoxImage icon)
        {
            // Before the application exists (a second launch) or off its thread there is no owner.
            Application app = Application.Current;
            Window owner = app != null && app.Dispatcher.CheckAccess() ? app.MainWindow : null;
            return owner != null ? MessageBox.Show(owner, text, title, buttons, icon) : MessageBox.Show(text, title, buttons, icon);
        }
    }
}
