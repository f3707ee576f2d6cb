/*
 * Turns one clip's settings into FFmpeg filter text, appends it to a shared Graph, and returns the
 * label of the last output so the caller can wire it onward. Video and Audio are the per-clip
 * entry points. Video pulls in ColorFilters and DrawText, and DrawText stores each text payload
 * through AuxFiles so drawtext reads it from a file. Audio and Silence both end in ExactLength, so
 * every audio segment has one sample format and an exact sample count. Labels come from the
 * Graph's counter, so the order of calls fixes the label numbers, and warnings go into the
 * caller's list.
 */
namespace LightCut.Core;

/// <summary>Builds the per-clip FFmpeg filter expressions. Pure functions — no I/O.</summary>
public static class ClipFilters
{
    /// <summary>
    /// Every number in the emitted filter text goes through this helper; the default format keeps
    /// up to six fractional digits.
    /// </summary>
    private static string F(double v, string format = "0.######") => Inv.F(v, format);

    /// <summary>
    /// Per-clip video chain from its own source pad to a labelled output. Includes trim/speed (PTS
    /// rebase), blur regions, rotation, flips, deinterlace, color, denoise, sharpen, crop, stabilize,
    /// fit-to-output (so every clip has one size), fades and text overlays — all timed relative to
    /// the clip's position <paramref name="offset"/> on the timeline.
    /// </summary>
    public static string Video(Graph g, string input, Clip c, OutputFrame of, double offset,
        double segDuration, FFmpeg ff, AuxFiles aux, List<string> warnings, bool forPreviewOriginal = false)
    {
        // Speed uses the same 0.25–4 clamp as Audio, so picture and sound get the same factor. For
        // speed 2 and offset 10, frames start at 10 s and play twice as fast.
        double speed = Math.Clamp(c.Speed, 0.25, 4);
        double outDur = c.OutputDuration;
        var head = new List<string> { $"setpts=(PTS-STARTPTS)/{F(speed)}+{F(offset)}/TB" };
        // A null ff counts as having bwdif; yadif is the fallback.
        if (c.Deinterlace)
            head.Add(ff?.HasFilter("bwdif") ?? true
                ? "bwdif=mode=send_frame:parity=auto:deint=all"
                : "yadif=mode=send_frame:deint=all");

        // Blurs work on this retimed stream, so their windows are checked against the clip's place
        // on the timeline.
        var current = g.Chain(input, head);

        // Blur regions: each is split off, cropped, blurred or pixelated and overlaid back in its window.
        foreach (var blur in c.Blurs)
        {
            // The region is normalized against the display size; its W, H, X and Y drive the crop
            // and the overlay below.
            var r = blur.Area.Normalized(c.DisplayWidth, c.DisplayHeight);
            // An End of zero or less means the blur runs to the end of the clip; outDur + 1 covers
            // the whole clip.
            var end = blur.End > 0 ? blur.End : outDur + 1;
            // Skips blurs outside the segment window. With offset 10 and segDuration 5, a blur
            // ending at 10 or starting at 16 or later is dropped.
            if (end <= offset || blur.Start >= offset + segDuration + 1) continue;

            var untouched = g.NewLabel("bb");
            var cutout = g.NewLabel("bt");
            var blurred = g.NewLabel("bl");
            var merged = g.NewLabel("bo");
            // One copy stays untouched and the other is cropped and blurred, then laid back over
            // the first.
            g.Add($"[{current}]split=2[{untouched}][{cutout}]");

            string filter;
            if (blur.Pixelate)
            {
                // The block size grows from 4 px at strength 0 to 40 px at strength 100. At
                // strength 50 a 200×100 region gets pix 22, is shrunk to 9×4 and is scaled back up
                // with nearest-neighbour, which makes the blocks.
                double pix = 4 + blur.Strength / 100 * 36;
                int pw = Math.Max(1, (int)(r.W / pix)), ph = Math.Max(1, (int)(r.H / pix));
                filter = $"scale={pw}:{ph}:flags=area,scale={r.W}:{r.H}:flags=neighbor";
            }
            else
            {
                int lum = Math.Min(r.W, r.H);
                // The luma radius grows with strength and with the smaller side, but stays below
                // half of that side. At strength 100 on 200×100: lum 100, lr 27 (cap 49), cr 13
                // (cap 24).
                int lr = Math.Clamp((int)(2 + blur.Strength / 100 * lum / 4), 1, Math.Max(1, lum / 2 - 1));
                int cr = Math.Clamp(lr / 2, 1, Math.Max(1, lum / 4 - 1));
                filter = $"boxblur=lr={lr}:lp=3:cr={cr}:cp=3";
            }
            g.Add($"[{cutout}]crop={r.W}:{r.H}:{r.X}:{r.Y},{filter}[{blurred}]");

            // A blur whose Start and End are both zero or less has no enable option and is always
            // on.
            string timeline = blur.Start <= 0 && blur.End <= 0
                ? ""
                : ":enable=" + Esc.Value($"between(t,{F(blur.Start)},{F(end)})");
            g.Add($"[{untouched}][{blurred}]overlay={r.X}:{r.Y}{timeline}[{merged}]");
            current = merged;
        }

        // A preview of the original stops here, after the blurs, and skips all geometry, look and
        // fitting.
        if (forPreviewOriginal) return current;

        // Per-clip geometry + look, then normalised to the output canvas and frame rate so the
        // concat (and the previewer) always see identical streams regardless of source rotation.
        var res = new List<string>();
        // The crop runs before rotation, so its rectangle is in unrotated display coordinates.
        if (c.Crop is { IsEmpty: false } crop0)
        {
            var cr = crop0.Normalized(c.DisplayWidth, c.DisplayHeight);
            res.Add($"crop={cr.W}:{cr.H}:{cr.X}:{cr.Y}");
        }
        // Any other Rotate value adds nothing; 180 is done with two flips.
        switch (c.Rotate)
        {
            case 90: res.Add("transpose=clock"); break;
            case 180: res.Add("hflip,vflip"); break;
            case 270: res.Add("transpose=cclock"); break;
        }
        if (c.FlipH) res.Add("hflip");
        if (c.FlipV) res.Add("vflip");

        res.AddRange(ColorFilters(c.Color, ff, warnings));

        if (c.Stabilize) res.Add("deshake=rx=32:ry=32:edge=mirror");

        // Fill scales up to cover the canvas and crops the centre. Stretch ignores the aspect
        // ratio. Any other mode shrinks to fit with even sides and pads with centred black.
        switch (of.Fit)
        {
            case FitMode.Fill:
                res.Add($"scale={of.Width}:{of.Height}:force_original_aspect_ratio=increase:flags=bicubic");
                res.Add($"crop={of.Width}:{of.Height}");
                break;
            case FitMode.Stretch:
                res.Add($"scale={of.Width}:{of.Height}:flags=bicubic");
                break;
            default:
                res.Add($"scale={of.Width}:{of.Height}:force_original_aspect_ratio=decrease:force_divisible_by=2:flags=bicubic");
                res.Add($"pad={of.Width}:{of.Height}:(ow-iw)/2:(oh-ih)/2:color=black");
                break;
        }
        // A square pixel aspect and a fixed rate make every clip's stream match the canvas.
        res.Add("setsar=1");
        res.Add($"fps={of.Fps}");

        // Text comes after scaling, so its size and position refer to the output canvas.
        foreach (var t in c.Texts)
        {
            if (string.IsNullOrWhiteSpace(t.Text)) continue;
            // A text End of zero or less means the clip end, and End is capped at outDur. Empty
            // text and text outside the segment window are skipped.
            double tEnd = t.End > 0 ? Math.Min(t.End, outDur) : outDur;
            if (tEnd <= t.Start || tEnd <= offset || t.Start >= offset + segDuration + 1) continue;
            res.Add(DrawText(t, of, tEnd, aux, warnings));
        }

        // The fade-in is added only when the segment starts before the fade finishes. Its length
        // is capped at the clip length.
        if (c.FadeIn > 0 && offset < c.FadeIn)
            res.Add("fade=t=in:st=0:d=" + F(Math.Min(c.FadeIn, outDur)));
        // With outDur 10 and FadeOut 2, the fade starts at 8 and lasts 2.
        if (c.FadeOut > 0 && offset + segDuration > outDur - c.FadeOut)
            res.Add("fade=t=out:st=" + F(Math.Max(0, outDur - c.FadeOut)) + ":d=" + F(Math.Min(c.FadeOut, outDur)));

        res.Add("format=yuv420p");
        // Rebase the timestamps and pad the tail by cloning the last frame.
        res.Add("setpts=PTS-STARTPTS");
        // The clone pad adds 2 s after the last frame.
        res.Add("tpad=stop_mode=clone:stop_duration=2");

        return g.Chain(current, res);
    }

