using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PrivoRa
{
    /// <summary>
    /// Pictures with check boxes, in groups where there are groups. Thumbnails load on a background
    /// thread after the list is filled, so a large folder shows at once and fills in.
    /// </summary>
    public class ThumbGrid : ListView
    {
        public int MaxItems { get; set; } = 3000;
        /// <summary>Raised once a burst of check changes has settled.</summary>
        public event EventHandler CheckedChangedDebounced;

        private readonly System.Windows.Forms.Timer debounce = new System.Windows.Forms.Timer { Interval = 250 };
        private int loadId;

        public ThumbGrid()
        {
            View = View.LargeIcon;
            CheckBoxes = true;
            HideSelection = false;
            MultiSelect = false;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            LargeImageList = new ImageList { ImageSize = new Size(Theme.S(110), Theme.S(110)), ColorDepth = ColorDepth.Depth24Bit };
            ItemChecked += delegate { debounce.Stop(); debounce.Start(); };
            debounce.Tick += delegate { debounce.Stop(); if (CheckedChangedDebounced != null) CheckedChangedDebounced(this, EventArgs.Empty); };
        }

        /// <summary>Shows files, or groups when given; preChecked decides which start checked.</summary>
        public void Fill(List<FileEntry> files, List<DupGroup> groups = null, Func<FileEntry, bool> preChecked = null)
        {
            int id = ++loadId;
            BeginUpdate();
            Items.Clear();
            Groups.Clear();
            LargeImageList.Images.Clear();
            var shown = new List<ListViewItem>();
            Func<FileEntry, ListViewGroup, ListViewItem> add = (f, g) =>
            {
                var it = new ListViewItem(f.Name) { Tag = f, Checked = preChecked != null && preChecked(f), ToolTipText = f.Path, Group = g };
                shown.Add(it);
                return it;
            };
            if (groups != null)
            {
                ShowGroups = true;
                int n = 0;
                foreach (var grp in groups)
                {
                    if (shown.Count >= MaxItems) break;
                    var g = new ListViewGroup(L.T("קבוצה ") + (++n) + "  ·  " + grp.Items.Count + L.T(" קבצים  ·  ") + Fmt.Size(grp.Items.Sum(x => x.Size)));
                    Groups.Add(g);
                    foreach (var f in grp.Items) add(f, g);
                }
            }
            else
            {
                ShowGroups = false;
                foreach (var f in (files ?? new List<FileEntry>()).Take(MaxItems)) add(f, null);
            }
            Items.AddRange(shown.ToArray());
            EndUpdate();
            if (CheckedChangedDebounced != null) CheckedChangedDebounced(this, EventArgs.Empty);

            var paths = shown.Select(i => ((FileEntry)i.Tag).Path).ToList();
            int size = LargeImageList.ImageSize.Width;
            var t = new Thread(() =>
            {
                for (int i = 0; i < paths.Count && id == loadId && !IsDisposed; i++)
                {
                    var pic = Native.Thumbnail(paths[i], size);
                    if (pic == null) continue;
                    var sq = Ui.Square(pic, size);
                    int index = i;
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            if (id != loadId || index >= Items.Count) { sq.Dispose(); return; }
                            LargeImageList.Images.Add(sq);
                            shown[index].ImageIndex = LargeImageList.Images.Count - 1;
                        }));
                    }
                    catch { return; }
                }
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public void CheckAll(bool check)
        {
            BeginUpdate();
            foreach (ListViewItem it in Items) it.Checked = check;
            EndUpdate();
        }

        public List<FileEntry> CheckedFiles() { return CheckedItems.Cast<ListViewItem>().Select(i => (FileEntry)i.Tag).ToList(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { loadId++; debounce.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
