/*
 * Describes one piece of render work: which clip it comes from, its clip-relative start and length
 * in seconds, frames and samples, where it sits on the timeline, its FFmpeg arguments and its
 * share of overall progress.
 */
namespace LightCut.Core;

public sealed class Segment
{
    public int Index { get; init; }
    public SegmentKind Kind { get; init; }
    public int ClipIndex { get; init; }

    public string FilePath { get; init; } = "";            // final output path
    /// <summary>
    /// Inserts ".partial" before the extension, so "out/seg3.mp4" becomes "out/seg3.partial.mp4". A
    /// FilePath without an extension simply gains ".partial".
    /// </summary>
    public string TempPath =>
        Path.ChangeExtension(FilePath, ".partial" + Path.GetExtension(FilePath));

    // Clip-relative timing (seconds)
    public double Start { get; init; }
    public double Duration { get; init; }
    public long Frames { get; init; }
    public long Samples { get; init; }                     // audio sample count

    // Timeline timing
    public double TimelineStart { get; init; }

    public AuxFiles? Aux { get; init; }

    public string Key { get; set; } = "";
    public List<string> Args { get; set; } = new();        // FFmpeg per-segment args
    public double Weight { get; init; }                    // progress weight
    public string Description { get; init; } = "";
}
