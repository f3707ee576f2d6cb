/*
 * Status of a whole render and of each piece, plus the segment kinds.
 */
namespace LightCut.Core;

/// <summary>State of a render.</summary>
public enum RenderStatus
{
    Idle,
    Preparing,
    Running,
    Paused,
    Done,
    Failed,
    Cancelled
}

public enum PieceStatus
{
    Waiting,
    Running,
    Done,
    Reused,
    Failed
}

public enum SegmentKind
{
    Clip,
    Transition,
    Lossless,
    Final
}
