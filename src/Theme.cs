/*
 * Holds the shared colors and fonts as static fields, filled by Load from the dark-mode and
 * large-font flags of AppSettings.Current. The static constructor runs Load once, and each later
 * call replaces every color and font field. Dpi is read once and S scales pixel sizes by it. Logo
 * loads an embedded image on first access and caches it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>Palette + reusable fonts / sizes (respecting the theme and
    /// larger-text settings) and the DPI scale. Call Load() again after a
    /// theme/size change.</summary>
    public static class Theme
    {
        // Mutable runtime palette (re-read on reload)
        public static Color Sidebar, SidebarText, SidebarActive, SidebarActiveText;
        public static Color Bg, Card, Border, Text, Muted, Primary, Success, Danger, Warning, Soft;

        public static Font Base, Bold, H1, H2, Small, Icon, IconBig;

        /// <summary>Windows display scale (1.0 = 100%, 1.5 = 150%...), never below 1.0.</summary>
        public static readonly double Dpi = ReadDpi();

        /// <summary>
        /// Divides the screen's horizontal DPI by 96, so 144 DPI gives 1.5; an exception, or a
        /// result under 1.0, falls back to 1.0.
        /// </summary>
        private static double ReadDpi()
        {
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(1.0, g.DpiX / 96.0); }
            catch { return 1.0; }
        }
        /// <summary>
        /// Rounds with Math.Round's default to-even rule: at Dpi 1.5, S(150) is 225 and S(7), 10.5,
        /// becomes 10.
        /// </summary>
        public static int S(double v) { return (int)Math.Round(v * Dpi); }

        private static Image logo;
        public static Image Logo
        {
            get
            {
                // Only a successful load is cached; if the resource is absent or fails to decode,
                // logo stays null and the next access tries again.
                if (logo != null) return logo;
                try
                {
                    using (System.IO.Stream st = typeof(Theme).Assembly.GetManifestResourceStream("logo.png"))
                        if (st != null) logo = new Bitmap(st);
                }
                catch { }
                return logo; // may be null
            }
        }

        static Theme() { Load(); }

        public static void Load()
        {
            bool dark = AppSettings.Current.DarkMode;

            Sidebar = dark ? C("#0E1013") : Color.White;
            SidebarText = dark ? C("#C9CDD4") : C("#3A3F4B");
            SidebarActive = dark ? C("#1D3B2B") : C("#E8F4EC");
            SidebarActiveText = dark ? C("#8FD8AE") : C("#0F6B3F");

            Bg = dark ? C("#121417") : C("#FBFAF7");
            Card = dark ? C("#1B1E23") : Color.White;
            Border = dark ? C("#2C3038") : C("#E7E3DA");
            Text = dark ? C("#ECEDEF") : C("#16181D");
            Muted = dark ? C("#9EA3AD") : C("#5B6170");
            Primary = C("#17834F");
            Success = C("#17834F");
            Danger = C("#D23B3B");
            Warning = C("#D98B0B");
            Soft = dark ? C("#23272E") : C("#F3F1EB");

            // Every size derives from one base of 10 or 12 points, so H1 is 18 or 20 and Small is
            // 9 or 11.
            float b = AppSettings.Current.LargeFont ? 12f : 10f;
            Base = new Font("Segoe UI", b);
            Bold = new Font("Segoe UI", b, FontStyle.Bold);
            Small = new Font("Segoe UI", b - 1f);
            H1 = new Font("Segoe UI", b + 8f, FontStyle.Bold);
            H2 = new Font("Segoe UI", b + 3f, FontStyle.Bold);
            Icon = new Font("Segoe MDL2 Assets", b + 4f);
            IconBig = new Font("Segoe MDL2 Assets", b + 18f);
        }

        private static Color C(string hex) { return ColorTranslator.FromHtml(hex); }
    }
}
