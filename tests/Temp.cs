/*
 * Each call either makes a new, uniquely named folder under the system temp path or writes a text
 * file, creating its parent folders first.
 */
using System;
using System.IO;

namespace PrivoRa.Tests
{
    /// <summary>Folders and files made fresh for each test under the run's own temp folder.</summary>
    static class Temp
    {
        public static string Dir()
        {
            // Ten characters of a dashless GUID keep the name short. Folders made here are not
            // deleted afterwards.
            var d = Path.Combine(Path.GetTempPath(), "gs-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string dir, string rel, string content, DateTime? modified = null)
        {
            var p = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, content);
            // The optional time is set after the write, because writing the file updates the
            // last-write time.
            if (modified != null) File.SetLastWriteTime(p, modified.Value);
            return p;
        }
    }
}