    /// <summary>Color adjustments: eq, white balance, tint, denoise and sharpen filters.</summary>
    public static IEnumerable<string> ColorFilters(ColorAdjust a, FFmpeg? ff, List<string> warnings)
    {
        // All set sliders go into one eq filter. Brightness ±100 maps to ±0.3, contrast to
        // 0.2–1.8, saturation to 0–2 and gamma to 2^±1 (0.5–2). Contrast 50 gives 1.4.
        var eq = new List<string>();
        if (a.Brightness != 0) eq.Add("brightness=" + F(Math.Clamp(a.Brightness, -100, 100) / 100 * 0.3));
        if (a.Contrast != 0) eq.Add("contrast=" + F(1 + Math.Clamp(a.Contrast, -100, 100) / 100 * 0.8));
        if (a.Saturation != 0) eq.Add("saturation=" + F(1 + Math.Clamp(a.Saturation, -100, 100) / 100));
        if (a.Gamma != 0) eq.Add("gamma=" + F(Math.Pow(2, Math.Clamp(a.Gamma, -100, 100) / 100)));
        if (eq.Count > 0) yield return "eq=" + string.Join(':', eq);

        if (a.Warmth != 0)
        {
            double w = Math.Clamp(a.Warmth, -100, 100);
            // A null ff counts as having colortemperature. Warmth ±100 maps to 10000–3000 K around
            // 6500, so warmth 100 gives 3000.
            if (ff?.HasFilter("colortemperature") ?? true)
                yield return "colortemperature=temperature=" + F(6500 - w * 35.0, "0") + ":pl=1";
            else
            {
                // The fallback raises red and lowers blue by up to 0.25, and adds a warning each
                // time it is used.
                double d = w / 100 * 0.25;
                yield return $"colorbalance=rm={F(d)}:bm={F(-d)}";
                warnings.Add("This ffmpeg has no 'colortemperature' filter (ffmpeg 5.1+); white balance is approximated.");
            }
        }
        if (a.Tint != 0)
        {
            // Tint is negated and scaled to ±0.25 on green: full strength in the midtones, half in
            // shadows and highlights. Tint 100 gives -0.25 and -0.125.
            double tint = -Math.Clamp(a.Tint, -100, 100) / 100 * 0.25;
            yield return $"colorbalance=gs={F(tint / 2)}:gm={F(tint)}:gh={F(tint / 2)}";
        }
        if (a.Denoise > 0)
        {
            // Strength goes up to 8, with the four hqdn3d values scaled from it. Denoise 50 gives
            // 4:3:6:4.4.
            double s = Math.Clamp(a.Denoise, 0, 100) / 100 * 8;
            yield return $"hqdn3d={F(s, "0.##")}:{F(s * 0.75, "0.##")}:{F(s * 1.5, "0.##")}:{F(s * 1.1, "0.##")}";
        }
        if (a.Sharpen > 0)
            yield return "unsharp=5:5:" + F(Math.Clamp(a.Sharpen, 0, 100) / 100 * 1.5, "0.###") + ":5:5:0";
    }

