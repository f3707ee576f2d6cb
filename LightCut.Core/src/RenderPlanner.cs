using System.Security.Cryptography;
using System.Text;

namespace LightCut.Core;

/// <summary>
/// Turns a <see cref="Project"/> into a <see cref="RenderPlan"/>: decides whether the
/// project can be joined without re-encoding (lossless), whether it must be re-encoded,
/// and — either way — builds the ffmpeg command lines, their inputs, their estimated
/// output sizes, and a key for each piece so a cancelled export can resume.
/// </summary>
public static class RenderPlanner
{
    /// <summary>One sample rate for the whole timeline.</summary>
    public const int SampleRate = 48000;

    /// <summary>Suffix of the temporary folder next to the output file.</summary>
    public const string WorkSuffix = ".lightcut-work";

    /// <summary>Infix written while files are being written (crash safety).</summary>
    public const string PartialMarker = ".lightcut-partial";

    /// <summary>
    /// The most an automatic export will move a clip start later to land on a keyframe.
    /// A stream copy can only start at a keyframe; when a start would have to move more
    /// than this, an automatic export re-encodes instead.
    /// </summary>
    public const double AutoMaxKeyframeShift = 1.0;

    /// <summary>The folder where one video's temporary work files live.</summary>
    public static string WorkDirFor(Project p)
    {
        string output = Path.GetFullPath(p.Export.OutputPath);
        string? temp = string.IsNullOrWhiteSpace(p.Export.TempFolder)
            ? Path.GetDirectoryName(output)
            : p.Export.TempFolder;
        // For example, "/x/video.mp4" with no temp folder gives "/x/.video.mp4.lightcut-work".
        return Path.Join(temp, "." + Path.GetFileName(output) + WorkSuffix);
    }

    /// <summary>Why this project cannot be written losslessly, or <c>null</c> if it can —
    /// except for the keyframe check, which needs the cut times
    /// (see <see cref="Keyframes.AnalyzeAsync"/>) and is added by
    /// <see cref="Plan(Project,FFmpeg,HwAccel,IReadOnlyList{LosslessCut})"/>.</summary>
    public static string? WhyNotLossless(Project p)
    {
        var e = p.Export;
        if (e.IsAudioOnly) return "audio-only export";
        if (p.Watermark.IsSet) return "a logo / watermark is added";
        if (!string.IsNullOrWhiteSpace(e.MusicPath)) return "background music is added";
        if (e.NormalizeAudio) return "the loudness is normalised";
        if (e.Resolution > 0 || !string.IsNullOrWhiteSpace(e.AspectRatio) || !string.IsNullOrWhiteSpace(e.FrameRate))
            return "the resolution / frame rate is changed";

        for (int i = 0; i < p.Clips.Count; i++)
        {
            var c = p.Clips[i];
            // Only the last clip may carry a transition and still count as unedited, because it
            // has nothing to fade into.
            if (c.HasEffects && !(i == p.Clips.Count - 1 && OnlyTransition(c)))
                return $"clip {i + 1} has edits ({c.EffectsSummary()}{(c.TransitionToNext.Kind != TransitionKind.None ? ", transition" : "")})";
        }
        // Clips[0] requires at least one clip. PlanAsync checks the count before calling this.
        var first = p.Clips[0];
        foreach (var c in p.Clips.Skip(1))
        {
            if (c.SourceVideoCodec != first.SourceVideoCodec || c.SourceWidth != first.SourceWidth ||
                c.SourceHeight != first.SourceHeight || c.SourcePixelFormat != first.SourcePixelFormat ||
                Math.Abs(c.SourceFps - first.SourceFps) > 0.01 || c.SourceRotation != first.SourceRotation)
                return "the videos have different formats (codec, size or frame rate)";
            if (c.SourceHasAudio != first.SourceHasAudio || c.SourceAudioCodec != first.SourceAudioCodec ||
                c.SourceAudioChannels != first.SourceAudioChannels || c.SourceAudioRate != first.SourceAudioRate)
                return "the videos have different audio formats";
        }

        if (e.Format is OutputFormat.Mp4 or OutputFormat.Mov)
        {
            string[] videoOk = e.Format == OutputFormat.Mov
                ? ["h264", "hevc", "mpeg4", "prores", "mjpeg", "av1"]
                : ["h264", "hevc", "av1", "mpeg4", "vp9"];
            if (!videoOk.Contains(first.SourceVideoCodec))
                return $"{StreamInfo.CodecName(first.SourceVideoCodec)} video cannot be stored in {e.Extension} without re-encoding (choose MKV)";
            if (first.SourceHasAudio)
            {
                string[] audioOk = ["aac", "mp3", "ac3", "eac3", "opus", "alac", "flac"];
                if (!audioOk.Contains(first.SourceAudioCodec))
                    return $"{StreamInfo.CodecName(first.SourceAudioCodec)} audio cannot be stored in {e.Extension} without re-encoding (choose MKV)";
            }
        }
        return null;

        static bool OnlyTransition(Clip c)
        {
            // A transition on the last clip is pointless; the rest of the clip being
            // untouched means the planner can still do a lossless cut for it.
            var copy = c.Clone();
            copy.TransitionToNext = new Transition();
            return !copy.HasEffects;
        }
    }

