namespace LightCut.Core;

/// <summary>Where the program keeps its own files.</summary>
public static class AppPaths
{
    /// <summary>
    /// The per-user folder: %LOCALAPPDATA%\LightCut on Windows, $XDG_DATA_HOME/LightCut (or
    /// ~/.local/share/LightCut) on Linux, ~/Library/Application Support/LightCut on macOS.
    /// </summary>
    public static string DataFolder
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            // Without a home folder (a service account), the temp folder is used.
            return Path.Join(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root, "LightCut");
        }
    }
}
