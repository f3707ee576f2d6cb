/*
 * Exports a project by running ffmpeg once for each planned segment ("piece"), then once more for
 * a final step that builds the result. A manifest in the work folder records each finished piece
 * by file name and key, so a later run can skip it. RunAsync validates the project, optionally
 * resolves a hardware encoder, plans, checks disk space and prepares the manifest, then hands over
 * to RunPiecesAsync and RunFinalAsync. Both of those go through RunFFmpegAsync, which parses
 * -progress output and kills ffmpeg on a stall or a cancel. The _process and _paused fields are
 * shared with Pause and Resume, and every log line also goes to render.log once the work folder is
 * known.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LightCut.Core;

/// <summary>
/// Runs a render plan: segments are encoded as separate pieces (each with its
/// own spliced audio), progress is streamed from ffmpeg via -progress, and a
/// finished piece is never re-rendered when the export is started again.
/// Pausing suspends the ffmpeg process.
/// </summary>
public sealed class Renderer
{
    /// <summary>
    /// Ok is true only for exit code 0. Stalled marks a kill by the watchdog, which blocks the
    /// hardware-to-CPU fallback. Permanent marks failures that a retry cannot fix and ends the
    /// retry loops early.
    /// </summary>
    private sealed record RunResult(bool Ok, string Error, bool Stalled, bool Permanent = false);

    private readonly FFmpeg _ff;
    /// <summary>
    /// Holds the ffmpeg process that is running now, so Pause and Resume can suspend it. It is null
    /// between runs.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Volatile because the watchdog task and the stdout loop read it while Pause and Resume write
    /// it from the caller's thread.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// Path of render.log in the work folder. While it is null, LogLine writes only to the global
    /// log.
    /// </summary>
    private string? _workLog;

    public Renderer(FFmpeg ff)
    {
        _ff = ff;
        Job = new RenderJob();
        LowPriority = true;
        StallTimeout = TimeSpan.FromMinutes(5);   // a frozen ffmpeg is abandoned after this and re-tried
        MaxAttempts = 3;                          // per piece
        RegisterPending = true;                   // kept for the next session while a pass can still be resumed
    }

    public RenderJob Job { get; private set; }
    public bool LowPriority { get; set; }
    public bool KeepScreenOn { get; set; }
    public TimeSpan StallTimeout { get; set; }
    public int MaxAttempts { get; set; }

    /// <summary>
    /// When set, earlier results are not resumed — every piece is rendered again
    /// and replaces the old one.
    /// </summary>
    public bool Fresh { get; set; }

    /// <summary>
    /// Register a run whose finished pieces a later session can re-use.
    /// </summary>
    public bool RegisterPending { get; set; }

    public bool IsPaused => _paused;

    /// <summary>
    /// The flag is set before the process is suspended. A process started just afterwards sees the
    /// flag in RunFFmpegAsync and is suspended right after its start.
    /// </summary>
    public void Pause()
    {
        _paused = true;
        var p = _process;
        if (p is not null) ProcessControl.Suspend(p);
        // Only a Running job becomes Paused. A job still Preparing keeps that status until
        // RunAsync reads _paused before rendering starts.
        if (Job.Status == RenderStatus.Running) Job.Status = RenderStatus.Paused;
        LogLine("INFO", "Paused");
    }

    public void Resume()
    {
        _paused = false;
        var p = _process;
        // Status goes back only from Paused. The stdout loop in RunFFmpegAsync also switches
        // Paused back to Running once output arrives and the flag is clear.
        if (p is not null) ProcessControl.Resume(p);
        if (Job.Status == RenderStatus.Paused) Job.Status = RenderStatus.Running;
        LogLine("INFO", "Resumed");
    }

    public async Task RunAsync(Project project, CancellationToken ct)
    {
        // Each run replaces Job with a fresh RenderJob, so anyone still holding the previous job
        // object gets no further updates.
        var job = Job = new RenderJob { Status = RenderStatus.Preparing, Started = DateTime.Now, Phase = "Preparing…" };
        _workLog = null;   // the previous run's work log, until this run's folder is known
        RenderPlan? plan = null;
        KeepAwake? awake = null;
        var runStart = DateTime.Now;

        try
        {
            var exp = project.Export;
            var problem = project.Validate();
            // A validation problem ends the run through the general catch below, which keeps only
            // the message for ConversionException.
            if (problem is not null) throw new ConversionException(problem);

            // Files that changed on disk are worth a warning — their working copies are rebuilt.
            foreach (var w in project.ChangedSources()) job.Warnings.Add(w);

            // Hardware encoder — verified with a real test encode, CPU fallback otherwise.
            var hardware = HwAccel.None;
            // Audio-only and lossless exports never test an encoder and keep HwAccel.None.
            if (!exp.IsAudioOnly && exp.Mode != ExportMode.Lossless && exp.HwAccel != HwAccel.None)
            {
                job.Phase = "Testing the hardware encoder…";
                // If the real test encode fails, the result is HwAccel.None and the plan below is
                // built for the CPU.
                hardware = await _ff.ResolveHardwareAsync(exp.HwAccel, exp.VideoCodec, ct);
                if (hardware == HwAccel.None)
                    job.Warnings.Add("No working hardware encoder found — the CPU is used.");
            }

            job.Phase = "Planning…";
            plan = await RenderPlanner.PlanAsync(project, _ff, hardware, ct);
            job.Plan = plan;
            job.OutputPath = plan.OutputPath;
            // One PieceState per planned segment. Progress, status and attempts are tracked on it.
            job.Pieces = plan.Segments.Select(s => new PieceState(s)).ToList();
            Directory.CreateDirectory(plan.WorkDir);
            // From here on, LogLine also appends to this file, so the work folder keeps its own
            // record of the run.
            _workLog = Path.Join(plan.WorkDir, "render.log");

            LogLine("INFO", "===== Export started: " + plan.OutputPath);
            LogLine("INFO", "  " + plan.Summary());
            // Distinct keeps a warning that is in both lists from being logged twice.
            foreach (var w in plan.Warnings.Concat(job.Warnings).Distinct())
                LogLine("WARN", "  " + w);

            // Plan warnings are merged into the job's list without duplicates.
            job.Warnings.AddRange(plan.Warnings.Distinct().Where(w => !job.Warnings.Contains(w)));
            // A lossless cut that moved more than 0.02 s from its requested position gets a
            // warning pointing to re-encoding.
            if (plan.Lossless && plan.Cuts.Any(k => k.Shift > 0.02))
                job.Warnings.Add("Lossless: " + plan.ModeReason + " (choose Re-encode for frame-exact cuts)");
            else if (!plan.Lossless && plan.ModeReason.Contains("keyframe"))
                job.Warnings.Add("Exact export (" + plan.ModeReason + ")");

            // Fails before any file is written if space is far too low, and only warns if space is
            // merely tight.
            CheckDiskSpace(plan, job);
            awake = KeepAwake.Start("Exporting video", KeepScreenOn);

            // With Fresh, the old piece files are deleted and the manifest is ignored, so nothing
            // can be marked Reused.
            if (Fresh)
                foreach (var f in Directory.EnumerateFiles(plan.WorkDir, "piece-*"))
                    TryDelete(f);
            // Load gives null when the folder has no usable manifest. A new empty one is used
            // then.
            var manifest = (Fresh ? null : RenderManifest.Load(plan.WorkDir)) ?? new RenderManifest();
            manifest.OutputPath = plan.OutputPath;
            // Completed stays false until the final step succeeds, so an interrupted pass is
            // recognisable as unfinished.
            manifest.Completed = false;
            // The project file goes with the run, so the pass can be found and continued in a
            // later session without the list of projects having to stay in the settings.
            plan.Project.Save(Path.Join(plan.WorkDir, RenderManifest.ProjectFileName));
            // Saved before the first ffmpeg call, so the folder describes the pass even if the
            // very first piece fails.
            manifest.Save(plan.WorkDir);
            if (RegisterPending) PendingRenders.Add(plan.WorkDir);

            // A pause requested during preparation keeps the job Paused.
            job.Status = _paused ? RenderStatus.Paused : RenderStatus.Running;

            if (plan.Segments.Count == 0)
            {
                // With no pieces, the final step does all the work and its progress spans the
                // whole range from 0 to its own weight.
                await RunFinalAsync(plan, job, plan.Final, 0, plan.Final.Weight, runStart, ct);
            }
            else
            {
                // RunPiecesAsync may return a new CPU plan after a hardware failure. The concat
                // list and the final step must use that returned plan.
                plan = await RunPiecesAsync(project, plan, job, manifest, runStart, ct);
                File.WriteAllText(Path.Join(plan.WorkDir, "pieces.ffconcat"), RenderPlanner.ConcatList(plan));
                // The final step's progress starts where the pieces end. The total is the same sum
                // of weights that RunPiecesAsync used, so the bar does not jump.
                var before = job.Pieces.Sum(p => p.Segment.Weight);
                await RunFinalAsync(plan, job, plan.Final, before, before + plan.Final.Weight, runStart, ct);
            }

            manifest.Completed = true;
            manifest.LastError = "";
            manifest.Save(plan.WorkDir);
            // Once complete, the pass is dropped from the pending list, so a later session will
            // not offer to resume it.
            if (RegisterPending) PendingRenders.Remove(plan.WorkDir);

            if (!plan.Project.Export.KeepTempFiles)
            {
                // Failing to delete the folder is only logged, because the result has already been
                // moved into place.
                try { Directory.Delete(plan.WorkDir, recursive: true); }
                catch (Exception e) { LogLine("WARN", "Could not delete the temporary folder: " + e.Message); }
            }

            // Read after the final move, so this is the size of the finished output file.
            job.OutputSize = new FileInfo(plan.OutputPath).Length;
            job.Fraction = 1;
            job.Eta = TimeSpan.Zero;
            job.Finished = DateTime.Now;
            job.Status = RenderStatus.Done;
            job.Phase = "Done";
            LogLine("INFO", $"===== Export done in {Format.Eta(job.Finished.Value - job.Started!.Value)}: {plan.OutputPath} ({Format.Size(job.OutputSize)})"
                + (job.ReusedPieces > 0 ? $", {job.ReusedPieces} pieces re-used from an earlier run" : ""));
        }
        catch (OperationCanceledException)
        {
            // Handled before the general catch so a cancel is recorded as Cancelled, not Failed,
            // and then rethrown to the caller.
            job.Status = RenderStatus.Cancelled;
            job.Phase = "Stopped";
            job.Finished = DateTime.Now;
            // The manifest still records which pieces finished — the next export resumes there.
            LogLine("WARN", "Export stopped by the user — finished pieces are kept, the export can be resumed.");
            SaveError(plan, "Stopped");
            throw;
        }
        catch (Exception e)
        {
            // A failure is not rethrown. Callers find it in job.Status and job.Error. Unexpected
            // exception types keep their type name in the message.
            job.Status = RenderStatus.Failed;
            job.Error = e is ConversionException or IOException ? e.Message : e.GetType().Name + ": " + e.Message;
            job.Phase = "Failed";
            job.Finished = DateTime.Now;
            LogLine("ERROR", "Export failed: " + (e is ConversionException ? e.Message : e.ToString()));
            SaveError(plan, job.Error);
        }
        finally
        {
            // Always releases the keep-awake request and forgets the process. Pieces still shown
            // as Running are set back to Waiting, because nothing is rendering them anymore.
            awake?.Dispose();
            _process = null;
            foreach (var p in job.Pieces.Where(p => p.Status == PieceStatus.Running))
                p.Status = PieceStatus.Waiting;
        }
    }

    /// <summary>Keep the reason of the last failure or stop with the pass so a later session can show it.</summary>
    private static void SaveError(RenderPlan? plan, string error)
    {
        // Does nothing if planning never finished or the folder is gone. It re-reads the manifest
        // from disk and changes only LastError.
        if (plan is null || !Directory.Exists(plan.WorkDir)) return;
        try
        {
            var m = RenderManifest.Load(plan.WorkDir);
            if (m is null) return;
            m.LastError = error;
            m.Save(plan.WorkDir);
        }
        catch { }
    }

    // --- pieces -------------------------------------------------------

    /// <summary>Renders every piece, skipping the ones a previous run already finished.</summary>
    private async Task<RenderPlan> RunPiecesAsync(Project project, RenderPlan plan, RenderJob job,
        RenderManifest manifest, DateTime runStart, CancellationToken ct)
    {
        // The loop runs again only when the hardware fallback jumps to restart. The normal path
        // returns from inside it.
        while (true)
        {
            // The total includes the final step's weight, so finishing every piece does not reach
            // 100 %.
            var total = job.Pieces.Sum(p => p.Segment.Weight) + plan.Final.Weight;

            // Mark the pieces that are already done (from this run or an earlier one).
            var doneWeight = 0.0;
            var reusedWeight = 0.0;
            foreach (var piece in job.Pieces)
            {
                var s = piece.Segment;
                var file = Path.GetFileName(s.FilePath);
                // A piece counts as done only if the manifest holds the same key under its file
                // name and the file exists and is non-empty. If the key changes, for example
                // because export settings changed, the piece is rendered again.
                if (manifest.Done.TryGetValue(file, out var key) && key == s.Key
                    && File.Exists(s.FilePath) && new FileInfo(s.FilePath).Length > 0)
                {
                    piece.Status = PieceStatus.Reused;
                    piece.Progress = 1;
                    doneWeight += s.Weight;
                    reusedWeight += s.Weight;
                }
            }

            job.ReusedPieces = job.Pieces.Count(p => p.Status == PieceStatus.Reused);
            if (job.ReusedPieces > 0) LogLine("INFO", $"  Resuming: {job.ReusedPieces} of {job.Pieces.Count} pieces are already done");

            // Anything in the folder that no longer matches the plan is removed.
            var valid = job.Pieces.Select(p => Path.GetFileName(p.Segment.FilePath)).ToHashSet();
            // Removes files that the current plan does not name, and any leftover .partial. files,
            // so stale output cannot be joined into the result.
            foreach (var file in Directory.EnumerateFiles(plan.WorkDir, "piece-*"))
                if (!valid.Contains(Path.GetFileName(file)) || file.Contains(".partial.")) TryDelete(file);
            // Manifest entries for files outside the plan are dropped too, so Done matches the
            // plan's file names.
            foreach (var key in manifest.Done.Keys.Where(k => !valid.Contains(k)).ToList())
                manifest.Done.Remove(key);

            foreach (var piece in job.Pieces)
            {
                if (piece.Status == PieceStatus.Reused) continue;
                ct.ThrowIfCancellationRequested();
                var s = piece.Segment;

                // The entry and the old file are removed before rendering. A stop in the middle
                // can then never leave an entry pointing at a half-written or mismatched file.
                manifest.Done.Remove(Path.GetFileName(s.FilePath));
                TryDelete(s.FilePath);
                // Aux, when present, is flushed before ffmpeg starts on this segment.
                s.Aux?.Flush();

                piece.Status = PieceStatus.Running;
                job.Phase = s.Description;
                string? error = null;
                piece.Attempts = 1;

                while (piece.Attempts <= MaxAttempts)
                {
                    // Checked on every attempt, because earlier attempts and pieces may have used
                    // up the disk.
                    CheckPieceSpace(plan, s);
                    LogLine("INFO", $"PIECE {s.Index + 1}/{job.Pieces.Count} {s.Description} (attempt {piece.Attempts})");

                    // The expected length is frames divided by fps. For example, 750 frames at 25
                    // fps is 30 s, so an out_time of 15 s reports 0.5. Overall progress then adds
                    // this piece's weighted share to the weight already done.
                    var r = await RunFFmpegAsync(job, s.Args, s.Frames / plan.Frame.Fps.Value, s.Kind,
                        f =>
                        {
                            piece.Progress = f;
                            UpdateOverall(job, doneWeight + s.Weight * f, total, reusedWeight, runStart);
                        },
                        sp => piece.Speed = sp,
                        ct);

                    if (r.Ok)
                    {
                        try
                        {
                            // Success needs a clean exit, a verified file and a move from the
                            // temporary path. A verification error counts as a failed attempt.
                            await VerifyPieceAsync(plan, s, ct);
                            File.Move(s.TempPath, s.FilePath, overwrite: true);
                            error = null;
                            break;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) { error = e.Message; }
                    }
                    else error = r.Error;

                    // The temporary output is removed before the next attempt or before giving up.
                    TryDelete(s.TempPath);
                    ct.ThrowIfCancellationRequested();
                    LogLine("WARN", "  Piece failed: " + error);
                    if (job.LastFFmpegOutput.Length > 0)
                        LogLine("WARN", "  ffmpeg output:\n    " + job.LastFFmpegOutput.Replace("\n", "\n    "));

                    // A failing hardware encoder switches the remaining pieces to the CPU — a
                    // dead GPU must not turn into a dead export — but never when a frozen
                    // ffmpeg was killed (that is a disk or I/O problem, not the encoder's fault).
                    if (plan.Hardware != HwAccel.None && project.Export.FallbackToSoftware && !r.Stalled)
                    {
                        var msg = FFmpeg.HwName(plan.Hardware) + " failed (" + error + ") — continuing with the CPU encoder.";
                        LogLine("WARN", "  " + msg);
                        job.Warnings.Add(msg);
                        plan = RenderPlanner.Plan(project, _ff, HwAccel.None);
                        job.Plan = plan;
                        job.Pieces = plan.Segments.Select(x => new PieceState(x)).ToList();
                        goto restart; // re-evaluate which pieces are done (none yet, with this encoder)
                    }

                    // The loop ends with error still set, so the piece fails at once below.
                    if (r.Permanent) break;     // a fault in the project — retrying cannot help
                    // The wait is skipped after the last attempt. With MaxAttempts 3 there are
                    // attempts 1, 2 and 3 and two 3-second waits.
                    if (piece.Attempts < MaxAttempts)
                    {
                        LogLine("INFO", "  Trying again in 3 seconds…");
                        await Task.Delay(3000, ct);
                    }
                    piece.Attempts++;
                }

                // The thrown ConversionException reaches RunAsync's general catch. Pieces already
                // recorded in the manifest stay usable for the next run.
                if (error is not null)
                {
                    piece.Status = PieceStatus.Failed;
                    piece.Error = error;
                    throw new ConversionException(s.Description + ": " + error);
                }

                piece.Status = PieceStatus.Done;
                piece.Progress = 1;
                doneWeight += s.Weight;
                // Recorded and saved right after each piece, so a stop later in the run keeps this
                // piece for the next one.
                manifest.Done[Path.GetFileName(s.FilePath)] = s.Key;
                manifest.Save(plan.WorkDir);
            }

            // Returns the plan that may have been replaced, so the caller joins pieces from the
            // encoder that actually made them.
            return plan;

            // The label sits at the end of the while body, so a restart re-checks reuse and folder
            // contents against the new plan.
            restart:;
        }
    }

    /// <summary>The last step joins all pieces — unrecoverable, so it is retried as a whole.</summary>
    private async Task RunFinalAsync(RenderPlan plan, RenderJob job, Segment final, double weightBefore, double totalWeight,
        DateTime runStart, CancellationToken ct)
    {
        job.Phase = final.Description;
        // Aux, when present, is flushed before the first attempt.
        final.Aux?.Flush();
        // Checked once before the attempts, against the folder where the result will be written.
        CheckFinalSpace(plan);

        string? error = null;
        // Reused weight is passed on so the ETA rate in UpdateOverall ignores pieces that were
        // skipped.
        var reused = job.Pieces.Where(p => p.Status == PieceStatus.Reused).Sum(p => p.Segment.Weight);
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            LogLine("INFO", $"FINAL {final.Description} (attempt {attempt})");
            // Each attempt starts without an old temporary result. A failed join is repeated as a
            // whole and never continued.
            TryDelete(plan.TempOutputPath);
            // Progress is measured against the step's Duration in seconds. Speed reports are
            // ignored here.
            var r = await RunFFmpegAsync(job, final.Args, final.Duration, final.Kind,
                f => UpdateOverall(job, weightBefore + final.Weight * f, totalWeight, reused, runStart),
                _ => { }, ct);
            if (r.Ok)
            {
                try
                {
                    await VerifyFinalAsync(plan, ct);
                    // The result replaces any file already at OutputPath, and only after
                    // verification.
                    File.Move(plan.TempOutputPath, plan.OutputPath, overwrite: true);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { error = e.Message; }
            }
            else error = r.Error;

            TryDelete(plan.TempOutputPath);
            ct.ThrowIfCancellationRequested();
            LogLine("WARN", "  Failed: " + error);
            if (job.LastFFmpegOutput.Length > 0)
                LogLine("WARN", "  ffmpeg output:\n    " + job.LastFFmpegOutput.Replace("\n", "\n    "));

            // Same retry rule as for pieces: a permanent error stops at once, and there is a
            // 3-second wait only between attempts.
            if (r.Permanent) break;
            if (attempt < MaxAttempts) await Task.Delay(3000, ct);
        }
        // Reached after the last attempt or a permanent error. It carries the last error message.
        throw new ConversionException(final.Description + ": " + error);
    }

    /// <summary>Re-used pieces count towards the progress, so a resumed run does not start at 0 %.</summary>
    private static void UpdateOverall(RenderJob job, double done, double total, double reused, DateTime runStart)
    {
        // Capped at 0.999, so only RunAsync reports 1 when the export is done.
        job.Fraction = total > 0 ? Math.Clamp(done / total, 0, 0.999) : 0;
        var elapsed = (DateTime.Now - runStart).TotalSeconds;
        // The rate is weight per second from this run's own work. For example, with total 100,
        // done 40, reused 20 and 10 s elapsed, the rate is 2 and the ETA is 60 / 2 = 30 s.
        var rendered = done - reused; // don't let skipped pieces inflate the rate
        // No ETA is given in the first 5 seconds or before anything has really been rendered,
        // which avoids wild early guesses.
        if (rendered > 0 && elapsed > 5)
        {
            var rate = rendered / elapsed;
            job.Eta = TimeSpan.FromSeconds((total - done) / rate);
            job.Speed = rate;
        }
    }

    // --- ffmpeg -------------------------------------------------------

    private async Task<RunResult> RunFFmpegAsync(RenderJob job, List<string> args, double expectedSeconds,
        SegmentKind kind, Action<double> progress, Action<double> speed, CancellationToken ct)
    {
        // The full command line is kept on the job and written to the log.
        job.CurrentCommand = FFmpeg.CommandLine(_ff.FFmpegPath, args);
        LogLine("INFO", "  " + job.CurrentCommand);

        var psi = new ProcessStartInfo(_ff.FFmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so paths with spaces need no manual
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);

        // Keeps only the last 60 stderr lines. The lock is needed because ErrorDataReceived fires
        // on another thread.
        var errLines = new Queue<string>();
        using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (errLines)
            {
                errLines.Enqueue(e.Data);
                while (errLines.Count > 60) errLines.Dequeue();
            }
        };

        // A start failure is neither stalled nor permanent, so the caller treats it as a failed
        // attempt and may retry.
        try { if (!p.Start()) return new RunResult(false, "Could not start ffmpeg", false); }
        catch (Exception e) { return new RunResult(false, "Could not start ffmpeg: " + e.Message, false); }

        // Stored before the pause check. A Pause arriving after this point suspends the process
        // through _process.
        _process = p;
        if (LowPriority) ProcessControl.LowerPriority(p);
        if (_paused) ProcessControl.Suspend(p);
        p.BeginErrorReadLine();

        var stalled = false;
        var lastAdvance = DateTime.UtcNow;
        long lastOutTime = -1;
        // A cancel kills the whole process tree. Stdout then closes, which ends the read loop
        // below.
        using var registration = ct.Register(() => { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } });

        // Watchdog: ffmpeg writes a progress line at least once a second while it works.
        // If it makes no progress for StallTimeout it is killed and the piece retried.
        using var watchdogCts = new CancellationTokenSource();
        // The watchdog checks every 5 s. While paused it resets lastAdvance, so time spent
        // suspended never counts as a stall.
        var watchdog = Task.Run(async () =>
        {
            try
            {
                while (!watchdogCts.IsCancellationRequested)
                {
                    await Task.Delay(5000, watchdogCts.Token);
                    if (_paused) { lastAdvance = DateTime.UtcNow; continue; }
                    if (DateTime.UtcNow - lastAdvance > StallTimeout)
                    {
                        stalled = true;
                        LogLine("WARN", $"  ffmpeg made no progress for {StallTimeout.TotalMinutes:0} minutes — restarting it");
                        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
        });

        string? line;
        // The read uses no token and ends only when stdout closes. Cancels and stalls close it by
        // killing the process.
        while ((line = await p.StandardOutput.ReadLineAsync(CancellationToken.None)) is not null)
        {
            // The -progress output is key=value lines. Lines without '=' are skipped.
            var eq = line.IndexOf('=');
            if (eq > 0)
            {
                var key = line.AsSpan(0, eq);
                var val = line.AsSpan(eq + 1).Trim();
                if (key.SequenceEqual("out_time_us"))
                {
                    // lastAdvance moves only when out_time_us changes. Repeated lines with the
                    // same time still count towards a stall.
                    if (long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out var us) && us > 0)
                    {
                        if (us != lastOutTime) { lastOutTime = us; lastAdvance = DateTime.UtcNow; }
                        // Clamped below 1 and skipped when no length is known, which avoids
                        // division by zero.
                        if (expectedSeconds > 0) progress(Math.Clamp(us / 1_000_000.0 / expectedSeconds, 0, 0.999));
                    }
                }
                else if (key.SequenceEqual("speed"))
                {
                    // A value such as "1.5x" becomes 1.5. A value that does not parse, such as
                    // "N/A", is ignored.
                    if (double.TryParse(val.TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out var sp)) speed(sp);
                }
                if (!_paused && job.Status == RenderStatus.Paused) job.Status = RenderStatus.Running;
            }
        }

        // The process is waited for before the watchdog is stopped, so the exit code is available
        // and the watchdog's kill has finished.
        await p.WaitForExitAsync(CancellationToken.None);
        watchdogCts.Cancel();
        try { await watchdog; } catch { }

        _process = null;
        // Replaces the previous run's stderr tail on the job. The callers log it and the error
        // text is built from it.
        lock (errLines) job.LastFFmpegOutput = string.Join('\n', errLines);

        // A cancel is raised here, before the exit code of the killed process is read as a
        // failure.
        ct.ThrowIfCancellationRequested();
        // Checked before the exit code, because a killed process exits with a non-zero code.
        if (stalled) return new RunResult(false, "ffmpeg stopped making progress (stalled)", true);
        if (p.ExitCode == 0) return new RunResult(true, null!, false);
        // Only a run that never reported an output time and whose stderr matches these setup
        // errors is permanent. Once encoding has advanced, the same words are treated as passing.
        var permanent = lastOutTime < 0 && Regex.IsMatch(job.LastFFmpegOutput,
            "Error parsing|No such filter|Error initializing filter|Error linking filters|Unknown encoder|Unrecognized option|Invalid argument|No such file or directory");
        return new RunResult(false, ErrorFromLog(job.LastFFmpegOutput, p.ExitCode), false, permanent);
    }

    /// <summary>
    /// Takes the last stderr line with an error keyword, or the last non-empty line. A disk-full
    /// line becomes advice, and an empty log gives only the exit code. For example, a log ending in
    /// "Conversion failed!" yields "ffmpeg: Conversion failed!".
    /// </summary>
    public static string ErrorFromLog(string log, int exitCode)
    {
        var lines = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var err = lines.LastOrDefault(l => l.Contains("Error", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("Invalid", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("not supported", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("No space", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("No such file", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("failed", StringComparison.OrdinalIgnoreCase))
                  ?? lines.LastOrDefault();
        if (err?.Contains("No space", StringComparison.OrdinalIgnoreCase) == true)
            return "The disk is full. Free some space (or choose another temporary folder) and export again — finished pieces are kept.";
        return err is not null ? "ffmpeg: " + err : $"ffmpeg exited with code {exitCode}";
    }

    // --- verification -------------------------------------------------

    private async Task VerifyPieceAsync(RenderPlan plan, Segment s, CancellationToken ct)
    {
        // A missing or empty file fails the attempt before probing.
        if (!File.Exists(s.TempPath) || new FileInfo(s.TempPath).Length == 0) throw new ConversionException("no output was written");
        var info = await MediaInfo.ProbeAsync(_ff, s.TempPath, ct);
        var audioOnly = plan.Project.Export.IsAudioOnly;
        if (!audioOnly && info.Video is null) throw new ConversionException("the piece has no video");

        if (s.Kind == SegmentKind.Lossless)
        {
            // Lossless pieces need audio only when the source clip has audio.
            var c = plan.Project.Clips[s.ClipIndex];
            if (c.SourceHasAudio && !info.Audio.Any()) throw new ConversionException("the piece has no audio");
            // Copying snaps to frame boundaries, so the piece may be a frame longer than asked.
            double tol = 1.0 / Math.Max(1, c.SourceFps);
            // Copying may overrun, so the limits are uneven. At 25 fps, tol is 0.04, so the piece
            // may be up to 0.5 s longer or 1 s shorter. A probed duration of 0 skips the check.
            if (info.Duration > 0 && (info.Duration > s.Duration + Math.Max(0.5, 4 * tol) || info.Duration < s.Duration - Math.Max(1, 4 * tol)))
                throw new ConversionException($"the copied piece is {info.Duration:0.00} s long instead of {s.Duration:0.00} s");
        }
        else
        {
            // Re-encoded pieces must always carry audio.
            if (!info.Audio.Any()) throw new ConversionException("the piece has no audio");
            // Audio-only pieces are measured in samples, others in frames. For example, 96000
            // samples at a 48000 rate would be 2 s.
            double expected = audioOnly ? (double)s.Samples / RenderPlanner.SampleRate : s.Frames / plan.Frame.Fps.Value;
            // The tolerance is at least 0.35 s, or three frames when that is longer. At 5 fps it
            // is 0.6 s.
            double tol = Math.Max(0.35, 3.0 / plan.Frame.Fps.Value);
            if (info.Duration > 0 && Math.Abs(info.Duration - expected) > tol)
                throw new ConversionException($"the piece is {info.Duration:0.00} s long instead of {expected:0.00} s");
        }
    }

    private async Task VerifyFinalAsync(RenderPlan plan, CancellationToken ct)
    {
        if (!File.Exists(plan.TempOutputPath) || new FileInfo(plan.TempOutputPath).Length == 0)
            throw new ConversionException("no output was written");
        var info = await MediaInfo.ProbeAsync(_ff, plan.TempOutputPath, ct);
        if (!plan.Project.Export.IsAudioOnly && info.Video is null) throw new ConversionException("Verification failed: the result has no video");

        double expected = plan.Duration;
        if (plan.Lossless)
        {
            // Each clip may add or lose a little at its joins. With 4 clips, tol is 1.1, so the
            // result may be up to 1.1 s longer or 1.6 s shorter.
            double tol = 0.5 + 0.15 * plan.Project.Clips.Count;
            if (info.Duration > expected + tol || info.Duration < expected - tol - 0.5)
                throw new ConversionException($"Verification failed: the result is {info.Duration:0.0} s long instead of {expected:0.0} s");
        }
        else if (Math.Abs(info.Duration - expected) > Math.Max(1, expected * 0.01))
            throw new ConversionException($"Verification failed: the result is {info.Duration:0.0} s long instead of {expected:0.0} s");

        LogLine("INFO", "  Verified: " + info.Summary + ", " + Format.Duration(TimeSpan.FromSeconds(info.Duration)));
    }

    // --- disk space ---------------------------------------------------

    private static long FreeSpace(string dir)
    {
        try
        {
            // The folder is created so its mount point can be found. Any error returns
            // long.MaxValue, so the space checks do not block the export.
            Directory.CreateDirectory(dir);
            return new DriveInfo(PathUtil.MountPointOf(dir)).AvailableFreeSpace;
        }
        catch { return long.MaxValue; }
    }

    private void CheckDiskSpace(RenderPlan plan, RenderJob job)
    {
        // The result's size counts only when it lands on the same volume as the work folder.
        var outVolume = PathUtil.SameVolume(Path.GetDirectoryName(plan.OutputPath), Path.GetDirectoryName(plan.WorkDir));
        // There is a 256 MiB margin. For example, 4 GiB of temporary files plus a 2 GiB result on
        // the same volume need about 6.25 GiB.
        long need = plan.EstimatedTempBytes + (outVolume ? plan.EstimatedOutputBytes : 0) + 256L * 1024 * 1024;
        var work = Path.GetDirectoryName(plan.WorkDir);
        var free = FreeSpace(work!);
        string detail = $"about {Format.Size(need)} is needed ({Format.Size(plan.EstimatedTempBytes)} temporary + {Format.Size(plan.EstimatedOutputBytes)} result), {Format.Size(free)} is free";

        // Below 60 % of the need the export fails. Between 60 % and 100 % it only warns. With a
        // need of 10 GB, 5 GB free fails and 8 GB free warns.
        if (free < need * 0.6)
            throw new ConversionException("Not enough free disk space: " + detail + ". Free some space or choose another temporary folder (Export → Advanced).");
        if (free < need)
        {
            var msg = "Disk space is tight: " + detail + ".";
            job.Warnings.Add(msg);
            LogLine("WARN", "  " + msg);
        }
    }

    /// <summary>Checked before every piece — a long export on a small disk must fail cleanly, not emit nothing.</summary>
    private static void CheckPieceSpace(RenderPlan plan, Segment s)
    {
        // The piece's share of the total duration, or 1 when the duration is unknown. For example,
        // 10 s of 100 s with 2 GiB of temporary files needs 0.3 GiB plus 200 MiB.
        double share = plan.Duration > 0 ? s.Duration / plan.Duration : 1;
        long need = (long)(plan.EstimatedTempBytes * share * 1.5) + 200L * 1024 * 1024;
        var free = FreeSpace(plan.WorkDir);
        if (free < need)
            throw new ConversionException("The disk is almost full (" + Format.Size(free) + " free). Free some space and export again — finished pieces are kept.");
    }

    private static void CheckFinalSpace(RenderPlan plan)
    {
        // The result plus 10 % and a 100 MiB margin, measured in the output folder.
        long need = (long)(plan.EstimatedOutputBytes * 1.1) + 100L * 1024 * 1024;
        var free = FreeSpace(Path.GetDirectoryName(plan.OutputPath)!);
        if (free < need)
            throw new ConversionException($"Not enough free space for the result: about {Format.Size(need)} needed, {Format.Size(free)} free in {Path.GetDirectoryName(plan.OutputPath)}.");
    }

    private static void TryDelete(string path)
    {
        // A missing file is a no-op, and delete errors are ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private void LogLine(string level, string message)
    {
        // The global log always gets the line.
        Log.Write(level, message);
        if (_workLog is null) return;
        // The work log gets a timestamp and a level padded to five characters. Write errors are
        // ignored so logging cannot stop a render.
        try { File.AppendAllText(_workLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} {message}{Environment.NewLine}"); }
        catch { }
    }
}