    private static string DrawText(TextOverlay t, OutputFrame of, double end, AuxFiles aux,
                                   List<string> warnings)
    {
        // Font size is a percent (1–40) of the output height, at least 8 px. 5% of 1080 gives 54.
        int fontSize = Math.Max(8, (int)Math.Round(of.Height * Math.Clamp(t.SizePercent, 1, 40) / 100));
        var lines = t.Text.Replace("\r", "").Split('\n');
        // Line width is estimated as chars × size × 0.6, and text wider than 92% of the frame
        // shrinks to fit. On 1920 px wide, 70 chars at 54 px estimate 2268 px, so the size drops
        // to 42.
        double longest = lines.Max(l => l.Length) * fontSize * 0.6;
        if (longest > of.Width * 0.92) fontSize = Math.Max(8, (int)(fontSize * of.Width * 0.92 / longest));

        const double margin = 0.05, vMargin = 0.06;
        // Side anchors keep a 5% margin, and Custom centres the text on the fraction X. The result
        // is then kept 1% inside each edge.
        string x = t.Position switch
        {
            Anchor.TopLeft or Anchor.Left or Anchor.BottomLeft => $"w*{F(margin)}",
            Anchor.TopRight or Anchor.Right or Anchor.BottomRight => $"w-text_w-w*{F(margin)}",
            Anchor.Custom => $"w*{F(Math.Clamp(t.X, 0, 1))}-text_w/2",
            _ => "(w-text_w)/2"
        };
        // Keep the text horizontally inside the frame.
        x = $"max(w*0.01,min({x},w-text_w-w*0.01))";
        // Vertical placement uses a 6% margin and has no extra clamp.
        string y = t.Position switch
        {
            Anchor.TopLeft or Anchor.Top or Anchor.TopRight => $"h*{F(vMargin)}",
            Anchor.BottomLeft or Anchor.Bottom or Anchor.BottomRight => $"h-text_h-h*{F(vMargin)}",
            Anchor.Custom => $"h*{F(Math.Clamp(t.Y, 0, 1))}-text_h/2",
            _ => "(h-text_h)/2"
        };

        var opts = new List<string>();
        // Uses the text's own font file if it exists, else Fonts.Default. If neither gives a font,
        // no fontfile is set and a warning is added.
        string? font = !string.IsNullOrWhiteSpace(t.FontFile) && File.Exists(t.FontFile) ? t.FontFile : Fonts.Default();
        if (font is not null) opts.Add("fontfile=" + Esc.Path(font));
        else warnings.Add("No font file found for texts — using ffmpeg's default font (set a font in the text settings).");

        // The text goes into a content-named helper file, so identical text reuses one path.
        // expansion=none keeps % sequences in it literal.
        opts.Add("textfile=" + Esc.Path(aux.Write("text", t.Text.Replace("\r\n", "\n"))));
        opts.Add("expansion=none");
        opts.Add($"fontsize={fontSize}");
        opts.Add("fontcolor=" + Esc.Value(ColorOrWhite(t.Color)));
        opts.Add("x=" + Esc.Value(x));
        opts.Add("y=" + Esc.Value(y));
        opts.Add($"line_spacing={fontSize / 5}");
        if (t.Background)
        {
            opts.Add("box=1");
            opts.Add("boxcolor=" + Esc.Value("black@" + F(Math.Clamp(t.BackgroundOpacity, 0, 1), "0.##")));
            opts.Add($"boxborderw={Math.Max(2, fontSize / 3)}");
        }
        if (t.Outline)
        {
            opts.Add($"borderw={Math.Max(1, fontSize / 18)}");
            opts.Add("bordercolor=" + Esc.Value("black@0.85"));
        }

        double s = Math.Max(0, t.Start);
        // The fade is capped at half the visible span so the fade-in and fade-out never overlap.
        // With s 1, end 5 and fade 3, it becomes 2.
        double fade = Math.Clamp(t.Fade, 0, (end - s) / 2);
        opts.Add("enable=" + Esc.Value($"between(t,{F(s)},{F(end)})"));
        // Alpha rises from 0 to 1 over the first fade seconds and falls back over the last; fades
        // of 0.01 s or less are skipped.
        if (fade > 0.01)
            opts.Add("alpha=" + Esc.Value($"if(lt(t,{F(s + fade)}),(t-{F(s)})/{F(fade)},if(gt(t,{F(end - fade)}),({F(end)}-t)/{F(fade)},1))"));

        return "drawtext=" + string.Join(':', opts);
    }

