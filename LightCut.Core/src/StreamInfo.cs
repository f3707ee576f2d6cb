/*
 * Holds the fields of one probed stream, set once at creation, and turns them into short display
 * text. Empty strings and zeros mean the value is unknown, and Describe leaves those out.
 */
namespace LightCut.Core;

/// <summary>One stream of a probed file, as ffprobe reports it.</summary>
public sealed class StreamInfo
{
    public int Index { get; init; }
    public StreamKind Kind { get; init; }
    public string Codec { get; init; } = "";
    public string Profile { get; init; } = "";
    public string Language { get; init; } = "";
    public string Title { get; init; } = "";
    public bool IsDefault { get; init; }
    public bool IsForced { get; init; }
    public bool IsCoverArt { get; init; }

    // Video
    public int Width { get; init; }
    public int Height { get; init; }
    public string PixelFormat { get; init; } = "";
    public string FieldOrder { get; init; } = "";
    public string ColorPrimaries { get; init; } = "";
    public string ColorTransfer { get; init; } = "";
    public string ColorSpace { get; init; } = "";
    public double FrameRate { get; init; }
    public int Rotation { get; init; }
    public int BitDepth { get; init; }

    // Audio
    public int Channels { get; init; }
    public string ChannelLayout { get; init; } = "";
    public int SampleRate { get; init; }

    /// <summary>
    /// Describe shows this with integer division by 1000, so 128000 appears as "128 kb/s".
    /// </summary>
    public long BitRate { get; init; }

    public bool Is10BitOrMore => BitDepth >= 10;

    /// <summary>PQ (HDR10) and HLG transfer curves.</summary>
    public bool IsHdr => ColorTransfer is "smpte2084" or "arib-std-b67";

    /// <summary>"progressive" and an unknown order count as not interlaced.</summary>
    public bool IsInterlaced => FieldOrder is "tt" or "bb" or "tb" or "bt";

    /// <summary>"H.264 1920×1080 29.97 fps" / "AAC stereo 48 kHz" style text.</summary>
    public string Describe()
    {
        var parts = new List<string> { CodecName(Codec) };
        switch (Kind)
        {
            case StreamKind.Video:
                // An interlaced field order adds an "i", as in "1920×1080i".
                parts.Add($"{Width}×{Height}{(IsInterlaced ? "i" : "")}");
                // With at most three decimals and no trailing zeros, 29.97003 shows as "29.97" and
                // 25 as "25".
                if (FrameRate > 0) parts.Add(Inv.F(FrameRate, "0.###") + " fps");
                if (BitDepth > 8) parts.Add($"{BitDepth}-bit");
                if (IsHdr) parts.Add("HDR");
                if (Rotation != 0) parts.Add($"rotated {Rotation}°");
                break;
            case StreamKind.Audio:
                parts.Add(ChannelText(Channels));
                // 44100 shows as "44.1 kHz" and 48000 as "48 kHz".
                if (SampleRate > 0) parts.Add(Inv.F(SampleRate / 1000.0, "0.#") + " kHz");
                break;
        }
        if (BitRate > 0) parts.Add($"{BitRate / 1000} kb/s");
        if (Language.Length > 0) parts.Add($"[{Language}]");
        // Empty parts are dropped, such as an unknown codec or the empty channel text for zero
        // channels, so no double spaces appear.
        return string.Join(' ', parts.Where(p => p.Length > 0));
    }

    /// <summary>The name people know a codec by; unknown codecs show their ffmpeg name in capitals.</summary>
    public static string CodecName(string codec) => codec switch
    {
        "h264" => "H.264",
        "hevc" => "H.265",
        "av1" => "AV1",
        "vp9" => "VP9",
        "vp8" => "VP8",
        "mpeg4" => "MPEG-4",
        "mpeg2video" => "MPEG-2",
        "prores" => "ProRes",
        "mjpeg" => "Motion JPEG",
        "aac" => "AAC",
        "mp3" => "MP3",
        "ac3" => "Dolby Digital",
        "eac3" => "Dolby Digital Plus",
        "opus" => "Opus",
        "vorbis" => "Vorbis",
        "flac" => "FLAC",
        "alac" => "ALAC",
        "" => "",
        _ when codec.StartsWith("pcm_") => "PCM",
        _ => codec.ToUpperInvariant(),
    };

    /// <summary>
    /// Zero or negative counts give empty text, which Describe then drops; counts not listed here,
    /// such as 3, give "3 channels".
    /// </summary>
    public static string ChannelText(int channels) => channels switch
    {
        <= 0 => "",
        1 => "mono",
        2 => "stereo",
        6 => "5.1",
        8 => "7.1",
        _ => $"{channels} channels",
    };
}
