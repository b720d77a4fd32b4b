/*
 * Formats Unity colors as hex strings starting with '#'. The Color overloads convert to Color32
 * and hand off to the byte overload, which writes each channel as two uppercase hex digits and
 * adds alpha only when asked.
 */
using UnityEngine;

public static class GraphicsExtensions
{
    public static string HexString(this Color aColor)
    {
        return HexString((Color32)aColor, false);
    }

    public static string HexString(this Color aColor, bool includeAlpha)
    {
        return HexString((Color32)aColor, includeAlpha);
    }

    public static string HexString(this Color32 aColor, bool includeAlpha)
    {
        string r = aColor.r.ToString("X2");
        string g = aColor.g.ToString("X2");
        string b = aColor.b.ToString("X2");
        string a = aColor.a.ToString("X2");
        while (r.Length < 2) r = "0" + r;
        while (g.Length < 2) g = "0" + g;
        while (b.Length < 2) b = "0" + b;
        while (a.Length < 2) a = "0" + a;
        if (includeAlpha)
            return "#" + r + g + b + a;
        // Example: Color32(255, 128, 0, 255) gives #FF8000, or #FF8000FF with alpha.
        return "#" + r + g + b;
    }
}