    /// <summary>
    /// Plans the export, analysing where lossless cuts can start if that matters.
    /// Automatic re-encodes when a clip would start more than
    /// <see cref="AutoMaxKeyframeShift"/> late — so a cut always keeps its footage, at
    /// the cost of only sometimes needing the extra analysis pass.
    /// </summary>
    public static async Task<RenderPlan> PlanAsync(Project project, FFmpeg ff, HwAccel hw, CancellationToken ct = default)
    {
        // These checks come before the analysis, so keyframes are only read when a lossless join
        // is still possible.
        if (project.Export.Mode == ExportMode.ReEncode
            || project.Clips.Count == 0
            || WhyNotLossless(project) != null)
            return Plan(project, ff, hw, null);   // never Impossible, and nothing moved

        var cuts = await Keyframes.AnalyzeAsync(ff, project, ct);
        return Plan(project, ff, hw, cuts);
    }

    /// <summary>
    /// Why these keyframe positions cannot be written losslessly — or <c>null</c> if
    /// they can. <paramref name="maxShift"/> is the most a clip start may move later
    /// to land on a keyframe.
    /// </summary>
    public static string? KeyframeProblem(IReadOnlyList<LosslessCut> cuts, double maxShift = AutoMaxKeyframeShift)
    {
        foreach (var c in cuts)
        {
            // A cut with no keyframe is reported before any shift is checked.
            if (c.Impossible)
                return $"clip {c.ClipIndex + 1} has no keyframe between its start and end (lossless cannot copy it)";
            if (c.Shift > maxShift)
                return $"lossless can only start at a keyframe: clip {c.ClipIndex + 1} would start {Inv.F(c.Shift, "0.0")} s later " +
                       $"({TimeText.Format(c.In)} instead of {TimeText.Format(c.RequestedIn)})";
        }
        return null;
    }

