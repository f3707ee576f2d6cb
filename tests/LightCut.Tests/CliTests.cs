using LightCut.Core;

namespace LightCut.Tests;

/// <summary>Every command of the help text, run as a user runs it; results are checked with ffprobe.</summary>
public class CliTests
{
    readonly Cli _cli = new();

    string Out(string name) => Path.Join(Media.NewFolder("out"), name);

    string NewProject(params string[] videos)
    {
        var proj = Out("trip.lcproj");
        var r = _cli.Run(["new", .. videos, "-o", proj]);
        Assert.Equal(0, r.Code);
        return proj;
    }

    [Fact]
    public void Help_exits_0_and_no_arguments_exits_2()
    {
        var help = _cli.Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("lightcut render <project.lcproj>", help.Out);
        Assert.Equal(2, _cli.Run().Code);
    }

    [Fact]
    public void Info_lists_the_streams()
    {
        var r = _cli.Run("info", Media.A);
        Assert.Equal(0, r.Code);
        Assert.Contains("Duration: 0:00:10", r.Out);
        Assert.Contains("Video     H.264 320×240 25 fps", r.Out);
        Assert.Contains("Audio     AAC mono 48 kHz", r.Out);
    }

    [Fact]
    public void New_writes_the_project_with_the_default_output_beside_it()
    {
        var proj = NewProject(Media.A, Media.B);
        var p = Project.Load(proj);
        Assert.Equal([Media.A, Media.B], p.Clips.Select(c => c.SourcePath));
        Assert.Equal(Path.Join(Path.GetDirectoryName(proj), "trip (edited).mp4"), p.Export.OutputPath);
        Assert.Equal(16, p.Duration, 1);
    }

    [Fact]
    public void Plan_shows_the_commands_and_writes_nothing()
    {
        var proj = NewProject(Media.A, Media.B);
        var r = _cli.Run("plan", proj, "--exact");
        Assert.Equal(0, r.Code);
        Assert.StartsWith("320×240 25 fps · H.264 (CPU) · 0:00:16 · 2 pieces", r.Out);
        Assert.Contains("[3] Joining the pieces", r.Out);
        Assert.Contains("-c:v libx264", r.Out);
        Assert.Equal([Path.GetFileName(proj)], Directory.GetFileSystemEntries(Path.GetDirectoryName(proj)!).Select(Path.GetFileName));
    }

    [Fact]
    public void Render_joins_losslessly_then_reencodes_with_the_options()
    {
        var proj = NewProject(Media.A, Media.B);
        var r = _cli.Run("render", proj);
        Assert.Equal(0, r.Code);
        var lossless = Media.Probe(Project.Load(proj).Export.OutputPath);
        Assert.Equal(16, lossless.Duration, 0);
        Assert.Equal(320, lossless.Video!.Width);

        var mkv = Out("small.mkv");
        r = _cli.Run("render", proj, "-o", mkv, "--res", "480", "--codec", "h265", "-q", "small", "--speed", "fastest", "--keep-temp");
        Assert.Equal(0, r.Code);
        var info = Media.Probe(mkv);
        Assert.Equal("hevc", info.Video!.Codec);
        Assert.Equal((640, 480), (info.Video.Width, info.Video.Height));
        Assert.Equal("aac", info.Audio.Single().Codec);
        Assert.Equal(16, info.Duration, 0);
        Assert.True(Directory.Exists(Path.Join(Path.GetDirectoryName(mkv), ".small.mkv.lightcut-work")));
    }

    [Fact]
    public void Render_to_audio_formats_writes_only_audio()
    {
        var proj = NewProject(Media.A);
        foreach (var (ext, codec) in new[] { (".mp3", "mp3"), (".wav", "pcm_s16le") })
        {
            var file = Out("sound" + ext);
            Assert.Equal(0, _cli.Run("render", proj, "-o", file).Code);
            var info = Media.Probe(file);
            Assert.Null(info.Video);
            Assert.Equal(codec, info.Audio.Single().Codec);
            Assert.Equal(10, info.Duration, 0);
        }
    }

