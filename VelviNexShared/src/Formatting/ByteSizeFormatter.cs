/*
 * Turns a byte count into a short invariant-culture string in 1024 steps: 500 gives "500 B", 1536
 * gives "1.5 KB", a negative count gives "?", and gigabytes and terabytes show two decimals.
 */
using System.Globalization;

namespace VelviNex.Shared.Formatting;

public static class ByteSizeFormatter
{
    public static string Format(long bytes)
    {
        if (bytes < 0)
            return "?";

        if (bytes < 1024)
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";

        double kb = bytes / 1024.0;
        if (kb < 1024.0)
            return kb.ToString("0.0", CultureInfo.InvariantCulture) + " KB";

        double mb = kb / 1024.0;
        if (mb < 1024.0)
            return mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB";

        double gb = mb / 1024.0;
        if (gb < 1024.0)
            return gb.ToString("0.00", CultureInfo.InvariantCulture) + " GB";

        double tb = gb / 1024.0;
        return tb.ToString("0.00", CultureInfo.InvariantCulture) + " TB";
    }
}
