namespace LightCut.Core;

/// <summary>
/// Path comparison has to match the filesystem: Windows is case-insensitive, Linux is not
/// (a project referencing /media/VIDEOS/clip.mp4 must NOT resolve to /media/videos/clip.mp4).
/// </summary>
public static class PathUtil
{
    /// <summary>
    /// Every platform except Linux, macOS included, compares ignoring case.
    /// </summary>
    public static StringComparison Comparison => OperatingSystem.IsLinux()
        ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    public static StringComparer Comparer { get; } = OperatingSystem.IsLinux()
        ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// GetFullPath resolves relative input against the current directory. TrimEnd makes "/a/b/"
    /// equal "/a/b".
    /// </summary>
    public static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), Comparison);

    public static bool IsInside(string parent, string child)
    {
        // The trailing separator stops /media/video from claiming /media/videos2/a.mp4. Nothing
        // here normalises the paths, so callers must pass full paths.
        var p = parent.EndsWith(Path.DirectorySeparatorChar) ? parent : parent + Path.DirectorySeparatorChar;
        return child.StartsWith(p, Comparison);
    }

    /// <summary>Path relative to <paramref name="root"/>; null when not underneath it.</summary>
    public static string? RelativeTo(string root, string full)
    {
        // Equal paths give "" rather than ".".
        if (string.Equals(root, full, Comparison)) return "";
        return IsInside(root, full) ? Path.GetRelativePath(root, full) : null;
    }

    /// <summary>
    /// The filesystem mount point that owns a path — the longest DriveInfo root that is an
    /// ancestor of it. On Linux that's the actual mount point (/, /boot, a lazily mounted
    /// NAS share); on Windows it's the drive root. GetPathRoot is wrong on Linux, where every
    /// absolute path shares the single root "/", so "same drive" checks that use it report
    /// /home/me/audio as the same volume as /boot/efi/a.mp3.
    /// </summary>
    public static string MountPointOf(string path)
    {
        var full = Path.GetFullPath(path);
        var best = Path.GetPathRoot(full) ?? "/";
        try
        {
            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                var root = d.RootDirectory.FullName; // always ends in a separator
                // Only a strictly longer root can replace the current best, so the longest
                // matching mount point wins.
                if (root.Length <= best.Length) continue;
                // A path that is itself a mount point matches its own root.
                if (string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), Comparison) || IsInside(root.TrimEnd(Path.DirectorySeparatorChar), full))
                    best = root;
            }
        }
        catch { /* no mount table (sandboxed); fall back to the path root */ }
        return best;
    }

    /// <summary>True when two paths resolve to the same backing filesystem.</summary>
    public static bool SameVolume(string a, string b) => string.Equals(MountPointOf(a), MountPointOf(b), Comparison);
}