    public static RenderPlan Plan(Project project, FFmpeg ff, HwAccel hw, IReadOnlyList<LosslessCut>? cuts = null)
    {
        // The project is cloned so that moving In to a keyframe never changes the caller's
        // project.
        var p0 = project.Clone();
        string? bad = p0.Validate();
        if (bad != null) throw new ConversionException(bad);

        var e = p0.Export;
        string output = Path.GetFullPath(e.OutputPath);
        // The extension is appended when the path lacks it.
        if (!output.EndsWith(e.Extension, StringComparison.OrdinalIgnoreCase)) output += e.Extension;
        string work = WorkDirFor(p0);
        var frame0 = OutputFrame.For(p0);

        // --- does the project allow a lossless join at all? ---
        string? why = WhyNotLossless(p0);
        // Without analysed cuts a lossless plan is never made. In Lossless mode this ends in the
        // exception below.
        if (why == null && cuts == null) why = "the keyframes are not known";
        // Cuts must hold one entry per clip in clip order, because cuts[i] is applied to clip i.
        if (why == null && cuts!.Count != p0.Clips.Count) throw new ArgumentException("cuts do not match the clips");
        if (why == null)
        {
            // A cut ffmpeg cannot find is decided here, once — not re-derived where each
            // error is reported, where the rule can no longer be read in one place.
            var unreachable = cuts!.FirstOrDefault(c => c.Impossible);
            if (unreachable != null) why = $"clip {unreachable.ClipIndex + 1} has no keyframe between its start and end";
        }
        bool Lossless() => e.Mode switch
        {
            ExportMode.Lossless => why == null ? true
                : throw new ConversionException("Lossless export is not possible: " + why + ". Choose “Re-encode” or “Automatic”."),
            ExportMode.ReEncode => false,
            _ => why == null && (why = KeyframeProblem(cuts!, AutoMaxKeyframeShift)) == null,
        };

        bool lossless = Lossless();

        // The partial name keeps the extension, e.g. "clip.mp4" becomes
        // "clip.lightcut-partial.mp4". No -f is given, so ffmpeg picks the container from the
        // extension.
        var target = Path.Combine(Path.GetDirectoryName(output)!,
            Path.GetFileNameWithoutExtension(output) + PartialMarker + Path.GetExtension(output));

        // --- what each clip's piece is, in time, and which codec makes it ---
        if (lossless)
            for (int i = 0; i < p0.Clips.Count; i++) p0.Clips[i].In = cuts![i].In;

        string venc = "";
        if (!lossless && !e.IsAudioOnly)
        {
            // When no hardware encoder name is known, the software encoder is used.
            venc = e.VideoCodec == VideoCodec.Hevc
                ? (hw != HwAccel.None ? FFmpeg.HwEncoderName(hw, VideoCodec.Hevc) ?? "libx265" : "libx265")
                : (hw != HwAccel.None ? FFmpeg.HwEncoderName(hw, VideoCodec.H264) ?? "libx264" : "libx264");
            if (!ff.HasEncoder(venc))
                throw new ConversionException($"This ffmpeg has no {venc} encoder. Choose another video format or install a full ffmpeg build.");
        }
        // This check applies to lossless exports too, because the MP3 path encodes audio in the
        // join.
        if (e.Format == OutputFormat.Mp3 && !ff.HasEncoder("libmp3lame"))
            throw new ConversionException("This ffmpeg has no MP3 encoder (libmp3lame). Choose M4A or WAV.");

        string reason;
        if (lossless)
        {
            // Shifts of 20 ms or less are not reported as moves.
            var moved = cuts!.Where(k => k.Shift > 0.02).ToList();
            reason = moved.Count == 0
                ? "all cuts are on keyframes"
                : "starts moved to the next keyframe: " + string.Join(", ", moved.Select(k => $"clip {k.ClipIndex + 1} +{Inv.F(k.Shift, "0.0#")} s"));
        }
        else reason = e.Mode == ExportMode.ReEncode ? "re-encode chosen" : "re-encoding because " + why;

        var plan = new RenderPlan
        {
            Project = p0,
            Frame = frame0,
            Lossless = lossless,
            ModeReason = reason,
            Hardware = lossless ? HwAccel.None : hw,
            VideoEncoder = venc,
            WorkDir = work,
            OutputPath = output,
            TempOutputPath = target,
            Duration = lossless ? p0.Clips.Sum(c => c.Out - c.In) : p0.Duration,
            Cuts = lossless ? [.. cuts!] : [],
        };

        if (lossless) PlanLossless(plan, ff);
        else PlanSegments(plan, ff);

        Estimate(plan);
        return plan;
    }

    // -----------------------------------------------------------------
    // Lossless path: each piece is MKV-muxed and stream-copied, then one demuxer call joins them.
    // -----------------------------------------------------------------
    static void PlanLossless(RenderPlan plan, FFmpeg ff)
    {
        var p = plan.Project;

        // Streams are taken by their own index; a clip without a known index takes
        // the first of each.
        static void AddCopyInput(List<string> args, Clip c, bool allAudio)
        {
            // An In below half a millisecond is treated as the file start, and no seek is done.
            if (c.In > 0.0005) args.AddRange(["-ss", F(c.In + 0.001)]);
            args.AddRange(["-t", F(c.Out - c.In), "-i", c.SourcePath]);
            // The single-clip path keeps every audio track. The pieces keep one, since the join
            // only maps 0:a:0.
            args.AddRange(["-map", c.SourceVideoIndex >= 0 ? $"0:{c.SourceVideoIndex}" : "0:v:0",
                           "-map", allAudio ? "0:a?" : (c.SourceAudioIndex >= 0 ? $"0:{c.SourceAudioIndex}" : "0:a:0?")]);
        }
        var aux = new AuxFiles(Path.Combine(plan.WorkDir, "aux"));
        bool mp4 = p.Export.Format is OutputFormat.Mp4 or OutputFormat.Mov;
        // One clip's codec stands for all of them, since WhyNotLossless requires every clip to
        // share it.
        bool hevc = p.Clips[0].SourceVideoCodec == "hevc";

        // With one piece there is nothing to join — and "-f concat" repeats the demuxer's
        // buffering delay at the seam, which left every single clip with no picture at
        // the start (H.264 reorders frames, so a track's pts do not start at zero).
        if (p.Clips.Count == 1)
        {
            var c = p.Clips[0];
            var cmd = CommonArgs();
            AddCopyInput(cmd, c, true);
            // Subtitle tracks are only carried over into MKV.
            if (p.Export.Format == OutputFormat.Mkv) cmd.AddRange(["-map", "0:s?"]);
            cmd.AddRange(["-c", "copy", "-avoid_negative_ts", "make_zero"]);
            // Apple players require the hvc1 tag for HEVC in MP4/MOV.
            if (hevc && mp4) cmd.AddRange(["-tag:v", "hvc1"]);
            if (mp4) cmd.AddRange(["-movflags", "+faststart"]);
            cmd.Add(plan.TempOutputPath);
            plan.Final = new Segment
            {
                Index = 0, Kind = SegmentKind.Lossless, Description = "Copying (lossless)",
                FilePath = plan.OutputPath, ClipIndex = 0, Args = cmd, Aux = aux,
                Duration = plan.Duration, Weight = plan.Duration * 0.05, Frames = FrameAt(plan.Duration, plan.Frame.Fps),
            };
            return;
        }

        // One encoder cannot span most keyframe-to-keyframe cuts, so every piece is
        // written on its own — also the reason every clip technically loses a little at
        // its cut. MKV, because its timestamps join cleanly (-c copy): the demuxer adds a
        // half-second of buffered delay to every stream of an MP4 at the start of a join,
        // which is what left the opening of every one-second clip without a picture.
        double timeline = 0;
        for (int i = 0; i < p.Clips.Count; i++)
        {
            var c = p.Clips[i];
            double dur = c.Out - c.In;
            var args = CommonArgs();
            AddCopyInput(args, c, false);
            args.AddRange(["-c", "copy", "-avoid_negative_ts", "make_zero", "-f", "matroska"]);
            // The timeline position is where the cut really starts — a later keyframe now
            // by construction, never an earlier one (see LosslessCut.Shift for why the
            // planner never guesses that moving a cut earlier is harmless).
            var seg = new Segment
            {
                Index = i, Kind = SegmentKind.Lossless, ClipIndex = i, Start = 0, Duration = dur,
                Frames = FrameAt(dur, plan.Frame.Fps), TimelineStart = timeline,
                Description = $"Clip {i + 1} · copying {TimeText.Format(c.In)}–{TimeText.Format(c.Out)}",
                FilePath = Path.Combine(plan.WorkDir, $"piece-{i + 1:0000}.mkv"), Aux = aux, Weight = dur * 0.05,
            };
            args.Add(seg.TempPath);
            seg.Args = args;
            // The key is computed after Args are complete, because it hashes them.
            seg.Key = KeyOf(seg, ff, p);
            plan.Segments.Add(seg);
            timeline += dur;
        }

        var join = CommonArgs();
        join.AddRange(["-f", "concat", "-safe", "0", "-i", Path.Combine(plan.WorkDir, "pieces.ffconcat"),
                       "-map", "0:v:0", "-map", "0:a:0?", "-c", "copy"]);
        if (hevc && mp4) join.AddRange(["-tag:v", "hvc1"]);
        if (mp4) join.AddRange(["-movflags", "+faststart"]);
        join.Add(plan.TempOutputPath);
        plan.Final = new Segment
        {
            Index = plan.Segments.Count, Kind = SegmentKind.Final, Description = "Joining the pieces (lossless)",
            FilePath = plan.OutputPath, Args = join, Aux = aux,
            Duration = plan.Duration, Weight = plan.Duration * 0.03, ClipIndex = -1,
            Frames = FrameAt(plan.Duration, plan.Frame.Fps),
        };
    }

    // -----------------------------------------------------------------
    // Re-encode path: each output piece is a self-contained file joined by the concat
    // demuxer.
    // -----------------------------------------------------------------
    static void PlanSegments(RenderPlan plan, FFmpeg ff)
    {
        var p = plan.Project;
        var of = plan.Frame;
        // The piece length is 1–60 minutes.
        double maxLen = Math.Clamp(p.Export.SegmentMinutes, 1, 60) * 60d;
        var aux = new AuxFiles(Path.Combine(plan.WorkDir, "aux"));
        double timeline = 0;
        int index = 0;

        void Add(SegmentKind kind, int clip, double start, double dur, string desc)
        {
            long frames = FrameAt(dur, of.Fps);
            long samples = SampleAt(frames, of.Fps);
            // A piece whose frames or samples round to zero is skipped without using an index or
            // moving the timeline, so file numbers and TimelineStart stay gapless.
            if (frames <= 0 || samples <= 0) return;
            var seg = new Segment
            {
                Index = index, Kind = kind, ClipIndex = clip, Start = start, Duration = dur,
                Frames = frames, Samples = samples, TimelineStart = timeline,
                Description = desc, FilePath = Path.Combine(plan.WorkDir, $"piece-{index + 1:0000}.mkv"), Aux = aux,
                // Weight is roughly proportional to compute time (and hence energy).
                Weight = dur * (kind == SegmentKind.Transition ? 2 : 1) * Math.Max(1, p.Clips[clip].Speed),
            };
            seg.Args = kind == SegmentKind.Transition
                ? TransitionArgs(plan, seg, ff)
                : ClipArgs(plan, seg, ff);
            seg.Key = KeyOf(seg, ff, p);
            plan.Segments.Add(seg);
            index++;
            timeline += dur;
        }

        for (int i = 0; i < p.Clips.Count; i++)
        {
            var c = p.Clips[i];
            double len = c.OutputDuration;
            double inT = p.EffectiveTransition(i - 1);
            double outT = p.EffectiveTransition(i);
            // Transition pieces hold the fade and the head of the next clip, so each clip's own
            // pieces cover only the part between its incoming and outgoing transitions.
            double middle = len - inT - outT;
            // A middle up to 5% of maxLen beyond a whole number of pieces does not get one more
            // piece. With maxLen 600 s, a 625 s middle gives ceil(1.042 − 0.05) = 1 piece of 625
            // s, and a 640 s middle gives ceil(1.067 − 0.05) = 2 pieces of 320 s. A zero or
            // negative middle still gives one piece, which Add then drops.
            int parts = Math.Max(1, (int)Math.Ceiling(middle / maxLen - 0.05));
            double each = middle / parts;
            for (int k = 0; k < parts; k++)
                Add(SegmentKind.Clip, i, inT + k * each, each,
                    $"Clip {i + 1}" + (parts > 1 ? $" · part {k + 1}/{parts}" : "") + " · " + Format.Duration(TimeSpan.FromSeconds(inT + k * each)) + "–" + Format.Duration(TimeSpan.FromSeconds(inT + k * each + each)));
            if (outT > 0)
                Add(SegmentKind.Transition, i, len - outT, outT,
                    $"Transition {i + 1}→{i + 2} · {ClipFilters.TransitionName(c.TransitionToNext.Kind)} {F(outT)} s");
        }
        // The total is summed from whole frames, not from durations, so the final -t matches what
        // the pieces actually hold. For example, two pieces of 60 frames at 30000/1001 give 120 ×
        // 1001 / 30000 = 4.004 s.
        double total = plan.Segments.Sum(x => x.Frames) / of.Fps.Value;
        plan.Final = FinalSegment(plan, ff, total);
    }

    /// <summary>
    /// How many frames a duration lasts, at the same conversion every filter uses to
    /// size its pieces — the piece sizes, the frame counts and the per-piece audio all
    /// have to agree, sample for sample. The audio is derived from the
    /// <i>frames</i>, never the other way round.
    /// </summary>
    public static long FrameAt(double seconds, Rational fps)
        => (long)Math.Round(seconds * fps.Num / fps.Den);

    /// <summary>
    /// The audio samples that play during <paramref name="frame"/> frames, at 48 kHz,
    /// rounded to a whole number of samples per piece.
    /// </summary>
    public static long SampleAt(long frame, Rational fps)
        => (long)Math.Round(frame * (decimal)SampleRate * fps.Den / fps.Num, MidpointRounding.AwayFromZero);

    static List<string> CommonArgs() => ["-hide_banner", "-nostdin", "-y", "-loglevel", "warning",
                                      "-nostats", "-progress", "pipe:1", "-stats_period", "0.5"];

    static string VideoStream(Clip c, int input)
        => c.SourceVideoIndex < 0 ? $"{input}:v:0" : $"{input}:{c.SourceVideoIndex}";

    static string AudioStream(Clip c, int input)
        => c.SourceAudioIndex < 0 ? $"{input}:a:0" : $"{input}:{c.SourceAudioIndex}";

    /// <summary>Decoding a clip only to use part (or none) of it spends almost all of a
    /// piece's time on that — seconds before the cut even runs — so the decoder is
    /// started at its in-point instead, and the filters then only ever see the cut.
    /// A little footage is decoded beyond the cut so that deinterlacing has a frame on
    /// each side, and the filters trim it again by the exact number of frames.</summary>
    static void AddClipInput(List<string> args, Clip c, double start, double dur, Rational fps)
    {
        // With the clip speed S the cut reads source time In + start·S for dur·S seconds.
        double s = Math.Clamp(c.Speed, 0.25, 4);
        double from = c.In + start * s;
        // Extra source is decoded past the cut: at least 0.5 s, or 4 frames times the speed. At 25
        // fps and speed 4 that is 0.64 s; at speed 1 it is 0.5 s.
        double len = dur * s + Math.Max(0.5, 4 / fps.Value * s);
        // A negative start is clamped to the file start.
        args.AddRange(["-ss", F(Math.Max(0, from)), "-t", F(len), "-i", c.SourcePath]);
    }

    static List<string> ClipArgs(RenderPlan plan, Segment seg, FFmpeg ff)
    {
        var p = plan.Project;
        var c = p.Clips[seg.ClipIndex];
        bool audioOnly = p.Export.IsAudioOnly;
        var cmd = CommonArgs();
        if (!audioOnly && plan.Hardware == HwAccel.Vaapi) cmd.AddRange(["-vaapi_device", FFmpeg.VaapiDevice]);
        AddClipInput(cmd, c, seg.Start, seg.Duration, plan.Frame.Fps);

        // Input 0 is the clip, then silence, then the watermark. The input number each gets is its
        // label in the graph, so the order of -i must match.
        int next = 1;
        bool needsSilence = !c.SourceHasAudio || c.Mute;
        int silence = -1;
        if (needsSilence)
        {
            cmd.AddRange(["-f", "lavfi", "-i", $"anullsrc=r={SampleRate}:cl=stereo"]);
            silence = next++;
        }
        int watermark = -1;
        if (!audioOnly && p.Watermark.IsSet)
        {
            cmd.AddRange(["-loop", "1", "-i", p.Watermark.ImagePath]);
            watermark = next++;
        }

        var g = new Graph();
        string? vout = null;
        if (!audioOnly)
        {
            vout = ClipFilters.Video(g, VideoStream(c, 0), c, plan.Frame, seg.Start, seg.Duration, ff, seg.Aux, plan.Warnings);
            if (watermark >= 0)
                vout = ClipFilters.Watermark(g, vout, $"{watermark}:v", p.Watermark, plan.Frame);
            vout = g.Chain(vout, [PixelFilter(plan.Hardware)], "vout");
        }
        string aout = needsSilence
            ? ClipFilters.Silence(g, $"{silence}:a", seg.Samples)
            : ClipFilters.Audio(g, AudioStream(c, 0), c, seg.Start, seg.Samples);
        g.Chain(aout, [], "aout", audio: true);

        AddSegmentOutput(cmd, plan, seg, g, vout != null);
        return cmd;
    }

    static List<string> TransitionArgs(RenderPlan plan, Segment seg, FFmpeg ff)
    {
        var p = plan.Project;
        var a = p.Clips[seg.ClipIndex];
        var b = p.Clips[seg.ClipIndex + 1];
        bool audioOnly = p.Export.IsAudioOnly;
        var cmd = CommonArgs();
        if (!audioOnly && plan.Hardware == HwAccel.Vaapi) cmd.AddRange(["-vaapi_device", FFmpeg.VaapiDevice]);
        // Each clip is decoded only for the part of it that is actually shown.
        AddClipInput(cmd, a, seg.Start, seg.Duration, plan.Frame.Fps);
        AddClipInput(cmd, b, 0, seg.Duration, plan.Frame.Fps);
        // Inputs 0 and 1 are the two clips.
        int next = 2;
        bool needsSilence = !a.SourceHasAudio || a.Mute || !b.SourceHasAudio || b.Mute;
        int silence = -1;
        if (needsSilence)
        {
            cmd.AddRange(["-f", "lavfi", "-i", $"anullsrc=r={SampleRate}:cl=stereo"]);
            silence = next++;
        }
        int watermark = -1;
        if (!audioOnly && p.Watermark.IsSet)
        {
            cmd.AddRange(["-loop", "1", "-i", p.Watermark.ImagePath]);
            watermark = next++;
        }

        var g = new Graph();
        string? vout = null;
        if (!audioOnly)
        {
            string va = ClipFilters.Video(g, VideoStream(a, 0), a, plan.Frame, seg.Start, seg.Duration, ff, seg.Aux, plan.Warnings);
            string vb = ClipFilters.Video(g, VideoStream(b, 1), b, plan.Frame, 0, seg.Duration, ff, seg.Aux, plan.Warnings);
            var xf = g.NewLabel("xf");
            g.Add($"[{va}][{vb}]xfade=transition={ClipFilters.XfadeName(a.TransitionToNext.Kind)}:duration={F(seg.Duration)}:offset=0[{xf}]");
            vout = xf;
            if (watermark >= 0)
                vout = ClipFilters.Watermark(g, vout, $"{watermark}:v", p.Watermark, plan.Frame);
            vout = g.Chain(vout, [PixelFilter(plan.Hardware)], "vout");
        }

        string aa, ab;
        // Only when both sides are silent does one anullsrc input feed two filters. A filtergraph
        // input pad can be consumed once, so it is split first. Otherwise at most one side uses
        // the silence input directly.
        if (needsSilence && !(a.SourceHasAudio && !a.Mute) && !(b.SourceHasAudio && !b.Mute))
        {
            g.Add($"[{silence}:a]asplit=2[sa][sb]");
            aa = ClipFilters.Silence(g, "sa", seg.Samples);
            ab = ClipFilters.Silence(g, "sb", seg.Samples);
        }
        else
        {
            aa = !a.SourceHasAudio || a.Mute ? ClipFilters.Silence(g, $"{silence}:a", seg.Samples) : ClipFilters.Audio(g, AudioStream(a, 0), a, seg.Start, seg.Samples);
            ab = !b.SourceHasAudio || b.Mute ? ClipFilters.Silence(g, $"{silence}:a", seg.Samples) : ClipFilters.Audio(g, AudioStream(b, 1), b, 0, seg.Samples);
        }
        // The crossfade spans the whole piece, sample for sample, to match the frames that xfade
        // produces from offset 0.
        g.Add($"[{aa}][{ab}]acrossfade=ns={seg.Samples}:c1=tri:c2=tri[aout]");

        AddSegmentOutput(cmd, plan, seg, g, vout != null);
        return cmd;
    }

    static void AddSegmentOutput(List<string> args, RenderPlan plan, Segment seg, Graph g,
                                 bool video)
    {
        var p = plan.Project;
        args.AddRange(["-filter_complex", g.ToString()]);
        if (video)
        {
            // The frame count caps the video so it matches the audio, which was sized from the
            // same frames.
            args.AddRange(["-map", "[vout]", "-frames:v", Inv.I(seg.Frames)]);
            args.AddRange(VideoEncoderArgs(plan.VideoEncoder, p.Export, plan.Hardware));
            // The keyframe interval is about 2 s, with at least 12 frames. At 29.97 fps it is 60
            // frames; at 5 fps, 10 would become 12.
            args.AddRange(["-g", Inv.I(Math.Max(12, (int)Math.Round(plan.Frame.Fps.Value * 2)))]);
        }
        // Pieces keep uncompressed audio, so the audio is encoded only once, in the final join.
        args.AddRange(["-map", "[aout]", "-c:a", "pcm_s16le", "-ar", Inv.I(SampleRate), "-ac", "2"]);
        args.AddRange(["-f", "matroska", seg.TempPath]);
    }

    /// <summary>Joins the pieces and mixes in the music/normalisation.</summary>
    static Segment FinalSegment(RenderPlan plan, FFmpeg ff, double total)
    {
        var p = plan.Project;
        var e = p.Export;
        bool audioOnly = e.IsAudioOnly;
        var aux = new AuxFiles(Path.Combine(plan.WorkDir, "aux"));
        string list = Path.Combine(plan.WorkDir, "pieces.ffconcat");

        var cmd = CommonArgs();
        cmd.AddRange(["-f", "concat", "-safe", "0", "-i", list]);
        bool music = !string.IsNullOrWhiteSpace(e.MusicPath);
        if (music)
        {
            // -stream_loop is placed before -i so it applies to the music input.
            if (e.MusicLoop) cmd.AddRange(["-stream_loop", "-1"]);
            cmd.AddRange(["-i", e.MusicPath!]);
        }
        var g = new Graph();
        string main = "0:a";
        if (e.NormalizeAudio)
        {
            main = g.Chain(main, ["loudnorm=I=-16:TP=-1.5:LRA=11", $"aresample={SampleRate}"], null);
        }
        string aout;
        if (music)
        {
            var m = new List<string>
            {
                $"aresample={SampleRate}", "aformat=sample_fmts=fltp:channel_layouts=stereo",
                "volume=" + F(e.MusicVolumeDb) + "dB",
                "atrim=end=" + F(total),
            };
            // The fade never starts before 0 and never lasts longer than the export.
            if (e.MusicFadeOut > 0) m.Add("afade=t=out:st=" + F(Math.Max(0, total - e.MusicFadeOut)) + ":d=" + F(Math.Min(e.MusicFadeOut, total)));
            string bg = g.Chain("1:a", m, null);
            if (e.MusicDucking)
            {
                // Keep a copy of the voice for the key, then duck the music under it.
                g.Add($"[{main}]asplit=2[v1][sc]");
                var key = g.NewLabel("md");
                g.Add($"[{bg}][sc]sidechaincompress=threshold=0.02:ratio=8:attack=30:release=600:makeup=1[{key}]");
                // duration=first lets the voice track decide the length. normalize=0 keeps both
                // levels as set.
                g.Add($"[v1][{key}]amix=inputs=2:duration=first:dropout_transition=0:normalize=0[aout]");
            }
            else
            {
                g.Add($"[{main}][{bg}]amix=inputs=2:duration=first:dropout_transition=0:normalize=0[aout]");
            }
        }
        else if (main != "0:a")
        {
            g.Chain(main, [], "aout", audio: true);
        }
        // The graph text is empty when there is neither music nor normalisation. The join then
        // maps the concatenated audio directly.
        string graph = g.ToString();
        if (graph.Length > 0) cmd.AddRange(["-filter_complex", graph]);

        if (!audioOnly)
        {
            // Video was already encoded in the pieces, so the join only copies it.
            cmd.AddRange(["-map", "0:v:0", "-c:v", "copy"]);
            if ((plan.VideoEncoder.Contains("265") || plan.VideoEncoder.StartsWith("hevc")) && e.Format is OutputFormat.Mp4 or OutputFormat.Mov)
                cmd.AddRange(["-tag:v", "hvc1"]); // Apple players require the hvc1 tag for HEVC in MP4/MOV.
        }
        cmd.AddRange(["-map", graph.Length > 0 ? "[aout]" : "0:a:0"]);
        switch (e.Format)
        {
            case OutputFormat.Mp3:
                // MP3 is clamped to 64–320 kbit/s, and AAC below to 64–512.
                cmd.AddRange(["-c:a", "libmp3lame", "-b:a", $"{Math.Clamp(e.AudioBitrate, 64, 320)}k"]);
                break;
            case OutputFormat.Wav:
                cmd.AddRange(["-c:a", "pcm_s16le"]);
                break;
            default:
                cmd.AddRange(["-c:a", "aac", "-b:a", $"{Math.Clamp(e.AudioBitrate, 64, 512)}k"]);
                break;
        }
        // -t trims the output to the frame-derived length.
        cmd.AddRange(["-ar", Inv.I(SampleRate), "-ac", "2", "-t", F(total)]);
        if (e.Format is OutputFormat.Mp4 or OutputFormat.Mov or OutputFormat.M4a)
            cmd.AddRange(["-movflags", "+faststart"]);
        cmd.Add(plan.TempOutputPath);

        return new Segment
        {
            Index = plan.Segments.Count, Kind = SegmentKind.Final,
            Description = "Joining the pieces" + (music ? " + music" : "") + (e.NormalizeAudio ? " + loudness" : ""),
            FilePath = plan.OutputPath, Args = cmd, Aux = aux,
            Duration = total, Weight = total * (e.NormalizeAudio ? 0.06 : 0.03), ClipIndex = -1,
            Frames = FrameAt(total, plan.Frame.Fps),
            Samples = SampleAt(FrameAt(total, plan.Frame.Fps), plan.Frame.Fps),
        };
    }

    /// <summary>The concat list, in output order, as ffconcat.</summary>
    public static string ConcatList(RenderPlan plan)
    {
        var sb = new System.Text.StringBuilder("ffconcat version 1.0\n");
        foreach (var s in plan.Segments)
            sb.Append("file '").Append(Path.GetFileName(s.FilePath)).Append("'\n");
        return sb.ToString();
    }

    static string KeyOf(Segment seg, FFmpeg ff, Project p)
    {
        var sb = new StringBuilder();
        sb.Append("v1\u0001").Append(ff.Version).Append('\u0001');
        foreach (var a in seg.Args) sb.Append(a).Append('\u0001');
        if (seg.Aux != null)
            // Only the files this piece's own command reads.
            foreach (var (path, hash) in seg.Aux.Files.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (seg.Args.Any(a => a.Contains(Path.GetFileName(path))))
                    sb.Append(path).Append('=').Append(hash).Append('\u0001');
        // The source files' size and time, so a changed source gives a new key.
        foreach (var idx in new[] { seg.ClipIndex, seg.Kind == SegmentKind.Transition ? seg.ClipIndex + 1 : -1 }.Where(i => i >= 0))
        {
            var clip = p.Clips[idx];
            try
            {
                var fi = new FileInfo(clip.SourcePath);
                sb.Append(clip.SourcePath).Append(fi.Length).Append(fi.LastWriteTimeUtc.Ticks).Append('\u0001');
            }
            catch { sb.Append(clip.SourcePath); }
        }
        if (p.Watermark.IsSet) { try { sb.Append(new FileInfo(p.Watermark.ImagePath).LastWriteTimeUtc.Ticks); } catch { } }
        // The key is the first 24 hex digits, or 96 bits, of the SHA-256.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 24).ToLowerInvariant();
    }

    public static string PixelFilter(HwAccel hw) => hw switch
    {
        HwAccel.Nvenc or HwAccel.Qsv or HwAccel.Amf => "format=nv12",
        HwAccel.Vaapi => "format=nv12,hwupload",
        _ => "format=yuv420p",
    };

    /// <summary>CRF or quantizer for the chosen quality (lower = better).</summary>
    static int Q(Quality q, int best, int high, int balanced, int small, int smallest)
        => q switch { Quality.Best => best, Quality.High => high, Quality.Balanced => balanced, Quality.Small => small, _ => smallest };

    static string S(EncoderSpeed s, string fastest, string fast, string balanced, string slow, string slowest)
        => s switch { EncoderSpeed.Fastest => fastest, EncoderSpeed.Fast => fast, EncoderSpeed.Balanced => balanced, EncoderSpeed.Slow => slow, _ => slowest };

    public static List<string> VideoEncoderArgs(string enc, ExportSettings e, HwAccel hw)
    {
        var q = e.Quality;
        var s = e.Speed;

        if (enc is "libx264")
            return ["-c:v", "libx264", "-preset", S(s, "veryfast", "faster", "medium", "slow", "slower"),
                    "-crf", I(Q(q, 17, 20, 22, 24, 27)),
                    "-profile:v", "high", "-pix_fmt", "yuv420p"];
        if (enc is "libx265")
            return ["-c:v", "libx265", "-preset", S(s, "veryfast", "faster", "medium", "slow", "slower"),
                    "-crf", I(Q(q, 19, 22, 24, 26, 29)),
                    "-profile:v", "main", "-x265-params", "log-level=error", "-pix_fmt", "yuv420p"];

        bool h264 = enc.StartsWith("h264");
        int cq = h264
            ? Q(q, 18, 21, 23, 26, 29)
            : Q(q, 20, 23, 25, 28, 31);

        switch (hw)
        {
            case HwAccel.Nvenc:
                var nv = new List<string>
                {
                    "-c:v", enc,
                    "-preset", S(s, "p2", "p4", "p5", "p6", "p7"),
                    "-tune", "hq", "-rc", "vbr",
                    "-cq", I(cq),
                    "-b:v", "0",
                    "-spatial-aq", "1", "-bf", "2",
                };
                nv.AddRange(["-profile:v", h264 ? "high" : "main"]);
                return nv;
            case HwAccel.Qsv:
                return ["-c:v", enc,
                        "-preset", S(s, "veryfast", "faster", "medium", "slow", "veryslow"),
                        "-global_quality", I(cq),
                        "-look_ahead", "0"];
            case HwAccel.Amf:
                var amf = new List<string> { "-c:v", enc, "-quality", S(s, "speed", "balanced", "balanced", "quality", "quality"),
                        "-rc", "cqp", "-qp_i", I(cq), "-qp_p", I(cq + 2) };
                if (h264) amf.AddRange(["-qp_b", I(cq + 4)]);
                return amf;
            case HwAccel.VideoToolbox:
                return ["-c:v", enc,
                        "-q:v", I(Q(q, 75, 68, 62, 56, 50)),
                        "-allow_sw", "1",
                        "-profile:v", h264 ? "high" : "main"];
            case HwAccel.Vaapi:
                return ["-c:v", enc, "-rc_mode", "CQP", "-qp", I(cq)];
            default:
                return ["-c:v", enc];
        }
    }

    static void Estimate(RenderPlan plan)
    {
        var e = plan.Project.Export;
        double seconds = plan.Duration;
        if (plan.Lossless)
        {
            // Crude estimate: lossless streams keep their original size per second.
            long bytes = 0;
            foreach (var c in plan.Project.Clips)
                if (c.SourceDuration > 0) bytes += (long)(c.SourceSize * Math.Clamp((c.Out - c.In) / c.SourceDuration, 0, 1));
            plan.EstimatedOutputBytes = bytes;
            // Temporary space is counted only when there are pieces. The single-clip path writes
            // straight to the output.
            plan.EstimatedTempBytes = plan.Segments.Count > 0 ? bytes : 0; // pieces + join also live until cleanup
        }
        else
        {
            double bpp;
            switch (e.Quality)
            {
                case Quality.Best: bpp = 0.120; break;
                case Quality.High: bpp = 0.08; break;
                case Quality.Balanced: bpp = 0.06; break;
                case Quality.Small: bpp = 0.045; break;
                default: bpp = 0.030; break;
            }
            // HEVC is assumed to need 65% of the H.264 rate.
            if (e.VideoCodec == VideoCodec.Hevc) bpp *= 0.65;
            // At 1920×1080, 30 fps and 0.06 bpp this is 3,732,480 bit/s. The bytes come from
            // dividing by 8 below.
            double video = e.IsAudioOnly ? 0 : plan.Frame.Width * plan.Frame.Height * plan.Frame.Fps.Value * bpp;
            // 48000 × 2 channels × 16 bits is 1,536,000 bit/s.
            double audioPiece = SampleRate * 2d * 16; // pcm_s16le stereo pieces (temp)
            // AudioBitrate is in kbit/s.
            double audio = e.Format == OutputFormat.Wav ? audioPiece : e.AudioBitrate * 1000;
            plan.EstimatedTempBytes = (long)(seconds * (video + audioPiece) / 8);
            plan.EstimatedOutputBytes = (long)(seconds * (video + audio) / 8);
        }
    }

    private static string F(double v) => Inv.F(v, "0.######");
    internal static string I(int x) => Inv.I(x);
}
