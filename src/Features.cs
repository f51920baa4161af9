/*
 * Provides standalone utilities: folder comparison, zip and unzip, password-based file encryption,
 * an HTML summary report, and creating or removing recurring Windows tasks through schtasks.exe.
 * Encrypt and Decrypt share one container layout and derive their keys through DeriveKeys, so a
 * file is readable only with the password it was written with. Each Tools operation that writes
 * output records it through ActionLog.Write and returns the path it actually used. Scheduler.Set
 * builds schtasks arguments and hands them to Run, which turns the outcome into null on success or
 * an error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PrivoRa
{
    // ═══════════════════════════════════════════ השוואת תיקיות
    public static class Tools
    {
        /// <summary>משווה שתי תיקיות: מה קיים רק באחת, מה שונה, מה זהה.</summary>
        public static CompareResult CompareFolders(string a, string b, bool byContent, CancellationToken ct)
        {
            // Matches files by their path relative to each root, so the same file name in
            // different subfolders is never paired. A file seen only in A or only in B goes to
            // that side's list, never to Same or Different.
            var res = new CompareResult();
            // Keys ignore case. With root "C:\a\" the trailing separator is trimmed first, so
            // "C:\a\x\y.txt" cuts after 4 characters and trims the leading separator, giving the
            // key "x\y.txt".
            Func<string, Dictionary<string, FileInfo>> map = root =>
            {
                var d = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Cancellation is checked once per enumerated file while building the maps;
                    // the comparison and hashing below do not check it.
                    ct.ThrowIfCancellationRequested();
                    // A file whose FileInfo cannot be created is skipped silently and is absent
                    // from every result list.
                    try { d[f.Substring(root.TrimEnd('\\', '/').Length).TrimStart('\\', '/')] = new FileInfo(f); }
                    catch { }
                }
                return d;
            };
            var A = map(a); var B = map(b);
            foreach (var kv in A)
            {
                FileInfo fb;
                if (!B.TryGetValue(kv.Key, out fb)) { res.OnlyA.Add(kv.Key); continue; }
                // Size alone decides when byContent is false. When byContent is true, hashing runs
                // only for equal sizes, so files of different lengths are never read.
                bool same = kv.Value.Length == fb.Length;
                if (same && byContent) same = Hasher.Sha256File(kv.Value.FullName) == Hasher.Sha256File(fb.FullName);
                if (same) res.Same++; else res.Different.Add(kv.Key);
            }
            // The first loop already handled keys present in both maps, so this pass only collects
            // files missing from A.
            foreach (var k in B.Keys) if (!A.ContainsKey(k)) res.OnlyB.Add(k);
            return res;
        }

        // ═══════════════════════════════════════════ דחיסה / חילוץ
        public static string Zip(string folder, string zipPath)
        {
            // An existing archive path is replaced by whatever CopyEngine.UniquePath returns, so
            // an existing zip is not passed straight to CreateFromDirectory.
            if (File.Exists(zipPath)) zipPath = CopyEngine.UniquePath(zipPath, null);
            // Passing true includes the base directory, so entries sit under a top-level folder
            // named after the source folder.
            ZipFile.CreateFromDirectory(folder, zipPath, CompressionLevel.Optimal, true);
            ActionLog.Write(L.T("דחיסה"), folder + " → " + zipPath);
            return zipPath;
        }
        public static string Unzip(string zipPath, string target)
        {
            var dest = Path.Combine(target, Path.GetFileNameWithoutExtension(zipPath));
            // The output folder takes the archive's name. If it exists, " (2)", " (3)" and so on
            // are tried; "photos.zip" with "photos" present extracts to "photos (2)".
            int i = 2;
            while (Directory.Exists(dest)) dest = Path.Combine(target, Path.GetFileNameWithoutExtension(zipPath) + " (" + i++ + ")");
            ZipFile.ExtractToDirectory(zipPath, dest);
            ActionLog.Write(L.T("חילוץ"), zipPath + " → " + dest);
            return dest;
        }

        // ═══════════════════════════════════════════ הצפנת קבצים (AES-256)
        // מבנה מוגן: Magic + Salt(16) + IV(16) + נתונים + MAC(32, HMAC-SHA256 על כל מה שלפניו).
        // הפענוח בודק את ה-MAC קודם — סיסמה שגויה או קובץ שהשתנה נדחים ולא מייצרים פלט.
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("HSENC1");
        public static string Encrypt(string path, string password)
        {
            // A fresh salt and IV are drawn on every call, so encrypting the same file twice with
            // one password gives different output.
            string dest = CopyEngine.UniquePath(path + ".hsenc", null);
            byte[] salt = new byte[16], iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(salt); rng.GetBytes(iv); }
            byte[] key, mac; DeriveKeys(password, salt, out key, out mac);
            using (var aes = Aes.Create())
            {
                aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                // The header is written first, then ciphertext. The HMAC is computed over the
                // whole file so far and appended last, making the tag the final 32 bytes.
                using (var fs = new FileStream(dest, FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    fs.Write(Magic, 0, Magic.Length); fs.Write(salt, 0, 16); fs.Write(iv, 0, 16);
                    using (var src = File.OpenRead(path))
                    using (var cs = new CryptoStream(new NonClosingStream(fs), aes.CreateEncryptor(), CryptoStreamMode.Write))
                        src.CopyTo(cs);
                    fs.Position = 0;
                    byte[] tag;
                    // ComputeHash reads from position 0 to the current end: magic, salt, IV and
                    // ciphertext.
                    using (var h = new HMACSHA256(mac)) tag = h.ComputeHash(fs);
                    fs.Seek(0, SeekOrigin.End);
                    fs.Write(tag, 0, tag.Length);
                }
            }
            ActionLog.Write(L.T("הצפנה"), path + " → " + dest);
            return dest;
        }
        public static string Decrypt(string path, string password)
        {
            // A ".hsenc" suffix is stripped ("a.txt.hsenc" becomes "a.txt"); any other name gets
            // ".decrypted" appended.
            string dest = path.EndsWith(".hsenc", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - 6) : path + ".decrypted";
            dest = CopyEngine.UniquePath(dest, null);
            using (var fs = File.OpenRead(path))
            {
                // The minimum size is the magic plus 32 bytes of salt and IV plus the 32-byte tag.
                if (fs.Length < Magic.Length + 32 + 32) throw new InvalidDataException(L.T("הקובץ אינו קובץ מוצפן של התוכנה"));
                var head = new byte[Magic.Length + 32];
                fs.Read(head, 0, head.Length);
                if (!head.Take(Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException(L.T("הקובץ אינו קובץ מוצפן של התוכנה"));
                byte[] salt = head.Skip(Magic.Length).Take(16).ToArray();
                byte[] iv = head.Skip(Magic.Length + 16).Take(16).ToArray();
                byte[] key, mac; DeriveKeys(password, salt, out key, out mac);
                // The tag occupies the last 32 bytes; dataEnd marks where authenticated bytes
                // stop.
                long dataEnd = fs.Length - 32;
                var tag = new byte[32];
                fs.Position = dataEnd; fs.Read(tag, 0, 32);
                // The whole file before the tag is hashed in 64 KB chunks and checked before the
                // output file is created. A wrong password or altered file throws here and leaves
                // no output file.
                using (var h = new HMACSHA256(mac))
                {
                    fs.Position = 0;
                    var buf = new byte[64 * 1024];
                    long left = dataEnd;
                    while (left > 0) { int r = fs.Read(buf, 0, (int)Math.Min(buf.Length, left)); h.TransformBlock(buf, 0, r, null, 0); left -= r; }
                    h.TransformFinalBlock(new byte[0], 0, 0);
                    if (!h.Hash.SequenceEqual(tag)) throw new CryptographicException(L.T("סיסמה שגויה או שהקובץ נפגם"));
                }
                using (var aes = Aes.Create())
                {
                    aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    fs.Position = Magic.Length + 32;
                    using (var outp = new FileStream(dest, FileMode.CreateNew))
                    using (var cs = new CryptoStream(outp, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        var buf = new byte[64 * 1024];
                        // Ciphertext runs from after the header to the tag. A 118-byte file has
                        // dataEnd 86 and 86 − 38 = 48 ciphertext bytes.
                        long left = dataEnd - (Magic.Length + 32);
                        while (left > 0) { int r = fs.Read(buf, 0, (int)Math.Min(buf.Length, left)); cs.Write(buf, 0, r); left -= r; }
                    }
                }
            }
            ActionLog.Write(L.T("פענוח"), path + " → " + dest);
            return dest;
        }
        static void DeriveKeys(string password, byte[] salt, out byte[] encKey, out byte[] macKey)
        {
            // PBKDF2 with 200000 iterations. Consecutive GetBytes calls continue one output
            // stream, so the encryption key and the MAC key are different 32-byte blocks from the
            // same password and salt.
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 200000))
            {
                encKey = kdf.GetBytes(32);
                macKey = kdf.GetBytes(32);
            }
        }
        /// <summary>
        /// A write-only pass-through whose Dispose flushes but does not close the wrapped stream.
        /// Seeking, reading and setting Position are refused.
        /// </summary>
        class NonClosingStream : Stream
        {
            readonly Stream inner; public NonClosingStream(Stream s) { inner = s; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return inner.Length; } }
            public override long Position { get { return inner.Position; } set { throw new NotSupportedException(); } }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { inner.Write(b, o, c); }
            protected override void Dispose(bool disposing) { inner.Flush(); }
        }

        // ═══════════════════════════════════════════ דוח HTML
        public static string HtmlReport(IList<FileEntry> files, IList<DupGroup> dups)
        {
            // Paths and folder names go through esc so that characters such as "<" or "&" in them
            // cannot break the table markup.
            Func<string, string> esc = s => System.Net.WebUtility.HtmlEncode(s ?? "");
            var b = new StringBuilder();
            b.Append("<!DOCTYPE html><html dir='" + (L.Rtl ? "rtl" : "ltr") + "' lang='" + L.Code + "'><head><meta charset='utf-8'><title>GigaSpare</title><style>")
             .Append("body{font-family:'Segoe UI',Arial;background:#f3f6fb;color:#1b2540;margin:24px}h1{color:#1e6fe8}")
             .Append("table{border-collapse:collapse;background:#fff;margin:12px 0 28px;min-width:60%}td,th{padding:7px 12px;border-bottom:1px solid #e3e8f2;text-align:start}")
             .Append("th{background:#0f1b33;color:#fff}.num{direction:ltr;text-align:end}</style></head><body>");
            b.Append("<h1>GigaSpare</h1><p>").Append(L.T("נוצר ב-")).Append(Fmt.DateTime(DateTime.Now)).Append(" · ")
             .Append(files.Count).Append(L.T(" קבצים · ")).Append(Fmt.Size(files.Sum(f => f.Size))).Append("</p>");
            b.Append(L.T("<h2>לפי סוג</h2><table><tr><th>סוג</th><th>קבצים</th><th>נפח</th><th>מגובים</th></tr>"));
            // One row per file kind, ordered by total size. The last column counts the files for
            // which Catalog.IsBackedUp returns true.
            foreach (var g in files.GroupBy(f => f.Kind).OrderByDescending(g => g.Sum(x => x.Size)))
                b.Append("<tr><td>").Append(FileTypes.KindName(g.Key)).Append("</td><td class='num'>").Append(g.Count()).Append("</td><td class='num'>")
                 .Append(Fmt.Size(g.Sum(x => x.Size))).Append("</td><td class='num'>").Append(g.Count(Catalog.IsBackedUp)).Append("</td></tr>");
            b.Append("</table>");
            b.Append(L.T("<h2>התיקיות הגדולות</h2><table><tr><th>תיקייה</th><th>קבצים</th><th>נפח</th></tr>"));
            foreach (var g in files.GroupBy(f => f.Folder).OrderByDescending(g => g.Sum(x => x.Size)).Take(20))
                b.Append("<tr><td>").Append(esc(g.Key)).Append("</td><td class='num'>").Append(g.Count()).Append("</td><td class='num'>")
                 .Append(Fmt.Size(g.Sum(x => x.Size))).Append("</td></tr>");
            b.Append("</table>");
            b.Append(L.T("<h2>הקבצים הגדולים</h2><table><tr><th>קובץ</th><th>נפח</th></tr>"));
            foreach (var f in files.OrderByDescending(x => x.Size).Take(25))
                b.Append("<tr><td>").Append(esc(f.Path)).Append("</td><td class='num'>").Append(Fmt.Size(f.Size)).Append("</td></tr>");
            b.Append("</table>");
            // The duplicates section appears only when groups exist. It shows up to 30 groups,
            // while the savings figure sums Wasted across all groups.
            if (dups != null && dups.Count > 0)
            {
                b.Append(L.T("<h2>כפולים זהים</h2><p>")).Append(dups.Count).Append(L.T(" קבוצות · אפשר לחסוך ")).Append(Fmt.Size(dups.Sum(d => d.Wasted))).Append(L.T("</p><table><tr><th>עותקים</th><th>נפח מיותר</th></tr>"));
                foreach (var d in dups.Take(30))
                    b.Append("<tr><td>").Append(string.Join("<br>", d.Items.Select(i => esc(i.Path)))).Append("</td><td class='num'>").Append(Fmt.Size(d.Wasted)).Append("</td></tr>");
                b.Append("</table>");
            }
            b.Append("</body></html>");
            // The name carries the time to the minute. A second report in the same minute gets the
            // same path, and WriteAllText replaces that file. It is written as UTF-8 with a
            // byte-order mark.
            string path = Path.Combine(AppPaths.Reports, L.T("דוח-") + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".html");
            File.WriteAllText(path, b.ToString(), new UTF8Encoding(true));
            ActionLog.Write(L.T("דוח"), path);
            return path;
        }
    }

    // ═══════════════════════════════════════════ תזמון (Windows Task Scheduler)
    public static class Scheduler
    {
        /// <summary>
        /// Returns null when schtasks exits with code 0. On failure it returns combined stdout and
        /// stderr, or the exception message if the process could not be started.
        /// </summary>
        static string Run(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    // Both redirected streams are read to the end before WaitForExit is called.
                    string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode == 0 ? null : o;
                }
            }
            catch (Exception ex) { return ex.Message; }
        }
        public static string Set(string name, string frequency, string exeArgs, string time)
        {
            const string folder = "GigaSpare";
            string task = "\"" + folder + "\\" + name + "\"";
            // The delete result is discarded, so turning a schedule off always reports success.
            if (frequency == "off") { Run("/Delete /TN " + task + " /F"); return null; }
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            // The /TR value is wrapped in quotes, with the executable path in escaped quotes
            // inside it, so a path with spaces stays one token when the task runs.
            string cmd = "\"\\\"" + exe + "\\\" " + exeArgs + "\"";
            // Only "weekly" selects a weekly run, on Sunday; every other value except "off" gives
            // a daily run. /F replaces an existing task of the same name.
            string sched = frequency == "weekly" ? "/SC WEEKLY /D SUN" : "/SC DAILY";
            return Run("/Create /TN " + task + " /TR " + cmd + " " + sched + " /ST " + time + " /F");
        }
    }
}
