namespace LightCut.Core;

/// <summary>Everything the export dialog can ask for, in one place so profiles and watch-folder presets share a shape.</summary>
public sealed class ExportSettings
{
    public string OutputPath { get; set; } = "";

    public OutputFormat Format { get; set; }
    public VideoCodec VideoCodec { get; set; } = VideoCodec.H264;
    public Quality Quality { get; set; } = Quality.High;
    public EncoderSpeed Speed { get; set; } = EncoderSpeed.Fast;

    public ExportMode Mode { get; set; }

    /// <summary>Target video height in pixels; 0 = source resolution.</summary>
    public int Resolution { get; set; } // 360 | 480 | 720 | 1080 | 2160 | 0
    /// <summary>"16:9" style target aspect; "" = source.</summary>
    public string AspectRatio { get; set; } = "";
    public FitMode Fit { get; set; }

    /// <summary>"30000/1001" style; "" = source.</summary>
    public string FrameRate { get; set; } = "";

    public HwAccel HwAccel { get; set; }
    public bool FallbackToSoftware { get; set; } = true;

    public bool NormalizeAudio { get; set; }
    public bool KeepTempFiles { get; set; }

    /// Audio-only outputs (MP3 · M4A · WAV).
    public bool IsAudioOnly => Format is OutputFormat.Mp3 or OutputFormat.M4a or OutputFormat.Wav;

    /// <summary>Kilobits/second for lossy audio exports (MP3 · M4A).</summary>
    public int AudioBitrate { get; set; } = 192;

    /// Audio bed.
    public string MusicPath { get; set; } = "";
    public double MusicVolumeDb { get; set; } = -12;
    public bool MusicLoop { get; set; } = true;
    public bool MusicDucking { get; set; } = true;
    public double MusicFadeOut { get; set; } = 3;

    /// Segmented export: split the video into parts of about this length (0 = one file).
    public int SegmentMinutes { get; set; } = 5;

    public string TempFolder { get; set; } = "";

    /// <summary>
    /// The copy is shallow, but every member shown is a value type or an immutable string, so
    /// editing the clone never changes the original.
    /// </summary>
    public ExportSettings Clone() => (ExportSettings)MemberwiseClone();

    /// <summary>
    /// The default arm covers Mp4 and any format not listed.
    /// </summary>
    public string Extension => Format switch
    {
        OutputFormat.Mkv => ".mkv",
        OutputFormat.Mov => ".mov",
        OutputFormat.Mp3 => ".mp3",
        OutputFormat.M4a => ".m4a",
        OutputFormat.Wav => ".wav",
        _ => ".mp4",
    };

    /// <summary>
    /// Formats not listed fall back to their enum name.
    /// </summary>
    public static string FormatName(OutputFormat f) => f switch
    {
        OutputFormat.Mp4 => "MP4 video (.mp4) — plays everywhere",
        OutputFormat.Mkv => "MKV video (.mkv)",
        OutputFormat.Mov => "QuickTime video (.mov)",
        OutputFormat.Mp3 => "Audio only — MP3 (.mp3)",
        OutputFormat.M4a => "Audio only — AAC (.m4a)",
        OutputFormat.Wav => "Audio only — WAV (.wav, uncompressed)",
        _ => f.ToString(),
    };
}
