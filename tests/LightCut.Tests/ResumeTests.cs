/*
 * Runs the built CLI as a separate process, each test with its own data folder, so pending lists
 * only that test's exports. StoppedRender creates a project of a 130 s video and starts an exact
 * render in one-minute pieces. It polls the manifest in the hidden work folder until a piece is
 * done, then sends SIGINT. The tests go on to use pending, resume, a second render, a failing
 * render and discard on what it leaves.
 */
using System.Diagnostics;
using LightCut.Core;

namespace LightCut.Tests;

/// <summary>Ctrl+C keeps the finished pieces; pending, resume and discard work on them.</summary>
public class ResumeTests
{
    static readonly string Long = Media.Make("long.mp4", 130, "320x240");
    readonly Cli _cli = new();

    (string Project, string Output) StoppedRender() => StoppedRender(_cli);

    /// <summary>Starts a three-piece render and presses Ctrl+C once its first piece is done.</summary>
    internal static (string Project, string Output) StoppedRender(Cli _cli)
    {
        var folder = Media.NewFolder("resume");
        var proj = Path.Join(folder, "long.lcproj");
        Assert.Equal(0, _cli.Run("new", Long, "-o", proj).Code);
        var output = Project.Load(proj).Export.OutputPath;
        var manifest = Path.Join(folder, ".long (edited).mp4.lightcut-work", RenderManifest.FileName);

        // The process is started rather than run to completion, so the loop can watch the manifest
        // and interrupt it mid-render. Slowest speed and best quality lengthen each piece, leaving
        // time to interrupt.
        using var p = Process.Start(_cli.Start("render", proj, "--exact", "--segment-minutes", "1", "--speed", "slowest", "-q", "best"))!;
        var watch = Stopwatch.StartNew();
        while (!(RenderManifest.Load(Path.GetDirectoryName(manifest)!)?.Done.Count > 0))
        {
            Assert.False(p.HasExited, "the render ended before a piece was done");
            Assert.True(watch.Elapsed < TimeSpan.FromMinutes(2));
            Thread.Sleep(50);
        }
        // kill -INT delivers the same signal as Ctrl+C. The render must end with code 130 and
        // without writing the output.
        Process.Start("kill", ["-INT", p.Id.ToString()])!.WaitForExit();
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(130, p.ExitCode);
        Assert.False(File.Exists(output));
        return (proj, output);
    }

    [Fact]
    public void Ctrl_c_keeps_the_pieces_and_resume_reuses_them()
    {
        var (_, output) = StoppedRender();
        var pending = _cli.Run("pending");
        Assert.Contains("1. " + output, pending.Out);
        Assert.Contains("— Stopped", pending.Out);

        var r = _cli.Run("resume", "1");
        Assert.Equal(0, r.Code);
        // One or two pieces may have finished before the signal arrived, so either count is
        // accepted.
        Assert.Matches(@"— [12] pieces re-used", r.Out);
        Assert.Equal(130, Media.Probe(output).Duration, 0);
        Assert.Contains("No unfinished exports.", _cli.Run("pending").Out);
    }

    [Fact]
    public void A_second_render_continues_and_fresh_starts_over()
    {
        var (proj, output) = StoppedRender();
        var r = _cli.Run("render", proj, "--exact", "--segment-minutes", "1", "--speed", "slowest", "-q", "best");
        Assert.Equal(0, r.Code);
        Assert.Contains("pieces re-used", r.Out);

        // With the output deleted first, its presence afterwards shows that the --fresh render
        // wrote it, and without re-using any pieces.
        File.Delete(output);
        r = _cli.Run("render", proj, "--exact", "--segment-minutes", "1", "--fresh");
        Assert.Equal(0, r.Code);
        Assert.DoesNotContain("re-used", r.Out);
        Assert.True(File.Exists(output));
    }

    [Fact]
    public void A_failed_piece_fails_the_export_and_the_next_run_reuses_what_was_done()
    {
        var folder = Media.NewFolder("fail");
        var second = Path.Join(folder, "second.mp4");
        File.Copy(Media.B, second);
        var proj = Path.Join(folder, "two.lcproj");
        Assert.Equal(0, _cli.Run("new", Media.A, second, "-o", proj).Code);
        // Overwriting the second video after the project is made makes clip 2 fail, while clip 1's
        // finished piece is kept for the next run.
        File.WriteAllText(second, "this is no video any more");

        var r = _cli.Run("render", proj, "--exact");
        Assert.Equal(1, r.Code);
        Assert.Contains("Export failed: Clip 2", r.Err);
        Assert.Contains("1 pieces done", _cli.Run("pending").Out);

        File.Copy(Media.B, second, overwrite: true);
        r = _cli.Run("render", proj, "--exact");
        Assert.Equal(0, r.Code);
        Assert.Contains("— 1 pieces re-used", r.Out);
    }

    [Fact]
    public void Discard_deletes_the_temporary_files()
    {
        var (proj, _) = StoppedRender();
        var r = _cli.Run("discard", "all");
        Assert.Equal(0, r.Code);
        Assert.Contains("Discarded", r.Out);
        Assert.False(Directory.Exists(Path.Join(Path.GetDirectoryName(proj), ".long (edited).mp4.lightcut-work")));
        Assert.Contains("No unfinished exports.", _cli.Run("pending").Out);
    }
}
