/*
 * Runs ffprobe on one file and turns its JSON report into a MediaInfo with one StreamInfo per
 * stream, plus container duration, size, bitrate and chapter count. ProbeAsync launches the tool
 * and hands its output to Parse, which can also be called directly on a JSON string. The small
 * helpers Str, Tag, Int, Double and Rate return "" or 0 instead of throwing when a property is
 * missing, the element is not an object, or a number arrives as a string. Summary and Details only
 * read the parsed values to build text for display.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LightCut.Core;

/// <summary>Everything ffprobe tells us about one file. Immutable — re-probe rather than mutate.</summary>
public sealed class MediaInfo
{
    public string Path { get; init; } = "";
    public string FormatName { get; init; } = "";
    /// <summary>
    /// In seconds. Parse falls back to the longest stream duration when the container reports none,
    /// so it stays 0 only if no duration is known anywhere.
    /// </summary>
    public double Duration { get; init; }
    /// <summary>
    /// In bytes. It comes from ffprobe, or from the file length when ffprobe gives none, and is 0
    /// if both fail.
    /// </summary>
    public long Size { get; init; }
    public long BitRate { get; init; }
    public List<StreamInfo> Streams { get; init; } = [];
    public int ChapterCount { get; init; }

    /// <summary>First true video stream (excludes cover art — it has its own flag).</summary>
    public StreamInfo? Video => Streams.FirstOrDefault(s => s is { Kind: StreamKind.Video, IsCoverArt: false });
    public IEnumerable<StreamInfo> Audio => Streams.Where(s => s.Kind == StreamKind.Audio);
    public IEnumerable<StreamInfo> Subtitles => Streams.Where(s => s.Kind == StreamKind.Subtitle);
    public IEnumerable<StreamInfo> Attachments => Streams.Where(s => s.Kind == StreamKind.Attachment);

    /// <summary>"4K · HDR · HEVC · 8 chapters" style line for the bin tooltip.</summary>
    public string Summary
    {
        get
        {
            // The video part adds " N-bit" only when Is10BitOrMore, " HDR" only when IsHdr, and an
            // "i" after the height for interlaced streams.
            var parts = new List<string>();
            if (Video is { } v)
                parts.Add($"{StreamInfo.CodecName(v.Codec)}{(v.Is10BitOrMore ? $" {v.BitDepth}-bit" : "")}{(v.IsHdr ? " HDR" : "")} {v.Width}×{v.Height}{(v.IsInterlaced ? "i" : "")}");
            else
                parts.Add("no video");

            // Only the first audio stream is described, and the rest are counted: with three audio
            // streams the text ends in " +2". Trim runs before the count is added, so an empty
            // channel text leaves no stray space.
            var audio = Audio.ToList();
            if (audio.Count > 0)
            {
                var a = audio[0];
                parts.Add($"{StreamInfo.CodecName(a.Codec)} {StreamInfo.ChannelText(a.Channels)}".Trim() + (audio.Count > 1 ? $" +{audio.Count - 1}" : ""));
            }
            var subs = Subtitles.Count();
            if (subs > 0)
                parts.Add(subs == 1 ? "1 sub" : $"{subs} subs");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Full detail panel dump — "what's actually in this file" in one place.</summary>
    public string Details()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Path);
        // Bitrate uses integer division, so 1,499,999 b/s shows as 1,499 kb/s. It and Chapters are
        // left out when they are 0.
        sb.AppendLine($"Container: {FormatName}   Duration: {Format.Duration(TimeSpan.FromSeconds(Duration))}   Size: {Format.Size(Size)}"
            + (BitRate > 0 ? $"   Bitrate: {BitRate / 1000:N0} kb/s" : "")
            + (ChapterCount > 0 ? $"   Chapters: {ChapterCount}" : ""));
        sb.AppendLine();
        foreach (var s in Streams)
        {
            // The kind is padded to 9 characters so the descriptions line up. Video lines always
            // get pix_fmt, even when it is empty, but profile and transfer only when present.
            var line = $"#{s.Index}  {s.Kind,-9} {s.Describe()}";
            if (s.Kind == StreamKind.Video)
                line += $"  pix_fmt={s.PixelFormat}" + (s.Profile.Length > 0 ? $" profile={s.Profile}" : "")
                      + (s.ColorTransfer.Length > 0 ? $" transfer={s.ColorTransfer}" : "")
                      + (s.IsCoverArt ? " (cover art)" : "");
            if (s.Title.Length > 0) line += $"  \"{s.Title}\"";
            if (s.IsDefault) line += "  (default)";
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    // ---- Probing ------------------------------------------------------------

    public static async Task<MediaInfo> ProbeAsync(FFmpeg ff, string path, CancellationToken ct = default)
    {
        // "-v error" keeps stderr to real errors, so when probing fails r.Error holds the reason
        // passed on below.
        var r = await FFmpeg.RunAsync(ff.FFprobePath,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters", "--", path], ct);
        // A non-zero exit and an empty stdout both count as unreadable. The message is the cleaned
        // first stderr line, or a generic text when stderr is blank.
        if (r.ExitCode != 0 || string.IsNullOrWhiteSpace(r.Output))
        {
            var msg = r.Error.Trim();
            throw new InvalidDataException(string.IsNullOrEmpty(msg) ? "Not a readable video file" : FirstLine(msg));
        }
        return Parse(path, r.Output);
    }

    static string FirstLine(string s)
    {
        // Only the first line is used. After the bracket prefix is removed, the text after the
        // last ": " is kept, but only if something follows it. A line ending in ": " is returned
        // whole.
        var line = s.Split('\n')[0].Trim();
        // Drop ffprobe's class prefix: "[in#0 @ 0x...] actual message".
        if (line.StartsWith('[') && line.IndexOf("] ", StringComparison.Ordinal) is > 0 and var i)
            line = line[(i + 2)..];
        // Then just the tail: "Invalid data found when processing input".
        var colon = line.LastIndexOf(": ", StringComparison.Ordinal);
        return colon > 0 && colon < line.Length - 2 ? line[(colon + 2)..] : line;
    }

    /// <summary>Parses ffprobe JSON. Static so it can be unit-tested without running anything.</summary>
    public static MediaInfo Parse(string path, string json)
    {
        // Malformed JSON throws here. Every value is copied into strings and numbers before the
        // document is disposed on return.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var streams = new List<StreamInfo>();

        // With no "streams" array the list stays empty. Any codec_type other than the four known
        // ones is treated as Data.
        if (root.TryGetProperty("streams", out var arr))
            foreach (var el in arr.EnumerateArray())
            {
                var kind = Str(el, "codec_type") switch
                {
                    "video" => StreamKind.Video,
                    "audio" => StreamKind.Audio,
                    "subtitle" => StreamKind.Subtitle,
                    "attachment" => StreamKind.Attachment,
                    _ => StreamKind.Data,
                };

                // A default JsonElement has ValueKind Undefined, so absent tags or disposition
                // make every later Tag, Int and Double lookup return "" or 0.
                var tags = el.TryGetProperty("tags", out var t) ? t : default;
                var disp = el.TryGetProperty("disposition", out var d) ? d : default;
                var pix = Str(el, "pix_fmt");

                // Language "und" is stored as "". FrameRate takes avg_frame_rate, and when that is
                // "0/0" (Rate gives 0) it uses r_frame_rate. BitRate falls back to the Matroska
                // BPS tag when bit_rate is absent or 0.
                var s = new StreamInfo
                {
                    Index = Int(el, "index"),
                    Kind = kind,
                    Codec = Str(el, "codec_name"),
                    Profile = Str(el, "profile"),
                    Language = Tag(tags, "language") is { Length: > 0 } lang && lang != "und" ? lang : "",
                    Title = Tag(tags, "title"),
                    IsDefault = Int(disp, "default") == 1,
                    IsForced = Int(disp, "forced") == 1,

                    // Real suggested-thumbnail pictures have the attached_pic flag. Phone
                    // videos often have NEITHER that flag NOR a duration on the "image"
                    // stream, and just leaving the picture in made the exporter map it
                    // as a second video track — "video streams in the output" error every
                    // time the source is limited to one anyway. So: any video whose codec
                    // is itself an image codec and that has no real duration is a picture,
                    // not a video.
                    IsCoverArt = Int(disp, "attached_pic") == 1
                        || (kind == StreamKind.Video &&
                            Str(el, "codec_name") is "mjpeg" or "png" or "bmp"
                            && Double(el, "duration") < 1),
                    Width = Int(el, "width"),
                    Height = Int(el, "height"),
                    PixelFormat = pix,
                    FieldOrder = Str(el, "field_order"),
                    ColorPrimaries = Str(el, "color_primaries"),
                    ColorTransfer = Str(el, "color_transfer"),
                    ColorSpace = Str(el, "color_space"),
                    FrameRate = Rate(Str(el, "avg_frame_rate")) is var af && af > 0 ? af : Rate(Str(el, "r_frame_rate")),
                    Rotation = kind == StreamKind.Video ? RotationOf(el, tags) : 0,
                    BitDepth = kind == StreamKind.Video ? BitDepthOf(pix, Str(el, "bits_per_raw_sample")) : 0,
                    Channels = Int(el, "channels"),
                    ChannelLayout = Str(el, "channel_layout"),
                    SampleRate = (int)Double(el, "sample_rate"),
                    BitRate = Double(el, "bit_rate") is var br && br > 0 ? (long)br : (long)Double(tags, "BPS"),
                };
                streams.Add(s);
            }

        // A missing "format" object gives a default element, so format name, duration, size and
        // bitrate all read as empty or 0.
        var fmt = root.TryGetProperty("format", out var f) ? f : default;
        var duration = Double(fmt, "duration");
        if (duration <= 0)
            // Some containers (MKV) don't set it at the top level; the longest stream does know.
            if (root.TryGetProperty("streams", out var ss))
                foreach (var s in ss.EnumerateArray())
                    duration = Math.Max(duration, Double(s, "duration"));

        // When the size is unknown the file length is tried. Any error there is swallowed and the
        // size stays at its parsed value.
        var size = (long)Double(fmt, "size");
        if (size <= 0)
            try { size = new FileInfo(path).Length; } catch { }

        // A "chapters" property that is not an array counts as 0 chapters.
        var chapters = root.TryGetProperty("chapters", out var ch) && ch.ValueKind == JsonValueKind.Array
            ? ch.GetArrayLength() : 0;

        return new MediaInfo
        {
            Path = path,
            FormatName = Str(fmt, "format_name"),
            Duration = duration,
            Size = size,
            BitRate = (long)Double(fmt, "bit_rate"),
            Streams = streams,
            ChapterCount = chapters,
        };
    }

    static int RotationOf(JsonElement s, JsonElement tags)
    {
        // The last side-data entry that has a rotation wins. The legacy "rotate" tag is read only
        // when side data gave 0.
        double r = 0;
        if (s.TryGetProperty("side_data_list", out var sd) && sd.ValueKind == JsonValueKind.Array)
            foreach (var e in sd.EnumerateArray())
                if (e.TryGetProperty("rotation", out _)) r = Double(e, "rotation");
        if (r == 0) r = Double(tags, "rotate");
        // Normalizes to 0..359 and keeps only right angles: -90 becomes 270, 450 becomes 90, and
        // 45 is not a right angle, so it becomes 0.
        var n = ((int)Math.Round(r) % 360 + 360) % 360;
        return n is 90 or 180 or 270 ? n : 0;
    }

    /// <summary>bits_per_raw_sample when present, else infer from pix_fmt (yuv420p10le → 10).</summary>
    static int BitDepthOf(string pix, string raw)
    {
        // The 10-bit checks run before the 12 and 16 checks. For example "yuv420p10le" gives 10
        // and "gray12le" gives 12. An unmatched pix_fmt means 8, and an empty one means 0 (no
        // video format known).
        if (int.TryParse(raw, out var b) && b > 0) return b;
        if (pix.Contains("p10") || pix.Contains("10le") || pix.Contains("10be") || pix == "p010le") return 10;
        if (pix.Contains("p12") || pix.Contains("12le")) return 12;
        if (pix.Contains("p16") || pix.Contains("16le")) return 16;
        return pix.Length > 0 ? 8 : 0;
    }

    // ---- tiny JSON helpers (ffprobe omits or stringifies unpredictably) -------

    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString() : "";

    /// <summary>Tag keys are inconsistent across containers (TITLE, Title, title, language, LANGUAGE).</summary>
    static string Tag(JsonElement tags, string name)
    {
        // The first tag whose name matches without regard to case wins, so "TITLE" and "title" are
        // the same tag.
        if (tags.ValueKind != JsonValueKind.Object) return "";
        foreach (var p in tags.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// The cast truncates toward zero, so a value of "1.9" reads as 1.
    /// </summary>
    static int Int(JsonElement e, string name) => (int)Double(e, name);

    static double Double(JsonElement e, string name)
    {
        // Numbers are read directly, strings are parsed with the invariant culture, and anything
        // unparsable gives 0. For the name "BPS" only, a missing exact key falls back to the first
        // key starting with "BPS", for example "BPS-eng".
        if (e.ValueKind != JsonValueKind.Object) return 0;
        JsonElement v = default;
        var found = e.TryGetProperty(name, out v);
        // Matroska bitrate tags come in variants: BPS, BPS-eng, BPS-DESKTOP, …
        if (!found && name == "BPS")
            foreach (var p in e.EnumerateObject())
                if (p.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)) { v = p.Value; found = true; break; }
        if (!found) return 0;
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble()
            : double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>"30000/1001" → 29.97.</summary>
    static double Rate(string r)
    {
        // Needs exactly two parts and a positive denominator. "0/0" and a bare "25" both give 0,
        // which lets the FrameRate fallback above take over.
        var p = r.Split('/');
        return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0
            ? n / d : 0;
    }
}
