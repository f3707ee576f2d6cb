/*
 * Grabs single frames by building an ffmpeg argument list per request and handing it to RunAsync,
 * which runs ffmpeg and collects the PNG or JPEG it writes to standard output. Result frames are
 * built by ClipFilters into a Graph, with helper files written through AuxFiles into a temp folder
 * named by process id, which Cleanup removes. SaveSnapshotAsync reuses ResultFrameAsync at full
 * output size.
 */
using System.Diagnostics;

namespace LightCut.Core;

/// <summary>
/// Grabs single frames — "what does the result actually look like here?". Small frames are rendered by the
/// very same filter graph the export uses, so the preview cannot lie about the result.
/// </summary>
public sealed class Preview
{
    private readonly FFmpeg _ff;
    private readonly string _auxDir;

    public Preview(FFmpeg ff)
    {
        _ff = ff;
        _auxDir = Path.Join(Path.GetTempPath(), $"lightcut-preview-{Environment.ProcessId}");
    }

    /// <summary>The untouched frame of a clip, fast — used while dragging the in/out marks.</summary>
    public Task<byte[]?> OriginalFrameAsync(Clip c, double sourceTime, int maxW, int maxH, CancellationToken ct)
    {
        // Display dimensions are used so a clip with a 90° or 270° rotate tag gets a box with
        // width and height swapped.
        var (w, h) = Fit(c.DisplayWidth, c.DisplayHeight, maxW, maxH);
        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-v", "error",
            "-ss", Inv.F(Math.Max(0, sourceTime), "0.######"),
            "-i", c.SourcePath,
            "-map", c.SourceVideoIndex >= 0 ? $"0:{c.SourceVideoIndex}" : "0:v:0",
            "-frames:v", "1",
            "-vf", $"scale={w}:{h}:flags=bilinear",
            "-f", "image2pipe", "-c:v", "png", "-"
        };
        return RunAsync(args, ct);
    }

    /// <summary>The result at a position inside a clip (<paramref name="clipTime"/> is on the clip's own clock).</summary>
    public Task<byte[]?> ResultFrameAsync(Project p, int clipIndex, double clipTime, int maxW, int maxH, CancellationToken ct)
    {
        var c = p.Clips[clipIndex];
        var frame = OutputFrame.For(p).ScaledToFit(maxW, maxH);
        // Keeps the position inside the clip's output, 1 ms short of its end; for a 5 s clip
        // anything above 4.999 becomes 4.999, and negatives become 0.
        clipTime = Math.Clamp(clipTime, 0, Math.Max(0, c.OutputDuration - 0.001));

        var aux = new AuxFiles(_auxDir);
        var warnings = new List<string>();
        var g = new Graph();

        // Two seconds of the source from the position — deinterlace and stabilisation need neighbours.
        double sourceStart = c.In + clipTime * Math.Clamp(c.Speed, 0.25, 4);
        // The clip clock is mapped to the source clock through the speed, clamped the same way as
        // OutputDuration: In 10, clipTime 3, speed 2 gives a seek to 16 s.
        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-v", "error",
            "-ss", Inv.F(sourceStart, "0.######"), "-t", "2",
            "-i", c.SourcePath
        };
        int wm = -1;
        if (p.Watermark.IsSet && File.Exists(p.Watermark.ImagePath))
        {
            args.AddRange(["-loop", "1", "-i", p.Watermark.ImagePath]);
            // The watermark is the second input, which is why the graph refers to it as "1:v".
            wm = 1;
        }

        string v = ClipFilters.Video(g, c.SourceVideoIndex >= 0 ? $"0:{c.SourceVideoIndex}" : "0:v:0", c, frame, clipTime, 1, _ff, aux, warnings);
        if (wm >= 0) v = ClipFilters.Watermark(g, v, "1:v", p.Watermark, frame);
        // The null filter passes the last stream on under the label vout, so -map "[vout]" always
        // has a named output, with or without a watermark.
        g.Chain(v, ["null"], "vout");
        aux.Flush();

        args.AddRange(["-filter_complex", g.ToString(), "-map", "[vout]", "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "-"]);
        return RunAsync(args, ct);
    }

    /// <summary>A small thumbnail of a clip's frame (JPEG) for the timeline.</summary>
    public Task<byte[]?> ThumbnailAsync(Clip c, double sourceTime, int height, CancellationToken ct)
    {
        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-v", "error",
            "-noaccurate_seek", "-ss", Inv.F(Math.Max(0, sourceTime), "0.######"),
            "-i", c.SourcePath,
            "-map", c.SourceVideoIndex >= 0 ? $"0:{c.SourceVideoIndex}" : "0:v:0",
            "-frames:v", "1",
            "-vf", $"scale=-2:{height}:flags=fast_bilinear",
            "-f", "image2pipe", "-c:v", "mjpeg", "-q:v", "6", "-"
        };
        return RunAsync(args, ct);
    }

    /// <summary>Render the result frame at full resolution and save it as a picture.</summary>
    public async Task SaveSnapshotAsync(Project p, int clipIndex, double clipTime, string path, CancellationToken ct)
    {
        var frame = OutputFrame.For(p);
        // A null result, meaning ffmpeg produced no bytes without a readable error, becomes a
        // ConversionException so no empty file is written.
        var png = await ResultFrameAsync(p, clipIndex, clipTime, frame.Width, frame.Height, ct)
            ?? throw new ConversionException("No frame could be read at this position.");
        await File.WriteAllBytesAsync(path, png, ct);
    }

    /// <summary>Fit a frame into a box, keeping the aspect ratio; scaled frames stay even-sized for h264.</summary>
    public static (int W, int H) Fit(int w, int h, int maxW, int maxH)
    {
        if (w <= 0 || h <= 0) return (Math.Max(16, maxW) & ~1, Math.Max(16, maxH) & ~1);
        // The factor is capped at 1, so frames are only shrunk, never enlarged: 1920×1080 into
        // 640×480 gives f = 1/3 and 640×360.
        double f = Math.Min(1, Math.Min((double)maxW / w, (double)maxH / h));
        // Clearing the low bit rounds odd sizes down to even, and the result never drops below 16.
        int W = Math.Max(16, ((int)Math.Round(w * f)) & ~1);
        int H = Math.Max(16, ((int)Math.Round(h * f)) & ~1);
        return (W, H);
    }

    private async Task<byte[]?> RunAsync(List<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(_ff.FFmpegPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start ffmpeg");
        try
        {
            ProcessControl.LowerPriority(p);
            // Cancelling kills the whole ffmpeg process tree, which ends the output stream so the
            // copy below finishes.
            using var reg = ct.Register(() => { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } });
            using var ms = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
            // Standard error is drained at the same time as standard output so ffmpeg does not
            // stall on a full error pipe.
            var errTask = p.StandardError.ReadToEndAsync(CancellationToken.None);
            await copy;
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
            to.CancelAfter(TimeSpan.FromSeconds(60));
            // The 60 s limit starts only after output has ended; a cancel from the caller and a
            // timeout both land here.
            try { await p.WaitForExitAsync(to.Token); }
            catch (OperationCanceledException)
            {
                try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
                // The caller's own cancellation wins; otherwise the cancel came from the 60 s
                // limit and is reported as a timeout.
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("ffmpeg took too long to make the preview");
            }
            string err = await errTask;
            ct.ThrowIfCancellationRequested();
            if (ms.Length == 0)
            {
                // With no output, a non-zero exit with log text is turned into an error; a clean
                // exit yields null.
                if (p.ExitCode != 0 && err.Length > 0) throw new ConversionException(Renderer.ErrorFromLog(err, p.ExitCode));
                return null;
            }
            return ms.ToArray();
        }
        finally { p.Dispose(); }
    }

    public void Cleanup()
    {
        // Failures are ignored, for example files still held open by a running ffmpeg.
        try { if (Directory.Exists(_auxDir)) Directory.Delete(_auxDir, true); } catch { }
    }
}
