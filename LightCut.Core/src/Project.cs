using System.Text.Json;
using System.Text.Json.Serialization;

namespace LightCut.Core;

/// <summary>A rectangle: in output pixels for crops and blurs, in source pixels for crop-detection results.</summary>
public sealed class Rect
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }

    public Rect() { }
    public Rect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }

    public Rect Clone() => new(X, Y, W, H);
    public bool IsEmpty => W <= 0 || H <= 0;

    /// <summary>Make the rectangle sit inside a frame, on even pixel boundaries (h264 cannot do odd sizes).</summary>
    public Rect Normalized(int frameW, int frameH)
    {
        // & ~1 rounds down to even, and the clamp leaves at least 2 pixels to the right. For
        // example, X 101 and W 301 in a 640-wide frame become x 100 and w 300.
        int x = Math.Clamp(X, 0, Math.Max(0, frameW - 2)) & ~1;
        int y = Math.Clamp(Y, 0, Math.Max(0, frameH - 2)) & ~1;
        // The width never reaches past the frame edge, and the final Math.Max keeps both sides at
        // 2 or more.
        int w = Math.Clamp(W, 2, Math.Max(2, frameW - x)) & ~1;
        int h = Math.Clamp(H, 2, Math.Max(2, frameH - y)) & ~1;
        return new Rect(x, y, Math.Max(2, w), Math.Max(2, h));
    }

    public override string ToString() => $"{W}×{H} at {X},{Y}";
}

/// <summary>Brightness, contrast, colour, warmth, sharpening and smoothing.</summary>
public sealed class ColorAdjust
{
    /// <summary>−1 (black) … 0 (unchanged) … 1 (white).</summary>
    public double Brightness { get; set; }
    /// <summary>−1 (flat) … 0 … +1 (punchy).</summary>
    public double Contrast { get; set; }
    /// <summary>−1 (black and white) … 0 … +1 (vivid).</summary>
    public double Saturation { get; set; }
    /// <summary>−1 … 0 … +1 — midtone brightness.</summary>
    public double Gamma { get; set; }
    /// <summary>−1 (cool / blue) … 0 … +1 (warm / orange).</summary>
    public double Warmth { get; set; }
    /// <summary>−1 (green) … 0 … +1 (magenta) — finer than warmth.</summary>
    public double Tint { get; set; }
    /// <summary>0 … 1 — sharpness.</summary>
    public double Sharpen { get; set; }
    /// <summary>0 … 1 — smooths noise/grain (slow on big files).</summary>
    public double Denoise { get; set; }

    /// <summary>
    /// A shallow copy is a full copy here because every member is a double.
    /// </summary>
    public ColorAdjust Clone() => (ColorAdjust)MemberwiseClone();

    /// <summary>
    /// Computed from the fields, so it is never written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsNeutral => Brightness == 0 && Contrast == 0 && Saturation == 0 && Gamma == 0
        && Warmth == 0 && Tint == 0 && Sharpen == 0 && Denoise == 0;
}

/// <summary>A text label burned into the video for a stretch of its time.</summary>
public sealed class TextOverlay
{
    public string Text { get; set; } = "Title";
    public Anchor Position { get; set; } = Anchor.Bottom;

    /// <summary>Where the text goes, as a fraction of the frame — set by dragging it in the preview. Custom free spot.</summary>
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.5;
    /// <summary>Text height as a percentage of the video height.</summary>
    public double SizePercent { get; set; } = 6;
    /// <summary>A #RRGGBB colour.</summary>
    public string Color { get; set; } = "#FFFFFF";
    public bool Background { get; set; } = true;
    public double BackgroundOpacity { get; set; } = 0.45;
    public bool Outline { get; set; } = true;
    /// <summary>Fade in/out at both ends, in seconds.</summary>
    public double Fade { get; set; } = 0.3;
    /// <summary>A .ttf/.otf font file on disk. Empty uses the platform's default sans font.</summary>
    public string FontFile { get; set; } = "";

    /// <summary>Seconds on the clip's own clock — end 0 means until the clip ends.</summary>
    public double Start { get; set; }
    public double End { get; set; }

    public TextOverlay Clone() => (TextOverlay)MemberwiseClone();
}

