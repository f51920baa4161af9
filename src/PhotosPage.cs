/*
 * A gallery page that lists scanned photos and videos, narrows and sorts them with a row of filter
 * controls, previews the selected item and acts on checked items (favorite, copy, delete).
 * Activation scans if no file list exists, then Prepare reads missing EXIF data, rebuilds the
 * folder list and calls ApplyFilter. Each filter control restarts a shared debounce timer that
 * also ends in ApplyFilter. ApplyFilter composes one lazy query over AppState.Media, materializes
 * it once, fills the grid and updates the count label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa {

// =====================================================================
//  ספריית התמונות — גלריה עם תצוגה מקדימה
// =====================================================================
public class PhotosPage : Page
{
    readonly ThumbGrid grid;
    readonly PreviewPane pane;
    TextBox search;
    ComboBox kind, origin, folder, sort, backup;
    DateTimePicker from, to;
    NumericUpDown minSize;
    CheckBox gpsOnly, favOnly;
    Label countLbl;
    /// <summary>
    /// While true, ApplyFilter returns at once; it is set only around the folder combo refill in
    /// Prepare.
    /// </summary>
    bool building;
    /// <summary>
    /// The AppState.Files instance Prepare last ran for, compared by reference so activation redoes
    /// the work only when the list object has been replaced.
    /// </summary>
    object preparedFor;

    public PhotosPage()
    {
        AutoScroll = false;
        // Content is removed and added back after grid and pane so it sits last in the collection;
        // WinForms docks from the end backwards, so Content takes the top strip before the
        // fill-docked grid takes what remains.
        Controls.Remove(Content);
        grid = new ThumbGrid { Dock = DockStyle.Fill };
        pane = new PreviewPane();
        Controls.Add(grid);
        Controls.Add(pane);
        Controls.Add(Content);
        Content.Dock = DockStyle.Top;
        Add(Ui.PageHeader(Glyph.Photo, L.T("התמונות שלי"),
            L.T("גלריה של כל התמונות והסרטונים בתיקיות שנסרקו. אפשר לסנן, לחפש ולראות פרטים.")));

        Card c = Ui.Card(null);
        search = Ui.TextBox("", 200);
        kind = Ui.Combo(L.T("תמונות וסרטונים"), L.T("תמונות"), L.T("סרטונים"));
        kind.Width = Theme.S(150);
        origin = Ui.Combo(L.T("כל המקורות"), Origins.Camera, Origins.WhatsApp, Origins.Telegram,
            Origins.TikTok, Origins.Instagram, Origins.Facebook, Origins.Screenshot, Origins.Downloads, Origins.Other);
        origin.Width = Theme.S(130);
        folder = Ui.Combo(L.T("כל התיקיות"));
        folder.Width = Theme.S(230);
        sort = Ui.Combo(L.T("מהחדש לישן"), L.T("מהישן לחדש"), L.T("מהגדול לקטן"), L.T("לפי שם"));
        sort.Width = Theme.S(130);
        Ui.Add(c.Body, Ui.Row(Ui.Label(L.T("חיפוש:")), search, kind, origin, folder, sort), true);
        from = new DateTimePicker { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short, Width = Theme.S(130), RightToLeftLayout = L.Rtl };
        to = new DateTimePicker { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short, Width = Theme.S(130), RightToLeftLayout = L.Rtl };
        minSize = new NumericUpDown { Minimum = 0, Maximum = 100000, Width = Theme.S(70) };
        backup = Ui.Combo(L.T("כל מצבי הגיבוי"), L.T("מגובה ונבדק"), L.T("לא מגובה"));
        backup.Width = Theme.S(150);
        gpsOnly = Ui.Check(L.T("רק עם מיקום"), false);
        favOnly = Ui.Check(L.T("רק מועדפים"), false);
        Ui.Add(c.Body, Ui.Row(Ui.Label(L.T("מתאריך:")), from, Ui.Label(L.T("עד:")), to,
            Ui.Label(L.T("גודל מינימלי (MB):")), minSize, backup, gpsOnly, favOnly), true);
        countLbl = Ui.Label("", Theme.Base, Theme.Muted);
        Ui.Add(c.Body, Ui.Row(countLbl, Ui.Button(L.T("סרוק מחדש"), "secondary", (s, e) => { if (AppState.Scan(this)) Prepare(); }),
            Ui.Button("☑  " + L.T("סמן הכול"), "secondary", (s, e) => grid.CheckAll(true)),
            Ui.Button("☐  " + L.T("נקה סימון"), "secondary", (s, e) => grid.CheckAll(false)),
            Ui.Button(L.T("⭐ למועדפים"), "secondary", (s, e) => {
                // Saves settings after adding each checked path, then refilters so the
                // favorites-only filter reflects the change at once.
                foreach (FileEntry m in grid.CheckedFiles()) AppSettings.Current.Favorites.Add(m.Path);
                AppSettings.Current.Save(); ApplyFilter();
            }),
            Ui.Button(L.T("העתק מסומנים לתיקייה..."), "primary", (s, e) => CopyChecked()),
            Ui.Button(L.T("מחק מסומנים..."), "danger", (s, e) => DeleteChecked())), true);
        Add(c);

        // Each change stops and restarts the timer, so a burst of edits yields one ApplyFilter 350
        // ms after the last edit; Tick stops the timer so it fires only once.
        Timer debounce = new Timer();
        debounce.Interval = 350;
        debounce.Tick += (s, e) => { debounce.Stop(); ApplyFilter(); };
        EventHandler h = (s, e) => { debounce.Stop(); debounce.Start(); };
        search.TextChanged += h;
        kind.SelectedIndexChanged += h; origin.SelectedIndexChanged += h; folder.SelectedIndexChanged += h;
        sort.SelectedIndexChanged += h; from.ValueChanged += h; to.ValueChanged += h;
        minSize.ValueChanged += h; backup.SelectedIndexChanged += h; gpsOnly.CheckedChanged += h; favOnly.CheckedChanged += h;
        grid.SelectedIndexChanged += (s, e) => { if (grid.SelectedItems.Count > 0) pane.Show((FileEntry)grid.SelectedItems[0].Tag); };
        grid.DoubleClick += (s, e) => { if (grid.SelectedItems.Count > 0) Ui.OpenPath(((FileEntry)grid.SelectedItems[0].Tag).Path); };
    }

    public override void OnActivated()
    {
        // With no file list, a scan runs first; a false result from Scan leaves the page
        // unprepared.
        if (AppState.Files == null && !AppState.Scan(this)) return;
        if (ReferenceEquals(preparedFor, AppState.Files)) return;
        preparedFor = AppState.Files;
        Prepare();
    }

    void Prepare()
    {
        // A snapshot, so the EXIF pass and the folder grouping see the same items.
        var media = AppState.Media.ToList();
        // קריאת תאריכי הצילום מ-EXIF לתמונות שלא נקראו
        var imgs = media.Where(m => m.Kind == FileKind.Image && !m.ExifRead).ToList();
        // The dialog's result is ignored; Math.Max(1, b) keeps the progress fraction from dividing
        // by zero when the total is 0.
        if (imgs.Count > 0)
            ProgressDialog.Run<bool>(this, L.T("קורא תאריכי צילום ומיקום מהתמונות..."), false, d =>
            {
                ImageAnalyzer.AnalyzeAll(imgs, false, d.Control.Cts.Token, (a, b) =>
                    d.Report(L.T("קורא פרטי צילום: ") + a + " / " + b, (double)a / Math.Max(1, b)));
                return true;
            });
        building = true;
        // `as string` yields null when nothing is selected; the old folder is restored only if it
        // is still among the rebuilt items, otherwise the "all folders" entry is chosen.
        string keep = folder.SelectedItem as string;
        folder.Items.Clear();
        folder.Items.Add(L.T("כל התיקיות"));
        // Only the 200 folders holding the most files are offered.
        foreach (var g in media.GroupBy(m => m.Folder).OrderByDescending(g => g.Count()).Take(200))
            folder.Items.Add(g.Key);
        folder.SelectedItem = keep != null && folder.Items.Contains(keep) ? keep : L.T("כל התיקיות");
        building = false;
        ApplyFilter();
    }

    void ApplyFilter()
    {
        if (building || AppState.Files == null) return;
        IEnumerable<FileEntry> q = AppState.Media;
        // Index 0 means both kinds, so no kind filter is added.
        if (kind.SelectedIndex == 1) q = q.Where(x => x.Kind == FileKind.Image);
        if (kind.SelectedIndex == 2) q = q.Where(x => x.Kind == FileKind.Video);
        // Index 0 is the "all" entry; other entries are matched exactly against the file's Origin
        // string.
        if (origin.SelectedIndex > 0) { string o = (string)origin.SelectedItem; q = q.Where(x => x.Origin == o); }
        if (folder.SelectedIndex > 0) { string fo = (string)folder.SelectedItem; q = q.Where(x => string.Equals(x.Folder, fo, StringComparison.OrdinalIgnoreCase)); }
        string t = search.Text.Trim();
        // Substring match on the full path or the camera name, ignoring case; a null camera counts
        // as empty.
        if (t.Length > 0)
            q = q.Where(x => x.Path.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0 ||
                             (x.Camera ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        if (from.Checked) { DateTime d = from.Value.Date; q = q.Where(x => x.BestDate >= d); }
        // Adding a day and using < makes the end date inclusive: a "to" of 5 March passes anything
        // before 6 March 00:00, including 5 March 23:59.
        if (to.Checked) { DateTime d = to.Value.Date.AddDays(1); q = q.Where(x => x.BestDate < d); }
        // The spinner is in MB: a value of 3 gives 3 × 1024 × 1024 = 3,145,728 bytes.
        if (minSize.Value > 0) { long mn = (long)minSize.Value * 1024 * 1024; q = q.Where(x => x.Size >= mn); }
        if (gpsOnly.Checked) q = q.Where(x => x.HasGps);
        if (favOnly.Checked) q = q.Where(x => AppSettings.Current.Favorites.Contains(x.Path));
        // With an empty catalog, "backed up" matches nothing and "not backed up" leaves the query
        // unfiltered.
        if (backup.SelectedIndex == 1) q = Catalog.Count == 0 ? q.Where(x => false) : q.Where(Catalog.IsBackedUp);
        if (backup.SelectedIndex == 2 && Catalog.Count > 0) q = q.Where(x => !Catalog.IsBackedUp(x));
        switch (sort.SelectedIndex)
        {
            case 1: q = q.OrderBy(x => x.BestDate); break;
            case 2: q = q.OrderByDescending(x => x.Size); break;
            case 3: q = q.OrderBy(x => x.Name); break;
            // Also covers index 0 and no selection (-1): newest first.
            default: q = q.OrderByDescending(x => x.BestDate); break;
        }
        // Materialized once so Count and Sum do not rerun the query.
        List<FileEntry> list = q.ToList();
        grid.Fill(list);
        // Count and total size describe every match, even when the grid shows only MaxItems of
        // them.
        countLbl.Text = L.T("נמצאו ") + list.Count.ToString("N0") + " (" + Fmt.Size(list.Sum(x => x.Size)) + ")" +
            (list.Count > grid.MaxItems ? L.T("  ·  מוצגים ") + grid.MaxItems.ToString("N0") + L.T(" הראשונים. צמצם בעזרת הסינון") : "");
    }

    void CopyChecked()
    {
        List<FileEntry> sel = grid.CheckedFiles();
        if (sel.Count == 0) { Ui.Info(this, L.T("סמן קודם תמונות בתיבות הסימון.")); return; }
        string dest = Ui.BrowseFolder(this, L.T("לאן להעתיק ") + sel.Count + L.T(" קבצים?"));
        if (dest == null) return;
        // Each destination keeps only the file name, so subfolder structure is flattened into the
        // chosen folder.
        List<JournalItem> items = sel.Select(x => new JournalItem { Source = x.Path, Dest = System.IO.Path.Combine(dest, x.Name), Size = x.Size, Action = "copy" }).ToList();
        PreCheckReport rep = ProgressDialog.Run<PreCheckReport>(this, L.T("בודק לפני העתקה..."), false, d => CopyEngine.PreCheck(items, dest, d.Control.Cts.Token));
        // A null report ends the operation with no message.
        if (rep == null) return;
        // A precheck that cannot run only warns; otherwise its summary is shown for confirmation
        // before anything is copied.
        if (!rep.CanRun) { Ui.Warn(this, rep.Summary()); return; }
        if (!Ui.Ask(this, rep.Summary() + L.T("\nלהעתיק?"))) return;
        // The journal is created from the same items before Execute runs against it.
        Journal j = Journal.Create("copy", L.T("העתקת תמונות אל ") + dest, items);
        OpReport r = ProgressDialog.Run<OpReport>(this, L.T("מעתיק ובודק..."), true, d => CopyEngine.Execute(j, d.Control, p => d.ReportOp(L.T("מעתיק"), p)));
        if (r != null) Ui.Info(this, r.Summary(L.T("הועתקו")));
    }

    void DeleteChecked()
    {
        var paths = grid.CheckedFiles().Select(x => x.Path).ToList();
        // Only when DeleteFlow returns true are the paths dropped from AppState and the grid
        // refiltered.
        if (DeleteFlow.Run(this, paths, L.T("מחיקת תמונות מהגלריה"))) { AppState.Forget(paths); ApplyFilter(); }
    }
}
}
