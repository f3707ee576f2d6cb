namespace LightCut.Core;

/// <summary>Durations, sizes and percentages as people read them.</summary>
public static class Format
{
    /// <summary>"0:01:30" — hours always shown, seconds rounded down.</summary>
    public static string Duration(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>"1.5 GB" — decimal units, as disks and file managers count them.</summary>
    public static string Size(long bytes)
    {
        if (bytes < 1000) return Inv.I(Math.Max(0, bytes)) + " B";
        string[] units = ["kB", "MB", "GB", "TB"];
        double v = bytes;
        int u = -1;
        while (v >= 1000 && u < units.Length - 1) { v /= 1000; u++; }
        return Inv.F(v, v < 10 ? "0.0" : "0") + " " + units[u];
    }

    /// <summary>"42%" for 0.42.</summary>
    public static string Percent(double fraction) => Inv.F(Math.Clamp(fraction, 0, 1) * 100, "0") + "%";

    /// <summary>"1 h 05 min", "3 min 20 s", "12 s".</summary>
    public static string Eta(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes:00} min";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} min {t.Seconds:00} s";
        return $"{(int)Math.Ceiling(t.TotalSeconds)} s";
    }
}
