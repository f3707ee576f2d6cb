/*
 * Holds everything a render job needs and produces: the project, the output frame, whether the
 * export is lossless, the chosen encoder, the list of segments, size estimates, warnings and the
 * output paths. Summary turns this into a one-line description for display. VideoEncoderName maps
 * FFmpeg encoder ids to readable labels for that description.
 */
namespace LightCut.Core;

public sealed class RenderPlan
{
    public required Project Project { get; init; }
    public required OutputFrame Frame { get; init; }
    public bool Lossless { get; init; }
    public string ModeReason { get; init; } = "";
    public HwAccel Hardware { get; init; }

    public List<Segment> Segments { get; } = new();
    public string VideoEncoder { get; init; } = "";
    public Segment? Final { get; set; }
    public double Duration { get; init; }
    public long EstimatedTempBytes { get; set; }
    public long EstimatedOutputBytes { get; set; }
    public List<string> Warnings { get; } = new();
    public List<LosslessCut> Cuts { get; init; } = new();
    public string WorkDir { get; init; } = "";
    public string OutputPath { get; init; } = "";
    public string TempOutputPath { get; init; } = "";

    /// <summary>
    /// In lossless mode the line shows ModeReason instead of the frame, encoder and piece count.
    /// Audio-only exports show the extension uppercased, so ".mp3" becomes "MP3". The piece count
    /// is pluralised, giving "1 piece" but "3 pieces".
    /// </summary>
    public string Summary()
    {
        var et = Project.Export;
        if (Lossless)
            return $"Lossless (no re-encoding) · {Format.Duration(TimeSpan.FromSeconds(Duration))} · {ModeReason}";
        string what = et.IsAudioOnly
            ? $"Audio only ({et.Extension.TrimStart('.').ToUpperInvariant()})"
            : $"{Frame} · {VideoEncoderName(VideoEncoder)}";
        return $"{what} · {Format.Duration(TimeSpan.FromSeconds(Duration))} · {Segments.Count} piece{(Segments.Count == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Any id that is not listed is returned unchanged, so "libvpx" shows as "libvpx".
    /// </summary>
    public static string VideoEncoderName(string enc) => enc switch
    {
        "libx264" => "H.264 (CPU)",
        "libx265" => "H.265 (CPU)",
        "h264_qsv" => "H.264 (Intel Quick Sync)",
        "hevc_qsv" => "H.265 (Intel Quick Sync)",
        "h264_vaapi" => "H.264 (VA-API)",
        "hevc_vaapi" => "H.265 (VA-API)",
        "h264_nvenc" => "H.264 (NVIDIA)",
        "hevc_nvenc" => "H.265 (NVIDIA)",
        "h264_amf" => "H.264 (AMD)",
        "hevc_amf" => "H.265 (AMD)",
        "h264_videotoolbox" => "H.264 (Apple)",
        "hevc_videotoolbox" => "H.265 (Apple)",
        _ => enc,
    };
}