/// <summary>A box covered with blur or pixelation (faces, number plates, …).</summary>
public sealed class BlurRegion
{
    public Rect Area { get; set; } = new(0, 0, 200, 200);
    /// <summary>3 … 100 — stronger is more private but slower.</summary>
    public double Strength { get; set; } = 60;
    /// <summary>False: blur (smooth and natural-looking). True: pixelate (mosaic look).</summary>
    public bool Pixelate { get; set; }
    public double Start { get; set; }
    public double End { get; set; }

    /// <summary>
    /// Area is cloned explicitly because Rect is mutable; a shallow copy would share one rectangle
    /// between both regions.
    /// </summary>
    public BlurRegion Clone() => new() { Area = Area.Clone(), Strength = Strength, Pixelate = Pixelate, Start = Start, End = End };
}

/// <summary>How one clip turns into the next.</summary>
public sealed class Transition
{
    public TransitionKind Kind { get; set; } = TransitionKind.None;
    /// <summary>Seconds the two videos overlap; capped at 45% of the shorter one so it can never swallow a clip.</summary>
    public double Duration { get; set; } = 1.0;

    public Transition Clone() => (Transition)MemberwiseClone();
}

/// <summary>A logo / watermark image kept in the corner for the whole export.</summary>
public sealed class Watermark
{
    public string ImagePath { get; set; } = "";
    public Anchor Position { get; set; } = Anchor.TopRight;
    /// <summary>Logo width as a percentage of the video width.</summary>
    public double SizePercent { get; set; } = 15;
    /// <summary>0.05 … 1.</summary>
    public double Opacity { get; set; } = 0.8;

    [JsonIgnore]
    public bool IsSet => !string.IsNullOrWhiteSpace(ImagePath);

    public Watermark Clone() => (Watermark)MemberwiseClone();
}

public sealed class Clip
{
    /// <summary>
    /// These are the first 12 hex characters of a new GUID. JSON cloning keeps the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    // What the source file was when the project was made — used to notice before export that it changed.
    public string SourcePath { get; set; } = "";
    public long SourceSize { get; set; }
    public DateTime SourceModified { get; set; }
    public double SourceDuration { get; set; }
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public double SourceFps { get; set; }
    public bool SourceHasAudio { get; set; }
    public string SourceVideoCodec { get; set; } = "";
    public string SourceAudioCodec { get; set; } = "";
    // Pixel format and audio layout as the file reports them.
    public string SourcePixelFormat { get; set; } = "";
    public int SourceAudioChannels { get; set; }
    public int SourceAudioRate { get; set; }
    /// <summary>Degrees from the file's rotate tag: 0, 90, 180 or 270 (clockwise).</summary>
    public int SourceRotation { get; set; }
    /// <summary>Which streams of the file are chosen — default video:0 + audio:0.</summary>
    public int SourceVideoIndex { get; set; } = -1;
    public int SourceAudioIndex { get; set; } = -1;

    /// <summary>Trim in/out, in source seconds.</summary>
    public double In { get; set; }
    public double Out { get; set; }

    public Rect? Crop { get; set; }
    public int Rotate { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }

    public ColorAdjust Color { get; set; } = new();
    public bool Deinterlace { get; set; }
    public bool Stabilize { get; set; }
    public double Speed { get; set; } = 1;

