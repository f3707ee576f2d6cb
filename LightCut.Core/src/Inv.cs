using System.Globalization;

namespace LightCut.Core;

/// <summary>Invariant-culture number formatting. ffmpeg needs "1.5" on every machine, including ones set to de-DE.</summary>
public static class Inv
{
    /// <summary>
    /// The default format gives up to six decimals with no trailing zeros, so 1.5 prints "1.5" and
    /// 2 prints "2".
    /// </summary>
    public static string F(double v, string format = "0.######") => v.ToString(format, CultureInfo.InvariantCulture);
    public static string I(long v) => v.ToString(CultureInfo.InvariantCulture);
}
