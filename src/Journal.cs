using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrivoRa
{
    /// <summary>
    /// The record of one operation (organize, copy, restore, delete) that undo and resume work from.
    /// The file is append-only: a header, one line per item, then one line per mark. Every mark is
    /// written through to the disk at once, so a run cut by a power loss is read back with exactly
    /// the items it had finished, and its Pending items can be resumed.
    /// </summary>
    public class Journal
    {
        public List<JournalItem> Items = new List<JournalItem>();
        public string FilePath, Type, Title;
        public DateTime Created;
        public bool Finished, UndoneAll;

        public string TypeName
        {
            get
            {
                switch (Type)
                {
                    case "organize": return L.T("סידור");
                    case "copy": return L.T("העתקה");
                    case "restore": return L.T("שחזור");
                    case "delete": return L.T("מחיקה");
                    default: return Type;
                }
            }
        }

        public int CountDone { get { return Items.Count(i => i.Status == JournalStatus.Done); } }
        public int CountPending { get { return Items.Count(i => i.Status == JournalStatus.Pending); } }
        public int CountFailed { get { return Items.Count(i => i.Status == JournalStatus.Failed); } }

        public static Journal Create(string type, string title, List<JournalItem> items)
        {
            var j = new Journal { Type = type, Title = title, Created = DateTime.Now, Items = items };
            // The time and a random part keep two journals made in the same second apart.
            j.FilePath = Path.Combine(AppPaths.Journals, j.Created.ToString("yyyy-MM-dd_HHmmss_fff") + "_" + type + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".journal");
            var sb = new StringBuilder();
            sb.Append(Line("H", type, j.Created.Ticks.ToString(CultureInfo.InvariantCulture), title));
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Index = i;
                items[i].Status = JournalStatus.Pending;
                sb.Append(Line("I", i.ToString(CultureInfo.InvariantCulture), items[i].Action, items[i].Size.ToString(CultureInfo.InvariantCulture), items[i].Source, items[i].Dest));
            }
            j.Append(sb.ToString());
            return j;
        }

        /// <summary>Every journal on disk, newest first; a file that cannot be read is left out.</summary>
        public static List<Journal> All()
        {
            var list = new List<Journal>();
            foreach (var f in Directory.GetFiles(AppPaths.Journals, "*.journal"))
            {
                try { list.Add(Read(f)); } catch (Exception) { }
            }
            return list.OrderByDescending(j => j.Created).ToList();
        }

        private static Journal Read(string file)
        {
            var j = new Journal { FilePath = file };
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var p = line.Split('\t');
                // A line cut short by a crash has too few fields and is ignored.
                switch (p[0])
                {
                    case "H": if (p.Length >= 4) { j.Type = p[1]; j.Created = new DateTime(long.Parse(p[2], CultureInfo.InvariantCulture)); j.Title = p[3]; } break;
                    case "I":
                        if (p.Length >= 6)
                            j.Items.Add(new JournalItem { Index = int.Parse(p[1], CultureInfo.InvariantCulture), Action = p[2], Size = long.Parse(p[3], CultureInfo.InvariantCulture), Source = p[4], Dest = p[5] });
                        break;
                    case "D": if (p.Length >= 4) { var it = j.Item(p[1]); it.Status = JournalStatus.Done; it.Dest = p[2]; it.Sha = p[3].Length > 0 ? p[3] : null; } break;
                    case "F": if (p.Length >= 3) { var it = j.Item(p[1]); it.Status = JournalStatus.Failed; it.Error = p[2]; } break;
                    case "U": if (p.Length >= 2) j.Item(p[1]).Status = JournalStatus.Undone; break;
                    case "FIN": j.Finished = true; break;
                    case "UALL": j.UndoneAll = true; break;
                }
            }
            if (j.Type == null) throw new InvalidDataException(file);
            return j;
        }

        private JournalItem Item(string index) { return Items[int.Parse(index, CultureInfo.InvariantCulture)]; }

        public void MarkDone(JournalItem item, string dest, string sha)
        {
            item.Status = JournalStatus.Done; item.Dest = dest; item.Sha = sha;
            Append(Line("D", item.Index.ToString(CultureInfo.InvariantCulture), dest, sha ?? ""));
        }

        public void MarkFailed(JournalItem item, string error)
        {
            item.Status = JournalStatus.Failed; item.Error = error;
            Append(Line("F", item.Index.ToString(CultureInfo.InvariantCulture), error ?? ""));
        }

        public void MarkUndone(JournalItem item)
        {
            item.Status = JournalStatus.Undone;
            Append(Line("U", item.Index.ToString(CultureInfo.InvariantCulture)));
        }

        public void MarkFinished() { Finished = true; Append(Line("FIN")); }

        public void MarkUndoneAll() { UndoneAll = true; Append(Line("UALL")); }

        // Tabs and line breaks inside a field would split the line, so they become spaces.
        private static string Line(params string[] fields)
        {
            return string.Join("\t", fields.Select(f => (f ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))) + "\n";
        }

        private void Append(string text)
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            using (var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }
    }
}
