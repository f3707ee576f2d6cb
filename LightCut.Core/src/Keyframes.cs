using System.Globalization;
using System.Text.Json;

namespace LightCut.Core;

/// <summary>Where the lossless copy of one clip can really start.</summary>
/// <param name="ClipIndex">The clip, 0-based.</param>
/// <param name="RequestedIn">The clip's own In, in source seconds.</param>
/// <param name="In">The first keyframe at or after <paramref name="RequestedIn"/>.</param>
/// <param name="Impossible">No keyframe lies between the clip's In and Out.</param>
public sealed record LosslessCut(int ClipIndex, double RequestedIn, double In, bool Impossible)
{
    /// <summary>
    /// How much later than asked the copy starts — never negative. A stream copy can only start at a
    /// keyframe, and the cut only ever moves to a later one: an earlier keyframe would bring back
    /// footage that was cut away on purpose, and the length check of the copied piece would then
    /// measure a clip the user never made.
    /// </summary>
    public double Shift => Math.Max(0, In - RequestedIn);
}

/// <summary>Reads the keyframes around each clip's start with ffprobe.</summary>
public static class Keyframes
{
    /// <summary>One cut per clip, in clip order.</summary>
    public static async Task<List<LosslessCut>> AnalyzeAsync(FFmpeg ff, Project project, CancellationToken ct = default)
    {
        var cuts = new List<LosslessCut>();
        for (int i = 0; i < project.Clips.Count; i++)
        {
            var c = project.Clips[i];
            double? key = await FirstKeyframeAsync(ff, c, ct);
            cuts.Add(key is { } k && k < c.Out
                ? new LosslessCut(i, c.In, Math.Max(c.In, k), false)
                : new LosslessCut(i, c.In, c.In, true));
        }
        return cuts;
    }

    /// <summary>The first keyframe at or after the clip's In, in source seconds, or null.</summary>
    private static async Task<double?> FirstKeyframeAsync(FFmpeg ff, Clip c, CancellationToken ct)
    {
        string stream = c.SourceVideoIndex >= 0 ? Inv.I(c.SourceVideoIndex) : "v:0";
        // ffprobe's intervals are stream timestamps, while In is counted from the file's start.
        var start = await FFmpeg.RunAsync(ff.FFprobePath,
            ["-v", "error", "-show_entries", "format=start_time", "-of", "csv=p=0", "--", c.SourcePath], ct);
        double offset = double.TryParse(start.Output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0;

        var r = await FFmpeg.RunAsync(ff.FFprobePath,
            ["-v", "error", "-select_streams", stream, "-show_entries", "packet=pts_time,flags", "-of", "json",
             "-read_intervals", $"{Inv.F(offset + c.In)}%{Inv.F(offset + c.Out)}", "--", c.SourcePath], ct);
        if (r.ExitCode != 0) throw new InvalidDataException($"{c.FileName}: the keyframes could not be read: {r.Error.Trim()}");

        double? best = null;
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(r.Output) ? "{}" : r.Output);
        if (!doc.RootElement.TryGetProperty("packets", out var packets)) return null;
        foreach (var p in packets.EnumerateArray())
        {
            if (!p.TryGetProperty("flags", out var f) || !(f.GetString() ?? "").Contains('K')) continue;
            if (!p.TryGetProperty("pts_time", out var pt)
                || !double.TryParse(pt.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) continue;
            t -= offset;
            // Half a millisecond absorbs the rounding of stored times.
            if (t >= c.In - 0.0005 && (best is null || t < best)) best = t;
        }
        return best;
    }
}
