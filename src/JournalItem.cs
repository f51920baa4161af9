/*
 * Holds the fields of one journal item line and its marks: position, paths, size, action, status,
 * hash and error text.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace PrivoRa
{
    /// <summary>One entry in an operation's journal.</summary>
    public class JournalItem
    {
        public int Index;
        public string Source, Dest;
        public long Size;
        public string Action;
        public JournalStatus Status;
        public string Sha;
        public string Error;
    }
}
