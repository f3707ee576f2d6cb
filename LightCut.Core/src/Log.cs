namespace LightCut.Core;

/// <summary>
/// The program's log: one file a day in <see cref="Directory"/>, or the file given to
/// <see cref="Init"/>. Writing never throws — a log that cannot be written is skipped.
/// </summary>
public static class Log
{
    private static readonly Lock Sync = new();
    private static string _name = "lightcut";
    private static string? _file;

    public static string Directory => Path.Join(AppPaths.DataFolder, "logs");

    /// <summary>The file being written: the one given to Init, else today's file.</summary>
    public static string CurrentFile => _file ?? Path.Join(Directory, $"lightcut-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Init(string name, string? file = null)
    {
        _name = name;
        _file = string.IsNullOrWhiteSpace(file) ? null : Path.GetFullPath(file);
        Info($"===== {name} started (version {typeof(Log).Assembly.GetName().Version}, {Environment.OSVersion}, .NET {Environment.Version})");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    public static void Exited() => Info($"===== {_name} exited");

    public static void Write(string level, string message)
    {
        lock (Sync)
        {
            try
            {
                var file = CurrentFile;
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
