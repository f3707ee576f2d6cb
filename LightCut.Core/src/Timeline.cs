namespace LightCut.Core;

/// <summary>
///     Timeline editing — split a clip, remove/move/duplicate clips, trim edits. Every function is a single operation
///     on the <see cref="Project" />. Indices are clip indices; each function returns the index of the affected clip,
///     or -1.
/// </summary>
public static class Timeline
{
    public const double MinLength = 0.05; // no zero-length clips

    /// <summary>Position of source time <paramref name="sourcePos" /> inside a clip, in clip-local time.</summary>
    public static double ClipTime(Clip c, double sourcePos)
    {
        // Speed is held to 0.25–4 so a bad value can't divide by zero. For example, In 10,
        // position 14 and speed 2 give 2 s.
        return (sourcePos - c.In) / Math.Clamp(c.Speed, 0.25, 4);
    }

    /// <summary>Whether <paramref name="sourcePos" /> is strictly inside the clip with room for both halves.</summary>
    public static bool CanSplit(Project p, int index, double sourcePos)
    {
        // The 0.1 s margin on each side keeps both halves well above MinLength.
        return index >= 0 && index < p.Clips.Count && sourcePos > p.Clips[index].In + 0.1 &&
               sourcePos < p.Clips[index].Out - 0.1;
    }

    /// <summary>
    ///     Split the clip at <paramref name="sourcePos" /> into two. Each half keeps the clip's settings; blurs and
    ///     text are divided at the cut; the outer edges' fades stay. Returns the index of the new second half.
    /// </summary>
    public static int Split(Project p, int index, double sourcePos)
    {
        if (!CanSplit(p, index, sourcePos))
        {
            return -1;
        }

        var c = p.Clips[index];
        // This rounds to milliseconds after the check, and the 0.1 s margin absorbs the shift.
        sourcePos = Math.Round(sourcePos, 3);
        var cut = ClipTime(c, sourcePos); // length of the first half in clip-local time

        // The clip is cloned before the left half changes, so the right half keeps the original
        // Out, FadeOut and transition.
        var right = c.Clone();
        right.Id = NewId();
        right.In = sourcePos;
        right.FadeIn = 0;
        // An End of 0 or less means open-ended. Items ending at or before the cut are dropped. For
        // example, with cut 3, text 2–5 becomes 0–2.
        right.Texts = c.Texts.Where(t => t.End <= 0 || t.End > cut).Select(t =>
        {
            var d = t.Clone();
            d.Start = Math.Max(0, t.Start - cut);
            d.End = t.End > 0 ? t.End - cut : 0;
            return d;
        }).ToList();
        right.Blurs = c.Blurs.Where(b => b.End <= 0 || b.End > cut).Select(b =>
        {
            var d = b.Clone();
            d.Start = Math.Max(0, b.Start - cut);
            d.End = b.End > 0 ? b.End - cut : 0;
            return d;
        }).ToList();

        c.Out = sourcePos;
        c.FadeOut = 0;
        c.TransitionToNext = new Transition(); // the old boundary now lies mid-clip
        // This must run after the right half is built: ending these items at the cut first would
        // drop them from it. Left items are changed in place.
        c.Texts = c.Texts.Where(t => t.Start < cut).Select(t =>
        {
            if (t.End <= 0 || t.End > cut)
            {
                t.End = cut;
            }

            return t;
        }).ToList();
        c.Blurs = c.Blurs.Where(b => b.Start < cut).Select(b =>
        {
            if (b.End <= 0 || b.End > cut)
            {
                b.End = cut;
            }

            return b;
        }).ToList();

        p.Clips.Insert(index + 1, right);
        return index + 1;
    }

    /// <summary>Remove a clip. Returns the index the following clip now occupies (or the last clip), or -1 when empty.</summary>
    public static int Remove(Project p, int index)
    {
        if (index < 0 || index >= p.Clips.Count)
        {
            return -1;
        }

        p.Clips.RemoveAt(index);
        // The result points at the clip that followed, or steps back one when the last clip was
        // removed.
        return p.Clips.Count == 0 ? -1 : Math.Min(index, p.Clips.Count - 1);
    }

    /// <summary>Move a clip to <paramref name="to" />. Returns the clip's new index.</summary>
    public static int Move(Project p, int index, int to)
    {
        if (index < 0 || index >= p.Clips.Count)
        {
            return index;
        }

        // Removing first, then inserting at the clamped target, makes to the final index.
        to = Math.Clamp(to, 0, p.Clips.Count - 1);
        if (to == index)
        {
            return index;
        }

        var c = p.Clips[index];
        p.Clips.RemoveAt(index);
        p.Clips.Insert(to, c);
        return to;
    }

    /// <summary>Duplicate a clip directly after itself (fresh id, copied everything). Returns the new index.</summary>
    public static int Duplicate(Project p, int index)
    {
        if (index < 0 || index >= p.Clips.Count)
        {
            return -1;
        }

        var copy = p.Clips[index].Clone();
        copy.Id = NewId();
        p.Clips.Insert(index + 1, copy);
        return index + 1;
    }

    /// <summary>
    ///     Precise trim editing — set the In/Out points numerically, keeping the rest of the clip. In source time;
    ///     both stay inside the source with a minimum gap. Returns an error message, or null.
    /// </summary>
    public static string? SetIn(Clip c, double sourcePos)
    {
        sourcePos = Math.Round(Math.Clamp(sourcePos, 0, c.SourceDuration), 3);
        // This is checked against the current Out, so moving In past Out needs Out moved first.
        if (sourcePos > c.Out - MinLength)
        {
            return "The start must be before the end — move the end first, or pick an earlier position.";
        }

        c.In = sourcePos;
        return null;
    }

    public static string? SetOut(Clip c, double sourcePos)
    {
        sourcePos = Math.Round(Math.Clamp(sourcePos, 0, c.SourceDuration), 3);
        if (sourcePos < c.In + MinLength)
        {
            return "The end must be after the start.";
        }

        c.Out = sourcePos;
        return null;
    }

    /// <summary>
    ///     START of each clip on the output timeline. Clips overlap by their transition, so the total shrinks by one
    ///     transition per joint.
    /// </summary>
    public static double[] Starts(Project p)
    {
        var starts = new double[p.Clips.Count];
        double t = 0;
        for (var i = 0; i < p.Clips.Count; i++)
        {
            starts[i] = t;
            // For example, clips of 5 s and 4 s joined by a 1 s transition start at 0 and 4.
            t += p.Clips[i].OutputDuration - p.EffectiveTransition(i);
        }

        return starts;
    }

    /// <summary>
    /// This is the first 12 hex digits of a GUID.
    /// </summary>
    public static string NewId() {return Guid.NewGuid().ToString("N")[..12];}
}
