using System;
using System.Globalization;

namespace PrivoRa
{
    public static partial class FileTypes
    {
        /// <summary>
        /// The first date written in a file name, such as "IMG_20231225_101500.jpg". A match that is
        /// not a real calendar date, such as 2023-02-30, does not count.
        /// </summary>
        public static bool TryDateFromName(string name, out DateTime d)
        {
            d = DateTime.MinValue;
            var m = NameDate.Match(name ?? "");
            if (!m.Success) return false;
            return DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }
    }
}
