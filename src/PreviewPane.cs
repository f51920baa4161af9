/*
 * Shows the details of one file in a side panel: name, date and its source, size, origin, location
 * flag, analysis, folder, cloud and backup state, plus open, show in folder and favorite buttons.
 * Show rebuilds the info stack on every call, disposes the previous picture and loads a thumbnail
 * on a background STA thread. A counter ensures that only the newest request's thumbnail is
 * displayed. ToggleFav changes the favorites set in settings, saves it, and calls Show again with
 * the same file to refresh the button text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrivoRa
{
    public class PreviewPane : Panel
    {
        readonly PictureBox pic;
        readonly TableLayoutPanel info;
        readonly Button favBtn;
        FileEntry current;
        /// <summary>
        /// Increased by each Show call that has a file; each thumbnail thread keeps the value it
        /// started with.
        /// </summary>
        int loadId;
        public PreviewPane()
        {
            Dock = L.End;
            Width = Theme.S(AppSettings.Current.LargeFont ? 380 : 330);
            BackColor = Theme.Card;
            Padding = new Padding(12);
            AutoScroll = true;
            var p = Ui.Stack();
            pic = new PictureBox { Height = Theme.S(250), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Bg };
            Ui.Add(p, pic, true);
            info = Ui.Stack();
            Ui.Add(p, info, true);
            favBtn = Ui.Button(L.T("☆ הוסף למועדפים"), "secondary", (s, e) => ToggleFav());
            Ui.Add(p, Ui.Row(Ui.Button(L.T("פתח"), "primary", (s, e) => { if (current != null) Ui.OpenPath(current.Path); }),
                             Ui.Button(L.T("הצג בתיקייה"), "secondary", (s, e) => { if (current != null) Ui.ShowInFolder(current.Path); }),
                             favBtn), true);
            Controls.Add(p);
            Show(null);
        }

        void ToggleFav()
        {
            if (current == null) return;
            var set = AppSettings.Current.Favorites;
            // Remove returns false when the path is absent, so the same call adds or removes it.
            if (!set.Remove(current.Path)) set.Add(current.Path);
            AppSettings.Current.Save();
            Show(current);
        }

        void Line(string title, string value)
        {
            // Empty values add no rows, so data that is missing or unread simply does not appear.
            if (string.IsNullOrEmpty(value)) return;
            Ui.Add(info, Ui.Label(title, Theme.Small, Theme.Muted), true);
            Ui.Add(info, Ui.Wrap(value, (int)((Width - 40) / Theme.Dpi), Theme.Base), true);
        }

        public void Show(FileEntry f)
        {
            current = f;
            PageHelpers.Clear(info);
            // The image is detached before it is disposed, so the PictureBox never holds a
            // disposed bitmap.
            if (pic.Image != null) { var old = pic.Image; pic.Image = null; old.Dispose(); }
            favBtn.Enabled = f != null;
            // With no file the favorites button is disabled and only a hint is shown.
            if (f == null) { Ui.Add(info, Ui.Wrap(L.T("בחר קובץ כדי לראות פרטים."), (int)((Width - 40) / Theme.Dpi), Theme.Base, Theme.Muted), true); return; }
            bool fav = AppSettings.Current.Favorites.Contains(f.Path);
            favBtn.Text = fav ? L.T("★ הסר ממועדפים") : L.T("☆ הוסף למועדפים");
            Ui.Add(info, Ui.Wrap(f.Name, (int)((Width - 40) / Theme.Dpi), Theme.Bold), true);
            Line(L.T("תאריך"), Fmt.DateTime(f.BestDate) + "\n" + f.DateSource);
            Line(L.T("גודל"), Fmt.Size(f.Size) + (f.Width > 0 ? "  ·  " + f.Width + "×" + f.Height : ""));
            Line(L.T("מקור"), f.Origin + (string.IsNullOrEmpty(f.Camera) ? "" : L.T("  ·  מצלמה: ") + f.Camera));
            Line(L.T("מיקום גאוגרפי"), f.ExifRead ? (f.HasGps ? L.T("שמור בתמונה") : L.T("לא שמור בתמונה")) : null);
            // A negative sharpness is treated as having no analysis result.
            if (f.Analyzed && f.Sharpness >= 0)
                Line(L.T("ניתוח"), (f.Sharpness < AppSettings.Current.BlurThreshold ? L.T("נראית מטושטשת") : L.T("חדה")) + "  ·  " + (f.Brightness < AppSettings.Current.DarkThreshold ? L.T("כהה") : L.T("תאורה תקינה")));
            Line(L.T("תיקייה"), f.Folder);
            bool backed = Catalog.IsBackedUp(f);
            if (f.CloudOnly) Line(L.T("ענן"), L.T("הקובץ נמצא רק בענן. כדי לא להוריד אותו, הוא לא נותח."));
            Line(L.T("גיבוי"), backed ? L.T("✓ מגובה ונבדק\n") + Catalog.BackupPathOf(f) : L.T("לא מגובה"));
            int id = ++loadId;
            // The path is copied so the thread does not read current, which a later Show can
            // change.
            var path = f.Path;
            var thread = new System.Threading.Thread(() =>
            {
                var b = Native.Thumbnail(path, 512);
                // When there is no thumbnail, the picture stays empty.
                if (b == null) return;
                // A stale or late result is disposed instead of shown; BeginInvoke can throw once
                // the handle is gone, and the bitmap is then disposed here.
                try { BeginInvoke(new Action(() => { if (id == loadId && !IsDisposed) pic.Image = b; else b.Dispose(); })); }
                catch { b.Dispose(); }
            });
            // The apartment state has to be set before Start. A background thread does not keep
            // the process alive on exit.
            thread.IsBackground = true; thread.SetApartmentState(System.Threading.ApartmentState.STA); thread.Start();
        }
    }
}
