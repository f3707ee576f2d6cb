using System.Text.Json;
using LightCut.Core;

namespace LightCut.Views;

/// <summary>The window's settings, kept as JSON in the program's data folder.</summary>
public sealed class AppSettings
{
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 900;
    public bool WindowMaximized { get; set; }

    /// <summary>The export settings a new project starts with.</summary>
    public ExportSettings DefaultExport { get; set; } = new();
    public WhenDone WhenDone { get; set; }
    public bool LowPriority { get; set; } = true;
    public bool KeepScreenOn { get; set; }
    /// <summary>ffmpeg chosen by hand; empty finds it by itself.</summary>
    public string FFmpegPath { get; set; } = "";
    public List<string> RecentProjects { get; set; } = new();
    public string LastFolder { get; set; } = "";

    static string FilePath => Path.Join(AppPaths.DataFolder, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Project.JsonOptions) ?? new();
        }
        catch (Exception e) { Log.Warn("Settings could not be read, the defaults are used: " + e.Message); }
        return new();
    }

    public void Save()
    {
        try { SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, Project.JsonOptions)); }
        catch (Exception e) { Log.Warn("Settings could not be saved: " + e.Message); }
    }

    /// <summary>Puts a project first in the list, once, and keeps the ten newest.</summary>
    public static void AddRecent(List<string> list, string path)
    {
        list.RemoveAll(p => PathUtil.Same(p, path));
        list.Insert(0, path);
        if (list.Count > 10) list.RemoveRange(10, list.Count - 10);
    }
}
