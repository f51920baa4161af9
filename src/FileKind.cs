/*
 * Declares a fixed set of file categories and string constants, each holding one escaped character
 * named for an icon, for use as text glyphs.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace PrivoRa
{
    public enum FileKind { Image, Video, Document, Audio, Archive, Installer, Other };
    public static class Glyph
    {
        public const string Home = "\uE80F", Folder = "\uE8B7", Photo = "\uEB9F", Video = "\uE714", Doc = "\uE8A5";
        public const string Backup = "\uE895", Cloud = "\uE753", Clean = "\uE74D", Tools = "\uE90F", Settings = "\uE713";
        /// <summary>
        /// Sync holds the same character as Backup, and Recycle below the same as Clean, so these
        /// pairs cannot be told apart by value.
        /// </summary>
        public const string Drive = "\uEDA2", Sparkle = "\uE945", Shield = "\uE83D", Sync = "\uE895", Zip = "\uF012";
        public const string Lock = "\uE72E", Compare = "\uE8F0", Restore = "\uE777", Report = "\uE9D2", Search = "\uE721";
        
        public const string Copy = "\uE8C8", Star = "\uE734", Check = "\uE73E", Warn = "\uE7BA", Apps = "\uE71D", Large = "\uE740", Recycle = "\uE74D", Play = "\uE768", Pause = "\uE769";
    }
}
