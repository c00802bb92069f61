/*
 * Builds the blue-and-white brushes once in a static constructor and freezes them, so the shared
 * instances cannot be changed by whoever uses them. Grad makes the diagonal two-stop gradients
 * used for the page background and the softer primary accent.
 */
using System.Windows;
using System.Windows.Media;

namespace DllFix.Ui
{
    // 原生壳配色：蓝白。
    internal static class Theme
    {
        public static readonly Brush PageBg;
        public static readonly Brush Card;
        public static readonly Brush CardLine;
        public static readonly Brush Primary;
        public static readonly Brush PrimarySoft;
        public static readonly Brush TextStrong;
        public static readonly Brush TextBody;
        public static readonly Brush TextMuted;
        public static readonly Brush Ok;
        public static readonly Brush OkBg;
        public static readonly Brush Warn;
        public static readonly Brush WarnBg;
        public static readonly Brush ArchBg;
        public static readonly Brush ArchFg;

        /// <summary>
        /// The static constructor runs before any Theme field is first read, so every brush is
        /// ready and frozen by then.
        /// </summary>
        static Theme()
        {
            PageBg      = Grad(Color.FromRgb(243, 247, 254), Color.FromRgb(233, 241, 252));
            // Brushes.White is a shared system brush that is already frozen, which is why it is
            // left out of the Freeze calls below.
            Card        = Brushes.White;
            CardLine    = new SolidColorBrush(Color.FromRgb(226, 234, 247));
            Primary     = new SolidColorBrush(Color.FromRgb(31, 111, 224));
            PrimarySoft = Grad(Color.FromRgb(59, 138, 247), Color.FromRgb(27, 98, 214));
            TextStrong  = new SolidColorBrush(Color.FromRgb(16, 34, 58));
            TextBody    = new SolidColorBrush(Color.FromRgb(51, 70, 92));
            TextMuted   = new SolidColorBrush(Color.FromRgb(110, 128, 152));
            Ok          = new SolidColorBrush(Color.FromRgb(24, 150, 82));
            OkBg        = new SolidColorBrush(Color.FromRgb(233, 248, 240));
            Warn        = new SolidColorBrush(Color.FromRgb(209, 59, 59));
            WarnBg      = new SolidColorBrush(Color.FromRgb(253, 236, 236));
            ArchBg      = new SolidColorBrush(Color.FromRgb(236, 243, 255));
            ArchFg      = new SolidColorBrush(Color.FromRgb(42, 108, 216));

            // Frozen brushes are read-only, and WPF lets them be used from threads other than the
            // one that created them.
            Freeze(PageBg); Freeze(CardLine); Freeze(Primary); Freeze(PrimarySoft);
            Freeze(TextStrong); Freeze(TextBody); Freeze(TextMuted);
            Freeze(Ok); Freeze(OkBg); Freeze(Warn); Freeze(WarnBg);
            Freeze(ArchBg); Freeze(ArchFg);
        }

        private static void Freeze(Brush b)
        {
            // Null or non-freezable brushes are skipped. Any exception is swallowed so theme setup
            // cannot fail, and a brush that did not freeze simply stays mutable.
            try { if (b != null && b.CanFreeze) b.Freeze(); } catch { }
        }

        public static Brush Grad(Color a, Color b)
        {
            // With relative coordinates (0,0) to (1,1), the colour runs from the top-left corner
            // to the bottom-right. Brushes returned from here are not frozen, so callers outside
            // the constructor get mutable ones.
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
                GradientStops = { new GradientStop(a, 0), new GradientStop(b, 1) }
            };
        }
    }
}