    /// <summary>
    /// Accepts 6- or 8-digit hex with an optional '#' and returns it with a 0x prefix ("#ff8800"
    /// gives "0xff8800"). Letters-only names pass through, and anything else becomes white.
    /// </summary>
    private static string ColorOrWhite(string c)
    {
        c = (c ?? "").Trim();
        if (System.Text.RegularExpressions.Regex.IsMatch(c, "^#?[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$"))
            return "0x" + c.TrimStart('#');
        return System.Text.RegularExpressions.Regex.IsMatch(c, "^[A-Za-z]+$") ? c : "white";
    }

    /// <summary>Per-clip audio: fixed 48 kHz stereo, trimmed to the clip's span, speed-matched via atempo.</summary>
    public static string Audio(Graph g, string input, Clip c, double offset, long samples)
    {
        double speed = Math.Clamp(c.Speed, 0.25, 4);
        double outDur = c.OutputDuration;
        // Resamples to the shared rate, and async=1 stretches or pads to keep sync with the
        // timestamps.
        var f = new List<string> { $"aresample={RenderPlanner.SampleRate}:async=1:first_pts=0" };
        f.AddRange(Atempo(speed));
        // Shifts the audio by the clip's offset, as setpts does for video.
        f.Add("asetpts=PTS-STARTPTS+" + F(offset) + "/TB");
        // Volume is applied only when it is non-zero and is clamped to -60..30 dB.
        if (Math.Abs(c.VolumeDb) > 1e-6) f.Add("volume=" + F(Math.Clamp(c.VolumeDb, -60, 30)) + "dB");
        if (c.FadeIn > 0 && offset < c.FadeIn) f.Add("afade=t=in:st=0:d=" + F(Math.Min(c.FadeIn, outDur)));
        // Unlike the video fade, the audio fade-out is added whenever FadeOut is set.
        if (c.FadeOut > 0) f.Add("afade=t=out:st=" + F(Math.Max(0, outDur - c.FadeOut)) + ":d=" + F(Math.Min(c.FadeOut, outDur)));
        f.AddRange(ExactLength(samples));
        return g.Chain(input, f);
    }