    [Fact]
    public void Cut_is_lossless_at_keyframes_and_exact_when_asked()
    {
        var folder = Media.NewFolder("cut");
        var src = Path.Join(folder, "talk.mp4");
        File.Copy(Media.A, src);
        var r = _cli.Run("cut", src, "--from", "3", "--to", "7");
        Assert.Equal(0, r.Code);
        // The copy starts at the keyframe at 4 s.
        Assert.Contains("clip 1 +1.0 s", r.Out);
        var lossless = Media.Probe(Path.Join(folder, "talk (0.00.03-0.00.07).mp4"));
        Assert.Equal(3, lossless.Duration, 0);

        var exact = Path.Join(folder, "exact.mp4");
        Assert.Equal(0, _cli.Run("cut", src, "--from", "0:03.3", "--to", "7", "--exact", "-o", exact).Code);
        Assert.InRange(Media.Probe(exact).Duration, 3.66, 3.75);
    }

    [Fact]
    public void Join_is_lossless_for_matching_videos_and_reencodes_a_transition()
    {
        var same = Out("same.mp4");
        Assert.Equal(0, _cli.Run("join", Media.A, Media.B, "-o", same).Code);
        Assert.Equal(16, Media.Probe(same).Duration, 0);

        var faded = Out("faded.mp4");
        var r = _cli.Run("join", Media.A, Media.B, "--transition", "crossfade", "--duration", "1", "-o", faded);
        Assert.Equal(0, r.Code);
        Assert.Contains("Re-encoding:", r.Out);
        Assert.Equal(15, Media.Probe(faded).Duration, 1);
    }

    [Fact]
    public void Frame_saves_the_finished_look_as_png()
    {
        var proj = NewProject(Media.A, Media.B);
        var p = Project.Load(proj);
        p.Clips[1].Texts.Add(new TextOverlay { Text = "It's 10:30, [live]; ok" });
        p.Clips[1].Rotate = 90;
        p.Save(proj);
        var png = Out("frame.png");
        var r = _cli.Run("frame", proj, "--clip", "2", "--time", "1", "-o", png);
        Assert.Equal(0, r.Code);
        var picture = Media.Probe(png).Streams.Single();
        Assert.Equal("png", picture.Codec);
        Assert.Equal((320, 240), (picture.Width, picture.Height));
    }

    [Fact]
    public void Detect_hw_falls_back_to_the_cpu()
    {
        var r = _cli.Run("detect-hw");
        Assert.Equal(0, r.Code);
        Assert.Contains("No working hardware encoder — exports use the CPU.", r.Out);
    }

    [Fact]
    public void Ffmpeg_option_picks_the_program_and_a_missing_one_exits_3()
    {
        var ff = Media.FFmpeg.FFmpegPath;
        Assert.Equal(0, _cli.Run("info", Media.A, "--ffmpeg", Path.GetDirectoryName(ff)!).Code);
        var missing = _cli.Run("info", Media.A, "--ffmpeg", Path.Join(Media.Folder, "nowhere"));
        Assert.Equal(3, missing.Code);
        Assert.Contains("ffmpeg was not found", missing.Err);
    }

    [Theory]
    [InlineData("Unknown command: bogus", "bogus")]
    [InlineData("Invalid time: 1:xx", "cut", "{A}", "--from", "1:xx")]
    [InlineData("--to must be after --from", "cut", "{A}", "--from", "5", "--to", "2")]
    [InlineData("File not found: nope.mp4", "join", "nope.mp4", "{A}", "-o", "x.mp4")]
    public void Bad_arguments_exit_2_with_a_message(string message, params string[] args)
    {
        var r = _cli.Run(args.Select(a => a == "{A}" ? Media.A : a).ToArray());
        Assert.Equal(2, r.Code);
        Assert.Contains(message, r.Err);
    }

    [Fact]
    public void When_done_and_screen_on_call_the_power_helpers()
    {
        var proj = NewProject(Media.B);
        var r = _cli.Run("render", proj, "--when-done", "sleep", "--screen-on");
        Assert.Equal(0, r.Code);
        Assert.Contains("systemd-inhibit --what=sleep:idle", _cli.StubCalls);
        Assert.Contains("systemctl suspend", _cli.StubCalls);
    }

    [Fact]
    public void Install_ffmpeg_fetches_a_copy_that_is_then_used()
    {
        using var server = new DownloadServer();
        _cli.Env[FFmpegInstaller.UrlVariable] = server.Url;
        var r = _cli.Run("install-ffmpeg");
        Assert.Equal(0, r.Code);
        var own = Path.Join(_cli.Data, "LightCut", "ffmpeg", "ffmpeg");
        Assert.Contains("Installed: " + own, r.Out);
        var log = Path.Join(_cli.Data, "info.log");
        Assert.Equal(0, _cli.Run("info", Media.A, "--log", log).Code);
        Assert.Contains("ffmpeg: " + own, File.ReadAllText(log));
    }
}
