using LightCut.Core;

namespace LightCut.Tests;

/// <summary>The rules the commands rest on.</summary>
public class CoreTests
{
    [Fact]
    public void Time_text_reads_what_it_prints_and_the_typed_forms()
    {
        Assert.Equal("0:01:30.250", TimeText.Format(90.25));
        Assert.Equal(90.25, TimeText.Parse(TimeText.Format(90.25)));
        Assert.Equal(3723.5, TimeText.Parse("01:02:03,5"));
        Assert.Equal(90, TimeText.Parse(" 90 "));
        Assert.Null(TimeText.Parse("1:xx"));
        Assert.Null(TimeText.Parse("-3"));
        Assert.Equal("0:01:30", Format.Duration(TimeSpan.FromSeconds(90.9)));
    }

    static Project OneClip(double inPoint, double outPoint)
    {
        var info = Media.Probe(Media.A);
        var c = Clip.FromMedia(info);
        c.In = inPoint;
        c.Out = outPoint;
        var p = new Project { Clips = [c] };
        p.Export.OutputPath = Path.Join(Media.NewFolder("plan"), "out.mp4");
        return p;
    }

    [Fact]
    public async Task Keyframes_move_a_cut_later_and_never_earlier()
    {
        // Keyframes of A are at 0, 2, 4, 6 and 8 s.
        var p = OneClip(2, 5);
        p.Clips.Add(OneClip(3, 5).Clips[0]);
        p.Clips.Add(OneClip(8.5, 9.5).Clips[0]);
        var cuts = await Keyframes.AnalyzeAsync(Media.FFmpeg, p);
        Assert.Equal((2, 0, false), (cuts[0].In, cuts[0].Shift, cuts[0].Impossible));
        Assert.Equal((4, 1, false), (cuts[1].In, cuts[1].Shift, cuts[1].Impossible));
        Assert.True(cuts[2].Impossible);
        Assert.Contains("clip 3 has no keyframe", RenderPlanner.KeyframeProblem(cuts));
    }

    [Fact]
    public async Task Automatic_reencodes_a_cut_that_would_start_too_late_and_lossless_refuses()
    {
        var p = OneClip(2.5, 7);
        var plan = await RenderPlanner.PlanAsync(p, Media.FFmpeg, HwAccel.None);
        Assert.False(plan.Lossless);
        Assert.Contains("re-encoding because lossless can only start at a keyframe: clip 1 would start 1.5 s later", plan.ModeReason);

        p.Export.Mode = ExportMode.Lossless;
        p.Clips[0].Texts.Add(new TextOverlay());
        var e = await Assert.ThrowsAsync<ConversionException>(() => RenderPlanner.PlanAsync(p, Media.FFmpeg, HwAccel.None));
        Assert.Contains("clip 1 has edits (1 text)", e.Message);
    }

    [Fact]
    public void Clip_progress_weighs_pieces_and_reports_the_worst_status()
    {
        PieceState Piece(SegmentKind kind, int clip, double weight, PieceStatus status, double progress = 0)
            => new(new Segment { Kind = kind, ClipIndex = clip, Weight = weight }) { Status = status, Progress = progress };
        var job = new RenderJob
        {
            Pieces =
            [
                Piece(SegmentKind.Clip, 0, 2, PieceStatus.Done),
                Piece(SegmentKind.Transition, 0, 1, PieceStatus.Running, 0.5),
                Piece(SegmentKind.Clip, 1, 1, PieceStatus.Reused),
                Piece(SegmentKind.Final, -1, 1, PieceStatus.Waiting),
            ]
        };
        var first = job.ClipProgress(0)!.Value;
        Assert.Equal(2.5 / 3, first.Fraction, 6);
        Assert.Equal(PieceStatus.Running, first.Status);
        Assert.Equal((1.0, PieceStatus.Done), job.ClipProgress(1));
        Assert.Null(job.ClipProgress(2));
    }

    [Fact]
    public void Locate_needs_ffmpeg_and_ffprobe_side_by_side()
    {
        var lone = Media.NewFolder("lone");
        File.Copy(Media.FFmpeg.FFmpegPath, Path.Join(lone, "ffmpeg"));
        Assert.Null(FFmpeg.Locate(lone));
        Assert.Null(FFmpeg.Locate(Path.Join(lone, "ffmpeg")));
        File.Copy(Media.FFmpeg.FFprobePath, Path.Join(lone, "ffprobe"));
        Assert.Equal(Path.Join(lone, "ffprobe"), FFmpeg.Locate(Path.Join(lone, "ffmpeg"))!.FFprobePath);
    }
}
