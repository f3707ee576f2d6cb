namespace LightCut.Core;

/// <summary>
/// Quoting for values inside a <c>-filter_complex</c> graph. A value is unquoted twice by ffmpeg:
/// once when the graph is split into filters (at '[', ']', ',' and ';') and once when a filter's
/// options are split (at ':'). So the value is single-quoted for the second pass, and that text is
/// backslash-escaped for the first.
/// </summary>
public static class Esc
{
    public static string Value(string value)
    {
        var quoted = "'" + value.Replace("'", @"'\''") + "'";
        var sb = new System.Text.StringBuilder(quoted.Length + 8);
        foreach (var ch in quoted)
        {
            if (ch is '\\' or '\'' or '[' or ']' or ',' or ';') sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>A file path as a filter option; Windows paths get forward slashes, which ffmpeg reads as well.</summary>
    public static string Path(string path) => Value(OperatingSystem.IsWindows() ? path.Replace('\\', '/') : path);
}
