/*
 * Builds the shared controls, dialogs and shell calls that pages are assembled from. Vertical
 * layouts are single-column TableLayoutPanels that gain one AutoSize row per added control, and
 * grids place each control by how many the grid already holds. Buttons take their colours from a
 * kind string, folder lists keep each item's full path in its Tag, and every control, message box
 * and list takes its reading direction from L. Shell commands all pass through one wrapper that
 * reports a failure in an error box instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>The builders and messages every page uses, so all pages share one look and one direction.</summary>
    public static class Ui
    {
        // ------------------------------------------------------------ layout

        /// <summary>A new row at the bottom of a stack; stretch makes the control as wide as the stack.</summary>
        public static void Add(TableLayoutPanel panel, Control c, bool stretch = false)
        {
            // RowCount is raised first so that the new control lands in the new last row, at index
            // RowCount - 1; the AutoSize style lets each row take the height of its content.
            panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Fill stretches the control across the single 100% column; otherwise it is pinned to
            // the top and to the start edge, which is the right edge when L.Rtl is set.
            if (stretch) c.Dock = DockStyle.Fill;
            else c.Anchor = AnchorStyles.Top | (L.Rtl ? AnchorStyles.Right : AnchorStyles.Left);
            panel.Controls.Add(c, 0, panel.RowCount - 1);
        }

        /// <summary>
        /// Controls side by side that wrap to the next line. The row flows from the start edge by
        /// itself, so it is not mirrored again; the builders below set the direction of their own text.
        /// </summary>
        public static FlowLayoutPanel Row(params Control[] controls)
        {
            // FlowDirection L.Flow already starts the row from the correct edge, so RightToLeft is
            // kept off to avoid mirroring it back; null entries are skipped, so callers can pass
            // optional controls.
            var r = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = L.Flow, WrapContents = true, BackColor = Color.Transparent, RightToLeft = RightToLeft.No, Margin = new Padding(0) };
            foreach (var c in controls) if (c != null) r.Controls.Add(c);
            return r;
        }

        public static TableLayoutPanel Stack()
        {
            // Starts with no rows; Add creates them one at a time beneath a single full-width
            // column.
            var t = new TableLayoutPanel { ColumnCount = 1, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Margin = new Padding(0) };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }

        public static TableLayoutPanel Grid(int columns)
        {
            var t = new TableLayoutPanel { ColumnCount = columns, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Margin = new Padding(0) };
            // Columns share the width equally; for example, four columns get 25% each.
            for (int i = 0; i < columns; i++) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            return t;
        }

        /// <summary>Fills the grid row by row, each control as wide as its column.</summary>
        public static void AddToGrid(TableLayoutPanel grid, Control c)
        {
            // The position comes from the count of controls already present. With 3 columns, the
            // seventh control (i = 6) goes to column 0, row 2. This holds only if every earlier
            // control was added through this method in order.
            int i = grid.Controls.Count, col = i % grid.ColumnCount, row = i / grid.ColumnCount;
            // A new AutoSize row is added only when the computed row reaches RowCount, which
            // happens once per full row.
            if (row >= grid.RowCount) { grid.RowCount = row + 1; grid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            c.Dock = DockStyle.Fill;
            grid.Controls.Add(c, col, row);
        }

        public static Card Card(string title, string subtitle = null) { return new Card(title, subtitle); }

        public static Control PageHeader(string glyph, string title, string subtitle)
        {
            var s = Stack();
            // The big primary-coloured glyph sits beside the H1 title on one row, and the muted
            // subtitle wraps beneath it.
            Add(s, Row(IconLabel(glyph, Theme.Primary, Theme.IconBig), Label(title, Theme.H1, Theme.Text)));
            Add(s, Wrap(subtitle, 1000, Theme.Base, Theme.Muted));
            s.Margin = new Padding(Theme.S(6), 0, Theme.S(6), Theme.S(8));
            return s;
        }

        // ------------------------------------------------------------ text

        public static Label Label(string text, Font font = null, Color? color = null)
        {
            // A null font falls back to Theme.Base and a null colour to Theme.Text, so callers can
            // pass only the text.
            return new Label { Text = text, AutoSize = true, Font = font ?? Theme.Base, ForeColor = color ?? Theme.Text, BackColor = Color.Transparent, RightToLeft = L.RtlYes, Margin = new Padding(Theme.S(3), Theme.S(5), Theme.S(3), Theme.S(3)) };
        }

        /// <summary>A label that wraps at width (in 96 DPI pixels).</summary>
        public static Label Wrap(string text, int width = 900, Font font = null, Color? color = null)
        {
            var l = Label(text, font, color);
            // A maximum height of 0 leaves the height unbounded, so the AutoSize label grows
            // downward once it reaches the scaled width.
            l.MaximumSize = new Size(Theme.S(width), 0);
            return l;
        }

        public static Label IconLabel(string glyph, Color color, Font font = null)
        {
            // Without a font, the glyph is drawn in Theme.Icon.
            return Label(glyph, font ?? Theme.Icon, color);
        }

        /// <summary>A service's name in its colour, with its glyph.</summary>
        public static Control Brand(string text, Color color, string glyph)
        {
            return Row(IconLabel(glyph, color, Theme.Icon), Label(text, Theme.H2, color));
        }

        // ------------------------------------------------------------ buttons

        /// <summary>kind: primary, secondary, success, danger or link.</summary>
        public static Button Button(string text, string kind, EventHandler onClick)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, RightToLeft = L.RtlYes, Font = Theme.Base, Padding = new Padding(Theme.S(10), Theme.S(4), Theme.S(10), Theme.S(4)), Margin = new Padding(Theme.S(4)), UseVisualStyleBackColor = false };
            // Filled kinds use white text; only the link kind and the default kind change the text
            // colour below.
            Color back, fore = Color.White;
            switch (kind)
            {
                case "primary": back = Theme.Primary; break;
                case "success": back = Theme.Success; break;
                case "danger": back = Theme.Danger; break;
                case "link": back = Color.Transparent; fore = Theme.Primary; break;
                // Default covers "secondary" and any unrecognised kind: the card background with
                // the normal text colour.
                default: back = Theme.Card; fore = Theme.Text; break;
            }
            // The colours are set after the switch because every branch assigns back, and fore
            // either keeps white or is overridden.
            b.BackColor = back; b.ForeColor = fore;
            // A link has no border; the border colour cannot be transparent, so it is left alone.
            if (kind == "link") { b.FlatAppearance.BorderSize = 0; b.Font = new Font(Theme.Base, FontStyle.Underline); }
            else b.FlatAppearance.BorderColor = kind == "secondary" ? Theme.Border : back;
            b.Click += onClick;
            return b;
        }

        public static Button BrandButton(string text, Color color, EventHandler onClick)
        {
            // Starts as a primary button, then replaces both the fill and the border with the
            // brand colour so the border matches the fill.
            var b = Button(text, "primary", onClick);
            b.BackColor = color; b.FlatAppearance.BorderColor = color;
            return b;
        }

        /// <summary>A destination tile: its text, and a picture of the path where one can be had.</summary>
        public static Button IconTile(string path, string text, EventHandler onClick)
        {
            var b = Button(text, "secondary", onClick);
            // AutoSize is turned off so the fixed 200×64 size is kept. If Native.Thumbnail gives
            // no picture, the Image is null and the tile shows only its text.
            b.AutoSize = false;
            b.Size = new Size(Theme.S(200), Theme.S(64));
            b.Image = Native.Thumbnail(path, Theme.S(32));
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            return b;
        }

        // ------------------------------------------------------------ inputs

        public static CheckBox Check(string text, bool value)
        {
            return new CheckBox { Text = text, Checked = value, AutoSize = true, Font = Theme.Base, ForeColor = Theme.Text, BackColor = Color.Transparent, RightToLeft = L.RtlYes, Margin = new Padding(Theme.S(4)) };
        }

        public static RadioButton Radio(string text, bool value)
        {
            return new RadioButton { Text = text, Checked = value, AutoSize = true, Font = Theme.Base, ForeColor = Theme.Text, BackColor = Color.Transparent, RightToLeft = L.RtlYes, Margin = new Padding(Theme.S(4)) };
        }

        public static ComboBox Combo(params string[] items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Base, RightToLeft = L.RtlYes, Width = Theme.S(200), Margin = new Padding(Theme.S(4)) };
            foreach (var i in items) c.Items.Add(i);
            if (c.Items.Count > 0) c.SelectedIndex = 0;
            return c;
        }

        /// <summary>ltr for text written left to right, such as paths and times.</summary>
        public static TextBox TextBox(string text, int width, bool ltr = false)
        {
            // A null text becomes empty. When ltr is true, the box is forced left to right
            // whatever the interface language.
            return new TextBox { Text = text ?? "", Width = Theme.S(width), Font = Theme.Base, RightToLeft = ltr ? RightToLeft.No : L.RtlYes, Margin = new Padding(Theme.S(4)) };
        }

        /// <summary>A box for a folder path: left to right, completing folder names as they are typed.</summary>
        public static TextBox FolderBox(TextBox box)
        {
            // Paths are always typed left to right. Completion suggests directory names from the
            // file system and appends the rest inline.
            box.RightToLeft = RightToLeft.No;
            box.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            box.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            return box;
        }

        // ------------------------------------------------------------ lists

        /// <summary>A details list; the arguments are column titles, each followed by its width.</summary>
        public static ListView List(params object[] titleWidthPairs)
        {
            // RightToLeftLayout mirrors the column order when the interface reads right to left.
            var lv = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Font = Theme.Base, RightToLeft = L.RtlYes, RightToLeftLayout = L.Rtl, Height = Theme.S(220), BackColor = Theme.Card, ForeColor = Theme.Text };
            // Arguments are consumed in title and width pairs, and a trailing unpaired argument is
            // ignored. Convert.ToInt32 accepts any numeric width type, and the result is scaled by
            // Theme.S.
            for (int i = 0; i + 1 < titleWidthPairs.Length; i += 2)
                lv.Columns.Add((string)titleWidthPairs[i], Theme.S(Convert.ToInt32(titleWidthPairs[i + 1])));
            // As wide as its columns, with room for the check boxes and the scroll bar.
            lv.Width = lv.Columns.Cast<ColumnHeader>().Sum(c => c.Width) + Theme.S(40);
            return lv;
        }

        public static ListView FolderList(int height, bool checkBoxes = true)
        {
            // Two columns, the folder name at 220 and its full path at 640, so List makes the list
            // 860 scaled units wide plus 40.
            var lv = List(L.T("תיקייה"), 220, L.T("מיקום"), 640);
            lv.CheckBoxes = checkBoxes;
            lv.Height = Theme.S(height);
            return lv;
        }

        /// <summary>A folder appears once; the item keeps its full path.</summary>
        public static void AddFolder(ListView list, string path, bool check)
        {
            // Null or empty paths are ignored, and duplicates are matched case-insensitively
            // against each item's Tag, so "C:\Data" after "c:\data" adds nothing.
            if (string.IsNullOrEmpty(path) || list.Items.Cast<ListViewItem>().Any(i => string.Equals(FolderOf(i), path, StringComparison.OrdinalIgnoreCase))) return;
            // Trailing separators are trimmed so that "C:\Data\" names the item "Data". A drive
            // root such as "C:\" yields an empty name, so the full path is shown instead.
            string name = Path.GetFileName(path.TrimEnd('\\', '/'));
            var it = new ListViewItem(string.IsNullOrEmpty(name) ? path : name) { Tag = path, Checked = check };
            it.SubItems.Add(path);
            list.Items.Add(it);
        }

        /// <summary>
        /// Relies on the Tag that AddFolder stores; items added by other means may not carry a
        /// string path.
        /// </summary>
        public static string FolderOf(ListViewItem item) { return (string)item.Tag; }

        /// <summary>
        /// Switches the list between its columns and large pictures. In the pictures view each item
        /// shows its name with the given column under it, and its picture where one can be made.
        /// </summary>
        public static Button ViewSwitch(ListView list, Func<ListViewItem, string> pathOf, int column)
        {
            // The dictionary, captured by the click handler, remembers each item's text before the
            // pictures view appends a column to it, so switching back can restore it. b is
            // declared first so that the handler can change its own caption.
            var names = new Dictionary<ListViewItem, string>();
            Button b = null;
            b = Button(L.T("תצוגת תמונות"), "secondary", delegate
            {
                // Repainting is suspended while every item's text and picture changes, then
                // resumed by EndUpdate.
                list.BeginUpdate();
                if (list.View == View.Details)
                {
                    // The image list is created once, with 64-pixel squares at 24-bit colour, and
                    // reused on every later switch.
                    if (list.LargeImageList == null) list.LargeImageList = new ImageList { ImageSize = new Size(Theme.S(64), Theme.S(64)), ColorDepth = ColorDepth.Depth24Bit };
                    // Old pictures and remembered names are cleared, so each switch to pictures
                    // rebuilds them from the current items.
                    list.LargeImageList.Images.Clear();
                    names.Clear();
                    foreach (ListViewItem it in list.Items)
                    {
                        names[it] = it.Text;
                        var pic = Native.Thumbnail(pathOf(it), Theme.S(64));
                        // The picture is squared before it is added, and the item points at the
                        // index it was just given; Square disposes the original thumbnail.
                        if (pic != null) { list.LargeImageList.Images.Add(Square(pic, Theme.S(64))); it.ImageIndex = list.LargeImageList.Images.Count - 1; }
                        // The chosen column's text goes under the name on a new line, but only
                        // when the item actually has that sub-item.
                        if (column < it.SubItems.Count) it.Text = it.Text + "\n" + it.SubItems[column].Text;
                    }
                    list.View = View.LargeIcon;
                    b.Text = L.T("תצוגת רשימה");
                }
                else
                {
                    // Each item gets back the text saved before the switch, so the appended column
                    // disappears in the details view.
                    foreach (var kv in names) kv.Key.Text = kv.Value;
                    list.View = View.Details;
                    b.Text = L.T("תצוגת תמונות");
                }
                list.EndUpdate();
            });
            return b;
        }

        /// <summary>Centres a picture on a square of the list's background, so the image list does not stretch it.</summary>
        public static Bitmap Square(Image pic, int size)
        {
            var sq = new Bitmap(size, size);
            using (var g = Graphics.FromImage(sq))
            {
                g.Clear(Theme.Card);
                // The scale is capped at 1 so small pictures are never enlarged. For example, a
                // 128×64 picture into 64 gives s = 0.5, so it is drawn 64×32 at (0, 16).
                double s = Math.Min(1.0, size / (double)Math.Max(pic.Width, pic.Height));
                int w = (int)(pic.Width * s), h = (int)(pic.Height * s);
                g.DrawImage(pic, (size - w) / 2, (size - h) / 2, w, h);
            }
            // Takes ownership of the input: the picture is disposed here, and callers must not use
            // it afterwards.
            pic.Dispose();
            return sq;
        }

        public static Button CheckAllButton(ListView list, bool check = true)
        {
            // The caption and the checked state are fixed when the button is built; one call makes
            // a "check all" button and the other a "clear" button.
            return Button(check ? "☑  " + L.T("סמן הכול") : "☐  " + L.T("נקה סימון"), "secondary", delegate
            {
                list.BeginUpdate();
                foreach (ListViewItem it in list.Items) it.Checked = check;
                list.EndUpdate();
            });
        }

        /// <summary>A thin bar filled to fraction, from the start edge.</summary>
        public static Control Meter(double fraction, Color color)
        {
            // The Soft background is the unfilled part of the track; Paint draws the filled part
            // over it.
            var p = new Panel { Height = Theme.S(10), BackColor = Theme.Soft, Margin = new Padding(Theme.S(3)) };
            p.Paint += (s, e) =>
            {
                // The fraction is clamped to 0–1 on each paint. For example, 0.25 on a 200-pixel
                // panel fills 50 pixels, drawn from x = 150 when the panel reads right to left.
                int w = (int)(p.Width * Math.Max(0, Math.Min(1, fraction)));
                using (var b = new SolidBrush(color))
                    e.Graphics.FillRectangle(b, p.RightToLeft == RightToLeft.Yes ? p.Width - w : 0, 0, w, p.Height);
            };
            return p;
        }

        // ------------------------------------------------------------ messages

        private static MessageBoxOptions Options { get { return L.Rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0; } }

        /// <summary>
        /// The three boxes differ only in their icon; they share the caption and the direction
        /// options, which are 0 when the interface reads left to right.
        /// </summary>
        public static void Info(IWin32Window owner, string text) { MessageBox.Show(owner, text, "GigaSpare", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, Options); }
        public static void Warn(IWin32Window owner, string text) { MessageBox.Show(owner, text, "GigaSpare", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, Options); }
        public static void Error(IWin32Window owner, string text) { MessageBox.Show(owner, text, "GigaSpare", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, Options); }

        /// <summary>Yes or no; warn marks a step that removes or overwrites something, and then "no" is the default.</summary>
        public static bool Ask(IWin32Window owner, string text, bool warn = false)
        {
            // In a Yes/No box Button2 is No, so with warn set, pressing Enter declines the step
            // that removes or overwrites something.
            return MessageBox.Show(owner, text, "GigaSpare", MessageBoxButtons.YesNo, warn ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                warn ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1, Options) == DialogResult.Yes;
        }

        /// <summary>A line of text from the user; null when cancelled.</summary>
        public static string Prompt(IWin32Window owner, string title, string text, bool password)
        {
            using (var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, RightToLeft = L.RtlYes, RightToLeftLayout = L.Rtl, Font = Theme.Base, BackColor = Theme.Card, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(Theme.S(12)) })
            {
                // The input is always left to right, and password mode hides the characters with
                // the system mask.
                var box = TextBox("", 380, true);
                box.UseSystemPasswordChar = password;
                // Setting DialogResult on a form shown modally closes it, so each button ends
                // ShowDialog with its own result.
                var ok = Button(L.T("אישור"), "primary", delegate { f.DialogResult = DialogResult.OK; });
                var cancel = Button(L.T("ביטול"), "secondary", delegate { f.DialogResult = DialogResult.Cancel; });
                var s = Stack();
                Add(s, Wrap(text, 420));
                Add(s, box, true);
                Add(s, Row(ok, cancel));
                f.Controls.Add(s);
                // These map Enter to the OK button and Esc to the cancel button.
                f.AcceptButton = ok; f.CancelButton = cancel;
                // box.Text is read before the using block disposes the form. Any result other than
                // OK, including closing the window, returns null.
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }

        public static string BrowseFolder(IWin32Window owner, string description, string start = null)
        {
            using (var d = new FolderBrowserDialog { Description = description, ShowNewFolderButton = true })
            {
                // The start folder is applied only when it exists; otherwise the dialog opens at
                // its own default.
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) d.SelectedPath = start;
                return d.ShowDialog(owner) == DialogResult.OK ? d.SelectedPath : null;
            }
        }

        public static string BrowseFile(IWin32Window owner, string filter)
        {
            // The dialog refuses names of files that do not exist, so a returned name points to an
            // existing file at that moment.
            using (var d = new OpenFileDialog { Filter = filter, CheckFileExists = true })
                return d.ShowDialog(owner) == DialogResult.OK ? d.FileName : null;
        }

        // ------------------------------------------------------------ the Windows shell

        /// <summary>Explorer opens a file with its program, a folder in a window, and a web or settings address.</summary>
        public static void OpenPath(string path) { Shell("explorer.exe", "\"" + path + "\""); }
        /// <summary>
        /// /select opens the folder containing the path, with that item selected.
        /// </summary>
        public static void ShowInFolder(string path) { Shell("explorer.exe", "/select,\"" + path + "\""); }
        /// <summary>
        /// The shell: name opens the Recycle Bin folder directly in Explorer.
        /// </summary>
        public static void OpenRecycleBin() { Shell("explorer.exe", "shell:RecycleBinFolder"); }
        /// <summary>
        /// Passing appwiz.cpl to control.exe opens the installed-programs panel.
        /// </summary>
        public static void OpenUninstall() { Shell("control.exe", "appwiz.cpl"); }

        private static void Shell(string exe, string args)
        {
            // Any exception from Process.Start is shown in an owner-less error box instead of
            // being passed on, so callers need no try block.
            try { Process.Start(exe, args); }
            catch (Exception ex) { Error(null, L.T("לא הצלחתי לפתוח: ") + ex.Message); }
        }
    }
}
