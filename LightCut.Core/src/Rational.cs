using System.Globalization;

namespace LightCut.Core;

/// <summary>
/// Project frame rate. Video frame rates are rationals for a reason: 29.97 isn't a number,
/// it's 30000/1001, and every edit timestamp has to land on a frame boundary of that grid or
/// rounding drifts and audio slowly walks out of sync over a long video.
/// </summary>
public readonly record struct Rational(int Num, int Den)
{
    /// <summary>
    /// A zero denominator, including the default struct, gives 0 instead of infinity or NaN.
    /// </summary>
    public double Value => Den == 0 ? 0 : (double)Num / Den;

    /// <summary>
    /// 30/1 prints as "30" and 30000/1001 as "30000/1001".
    /// </summary>
    public override string ToString() => Den == 1 ? Num.ToString(CultureInfo.InvariantCulture) : $"{Num}/{Den}";

    /// <summary>"29.97" / "30" — what the UI shows.</summary>
    public string Display => Den == 1
        ? Num.ToString(CultureInfo.InvariantCulture)
        : Value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Absorbs nominal rates into their exact NTSC rational — typed 29.97 becomes 30000/1001,
    /// not 30/1. Both look identical on screen (0.###), but the exporter passes the value to
    /// ffmpeg as a fraction and 30/1 is exactly the one-frame-per-hour drift this type exists
    /// to prevent. Snapping at entry, rather than relying on every site that formats a rate to
    /// prefer "num/den", makes the hazard unconstructible.
    /// </summary>
    public static Rational FromDouble(double fps)
    {
        // Zero, negative or NaN input falls back to 30/1.
        if (fps <= 0 || double.IsNaN(fps)) return new(30, 1);
        // NTSC family first: 23.976, 29.97 and 59.94 are the ones tools actually get handed.
        foreach (var num in (int[])[24000, 30000, 48000, 60000, 120000])
            if (Math.Abs(fps - num / 1001.0) < 0.01) return new(num, 1001);
        if (Math.Abs(fps - Math.Round(fps)) < 0.01) return new((int)Math.Round(fps), 1);
        // General case: millihertz keeps 23.976 etc. representable without float noise.
        return new((int)Math.Round(fps * 1000), 1000);
    }

    /// <summary>Parses "30000/1001", "29.97", "120". Null on garbage so callers decide the fallback.</summary>
    public static Rational? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var slash = s.Split('/');
        // Both parts must be positive integers. "30/0" fails here, and then fails the decimal
        // parse too, so it returns null.
        if (slash.Length == 2 && int.TryParse(slash[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && int.TryParse(slash[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var d)
            && n > 0 && d > 0)
            return new(n, d);
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
            return FromDouble(v);
        return null;
    }
}
