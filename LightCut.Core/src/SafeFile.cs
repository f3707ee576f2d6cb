using System.Text;

namespace LightCut.Core;

/// <summary>
/// Writes that cannot leave a half-written file behind: the text goes to a temp file first and only
/// replaces the target once it is complete (and flushed to disk). Optionally the previous version is kept as a .bak copy.
/// </summary>
public static class SafeFile
{
    /// <summary>Write <paramref name="text"/> to <paramref name="path"/> atomically (UTF-8, no BOM).</summary>
    public static void WriteAllText(string path, string text, bool keepBackup = false)
    {
        string target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temp file sits beside the target, so the final move is a rename on the same volume.
        string tmp = target + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var w = new StreamWriter(fs, new UTF8Encoding(false)))
        {
            w.Write(text);
            w.Flush();
            // Forcing the bytes to disk before the rename means a crash cannot swap the old file
            // for an empty one.
            fs.Flush(flushToDisk: true);
        }
        if (keepBackup && File.Exists(target))
        {
            // A failed backup is ignored, and the save still goes ahead.
            try { File.Copy(target, target + ".bak", overwrite: true); } catch { }
        }
        // This replaces the target in one step, so readers see either the old file or the complete
        // new one.
        File.Move(tmp, target, overwrite: true);
    }
}
