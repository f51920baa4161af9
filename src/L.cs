using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PrivoRa
{
    public class LangInfo
    {
        public string Name, Code;
    }

    /// <summary>
    /// The program's language. Hebrew is the language of the source strings; every other language is
    /// one file, lang\&lt;code&gt;.txt beside the program, with a line per string: the Hebrew text, a tab,
    /// the translation ("\n" stands for a line break). A string the file lacks stays Hebrew.
    /// </summary>
    public static class L
    {
        private static readonly object Lock = new object();
        private static string loadedCode;
        private static Dictionary<string, string> dict;

        private static string Folder { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang"); } }

        public static string Code { get { return AppSettings.Current.Language ?? "he"; } }

        public static bool Rtl
        {
            get
            {
                try { return CultureInfo.GetCultureInfo(Code).TextInfo.IsRightToLeft; } catch { return Code == "he"; }
            }
        }

        public static RightToLeft RtlYes { get { return Rtl ? RightToLeft.Yes : RightToLeft.No; } }
        public static DockStyle Start { get { return Rtl ? DockStyle.Right : DockStyle.Left; } }
        public static DockStyle End { get { return Rtl ? DockStyle.Left : DockStyle.Right; } }
        public static FlowDirection Flow { get { return Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; } }

        public static StringFormat Format(StringAlignment h, StringAlignment v)
        {
            var sf = new StringFormat { Alignment = h, LineAlignment = v };
            if (Rtl) sf.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
            return sf;
        }

        public static string T(string hebrew)
        {
            lock (Lock)
            {
                string code = Code;
                if (code != loadedCode) { dict = code == "he" ? null : Read(code); loadedCode = code; }
                string t;
                return dict != null && hebrew != null && dict.TryGetValue(hebrew, out t) ? t : hebrew;
            }
        }

        private static Dictionary<string, string> Read(string code)
        {
            var d = new Dictionary<string, string>();
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(Folder, code + ".txt"), Encoding.UTF8))
                {
                    int i = line.IndexOf('\t');
                    if (line.StartsWith("#") || i <= 0) continue;
                    d[line.Substring(0, i).Replace("\\n", "\n")] = line.Substring(i + 1).Replace("\\n", "\n");
                }
            }
            catch (Exception) { }
            return d;
        }

        /// <summary>Hebrew, then every language that has a file.</summary>
        public static List<LangInfo> Available
        {
            get
            {
                var list = new List<LangInfo> { new LangInfo { Code = "he", Name = "עברית" } };
                try
                {
                    foreach (var f in Directory.GetFiles(Folder, "*.txt").OrderBy(x => x))
                    {
                        string code = Path.GetFileNameWithoutExtension(f), name = code;
                        try { name = CultureInfo.GetCultureInfo(code).NativeName; } catch { }
                        list.Add(new LangInfo { Code = code, Name = name });
                    }
                }
                catch (Exception) { }
                return list;
            }
        }

        public static string SystemLanguage() { return CultureInfo.InstalledUICulture.TwoLetterISOLanguageName; }

        /// <summary>
        /// Asks once whether to switch to the computer's language: only while no language was ever
        /// chosen, when that language has a file, and when the offer was not declined before. True when
        /// the user took it, so the program restarts in it.
        /// </summary>
        public static bool OfferSystemLanguage(Form owner)
        {
            var s = AppSettings.Current;
            string sys = SystemLanguage();
            var li = Available.FirstOrDefault(x => x.Code == sys);
            if (s.Language != null || li == null || sys == Code || s.LanguageOfferDeclined == sys) return false;
            // The question is put in the offered language, the one the user is expected to read.
            string q;
            if (!Read(sys).TryGetValue("להציג את GigaSpare בשפה של המחשב?", out q)) q = "להציג את GigaSpare בשפה של המחשב?";
            bool yes = MessageBox.Show(owner, q + "\n" + li.Name, "GigaSpare", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (yes) s.Language = sys; else s.LanguageOfferDeclined = sys;
            s.Save();
            return yes;
        }
    }
}