    public double VolumeDb { get; set; }
    public bool Mute { get; set; }
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }

    public List<TextOverlay> Texts { get; set; } = [];
    public List<BlurRegion> Blurs { get; set; } = [];

    /// <summary>What happens from this clip to the next one (ignored on the last clip).</summary>
    public Transition TransitionToNext { get; set; } = new();

    /// <summary>
    /// Speed is clamped to 0.25…4, and Out before In gives 0. For example, a 10 s trim at speed 2
    /// lasts 5 s.
    /// </summary>
    [JsonIgnore] public double OutputDuration => Math.Max(0, Out - In) / Math.Clamp(Speed, 0.25, 4);
    [JsonIgnore] public string FileName => Path.GetFileName(SourcePath);
    /// <summary>Width/height as the viewer will see the video after the rotate tag is applied.</summary>
    [JsonIgnore] public int DisplayWidth => SourceRotation is -90 or 90 or 270 ? SourceHeight : SourceWidth;
    [JsonIgnore] public int DisplayHeight => SourceRotation is -90 or 90 or 270 ? SourceWidth : SourceHeight;
    [JsonIgnore] public bool HasEffects => Crop != null || Rotate != 0 || FlipH || FlipV || !Color.IsNeutral
        || Deinterlace || Stabilize || Math.Abs(Speed - 1) > 1e-6 || Math.Abs(VolumeDb) > 1e-6 || Mute
        || FadeIn > 0 || FadeOut > 0 || Texts.Count > 0 || Blurs.Count > 0 || TransitionToNext.Kind != TransitionKind.None;

    /// <summary>A fresh clip for a file just opened — the whole file, untouched.</summary>
    public static Clip FromMedia(MediaInfo info)
    {
        var v = info.Video;
        var a = info.Audio.FirstOrDefault();
        // If the file can no longer be found, the probed size is kept and the modified time stays
        // default.
        var fi = new FileInfo(info.Path);
        return new Clip
        {
            SourcePath = info.Path,
            SourceSize = fi.Exists ? fi.Length : info.Size,
            SourceModified = fi.Exists ? fi.LastWriteTimeUtc : default,
            SourceDuration = info.Duration,
            SourceWidth = v?.Width ?? 0, SourceHeight = v?.Height ?? 0, SourceFps = v?.FrameRate ?? 0,
            SourceHasAudio = a != null,
            SourceVideoCodec = v?.Codec ?? "", SourceAudioCodec = a?.Codec ?? "",
            SourcePixelFormat = v?.PixelFormat ?? "",
            SourceAudioChannels = a?.Channels ?? 0, SourceAudioRate = a?.SampleRate ?? 0,
            SourceRotation = v?.Rotation ?? 0,
            SourceVideoIndex = v?.Index ?? -1, SourceAudioIndex = a?.Index ?? -1,
            In = 0, Out = info.Duration,
        };
    }

    /// <summary>
    /// A JSON round trip gives a deep copy, including lists, nested objects and the same Id, while
    /// JsonIgnore members are recomputed.
    /// </summary>
    public Clip Clone() => JsonSerializer.Deserialize<Clip>(JsonSerializer.Serialize(this, Project.JsonOptions), Project.JsonOptions)!;

    /// <summary>Human summary for the timeline card, e.g. "crop, 2 texts".</summary>
    public string EffectsSummary()
    {
        var parts = new List<string>();
        if (Crop != null) parts.Add("crop");
        if (Rotate != 0) parts.Add($"rotate {Rotate}°");
        if (FlipH || FlipV) parts.Add("flip");
        if (!Color.IsNeutral) parts.Add("color");
        if (Math.Abs(Speed - 1) > 1e-6) parts.Add(Inv.F(Speed, "0.##") + "× speed");
        if (Mute) parts.Add("muted");
        else if (Math.Abs(VolumeDb) > 1e-6) parts.Add((VolumeDb > 0 ? "+" : "") + Inv.F(VolumeDb, "0.#") + " dB");
        if (FadeIn > 0 || FadeOut > 0) parts.Add("fade");
        if (Texts.Count > 0) parts.Add(Texts.Count == 1 ? "1 text" : $"{Texts.Count} texts");
        if (Blurs.Count > 0) parts.Add(Blurs.Count == 1 ? "1 blur" : $"{Blurs.Count} blurs");
        if (Deinterlace) parts.Add("deinterlace");
        if (Stabilize) parts.Add("stabilize");
        // An untouched clip shows "—" rather than an empty line.
        return parts.Count == 0 ? "—" : string.Join(", ", parts);
    }
}

public sealed class Project
{
    public int Version { get; set; } = 1;
    public List<Clip> Clips { get; set; } = [];
    public ExportSettings Export { get; set; } = new();
    public Watermark Watermark { get; set; } = new();

    [JsonIgnore]
    public double Duration { get => ComputeDuration(); }

    private double ComputeDuration()
    {
        double d = 0;
        for (int i = 0; i < Clips.Count; i++)
        {
            d += Clips[i].OutputDuration;
            // Neighbouring clips overlap during a transition. For example, clips of 5 s and 4 s
            // with a 1 s transition give 8 s.
            if (i < Clips.Count - 1) d -= EffectiveTransition(i);   // a transition ends some length early
        }
        return Math.Max(0, d);
    }