    /// <summary>A silent total-length bed for a clip with no audio (or no audio track at all).</summary>
    public static string Silence(Graph g, string input, long samples) => g.Chain(input, ExactLength(samples));

    private static IEnumerable<string> ExactLength(long samples) =>
    [
        // One canonical format for every segment feeding xfade/concat, whatever the inputs were.
        $"aformat=sample_fmts=s16:sample_rates={RenderPlanner.SampleRate}:channel_layouts=stereo",
        "asetpts=PTS-STARTPTS",
        "apad",
        // apad extends a short input; atrim caps it at the exact sample count.
        $"atrim=end_sample={samples}"
    ];

    /// <summary>Splits an arbitrary speed change into atempo stages each within [0.5, 2].</summary>
    public static IEnumerable<string> Atempo(double speed)
    {
        // Unity speed adds no filter. Speed 4 gives two stages of 2, speed 0.25 gives two of 0.5,
        // and speed 3 gives 2 then 1.5. The tolerances stop an exact 2 or 0.5 from adding an extra
        // stage.
        if (Math.Abs(speed - 1) < 1e-6) yield break;
        double s = speed;
        while (s > 2.000000001) { yield return "atempo=2"; s /= 2; }
        while (s < 0.499999999) { yield return "atempo=0.5"; s /= 0.5; }
        yield return "atempo=" + F(s);
    }

