namespace LightCut.Core;

/// <summary>
/// Builder for the <c>filter_complex</c> graph. Everything the renderer and previewer share —
/// per-clip trim/speed/color/crop/scale/text, the concat, xfade transitions, the audio bed — is
/// emitted through here so that exports, previews and proxies all run through the exact same graph.
/// </summary>
public sealed class Graph
{
    private readonly List<string> _parts = [];
    private int _n;

    /// <summary>
    /// One counter serves all prefixes, so labels stay unique within this graph whatever the
    /// prefix.
    /// </summary>
    public string NewLabel(string prefix = "x") => $"{prefix}{++_n}";

    /// <summary>Adds a filter chain from <paramref name="input"/> to a fresh output label.</summary>
    public string Chain(string input, IEnumerable<string> filters, string? output = null, bool audio = false)
    {
        var list = filters.Where(f => !string.IsNullOrEmpty(f)).ToList();
        // With no filters and no requested label, nothing is emitted and the caller keeps using
        // the input pad.
        if (list.Count == 0 && output is null) return input; // passthrough
        if (list.Count == 0)
            list.Add(audio ? "anull" : "null");
        output ??= NewLabel();
        _parts.Add($"[{input}]{string.Join(',', list)}[{output}]");
        return output;
    }

    /// <summary>A raw statement, e.g. the <c>xfade</c> transitions.</summary>
    public void Add(string statement) => _parts.Add(statement);

    /// <summary>
    /// Statements are joined in the order they were added.
    /// </summary>
    public override string ToString() => string.Join(';', _parts);
}