    /// <summary>The transition length between clip i and i+1, already capped so it fits (0 = hard cut).</summary>
    public double EffectiveTransition(int i)
    {
        // Out-of-range indices and the last clip give 0, so its TransitionToNext is never used.
        if (i < 0 || i >= Clips.Count - 1) return 0;
        var t = Clips[i].TransitionToNext;
        if (t.Kind == TransitionKind.None || t.Duration <= 0) return 0;
        // The cap is 45% of the shorter clip. For example, clips of 4 s and 2 s cap at 0.9 s, so a
        // 1.5 s request becomes 0.9 s.
        double cap = Math.Min(Clips[i].OutputDuration, Clips[i + 1].OutputDuration) * 0.45;
        // Rounded to milliseconds, and never negative.
        return Math.Round(Math.Clamp(t.Duration, 0, Math.Max(0, cap)), 3);
    }

    /// <summary>
    /// Null members such as an absent Crop are left out of the file, and they read back as null.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public Project Clone() => FromJson(ToJson())!;

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
    /// <summary>
    /// JSON that deserializes to null ("null") yields an empty project rather than null.
    /// </summary>
    public static Project FromJson(string json) => JsonSerializer.Deserialize<Project>(json, JsonOptions) ?? new Project();

    public static Project Load(string path)
    {
        var p = FromJson(File.ReadAllText(path));
        foreach (var c in p.Clips)
            if (!Path.IsPathRooted(c.SourcePath))   // a project may sit in a sub-folder of the footage
                c.SourcePath = Path.GetFullPath(Path.Join(Path.GetDirectoryName(Path.GetFullPath(path)), c.SourcePath));
        return p;
    }

    /// <summary>
    /// The save goes through a temp file, and the previous file is kept as .bak.
    /// </summary>
    public void Save(string path) => SafeFile.WriteAllText(path, ToJson(), keepBackup: true);

    /// <summary>First reason the project cannot be exported, or null.</summary>
    public string? Validate()
    {
        if (Clips.Count == 0) return "Add at least one video first.";
        for (int i = 0; i < Clips.Count; i++)
        {
            var c = Clips[i];
            if (!File.Exists(c.SourcePath)) return $"Clip {i + 1}: the source file is missing: {c.SourcePath}";
            // Trims shorter than 0.05 s are rejected. The check uses the source span, before speed
            // is applied.
            if (c.Out - c.In < Timeline.MinLength) return $"Clip {i + 1} ({c.FileName}) is too short — check its start and end.";
            // Clips without video are allowed only for audio-only exports.
            if (!Export.IsAudioOnly && c.SourceWidth <= 0) return $"Clip {i + 1} ({c.FileName}) has no video.";
        }
        if (string.IsNullOrWhiteSpace(Export.OutputPath)) return "Choose where to save the result (Export → Save as).";
        foreach (var c in Clips)
            if (PathUtil.Same(c.SourcePath, Export.OutputPath)) return "The result cannot overwrite one of the source videos.";
        if (!string.IsNullOrWhiteSpace(Export.MusicPath) && !File.Exists(Export.MusicPath)) return "The background music file does not exist: " + Export.MusicPath;
        if (Watermark.IsSet && !File.Exists(Watermark.ImagePath)) return "The logo / watermark image does not exist: " + Watermark.ImagePath;
        return null;
    }

    /// <summary>Source files that changed (or disappeared) since the clips were added — shown as a warning, never a block.</summary>
    public List<string> ChangedSources()
    {
        var list = new List<string>();
        // Each file is checked once even when several clips use it, and its size is compared with
        // the first clip that has that path.
        foreach (var p in Clips.Select(c => c.SourcePath).Distinct(StringComparer.Ordinal))
        {
            try
            {
                var fi = new FileInfo(p);
                if (!fi.Exists) { list.Add("Missing: " + p); continue; }
                var clip = Clips.First(c => c.SourcePath == p);
                // A stored size of 0 means unknown, so no size check is done.
                if (clip.SourceSize > 0 && fi.Length != clip.SourceSize)
                    list.Add("Changed (different size): " + p);
            }
            catch { list.Add("Not accessible: " + p); }
        }
        return list;
    }
}
