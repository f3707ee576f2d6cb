using System.Text.Json;

namespace LightCut.Core;

/// <summary>One entry in the render manifest.</summary>
public sealed class PieceState
{
    public PieceState(Segment segment) => Segment = segment;

    public Segment Segment { get; set; }
    /// <summary>
    /// Volatile, so status written on one thread is seen by readers on others.
    /// </summary>
    public volatile PieceStatus Status;
    public double Progress { get; set; }
    public double Speed { get; set; }
    public int Attempts { get; set; }
    public string? Error { get; set; }
}

/// <summary>The render manifest shown while an export is running.</summary>
public sealed class RenderJob
{
    /// <summary>Progress of the pieces built for one timeline clip, with one shared summary status for the
    /// clip and its transitions.</summary>
    public (double Fraction, PieceStatus Status)? ClipProgress(int clip)
    {
        var mine = Pieces.Where(p => p.Segment.ClipIndex == clip
            && p.Segment.Kind is SegmentKind.Clip or SegmentKind.Transition).ToList();
        // Null means the clip has no clip or transition pieces.
        if (mine.Count == 0)
            return null;
        var weight = mine.Sum(p => p.Segment.Weight);
        // Done and reused pieces count at full weight whatever their Progress says; others
        // count by Progress. With weights 2 and 1, the first done and the second at 0.5, the
        // result is (2 + 0.5) / 3 ≈ 0.83.
        var done = mine.Sum(p => p.Segment.Weight * (p.Status is PieceStatus.Done or PieceStatus.Reused ? 1 : p.Progress));
        // Failed outranks Running, which outranks everything else. Done is reported only when
        // every piece is done or was reused.
        var status = mine.Any(p => p.Status == PieceStatus.Failed) ? PieceStatus.Failed
            : mine.Any(p => p.Status == PieceStatus.Running) ? PieceStatus.Running
            : mine.All(p => p.Status is PieceStatus.Done or PieceStatus.Reused) ? PieceStatus.Done
            : PieceStatus.Waiting;
        // A total weight of zero reports 0 rather than dividing by zero.
        return (weight > 0 ? done / weight : 0, status);
    }

    public string Phase { get; set; } = "";
    public List<PieceState> Pieces { get; set; } = new();
    public List<string> Warnings { get; } = new();
    public string OutputPath { get; set; } = "";
    public string LastFFmpegOutput { get; set; } = "";
    public string? CurrentCommand { get; set; }
    /// <summary>FFmpeg's encoding rate, for example 3.1×.</summary>
    public double Speed { get; set; }

    public volatile RenderStatus Status;
    public double Fraction { get; set; }
    public TimeSpan? Eta { get; set; }
    public RenderPlan Plan { get; set; } = null!;
    public string? Error { get; set; }
    public DateTime? Started { get; set; }
    public DateTime? Finished { get; set; }
    public long OutputSize { get; set; }
    public int ReusedPieces { get; set; }
    public bool IsBusy => Status is RenderStatus.Running or RenderStatus.Done or RenderStatus.Failed;
}

/// <summary>An export's record of which pieces are done, so the next attempt may reuse them.</summary>
public sealed class RenderManifest
{
    public const string FileName = "render.json", ProjectFileName = "project.lcproj";
    public int Version { get; set; } = 1;
    public string OutputPath { get; set; } = "";
    /// <summary>Piece key → finished file.</summary>
    public Dictionary<string, string> Done { get; set; } = new();
    public string LastError { get; set; } = "";
    public bool Completed { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;

    public static RenderManifest? Load(string workDir)
    {
        try
        {
            var file = Path.Join(workDir, FileName);
            // A missing file and unreadable JSON both give null, so callers cannot tell them
            // apart.
            return File.Exists(file) ? JsonSerializer.Deserialize<RenderManifest>(File.ReadAllText(file), Project.JsonOptions) : null;
        }
        catch { return null; }
    }

    public void Save(string workDir)
    {
        // List sorts by this stamp, so each save moves the export to the top.
        Updated = DateTime.Now;
        SafeFile.WriteAllText(Path.Join(workDir, FileName), JsonSerializer.Serialize(this, Project.JsonOptions));
    }
}

/// <summary>All unfinished exports—a small registry so the launch screen can offer to resume them.</summary>
public static class PendingRenders
{
    static readonly Lock Sync = new();
    static string RegistryFile => Path.Join(AppPaths.DataFolder, "pending-exports.json");

    public static void Add(string workDir) => Change(l => { if (!l.Contains(workDir)) l.Add(workDir); });
    public static void Remove(string workDir) => Change(l => l.Remove(workDir));

    /// <summary>Every unfinished export, newest first.</summary>
    public static List<Entry> List()
    {
        var list = new List<Entry>();
        foreach (var dir in Read())
        {
            var m = RenderManifest.Load(dir);
            // Entries with a missing or unreadable manifest, a completed export or no project file
            // are skipped here but stay in the registry.
            if (m == null || m.Completed || !File.Exists(Path.Join(dir, RenderManifest.ProjectFileName)))
                continue;
            list.Add(new Entry(dir, m.OutputPath, m.Updated, m.Done.Count, m.LastError));
        }
        return list.OrderByDescending(e => e.Updated).ToList();
    }

    public static void Discard(string workDir)
    {
        try
        {
            // Only folders whose path ends in ".lightcut-work" are deleted; any other path is left
            // on disk.
            if (Directory.Exists(workDir) && workDir.EndsWith(RenderPlanner.WorkSuffix))
                Directory.Delete(workDir, true);
        }
        catch (Exception e) { Log.Warn($"Could not delete {workDir}: {e.Message}"); }
        // The entry is dropped from the registry even when the delete was skipped or failed.
        Remove(workDir);
    }

    static List<string> Read()
    {
        // This takes the same lock as Change, so a read never overlaps an update from this
        // process.
        lock (Sync)
            try { return File.Exists(RegistryFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RegistryFile)) ?? new() : new(); }
            catch { return new(); }
    }

    static void Change(Action<List<string>> change)
    {
        lock (Sync)
            try
            {
                var list = File.Exists(RegistryFile) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RegistryFile)) ?? new() : new List<string>();
                change(list);
                // Every change also prunes folders that no longer exist and any duplicates.
                list = list.Where(Directory.Exists).Distinct().ToList();
                SafeFile.WriteAllText(RegistryFile, JsonSerializer.Serialize(list));
            }
            catch (Exception e) { Log.Warn($"Could not update the list of unfinished exports: {e.Message}"); }
    }

    /// <param name="Updated">When the manifest was last saved.</param>
    /// <param name="DonePieces">How many pieces were finished.</param>
    /// <param name="LastError">The last error recorded for the export.</param>
    public sealed record Entry(string WorkDir, string OutputPath, DateTime Updated, int DonePieces, string LastError);
}