    /// <summary>
    /// Maps to xfade transition names; None and any unlisted kind fall back to a plain fade.
    /// </summary>
    public static string XfadeName(TransitionKind k) => k switch
    {
        TransitionKind.Crossfade => "fade",
        TransitionKind.FadeBlack => "fadeblack",
        TransitionKind.FadeWhite => "fadewhite",
        TransitionKind.Dissolve => "dissolve",
        TransitionKind.WipeLeft => "wipeleft",
        TransitionKind.WipeRight => "wiperight",
        TransitionKind.WipeUp => "wipeup",
        TransitionKind.WipeDown => "wipedown",
        TransitionKind.SlideLeft => "slideleft",
        TransitionKind.SlideRight => "slideright",
        TransitionKind.CircleOpen => "circleopen",
        TransitionKind.CircleClose => "circleclose",
        TransitionKind.Radial => "radial",
        TransitionKind.Pixelize => "pixelize",
        _ => "fade"
    };

    /// <summary>
    /// Display labels; any unlisted kind shows its enum name.
    /// </summary>
    public static string TransitionName(TransitionKind k) => k switch
    {
        TransitionKind.None => "None (hard cut)",
        TransitionKind.Crossfade => "Crossfade",
        TransitionKind.FadeBlack => "Fade through black",
        TransitionKind.FadeWhite => "Fade through white",
        TransitionKind.Dissolve => "Dissolve",
        TransitionKind.WipeLeft => "Wipe left",
        TransitionKind.WipeRight => "Wipe right",
        TransitionKind.WipeUp => "Wipe up",
        TransitionKind.WipeDown => "Wipe down",
        TransitionKind.SlideLeft => "Slide left",
        TransitionKind.SlideRight => "Slide right",
        TransitionKind.CircleOpen => "Circle open",
        TransitionKind.CircleClose => "Circle close",
        TransitionKind.Radial => "Radial (clock)",
        TransitionKind.Pixelize => "Pixelize",
        _ => k.ToString()
    };

    /// <summary>Watermark overlay branch: image → alpha → then overlaid onto the final video.</summary>
    public static string Watermark(Graph g, string video, string imageInput, Watermark w, OutputFrame of)
    {
        // The width is a percent (1–100) of the output width, at least 8 and even. 10% of 1920
        // gives 192.
        int px = Math.Max(8, (int)Math.Round(of.Width * Math.Clamp(w.SizePercent, 1, 100) / 100)) & ~1;
        // Scales to that width with the aspect ratio kept, then multiplies alpha by the opacity.
        var wmIn = g.Chain(imageInput, ["format=rgba", $"scale={px}:-1", "colorchannelmixer=aa=" + F(Math.Clamp(w.Opacity, 0, 1), "0.##")]);
        // The edge margin is 3% of the width: 58 px on 1920.
        int pad = (int)Math.Round(of.Width * 0.03);
        // Custom and centre anchors centre the image on that axis.
        string x = w.Position switch
        {
            Anchor.TopLeft or Anchor.Left or Anchor.BottomLeft => $"{pad}",
            Anchor.TopRight or Anchor.Right or Anchor.BottomRight => $"main_w-overlay_w-{pad}",
            _ => "(main_w-overlay_w)/2"
        };
        string y = w.Position switch
        {
            Anchor.TopLeft or Anchor.Top or Anchor.TopRight => $"{pad}",
            Anchor.BottomLeft or Anchor.Bottom or Anchor.BottomRight => $"main_h-overlay_h-{pad}",
            _ => "(main_h-overlay_h)/2"
        };
        var outLabel = g.NewLabel("wm");
        // shortest=1 ends the output when the shorter input ends.
        g.Add($"[{video}][{wmIn}]overlay=x={Esc.Value(x)}:y={Esc.Value(y)}:format=auto:shortest=1,format=yuv420p[{outLabel}]");
        return outLabel;
    }
}
