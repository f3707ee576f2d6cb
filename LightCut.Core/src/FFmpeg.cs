using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LightCut.Core;

/// <summary>What a finished process printed.</summary>
public sealed record ProcessResult(int ExitCode, string Output, string Error);

/// <summary>
/// One ffmpeg/ffprobe pair: where the programs are, what they can do (encoders, filters) and which
/// hardware encoders really work on this machine.
/// </summary>
public sealed class FFmpeg
{
    private readonly HashSet<string> _encoders = new(StringComparer.Ordinal);
    private readonly HashSet<string> _filters = new(StringComparer.Ordinal);
    private readonly Dictionary<(HwAccel, VideoCodec), bool> _tested = new();

    private FFmpeg(string ffmpeg, string ffprobe)
    {
        FFmpegPath = ffmpeg;
        FFprobePath = ffprobe;
    }

    public string FFmpegPath { get; }
    public string FFprobePath { get; }

    /// <summary>The first line of <c>ffmpeg -version</c>.</summary>
    public string Version { get; private set; } = "";

    /// <summary>"5.1.6" out of "ffmpeg version 5.1.6-0+deb12u1 Copyright …".</summary>
    public string ShortVersion
    {
        get
        {
            var parts = Version.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var v = parts.Length >= 3 && parts[1] == "version" ? parts[2] : Version;
            // Distribution suffixes are dropped from release numbers; git builds keep their name.
            return v.Length > 0 && char.IsDigit(v[0]) && v.IndexOf('-') is > 0 and var dash ? v[..dash] : v;
        }
    }

    /// <summary>The device the VA-API encoders open.</summary>
    public static string VaapiDevice => "/dev/dri/renderD128";

    public bool HasEncoder(string name) => _encoders.Contains(name);
    public bool HasFilter(string name) => _filters.Contains(name);

