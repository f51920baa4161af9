/*
 * Tests Tools on temp files: an encryption round trip with the right and a wrong password, zip and
 * unzip naming that avoids existing names, folder comparison by size or by content, and HTML
 * escaping of file names in the report.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace PrivoRa.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheFileBackAndAWrongPasswordNothing()
        {
            string dir = Temp.Dir(), file = Temp.Write(dir, "secret.txt", "the plan, in full");

            string enc = Tools.Encrypt(file, "correct horse");
            File.Delete(file);

            // A wrong password must throw CryptographicException and write nothing at the original
            // path. The right password restores the file there and returns that path.
            Assert.Throws<CryptographicException>(() => Tools.Decrypt(enc, "wrong password"));
            Assert.False(File.Exists(file));
            Assert.Equal(file, Tools.Decrypt(enc, "correct horse"));
            Assert.Equal("the plan, in full", File.ReadAllText(file));
        }

        [Fact]
        public void ZipNeverOverwritesAndUnzipGoesBesideIt()
        {
            string dir = Temp.Dir(), folder = Path.Combine(dir, "album");
            Temp.Write(folder, "a.txt", "a");
            string zip = Path.Combine(dir, "album.zip");

            Assert.Equal(zip, Tools.Zip(folder, zip));
            // Zipping again to the same target must not overwrite it, so the second archive
            // becomes "album (1).zip".
            Assert.Equal(Path.Combine(dir, "album (1).zip"), Tools.Zip(folder, zip));

            string outDir = Tools.Unzip(zip, dir);
            // Unzip makes a new folder in dir, here "album (2)", and the archive's own album
            // folder sits inside it.
            Assert.Equal(Path.Combine(dir, "album (2)"), outDir);
            Assert.Equal("a", File.ReadAllText(Path.Combine(outDir, "album", "a.txt")));
        }

        [Fact]
        public void CompareFoldersBySizeAndByContent()
        {
            string a = Temp.Dir(), b = Temp.Dir();
            Temp.Write(a, "same.txt", "same"); Temp.Write(b, "same.txt", "same");
            Temp.Write(a, "edited.txt", "abcd"); Temp.Write(b, "edited.txt", "abce");
            Temp.Write(a, Path.Combine("sub", "onlya.txt"), "x"); Temp.Write(b, "onlyb.txt", "y");

            var bySize = Tools.CompareFolders(a, b, false, CancellationToken.None);
            var byContent = Tools.CompareFolders(a, b, true, CancellationToken.None);

            // By size, same.txt and edited.txt (4 bytes each) both count as Same, giving 2. Only
            // the content comparison marks edited.txt Different. Paths are relative to each root.
            Assert.Equal(2, bySize.Same);
            Assert.Equal(new[] { Path.Combine("sub", "onlya.txt") }, bySize.OnlyA);
            Assert.Equal(new[] { "onlyb.txt" }, bySize.OnlyB);
            Assert.Equal(new[] { "edited.txt" }, byContent.Different);
        }

        [Fact]
        public void HtmlReportListsFoldersFilesAndDuplicates()
        {
            string dir = Temp.Dir();
            // A name containing < and > checks that the report writes file names as HTML entities.
            var files = new[] { Temp.Write(dir, "<b>.txt", "12345"), Temp.Write(dir, "copy.txt", "12345") }.Select(p => Scanner.Make(new FileInfo(p))).ToList();
            var dups = Duplicates.Exact(files, CancellationToken.None, null);

            string html = File.ReadAllText(Tools.HtmlReport(files, dups));

            Assert.Contains("&lt;b&gt;.txt", html);
            Assert.DoesNotContain("<b>.txt", html);
            // The exact-duplicates heading must be followed by 1, the single group formed by the
            // two equal files.
            Assert.Contains(L.T("<h2>כפולים זהים</h2><p>") + "1", html);
        }
    }
}
