using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PrivoRa
{
    /// <summary>
    /// Calls into Windows. Where the Windows shell is absent (Mono on Linux), RAM and free space
    /// still come from ComputerInfo and DriveInfo, and the shell-only calls give their "could not"
    /// answer (false, null or 0), which every caller handles.
    /// </summary>
    public static class Native
    {
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll")] private static extern bool SetThreadPriority(IntPtr thread, int priority);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool GetDiskFreeSpaceEx(string dir, out ulong freeToCaller, out ulong total, out ulong totalFree);

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHEmptyRecycleBin(IntPtr owner, string root, uint flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon; public int iIcon; public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory { void GetImage(SIZE size, int flags, out IntPtr hbitmap); }
        [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int cx, cy; }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string path, IntPtr bindCtx, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

        /// <summary>Background mode lowers the thread's CPU and disk priority; false where it is not available.</summary>
        public static bool BeginBackground()
        {
            try { return Windows && SetThreadPriority(GetCurrentThread(), 0x00010000); } catch { return false; }
        }

        public static bool EndBackground()
        {
            try { return Windows && SetThreadPriority(GetCurrentThread(), 0x00020000); } catch { return false; }
        }

        public static bool FreeSpace(string path, out long free, out long total)
        {
            free = total = 0;
            try
            {
                if (Windows)
                {
                    ulong f, t, tf;
                    if (!GetDiskFreeSpaceEx(path, out f, out t, out tf)) return false;
                    free = (long)f; total = (long)t;
                    return true;
                }
                // The drive whose mount point is the longest prefix of the path holds it, even when the
                // path does not exist yet.
                string full = Path.GetFullPath(path);
                var d = DriveInfo.GetDrives().Where(x => full.StartsWith(x.RootDirectory.FullName, StringComparison.Ordinal))
                    .OrderByDescending(x => x.RootDirectory.FullName.Length).FirstOrDefault();
                if (d == null || !d.IsReady) return false;
                free = d.AvailableFreeSpace; total = d.TotalSize;
                return true;
            }
            catch { return false; }
        }

        /// <summary>used and total physical memory in bytes.</summary>
        public static bool Ram(out long used, out long total)
        {
            used = total = 0;
            try
            {
                var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
                total = (long)ci.TotalPhysicalMemory;
                used = total - (long)ci.AvailablePhysicalMemory;
                return total > 0;
            }
            catch { return false; }
        }

        /// <summary>Paths past the classic MAX_PATH of 260 characters trip many programs on Windows.</summary>
        public static bool IsLongPath(string path) { return path != null && path.Length >= 260; }

        /// <summary>Bytes in the recycle bins of all drives, with the number of items.</summary>
        public static long RecycleBinSize(out long count)
        {
            count = 0;
            if (!Windows) return 0;
            try
            {
                var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                if (SHQueryRecycleBin(null, ref info) != 0) return 0;
                count = info.i64NumItems;
                return info.i64Size;
            }
            catch { return 0; }
        }

        /// <summary>The user already confirmed with a typed word, so the shell's own prompt is skipped.</summary>
        public static bool EmptyRecycleBin(IntPtr owner)
        {
            if (!Windows) return false;
            try { return SHEmptyRecycleBin(owner, null, 0x1) == 0; } catch { return false; }
        }

        /// <summary>The shell's display name of a drive, e.g. "Backup (E:)"; null without the shell.</summary>
        public static string ShellName(string path)
        {
            if (!Windows) return null;
            try
            {
                var info = new SHFILEINFO();
                if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), 0x200) == IntPtr.Zero) return null;
                return info.szDisplayName;
            }
            catch { return null; }
        }

        /// <summary>The shell's cached thumbnail, at most size pixels on the long side; null without the shell.</summary>
        public static Bitmap ShellThumbnail(string path, int size)
        {
            if (!Windows) return null;
            IntPtr hbmp = IntPtr.Zero;
            try
            {
                IShellItemImageFactory factory;
                SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out factory);
                // SIIGBF_THUMBNAILONLY: never fall back to a file-type icon, which would hash as an image.
                factory.GetImage(new SIZE { cx = size, cy = size }, 0x08, out hbmp);
                Marshal.ReleaseComObject(factory);
                using (var b = Image.FromHbitmap(hbmp)) return new Bitmap(b);
            }
            catch { return null; }
            finally { if (hbmp != IntPtr.Zero) DeleteObject(hbmp); }
        }

        /// <summary>A picture of the file for previews: the shell's thumbnail, else a scaled decode of the formats GDI+ reads.</summary>
        public static Bitmap Thumbnail(string path, int size)
        {
            var b = ShellThumbnail(path, size);
            if (b != null || !FileTypes.GdiDecodable.Contains(Path.GetExtension(path))) return b;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var img = Image.FromStream(fs, false, false))
                {
                    double s = Math.Min(1.0, size / (double)Math.Max(img.Width, img.Height));
                    int w = Math.Max(1, (int)(img.Width * s)), h = Math.Max(1, (int)(img.Height * s));
                    var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    return bmp;
                }
            }
            catch { return null; }
        }
    }
}
