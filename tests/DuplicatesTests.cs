/*
 * Tests duplicate finding and picture analysis on files made in a fresh temp folder. Entry turns a
 * path into a FileEntry through Scanner.Make, and Picture draws a 160x120 PNG from a function of x
 * and y. Exact grouping works on the entries alone. Similar needs ImageAnalyzer.AnalyzeAll to run
 * first so that every entry has its PHash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PrivoRa.Tests
{
    public class DuplicatesTests
    {
        static FileEntry Entry(string path) { return Scanner.Make(new FileInfo(path)); }

        /// <summary>
        /// Calls pixel once for every point, row by row, then saves the bitmap as PNG whatever the
        /// file name says.
        /// </summary>
        static string Picture(string dir, string name, Func<int, int, Color> pixel)
        {
            string p = Path.Combine(dir, name);
            using (var b = new Bitmap(160, 120))
            {
                for (int y = 0; y < b.Height; y++)
                    for (int x = 0; x < b.Width; x++) b.SetPixel(x, y, pixel(x, y));
                b.Save(p, ImageFormat.Png);
            }
            return p;
        }

        [Fact]
        public void ExactGroupsSameContentOnly()
        {
            string dir = Temp.Dir();
            var files = new[]
            {
                Temp.Write(dir, "a.txt", "12345"), Temp.Write(dir, "copy of a.txt", "12345"), Temp.Write(dir, "x/a.txt", "12345"),
                Temp.Write(dir, "same size.txt", "54321"), Temp.Write(dir, "other.txt", "123"),
            }.Select(Entry).ToList();

            // Of five files, three hold "12345", one holds "54321" of the same length, and one is
            // shorter. Only the three equal files form a group. Wasted is 10: the 5 bytes of each
            // of the two extra copies.
            var groups = Duplicates.Exact(files, CancellationToken.None, null);

            Assert.Single(groups);
            Assert.Equal(3, groups[0].Items.Count);
            Assert.Equal(10, groups[0].Wasted);
        }

        [Fact]
        public void SimilarJoinsNearPicturesButNotIdenticalOrDifferentOnes()
        {
            string dir = Temp.Dir();
            Func<double, Color> gray = v => Color.FromArgb((int)v, (int)v, (int)v);
            string a = Picture(dir, "a.png", (x, y) => gray(120 + 100 * Math.Sin(x / 13.0 + y / 29.0)));
            string b = Picture(dir, "b.png", (x, y) => gray(130 + 95 * Math.Sin(x / 13.0 + y / 29.0)));
            // a and b are the same sine pattern at slightly different brightness and contrast. c
            // is a different pattern, and an exact byte copy of it is made next.
            string c = Picture(dir, "c.png", (x, y) => gray(120 + 100 * Math.Cos(y / 7.0 - x / 31.0)));
            File.Copy(c, Path.Combine(dir, "c copy.png"));
            var images = new[] { a, b, c, Path.Combine(dir, "c copy.png") }.Select(Entry).ToList();

            ImageAnalyzer.AnalyzeAll(images, true, CancellationToken.None, null);
            // At distance 6, a and b must join one group. c and its identical copy must not appear
            // in any similar group.
            var groups = Duplicates.Similar(images, 6);

            Assert.All(images, i => Assert.True(i.HasPHash));
            var g = Assert.Single(groups);
            Assert.Equal(new[] { "a.png", "b.png" }, g.Items.Select(i => i.Name).OrderBy(n => n));
        }

        [Fact]
        public void AnalysisMeasuresDarkAndFlatPictures()
        {
            string dir = Temp.Dir();
            var dark = Entry(Picture(dir, "dark.png", (x, y) => Color.FromArgb(10, 10, 10)));
            // A checkerboard of single black and white pixels changes as much as possible between
            // neighbours, the opposite of the flat dark picture.
            var sharp = Entry(Picture(dir, "sharp.png", (x, y) => ((x + y) % 2 == 0) ? Color.White : Color.Black));

            ImageAnalyzer.AnalyzeAll(new[] { dark, sharp }, true, CancellationToken.None, null);

            Assert.True(dark.Brightness < AppSettings.Current.DarkThreshold);
            Assert.True(dark.Sharpness < AppSettings.Current.BlurThreshold);
            Assert.True(sharp.Sharpness > AppSettings.Current.BlurThreshold);
            Assert.Equal(160, sharp.Width);
        }
    }
}
