/*
 * Works out the export canvas from a project's clips and export settings, and can shrink a canvas
 * for smaller outputs. For takes a reference size from the first clip with a known source width,
 * then applies the aspect and resolution settings. It clamps and evens both sides and takes the
 * frame rate from the export setting or that clip, falling back to 30. ParseAspect reads "a:b"
 * style ratios.
 */
using System.Globalization;

namespace LightCut.Core;

/// <summary>The export canvas: final frame size, frame rate and fit mode.</summary>
public sealed record OutputFrame(int Width, int Height, Rational Fps, FitMode Fit = FitMode.Fit)
{
    public static OutputFrame For(Project p)
    {
        // Uses the crop size if a crop is set, swaps the sides for 90/270 rotation, and falls back
        // to 1920×1080 when no clip has a size.
        var first = p.Clips.FirstOrDefault(x => x.SourceWidth > 0);
        int srcW = 1920, srcH = 1080;
        if (first is not null)
        {
            srcW = first.Crop is { IsEmpty: false } c ? c.W : first.DisplayWidth;
            srcH = first.Crop is { IsEmpty: false } c2 ? c2.H : first.DisplayHeight;
            if (first.Rotate is 90 or 270) (srcW, srcH) = (srcH, srcW);
        }
        srcW = Math.Max(16, srcW);
        srcH = Math.Max(16, srcH);

        double aspect = ParseAspect(p.Export.AspectRatio) ?? (double)srcW / srcH;
        int w, h;
        // Resolution sets the short side: 720 at 16:9 gives 1280×720, and at 9:16 gives 720×1280.
        if (p.Export.Resolution > 0)
        {
            int basis = p.Export.Resolution;
            if (aspect >= 1)
            {
                h = basis;
                w = (int)Math.Round(h * aspect);
            }
            else
            {
                w = basis;
                h = (int)Math.Round(w / aspect);
            }
        }
        else if (ParseAspect(p.Export.AspectRatio) is null)
        {
            w = srcW;
            h = srcH;
        }
        else
        {
            // An aspect with no resolution keeps the source's short side: 1920×1080 at 1:1 gives
            // 1080×1080.
            int basis = Math.Min(srcW, srcH);
            if (aspect >= 1)
            {
                h = basis;
                w = (int)Math.Round(h * aspect);
            }
            else
            {
                w = basis;
                h = (int)Math.Round(w / aspect);
            }
        }
        // Each side is clamped to 16–8192, and clearing the low bit makes it even.
        w = Math.Clamp(w, 16, 8192) & ~1;
        h = Math.Clamp(h, 16, 8192) & ~1;

        var fps = Rational.Parse(p.Export.FrameRate)
                  ?? Rational.FromDouble(first?.SourceFps ?? 30.0);
        // Rates outside 1–120 fps fall back to 30.
        if (fps.Value < 1 || fps.Value > 120) fps = new Rational(30, 1);

        return new OutputFrame(w, h, fps, p.Export.Fit);
    }

    public static double? ParseAspect(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Accepts ':', '/' or 'x' as the separator, as in "16:9", "4/3" or "1920x1080". Anything
        // not two positive numbers gives null.
        var parts = s.Split(':', '/', 'x');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && a > 0 && b > 0)
            return a / b;
        return null;
    }

    /// <summary>Caps the longer side at <paramref name="maxW"/>×<paramref name="maxH"/>.</summary>
    public OutputFrame ScaledToFit(int maxW, int maxH)
    {
        // The factor never exceeds 1, so this only shrinks. 1920×1080 into 1280×720 gives
        // 1280×720.
        double s = Math.Min(1.0, Math.Min((double)maxW / Width, (double)maxH / Height));
        return this with
        {
            Width = Math.Max(16, (int)Math.Round(Width * s) & ~1),
            Height = Math.Max(16, (int)Math.Round(Height * s) & ~1)
        };
    }

    public override string ToString() => $"{Width}×{Height} {Fps.Display} fps";
}
