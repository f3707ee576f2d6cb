using System.Diagnostics;
using LightCut.Core;

namespace LightCut.Tests;

/// <summary>Runs the built <c>lightcut</c> as a user would, with its own data folder and stubs/bin first on PATH.</summary>
public sealed class Cli
{
    public static readonly string Repo = FindRepo();
    public static readonly string Dll = Path.Join(AppContext.BaseDirectory, "lightcut.dll");

    public string Data { get; } = Media.NewFolder("data");
    public Dictionary<string, string> Env { get; } = new();

    static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d is not null && !File.Exists(Path.Join(d.FullName, "LightCut.sln"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("LightCut.sln not found");
    }

    public ProcessStartInfo Start(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Media.Folder };
        psi.ArgumentList.Add(Dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = Data;
        psi.Environment["PATH"] = Path.Join(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["LIGHTCUT_STUB_LOG"] = Path.Join(Data, "stub-calls.log");
        foreach (var (k, v) in Env) psi.Environment[k] = v;
        return psi;
    }

    public (int Code, string Out, string Err) Run(params string[] args)
    {
        using var p = Process.Start(Start(args))!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(TimeSpan.FromMinutes(3))) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        return (p.ExitCode, output, err.Result);
    }

    public string StubCalls => File.Exists(Path.Join(Data, "stub-calls.log")) ? File.ReadAllText(Path.Join(Data, "stub-calls.log")) : "";
}

/// <summary>Small videos made with ffmpeg's lavfi sources, once per test run.</summary>
public static class Media
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("lightcut-tests-").FullName;
    static readonly FFmpeg FF = InitFF();

    /// <summary>10 s, 320×240 25 fps H.264 with a keyframe every 2 s, AAC audio.</summary>
    public static readonly string A = Make("a.mp4", 10, "320x240");
    /// <summary>6 s, same format as A.</summary>
    public static readonly string B = Make("b.mp4", 6, "320x240");

    static FFmpeg InitFF()
    {
        var ff = FFmpeg.Locate(null) ?? throw new InvalidOperationException("ffmpeg is needed for the tests");
        Task.Run(() => ff.InitAsync()).GetAwaiter().GetResult();
        return ff;
    }

    public static string NewFolder(string name) => Directory.CreateDirectory(Path.Join(Folder, name + "-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    public static string Make(string name, double seconds, string size, bool audio = true, string? folder = null)
    {
        var path = Path.Join(folder ?? Folder, name);
        var args = new List<string> { "-hide_banner", "-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc2=s={size}:r=25:d={Inv.F(seconds)}" };
        if (audio) args.AddRange(["-f", "lavfi", "-i", $"sine=f=440:r=48000:d={Inv.F(seconds)}"]);
        args.AddRange(["-c:v", "libx264", "-preset", "ultrafast", "-g", "50", "-keyint_min", "50", "-sc_threshold", "0", "-pix_fmt", "yuv420p"]);
        if (audio) args.AddRange(["-c:a", "aac", "-shortest"]);
        args.Add(path);
        var exe = FF.FFmpegPath;   // read here: the worker thread must not touch this class while it is being set up
        var r = Task.Run(() => FFmpeg.RunAsync(exe, args, default)).GetAwaiter().GetResult();
        if (r.ExitCode != 0) throw new InvalidOperationException(r.Error);
        return path;
    }

    /// <summary>Waits on a worker thread, so it may be called from the window's UI thread as well.</summary>
    public static MediaInfo Probe(string path) => Task.Run(() => MediaInfo.ProbeAsync(FF, path)).GetAwaiter().GetResult();

    public static FFmpeg FFmpeg => FF;
}

/// <summary>The stand-in download server of stubs/, running for one test.</summary>
public sealed class DownloadServer : IDisposable
{
    readonly Process _server;
    public string Url { get; }

    public DownloadServer()
    {
        var psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Join(Cli.Repo, "stubs", "ffmpeg-download-server.py"));
        _server = Process.Start(psi)!;
        Url = _server.StandardOutput.ReadLine()!;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}
