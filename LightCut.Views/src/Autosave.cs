using System.Text.Json;
using LightCut.Core;

namespace LightCut.Views;

/// <summary>
/// The project as it was being edited, written now and then, so that a crash loses little. A clean
/// close clears it; one that is still there at start was left by a crash.
/// </summary>
public static class Autosave
{
    sealed class Entry
    {
        public string? Source { get; set; }
        public DateTime When { get; set; }
        public Project Project { get; set; } = new();
    }

    static string FilePath => Path.Join(AppPaths.DataFolder, "autosave.json");

    /// <param name="projectPath">The project's own file, or null when it was never saved.</param>
    public static void Write(Project project, string? projectPath)
    {
        try { SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(new Entry { Source = projectPath, When = DateTime.Now, Project = project }, Project.JsonOptions)); }
        catch (Exception e) { Log.Warn("Autosave failed: " + e.Message); }
    }

    public static (Project Project, string? Source, DateTime When)? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var e = JsonSerializer.Deserialize<Entry>(File.ReadAllText(FilePath), Project.JsonOptions);
            return e is null ? null : (e.Project, e.Source, e.When);
        }
        catch (Exception e)
        {
            Log.Warn("The autosave could not be read: " + e.Message);
            return null;
        }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
    }
}
