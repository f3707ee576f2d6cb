using System.Globalization;
using System.Text.RegularExpressions;

namespace LightCut.Core;

/// <summary>Times as they are typed and shown in the time boxes.</summary>
public static class TimeText
{
    /// <summary>"0:01:30.250" — to the millisecond, so a frame can be told apart.</summary>
    public static string Format(double seconds)
    {
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        return $"{ms / 3_600_000}:{ms / 60_000 % 60:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    }

    /// <summary>Seconds alone, "2.5" — for times on a clip's own clock.</summary>
    public static string Seconds(double seconds) => Inv.F(seconds, "0.###");

    /// <summary>Reads "90", "1:30", "01:02:03.5" (a ',' fraction too) and what <see cref="Format"/> prints; null for anything else.</summary>
    public static double? Parse(string? text)
    {
        var s = (text ?? "").Trim();
        if (!Regex.IsMatch(s, @"^\d+(:\d{1,2}){0,2}([.,]\d+)?$")) return null;
        // Fields are not range-checked: "1:75" gives 135. Each part shifts the total by 60, so
        // "01:02:03.5" gives (1*60+2)*60+3.5 = 3723.5.
        double value = 0;
        foreach (var part in s.Replace(',', '.').Split(':'))
            value = value * 60 + double.Parse(part, CultureInfo.InvariantCulture);
        return value;
    }
}
