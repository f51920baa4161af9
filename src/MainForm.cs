/*
 * Shows the main window: a sidebar of navigation buttons beside a host panel that displays one
 * page at a time. Register stores a page factory under a key and builds that key's button.
 * BuildSidebar lays out those buttons with a logo header and a bottom note. Navigate creates each
 * page on its first visit, caches it, restyles the buttons and swaps the page into the host.
 * Rebuild reloads the theme, disposes the cached pages and re-registers the same keys so they are
 * recreated with the new settings, while the static Splash form covers startup until the Shown
 * handler reveals the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa {
  /// <summary>
  /// The Ctrl+digit shortcuts, SpeedCheck and Rebuild's title and glyph arrays all read
  /// factories.Keys in the order the constructor registered them.
  /// </summary>
  public class MainForm : Form {
    private readonly Panel host;
    private readonly Panel sidebar;
    /// <summary>
    /// Buttons in registration order; BuildSidebar adds them to the sidebar in reverse.
    /// </summary>
    private readonly List<Button> nav = new List<Button>();
    private readonly Dictionary<string, Func<Page>> factories = new Dictionary<string, Func<Page>>();
    /// <summary>
    /// Page cache filled lazily by Navigate and emptied only by Rebuild, so a page keeps its state
    /// between visits.
    /// </summary>
    private readonly Dictionary<string, Page> pages = new Dictionary<string, Page>();
    /// <summary>
    /// Stays null until the first Navigate; Rebuild and SpeedCheck use it to return to the page
    /// that was open.
    /// </summary>
    private string currentKey;

    public MainForm() {
      Text = "GigaSpare";
      Opacity = 0;          // revealed only after the window is fully laid out
      RightToLeft = L.RtlYes;
      Font = Theme.Base;
      BackColor = Theme.Bg;
      MinimumSize = new Size(Theme.S(1050), Theme.S(680));
      Size = new Size(Theme.S(1280), Theme.S(820));
      StartPosition = FormStartPosition.CenterScreen;
      KeyPreview = true;
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      host = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
      // The sidebar is wider when the large-font setting is on, for example 250 instead of 215
      // before scaling.
      sidebar = new Panel { Dock = L.Start, Width = Theme.S(AppSettings.Current.LargeFont ? 250 : 215), BackColor = Theme.Sidebar };
      Controls.Add(host);
      Controls.Add(sidebar);   // Right in RTL, Left in LTR

      // Nav order: working pages first, special tools after.
      Register("home", L.T("דף ראשי"), Glyph.Home, () => new DashboardPage());
      Register("organize", L.T("סידור חכם"), Glyph.Folder, () => new OrganizePage());
      Register("backup", L.T("גיבוי מלא"), Glyph.Backup, () => new BackupPage());
      Register("photos", L.T("תמונות"), Glyph.Photo, () => new PhotosPage());
      Register("safeclean", L.T("ניקוי בטוח"), Glyph.Shield, () => new SafeCleanPage());
      Register("cloud", L.T("ענן וסנכרון"), Glyph.Cloud, () => new CloudPage());
      Register("space", L.T("עוד זיכרון"), Glyph.Clean, () => new SpacePage());
      Register("tools", L.T("כלים מתקדמים"), Glyph.Tools, () => new ToolsPage());
      Register("settings", L.T("הגדרות"), Glyph.Settings, () => new SettingsPage());
      BuildSidebar();

      // Runs once the window first shows, when the form is still fully transparent, so the first
      // page is built and painted before anything becomes visible.
      Shown += (s, e) => {
        AppDiag.StartWatchdog(this);
        // An environment variable can choose the starting page; a key that was never registered
        // makes Navigate throw.
        Navigate(Environment.GetEnvironmentVariable("GIGASPARE_PAGE") ?? "home");
        // The demo result dialog is posted with BeginInvoke, so it opens after this handler
        // finishes rather than blocking it.
        if (Environment.GetEnvironmentVariable("GIGASPARE_DEMO") == "result")
          BeginInvoke(new Action(() => new ScanResultForm(5476083302L, new List<ScanResultForm.Row> {
              new ScanResultForm.Row { Glyph = Glyph.Photo, Name = FileTypes.KindName(FileKind.Image), Count = 5296, Bytes = 14066017894L },
              new ScanResultForm.Row { Glyph = Glyph.Video, Name = FileTypes.KindName(FileKind.Video), Count = 1321, Bytes = 64961380352L },
              new ScanResultForm.Row { Glyph = "\uE896", Name = Origins.Downloads, Count = 3034, Bytes = 8804682956L },
              new ScanResultForm.Row { Glyph = Glyph.Doc, Name = FileTypes.KindName(FileKind.Document), Count = 3531, Bytes = 3972844748L } },
            13710, 121118379622L).ShowDialog(this)));
        // Refresh and DoEvents flush pending painting, so the window is drawn before Opacity turns
        // it visible.
        Refresh();
        Application.DoEvents();
        Opacity = 1;           // appear only once fully drawn
        Splash.Close();
        Activate();
        // If the language offer is accepted, the form closes with the restart flag set, and the
        // unfinished-work check and update check are skipped.
        if (L.OfferSystemLanguage(this)) {
          Program.RestartRequested = true;   // after the splash closes
          Close();
          return;
        }
        CheckUnfinished();
        Updater.CheckInBackground(this);
      };
      KeyDown += (s, e) => {
        // Ctrl+1 to Ctrl+9 map to indexes 0 to 8 in registration order, e.g. Ctrl+3 gives idx 2,
        // the third key "backup".
        if (e.Control && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9) {
          int idx = e.KeyCode - Keys.D1;
          if (idx < factories.Count) Navigate(factories.Keys.ElementAt(idx));
        }
      };
    }

    /// <summary>
    /// The button text is left empty because the Paint handler draws both the glyph and the title;
    /// Tag carries the key that Navigate compares to mark the active button.
    /// </summary>
    private void Register(string key, string title, string glyph, Func<Page> factory) {
      factories[key] = factory;
      Button b = new Button();
      b.Text = "";
      b.Tag = key;
      b.Dock = DockStyle.Top;
      b.Height = Theme.S(AppSettings.Current.LargeFont ? 50 : 42);
      b.FlatStyle = FlatStyle.Flat;
      b.FlatAppearance.BorderSize = 0;
      b.FlatAppearance.MouseOverBackColor = AppSettings.Current.DarkMode ? Color.FromArgb(40, 44, 52) : ColorTranslator.FromHtml("#F3F1EB");
      b.ForeColor = Theme.SidebarText;
      b.BackColor = Theme.Sidebar;
      b.Font = Theme.Base;
      b.Cursor = Cursors.Hand;
      b.AccessibleName = title;
      b.Paint += (s, e) => {
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (SolidBrush br = new SolidBrush(b.ForeColor)) {
          int box = Theme.S(34);
          int side = Theme.S(12);
          // the icon box sits at the start edge of the current layout
          RectangleF icr = L.Rtl
            ? new RectangleF(b.Width - box - side, 0, box, b.Height)
            : new RectangleF(side, 0, box, b.Height);
          RectangleF txr = L.Rtl
            ? new RectangleF(Theme.S(8), 0, b.Width - box - side - Theme.S(16), b.Height)
            : new RectangleF(side + box + Theme.S(8), 0, b.Width - box - side - Theme.S(16), b.Height);
          using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            e.Graphics.DrawString(glyph, Theme.Icon, br, icr, center);
          using (StringFormat near = L.Format(StringAlignment.Near, StringAlignment.Center))
            e.Graphics.DrawString(title, b.Font, br, txr, near);
        }
        // Custom painting hides the standard focus cue, so a Primary-colored rectangle marks
        // keyboard focus instead.
        if (b.Focused) {
          using (Pen fp = new Pen(Theme.Primary)) e.Graphics.DrawRectangle(fp, 2, 2, b.Width - 5, b.Height - 5);
        }
      };
      b.Click += (s, e) => Navigate(key);
      nav.Add(b);
    }

    private void BuildSidebar() {
      // rebuild from scratch: used at startup and when applying settings changes; the old buttons,
      // logo and note are disposed, since removing them alone keeps their window handles
      foreach (Control old in sidebar.Controls.Cast<Control>().ToList()) old.Dispose();
      sidebar.Controls.Clear();
      // Top-docked controls added later are laid out first and land higher. Adding the buttons in
      // reverse puts nav[0] at the top, and the logo, added afterwards, above every button.
      for (int i = nav.Count - 1; i >= 0; i--) sidebar.Controls.Add(nav[i]);
      Panel logo = new Panel { Dock = DockStyle.Top, Height = Theme.S(92), BackColor = Theme.Sidebar };
      Image logoImg = Theme.Logo;
      logo.Paint += (s2, e2) => {
        Graphics g2 = e2.Graphics;
        g2.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g2.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int logoSize = Theme.S(48);
        int side = Theme.S(16);
        int gap = Theme.S(10);
        // In RTL the logo hugs the right edge; on an unscaled 215-wide panel it starts at
        // 215-48-16 = 151, and the text begins near the left edge.
        int logoX = L.Rtl ? logo.Width - logoSize - side : side;
        if (logoImg != null) g2.DrawImage(logoImg, logoX, (logo.Height - logoSize) / 2, logoSize, logoSize);
        float textX = L.Rtl ? Theme.S(4) : side + logoSize + gap;
        float textW = logo.Width - logoSize - side - gap - Theme.S(4);
        // One format is shared: the name is bottom-aligned in the upper half plus 8, then
        // LineAlignment switches to Near so the tagline starts just below it.
        StringFormat sf = L.Format(StringAlignment.Near, StringAlignment.Far);
        using (SolidBrush br = new SolidBrush(Theme.Text))
          g2.DrawString("GigaSpare", Theme.H2, br, new RectangleF(textX, 0, textW, logo.Height / 2 + Theme.S(8)), sf);
        sf.LineAlignment = StringAlignment.Near;
        using (SolidBrush br2 = new SolidBrush(Theme.Muted))
          g2.DrawString(L.T("מסדר · מגבה · נותן עוד זיכרון"), Theme.Small, br2, new RectangleF(textX, logo.Height / 2 + Theme.S(8), textW, Theme.S(40)), sf);
      };
      sidebar.Controls.Add(logo);
      // Docked to the bottom, the note stays under the buttons whatever the sidebar height.
      Label note = new Label {
        Text = L.T("כל הניתוח מתבצע במחשב שלך.\nשום קובץ לא נשלח לאינטרנט."),
        Dock = DockStyle.Bottom,
        Height = Theme.S(84),
        Padding = new Padding(Theme.S(8), 0, Theme.S(8), Theme.S(8)),
        ForeColor = Color.FromArgb(150, 165, 190),
        Font = Theme.Small,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter
      };
      sidebar.Controls.Add(note);
    }

    // Opens every page once and reports how long the first visit costs.
    public List<string> SpeedCheck() {
      List<string> rows = new List<string>();
      // The open page is saved so the check ends on it again; if nothing was open yet, the last
      // tested page stays shown.
      string keep = currentKey;
      foreach (string key in factories.Keys.ToList()) {
        Stopwatch sw = Stopwatch.StartNew();
        try {
          // Pages already cached are only re-shown, so the time reflects a first visit only for
          // pages not yet created.
          Navigate(key);
          Application.DoEvents();
          host.Refresh();
        } catch (Exception ex) {
          rows.Add(key + ": ERROR " + ex.GetType().Name + " " + ex.Message);
          continue;
        }
        rows.Add(key + ": " + sw.ElapsedMilliseconds + " ms");
      }
      if (keep != null) Navigate(keep);
      return rows;
    }

    public void Navigate(string key) {
      Stopwatch sw = Stopwatch.StartNew();
      Page page;
      // Factories run only on the first visit; an unknown key throws from the factories lookup.
      if (!pages.TryGetValue(key, out page)) {
        page = factories[key]();
        page.Dock = DockStyle.Fill;
        pages[key] = page;
        AppDiag.Write("timing: create " + key + " " + sw.ElapsedMilliseconds + " ms");
      }
      currentKey = key;
      AppDiag.Stage = "screen: " + key;
      foreach (Button b in nav) {
        bool on = (string)b.Tag == key;
        b.BackColor = on ? Theme.SidebarActive : Theme.Sidebar;
        b.ForeColor = on ? Theme.SidebarActiveText : Theme.SidebarText;
        b.Font = on ? Theme.Bold : Theme.Base;
      }
      host.SuspendLayout();
      // Clear detaches the previous page without disposing it, since it stays cached in pages for
      // later visits.
      host.Controls.Clear();
      host.Controls.Add(page);
      host.ResumeLayout();
      // Marks the time spent creating and attaching, so the log can separate out the OnActivated
      // cost.
      long created = sw.ElapsedMilliseconds;
      page.OnActivated();
      page.Focus();
      // Only slow openings over 300 ms are logged, to keep the diagnostic log short.
      if (sw.ElapsedMilliseconds > 300) {
        AppDiag.Write("timing: open " + key + " " + sw.ElapsedMilliseconds + " ms (activate " + (sw.ElapsedMilliseconds - created) + " ms)");
      }
    }

    // Opens a page and returns it as its concrete type.
    public T PageOf<T>(string key) where T : Page {
      Navigate(key);
      // Throws InvalidCastException if the page under this key is not a T.
      return (T)pages[key];
    }

    public void Rebuild() {
      // re-read settings and recreate every page so language/font/dark-mode apply instantly
      Theme.Load();
      // Pages built with the old theme are disposed; Navigate then recreates each one on demand.
      foreach (Page p in pages.Values) p.Dispose();
      pages.Clear();
      Font = Theme.Base;
      BackColor = Theme.Bg;
      host.BackColor = Theme.Bg;
      sidebar.BackColor = Theme.Sidebar;
      nav.Clear();
      List<string> keys = factories.Keys.ToList();
      // A copy is needed because Register writes back into factories, which is cleared before the
      // loop.
      Dictionary<string, Func<Page>> old = new Dictionary<string, Func<Page>>(factories);
      factories.Clear();
      // Both arrays are matched to keys by position, so they must follow the constructor's
      // registration order; calling L.T again picks up a changed language.
      string[] titles = { L.T("דף ראשי"), L.T("סידור חכם"), L.T("גיבוי מלא"), L.T("תמונות"), L.T("ניקוי בטוח"), L.T("ענן וסנכרון"), L.T("עוד זיכרון"), L.T("כלים מתקדמים"), L.T("הגדרות") };
      string[] glyphs = { Glyph.Home, Glyph.Folder, Glyph.Backup, Glyph.Photo, Glyph.Shield, Glyph.Cloud, Glyph.Clean, Glyph.Tools, Glyph.Settings };
      for (int i = 0; i < keys.Count; i++) {
        string k = keys[i];
        Register(k, titles[i], glyphs[i], old[k]);
      }
      BuildSidebar();
      Navigate(currentKey ?? "home");
    }

    // Unfinished operations from an interrupted or cancelled run, offered once on open.
    private void CheckUnfinished() {
      // Any failure is swallowed so that a journal problem never interrupts opening the window.
      try {
        string seenFile = System.IO.Path.Combine(AppPaths.Journals, "asked.txt");
        // File names of journals already offered are compared case-insensitively; with no file yet
        // the set is empty.
        HashSet<string> seen = new HashSet<string>(System.IO.File.Exists(seenFile) ? System.IO.File.ReadAllLines(seenFile) : new string[0], StringComparer.OrdinalIgnoreCase);
        // Only journals that are neither finished nor fully undone, still have pending items, are
        // not of type "delete" and were never offered.
        List<Journal> open = Journal.All().Where(j => !j.Finished && !j.UndoneAll && j.CountPending > 0 && j.Type != "delete" && !seen.Contains(System.IO.Path.GetFileName(j.FilePath))).ToList();
        if (open.Count == 0) return;
        // Recorded before asking, so each journal is offered at most once even if the user
        // declines; a failed write is ignored.
        try { System.IO.File.AppendAllLines(seenFile, open.Select(j => System.IO.Path.GetFileName(j.FilePath))); } catch { }
        if (Ui.Ask(this, L.T("נמצאו ") + open.Count + L.T(" פעולות שלא הסתיימו (למשל בגלל הפסקת חשמל או ניתוק דיסק).\nלפתוח את מסך 'שחזור והמשך פעולות'?"), false))
          JournalDialog.Show(this);
      } catch { }
    }
  }

  // a tiny branded splash shown while the window loads
  public static class Splash {
    /// <summary>
    /// The single splash instance, null when none is showing or when creating it failed.
    /// </summary>
    private static Form f;
    /// <summary>
    /// Shows the splash on the calling thread; any error leaves no splash, and Close then does
    /// nothing.
    /// </summary>
    public static void Show() {
      try {
        f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false, TopMost = true, Size = new Size(Theme.S(360), Theme.S(200)), BackColor = Theme.Sidebar };
        PictureBox pic = new PictureBox { Image = Theme.Logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(Theme.S(84), Theme.S(84)), Location = new Point(Theme.S(138), Theme.S(28)) };
        Label lb = new Label { Text = "GigaSpare", ForeColor = Theme.Text, Font = new Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold), AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, Theme.S(118), Theme.S(360), Theme.S(40)) };
        Label lb2 = new Label { Text = "…", ForeColor = Theme.Primary, Font = new Font("Segoe UI", 12f), AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, Theme.S(156), Theme.S(360), Theme.S(28)) };
        f.Controls.AddRange(new System.Windows.Forms.Control[] { pic, lb, lb2 });
        f.Show();
        f.Refresh();
      } catch { f = null; }
    }
    /// <summary>
    /// Safe to call repeatedly: it closes and disposes the splash only when one is live, then
    /// always clears the reference.
    /// </summary>
    public static void Close() { try { if (f != null && !f.IsDisposed) { f.Close(); f.Dispose(); } } catch { } f = null; }
  }
}