    /// <summary>
    /// Finds ffmpeg and ffprobe side by side: in the given file's folder or the given folder; with
    /// nothing given, the copy that <see cref="FFmpegInstaller"/> made, then PATH. Null when not found.
    /// </summary>
    public static FFmpeg? Locate(string? fileOrFolder)
    {
        if (!string.IsNullOrWhiteSpace(fileOrFolder))
        {
            if (Directory.Exists(fileOrFolder)) return Pair(fileOrFolder);
            if (!File.Exists(fileOrFolder)) return null;
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileOrFolder))!;
            var probe = Path.Join(dir, Exe("ffprobe"));
            return File.Exists(probe) ? new FFmpeg(Path.GetFullPath(fileOrFolder), probe) : null;
        }
        if (Pair(FFmpegInstaller.InstallFolder) is { } own) return own;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            if (Pair(dir) is { } found) return found;
        return null;
    }

    private static FFmpeg? Pair(string dir)
    {
        var ff = Path.Join(dir, Exe("ffmpeg"));
        var fp = Path.Join(dir, Exe("ffprobe"));
        return File.Exists(ff) && File.Exists(fp) ? new FFmpeg(Path.GetFullPath(ff), Path.GetFullPath(fp)) : null;
    }

    internal static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>Reads the version, the encoders and the filters of this ffmpeg.</summary>
    public async Task InitAsync(CancellationToken ct = default)
    {
        var version = await RunAsync(FFmpegPath, ["-hide_banner", "-version"], ct);
        if (version.ExitCode != 0 || string.IsNullOrWhiteSpace(version.Output))
            throw new ConversionException($"{FFmpegPath} -version failed (exit code {version.ExitCode}): {version.Error.Trim()}");
        Version = version.Output.Split('\n')[0].Trim();

        var encoders = await RunAsync(FFmpegPath, ["-hide_banner", "-encoders"], ct);
        var filters = await RunAsync(FFmpegPath, ["-hide_banner", "-filters"], ct);
        _encoders.Clear();
        _filters.Clear();
        // List lines are "<flags> <name> <description>"; the legend lines have "=" where the name is.
        foreach (var (text, set, flags) in new[] { (encoders.Output, _encoders, @"^[VAS][F.][S.][X.][B.][D.]$"), (filters.Output, _filters, @"^[T.][S.][C.]$") })
            foreach (var line in text.Split('\n'))
            {
                var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 2 && t[1] != "=" && Regex.IsMatch(t[0], flags)) set.Add(t[1]);
            }
    }

    /// <summary>Runs a program to its end and returns what it printed.</summary>
    public static async Task<ProcessResult> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + exe);
        using var reg = ct.Register(() => { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } });
        var output = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = p.StandardError.ReadToEndAsync(CancellationToken.None);
        await p.WaitForExitAsync(CancellationToken.None);
        var result = new ProcessResult(p.ExitCode, await output, await error);
        ct.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>The command as one line that can be pasted into a terminal.</summary>
    public static string CommandLine(string exe, IEnumerable<string> args) =>
        string.Join(' ', args.Prepend(exe).Select(Quote));

    private static string Quote(string a)
    {
        if (a.Length > 0 && Regex.IsMatch(a, @"^[A-Za-z0-9_\-.,/:=+@%]+$")) return a;
        return OperatingSystem.IsWindows()
            ? "\"" + a.Replace("\"", "\\\"") + "\""
            : "'" + a.Replace("'", "'\\''") + "'";
    }

    public static string HwName(HwAccel hw) => hw switch
    {
        HwAccel.None => "CPU",
        HwAccel.Auto => "Automatic",
        HwAccel.Nvenc => "NVIDIA (NVENC)",
        HwAccel.Qsv => "Intel Quick Sync",
        HwAccel.Amf => "AMD (AMF)",
        HwAccel.VideoToolbox => "Apple VideoToolbox",
        HwAccel.Vaapi => "VA-API",
        _ => hw.ToString(),
    };

    /// <summary>The hardware encoder for a codec, or null when that hardware has none.</summary>
    public static string? HwEncoderName(HwAccel hw, VideoCodec codec)
    {
        string? prefix = codec switch { VideoCodec.H264 => "h264", VideoCodec.Hevc => "hevc", _ => null };
        string? suffix = hw switch
        {
            HwAccel.Nvenc => "nvenc",
            HwAccel.Qsv => "qsv",
            HwAccel.Amf => "amf",
            HwAccel.VideoToolbox => "videotoolbox",
            HwAccel.Vaapi => "vaapi",
            _ => null,
        };
        return prefix is null || suffix is null ? null : prefix + "_" + suffix;
    }

    /// <summary>The hardware kinds worth trying on this operating system.</summary>
    private static HwAccel[] Candidates() =>
        OperatingSystem.IsMacOS() ? [HwAccel.VideoToolbox]
        : OperatingSystem.IsWindows() ? [HwAccel.Nvenc, HwAccel.Qsv, HwAccel.Amf]
        : [HwAccel.Nvenc, HwAccel.Qsv, HwAccel.Vaapi];

    /// <summary>Every hardware encoder that passes a real short test encode.</summary>
    public async Task<List<(HwAccel Accel, List<VideoCodec> Codecs)>> DetectHardwareAsync(CancellationToken ct = default)
    {
        var found = new List<(HwAccel Accel, List<VideoCodec> Codecs)>();
        foreach (var hw in Candidates())
        {
            var codecs = new List<VideoCodec>();
            foreach (var codec in new[] { VideoCodec.H264, VideoCodec.Hevc })
                if (await WorksAsync(hw, codec, ct)) codecs.Add(codec);
            if (codecs.Count > 0) found.Add((hw, codecs));
        }
        return found;
    }

    /// <summary>The hardware that will really encode <paramref name="codec"/>: Auto picks the first that works; None when none does.</summary>
    public async Task<HwAccel> ResolveHardwareAsync(HwAccel hw, VideoCodec codec, CancellationToken ct = default)
    {
        if (hw == HwAccel.None) return HwAccel.None;
        foreach (var candidate in hw == HwAccel.Auto ? Candidates() : [hw])
            if (await WorksAsync(candidate, codec, ct)) return candidate;
        return HwAccel.None;
    }

    private async Task<bool> WorksAsync(HwAccel hw, VideoCodec codec, CancellationToken ct)
    {
        var enc = HwEncoderName(hw, codec);
        if (enc is null || !HasEncoder(enc)) return false;
        lock (_tested)
            if (_tested.TryGetValue((hw, codec), out var known)) return known;
        var args = new List<string> { "-hide_banner", "-nostdin", "-v", "error" };
        if (hw == HwAccel.Vaapi) args.AddRange(["-vaapi_device", VaapiDevice]);
        args.AddRange(["-f", "lavfi", "-i", "color=c=black:s=320x240:r=25:d=0.4",
                       "-vf", RenderPlanner.PixelFilter(hw), "-frames:v", "8", "-c:v", enc, "-f", "null", "-"]);
        bool ok;
        try { ok = (await RunAsync(FFmpegPath, args, ct)).ExitCode == 0; }
        catch (OperationCanceledException) { throw; }
        catch { ok = false; }
        Log.Info($"Hardware test {enc}: {(ok ? "works" : "not available")}");
        lock (_tested) _tested[(hw, codec)] = ok;
        return ok;
    }
}
