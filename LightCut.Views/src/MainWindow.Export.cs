/*
 * Runs the export and the side jobs around it from the main window. StartExportAsync checks the
 * project and asks about keyframes, changed sources and overwriting, then hands a cloned snapshot
 * of the project to a Renderer on a background task, while Tick polls that renderer's Job to show
 * progress. The fields _renderer, _renderCts, _renderTask, _powerCts and _previewClipCts are
 * shared state: whether they are null decides which buttons UpdateEnabledStates enables and what
 * StopExport cancels. After a run, ShowSummary reports the result and PowerCountdownAsync may
 * sleep or shut down the machine. The file also makes preview clips and snapshots, and offers to
 * restore autosaves and interrupted exports.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LightCut.Core;

namespace LightCut.Views;

public partial class MainWindow
{
    /// <summary>
    /// The checks run in order and each can end the export before any state changes: validation,
    /// lossless possibility, keyframe question, changed sources, existing file, output folder. Only
    /// after all of them does it save, create the renderer and start the background task.
    /// </summary>
    private async Task StartExportAsync()
    {
        // Without ffmpeg, or while an export is already running, this returns at once, so a second
        // click cannot start a second renderer.
        if (_ff is null || Exporting) return;
        // Pending text box edits and history are committed first so that validation and the export
        // see the latest typing.
        ApplyPendingTextBoxes();
        FlushHistory();

        var problem = _project.Validate();
        if (problem is not null)
        {
            await Dialogs.Info(this, "Not ready to export", problem);
            return;
        }

        // Output file
        var output = Path.GetFullPath(Ex.OutputPath);
        // Example: with extension ".mp4", a path ending in "clip" becomes "clip.mp4", while one
        // ending in "CLIP.MP4" is kept because the check ignores case.
        if (!output.EndsWith(Ex.Extension, StringComparison.OrdinalIgnoreCase)) output += Ex.Extension;

        // Lossless cannot be forced when it is impossible
        if (Ex.Mode == ExportMode.Lossless)
        {
            // A null result means lossless is possible; otherwise the returned reason is inserted
            // into the sentence shown to the user.
            var why = RenderPlanner.WhyNotLossless(_project);
            if (why is not null)
            {
                await Dialogs.Info(this, "Lossless is not possible",
                    $"Lossless export is not possible because {why}.\n\nChoose “Automatic” or “Re-encode” under Export → Method.");
                return;
            }
        }

        // Lossless starts each lossy clip at the first keyframe, which can be a
        // few seconds later than the cut. Look at the real timing first so the
        // user can pick an exact (re-encoded) export instead of being surprised
        // afterwards by a cut that starts in the wrong place.
        var chosenMode = await AskKeyframesAsync();
        // A null mode means the user cancelled the keyframe dialog. The returned mode is applied
        // only to the snapshot below, so Ex.Mode keeps the user's own setting.
        if (chosenMode is null) return;

        // A non-empty list of changed sources asks first, and only the "Export anyway" answer lets
        // the export continue.
        var changed = _project.ChangedSources();
        if (changed.Count > 0 && !await Dialogs.Confirm(this, "Source files changed",
            string.Join("\n", changed) + "\n\nExport anyway?", "Export anyway", "Cancel"))
            return;

        // What an earlier, unfinished attempt at this exact result left behind
        var workDir = RenderPlanner.WorkDirFor(_project);
        // The manifest is read before anything is written, so the status line can report how many
        // pieces an earlier run finished; it may be null, as the checks below show.
        var earlier = RenderManifest.Load(workDir);

        // Do not overwrite silently
        if (File.Exists(output) && !await Dialogs.Confirm(this, "File exists",
            $"{Path.GetFileName(output)} already exists in {Path.GetDirectoryName(output)}.\n\nReplace it?", "Replace", "Cancel", danger: true))
            return;

        // Make sure the output folder exists
        try { Directory.CreateDirectory(Path.GetDirectoryName(output)!); }
        catch (Exception ex) { await Dialogs.Info(this, "Output folder", "The folder cannot be created:\n" + ex.Message); return; }

        // Save the project first so that a crash during the export loses nothing
        if (_projectPath is not null && _dirty) await SaveAsync();
        else Autosave.Write(_project, _projectPath);

        // The output location belongs to one project; start the next one in the folder where the user was working
        _settings.DefaultExport = Ex.Clone();
        _settings.DefaultExport.OutputPath = "";
        _settings.Save();

        // A new Renderer is made for each export and stays in _renderer after the run, so
        // ShowSummary, Tick and the WhenDone check below can still read its Job.
        _renderer = new Renderer(_ff) { LowPriority = _settings.LowPriority, KeepScreenOn = _settings.KeepScreenOn };
        _renderCts = new CancellationTokenSource();
        SummaryBanner.IsVisible = false;
        // The continue message appears only when the manifest lists finished pieces and is not
        // marked completed.
        if (earlier?.Done is { Count: > 0 } && !earlier.Completed)
            StatusText.Text = $"Continuing an earlier export of this project ({earlier.Done.Count} pieces were already done)…";

        // The renderer, snapshot and token are captured in locals, so the background lambda does
        // not read fields that the finally block below resets to null.
        var renderer = _renderer;
        var snapshot = _project.Clone();
        snapshot.Export.Mode = chosenMode.Value;
        var token = _renderCts.Token;
        // CancellationToken.None lets the task always start; stopping reaches the work only
        // through the token passed to RunAsync.
        _renderTask = Task.Run(() => renderer.RunAsync(snapshot, token), CancellationToken.None);
        UpdateEnabledStates();

        // stopped records a user stop so that no power action follows. Other exceptions are
        // logged, and the summary is still shown by the finally block.
        bool stopped = false;
        try { await _renderTask; }
        catch (OperationCanceledException) { stopped = true; }
        catch (Exception ex) { Log.Error("Export task failed: " + ex); }
        finally
        {
            // The fields are cleared before the final Tick, summary and button update, so these
            // run against the finished state.
            _renderCts.Dispose();
            _renderCts = null;
            _renderTask = null;
            Tick();
            ShowSummary();
            UpdateEnabledStates();
            UpdateTitle();
        }

        // No power action follows a stop, or a run where _forceClose is set.
        if (stopped || _forceClose) return;

        if (_renderer.Job.Status == RenderStatus.Done && _settings.WhenDone != WhenDone.Nothing)
            await PowerCountdownAsync(_settings.WhenDone);
    }

    /// <summary>Lossless, but a start frame is off the keyframe: ask before exporting</summary>
    private async Task<ExportMode?> AskKeyframesAsync()
    {
        // The configured mode is returned unchanged whenever there is nothing to ask: no ffmpeg,
        // re-encode chosen, audio only, or lossless not possible at all.
        if (_ff is null || Ex.Mode == ExportMode.ReEncode || Ex.IsAudioOnly || RenderPlanner.WhyNotLossless(_project) is not null)
            return Ex.Mode;
        // If the keyframe analysis throws, a warning is logged and the export goes ahead with the
        // configured mode instead of being blocked.
        List<LosslessCut> cuts;
        try
        {
            StatusText.Text = "Checking the keyframes for a lossless export…";
            // The analysis works on a clone of the project, and the status line is cleared in
            // finally whether it succeeds or throws.
            cuts = await Keyframes.AnalyzeAsync(_ff, _project.Clone());
        }
        catch (Exception ex) { Log.Warn("Keyframe check failed: " + ex.Message); return Ex.Mode; }
        finally { StatusText.Text = ""; }

        // A clip counts as bad when it has no keyframe inside it or its start would move later by
        // more than AutoMaxKeyframeShift. With no bad clips, the user is not asked.
        var bad = cuts.Where(k => k.Impossible || k.Shift > RenderPlanner.AutoMaxKeyframeShift).ToList();
        if (bad.Count == 0) return Ex.Mode;

        // Fast is offered only when every bad clip can still be copied; a single Impossible clip
        // leaves only Exact and Cancel.
        bool canCopy = bad.All(k => !k.Impossible);
        // At most 8 clips are listed, with 1-based numbers; for example, 11 bad clips give 8 lines
        // plus "… and 3 more".
        var detail = string.Join("\n", bad.Take(8).Select(k => k.Impossible
            ? $"•  Clip {k.ClipIndex + 1}: there is no keyframe between its start and end, so it cannot be copied."
            : $"•  Clip {k.ClipIndex + 1}: would start at {TimeText.Format(k.In)} instead of {TimeText.Format(k.RequestedIn)} ({Inv.F(k.Shift, "0.0")} s later)."));
        if (bad.Count > 8) detail += $"\n•  … and {bad.Count - 8} more";

        var message = "A fast (lossless) export copies the video without encoding it again. "
            + "It can only start a clip at a keyframe (a complete picture), and in this video the keyframes are far apart:\n\n"
            + detail
            + "\n\nExact: every cut is exactly where you put it. Slower, because the video is encoded again."
            + (canCopy ? "\nFast: no quality loss and very quick, but these clips start a bit later. Nothing you removed comes back." : "");

        var buttons = canCopy
            ? new[] { "Exact (re-encode)", "Fast (from the keyframe)", "Cancel" }
            : new[] { "Exact (re-encode)", "Cancel" };
        // The answer index follows the button array, so 0 is always Exact. Index 1 means Fast only
        // when canCopy is true; otherwise it is Cancel, and it falls through to null.
        var answer = await Dialogs.Choose(this, "Cuts are not on a keyframe", message, buttons);

        if (answer == 0) return ExportMode.ReEncode;
        if (canCopy && answer == 1) return ExportMode.Lossless;
        return null;     // Cancel
    }

    /// <summary>
    /// This does nothing unless an export is running. The Pause button label is then set from the
    /// job status by Tick, or reset by UpdateEnabledStates once the export ends.
    /// </summary>
    private void TogglePause()
    {
        if (_renderer is null || !Exporting) return;
        if (_renderer.IsPaused) _renderer.Resume();
        else _renderer.Pause();
        UpdateEnabledStates();
    }

    /// <summary>
    /// One Stop button serves three jobs: it cancels a power countdown and a preview clip first,
    /// and then a running export. The status text is set only for the export.
    /// </summary>
    private void StopExport()
    {
        _powerCts?.Cancel();
        _previewClipCts?.Cancel();
        if (_renderCts is null) return;
        if (_renderer?.IsPaused == true) _renderer.Resume();   // a paused task cannot see the cancellation
        _renderCts.Cancel();
        StatusText.Text = "Stopping…";
    }

    /// <summary>
    /// This reads the last renderer's Job, and any status other than Done or Cancelled is reported
    /// as a failure. _lastOutput is set only on success, and it decides whether the open and reveal
    /// buttons appear.
    /// </summary>
    private void ShowSummary()
    {
        var job = _renderer?.Job;
        if (job is null) return;

        var message = new System.Text.StringBuilder();
        IBrush banner;
        switch (job.Status)
        {
            case RenderStatus.Done:
                _lastOutput = job.OutputPath;
                // For a Done job, Finished and Started are asserted non-null, and the time shown
                // is their difference.
                message.Append($"✓ Ready: {Path.GetFileName(job.OutputPath)} — {Format.Size(job.OutputSize)}, made in {Format.Eta(job.Finished!.Value - job.Started!.Value)}");
                if (job.ReusedPieces > 0) message.Append($" ({job.ReusedPieces} pieces re-used from an earlier attempt)");
                message.Append('.');
                // Repeated warnings are shown once, joined by dots.
                if (job.Warnings.Count > 0) message.Append("\nNotes: " + string.Join(" · ", job.Warnings.Distinct()));
                banner = Palette.OkBg;
                break;
            case RenderStatus.Cancelled:
                _lastOutput = null;
                message.Append("■ Stopped. The finished pieces are kept: press Export again to continue where it stopped.");
                banner = Palette.WarningBg;
                break;
            default:
                _lastOutput = null;
                message.Append("✗ Export failed: " + job.Error + "\nFinished pieces are kept — fix the problem and press Export to continue. Details: Log ▾");
                banner = Palette.ErrorBg;
                break;
        }
        SummaryText.Text = message.ToString();
        SummaryBanner.Background = banner;
        OpenResultButton.IsVisible = RevealResultButton.IsVisible = _lastOutput is not null;
        SummaryBanner.IsVisible = true;
        StatusText.Text = job.Status == RenderStatus.Done ? "Export finished." : job.Status == RenderStatus.Cancelled ? "Export stopped." : "Export failed.";
    }

    // ------------------------------------------------------------- After export

    private async Task PowerCountdownAsync(WhenDone action)
    {
        // The countdown is 60 one-second delays tied to _powerCts, so StopExport can cancel it at
        // any second. For example, pressing Stop after 10 s throws OperationCanceledException and
        // shows the cancelled message. Only after all 60 pass are the autosave and settings
        // written and the power action run.
        _powerCts = new CancellationTokenSource();
        string what = action == WhenDone.Sleep ? "Going to sleep" : "Shutting down";
        try
        {
            // Stop is enabled here directly, because the button update after the export ran before
            // _powerCts existed.
            StopButton.IsEnabled = true;
            for (int s = 60; s > 0; s--)
            {
                StatusText.Text = $"{what} in {s} seconds — press Stop to cancel.";
                await Task.Delay(1000, _powerCts.Token);
            }
            // Unsaved work is autosaved before the machine goes down.
            if (_dirty) Autosave.Write(_project, _projectPath);
            _settings.Save();
            PowerActions.Run(action);
        }
        catch (OperationCanceledException) { StatusText.Text = what + " cancelled."; }
        finally { _powerCts = null; UpdateEnabledStates(); }
    }

    // ------------------------------------------------------------- Preview clip

    private async Task PreviewClipAsync()
    {
        // This returns while a preview is already being made, so only one _previewClipCts exists
        // at a time.
        if (_ff is null || Sel is not { } clip || Exporting || _previewClipCts is not null) return;
        ApplyPendingTextBoxes();

        // The start is the playhead clamped into the clip, but at least 0.5 s before its end; for
        // example, In 10, Out 12 and playhead 11.8 give 11.5. For a clip shorter than 0.5 s,
        // Math.Max keeps the upper bound at In.
        double absolute = Math.Clamp(_pos, clip.In, Math.Max(clip.In, clip.Out - 0.5));
        var mini = clip.Clone();
        // sourceTime is taken from the unchanged clip, before mini.In is moved to the playhead.
        double sourceTime = ClipTime(clip, absolute);
        mini.In = absolute;
        // Example: at speed 2 starting from 20, Out becomes 30, capped at the clip's own Out; the
        // speed is clamped to 0.25–4 for this only.
        mini.Out = Math.Min(clip.Out, absolute + 5 * Math.Clamp(clip.Speed, 0.25, 4));   // 5 seconds of output
        mini.TransitionToNext = new Transition();
        // Only the part of the fade-in still ahead is kept: a 2 s fade with the playhead 0.5 s in
        // becomes 1.5 s, and past the fade it is 0.
        mini.FadeIn = sourceTime < clip.FadeIn ? clip.FadeIn - sourceTime : 0;
        foreach (var t in mini.Texts)
        {
            // Text and blur times are shifted by sourceTime so they stay in place now that the
            // clip starts at the playhead. An End of 0 or less is never shifted; a positive End
            // is floored at 0.01, so a text that ended before the playhead is dropped below.
            t.Start -= sourceTime;
            if (t.End > 0) t.End = Math.Max(0.01, t.End - sourceTime);
        }
        mini.Texts.RemoveAll(t => t.End > 0 && t.End <= 0.01);
        // Starts are floored at 0 only after the removal, so a text that began before the playhead
        // shows from the preview's first frame.
        foreach (var t in mini.Texts) t.Start = Math.Max(0, t.Start);
        foreach (var b in mini.Blurs)
        {
            // Blurs get the same shift, but their starts are floored at once and none are removed.
            b.Start = Math.Max(0, b.Start - sourceTime);
            if (b.End > 0) b.End = Math.Max(0.01, b.End - sourceTime);
        }
        // The fade-out is kept only when the clip's end lies within 5 s plus the fade length after
        // the playhead. For example, with a 1 s fade, 3 s left keeps it and 10 s left drops it.
        if (ClipTime(clip, clip.Out) - sourceTime > clip.FadeOut + 5) mini.FadeOut = 0;

        // The preview is a one-clip project carrying the current export settings and watermark,
        // which the lines below then override for a quick re-encoded file.
        var miniProject = new Project { Clips = new() { mini }, Export = Ex.Clone(), Watermark = _project.Watermark.Clone() };
        var folder = Path.Join(Path.GetTempPath(), "LightCut-preview");
        Directory.CreateDirectory(folder);
        // Older previews are deleted first; a file that cannot be deleted, such as one still open
        // in a player, is silently left.
        foreach (var old in Directory.EnumerateFiles(folder, "preview-*")) { try { File.Delete(old); } catch {} }
        // Time-stamped names keep a new preview apart from an older one. Video previews are always
        // MP4, while audio keeps the export's own extension.
        miniProject.Export.OutputPath = Path.Join(folder, $"preview-{DateTime.Now:HHmmss}{(Ex.IsAudioOnly ? Ex.Extension : ".mp4")}");
        if (!Ex.IsAudioOnly) miniProject.Export.Format = OutputFormat.Mp4;
        miniProject.Export.Mode = ExportMode.ReEncode;
        miniProject.Export.Speed = EncoderSpeed.Fast;   // quick output just for checking
        miniProject.Export.TempFolder = folder;
        miniProject.Export.KeepTempFiles = false;
        miniProject.Export.MusicFadeOut = 0;             // do not fade out in the middle of the preview clip

        // A separate renderer keeps _renderer and its Job describing the last real export.
        var renderer = new Renderer(_ff) { LowPriority = false, Fresh = true, RegisterPending = false };
        _previewClipCts = new CancellationTokenSource();
        PreviewClipButton.IsEnabled = false;
        StatusText.Text = "Making a 5-second preview…";
        try
        {
            var token = _previewClipCts.Token;
            // The loop updates the percentage every 300 ms, and the final await rethrows any
            // failure or cancellation from the task.
            var task = Task.Run(() => renderer.RunAsync(miniProject, token), CancellationToken.None);
            while (!task.IsCompleted)
            {
                await Task.WhenAny(task, Task.Delay(300));
                StatusText.Text = "Making a 5-second preview… " + Format.Percent(renderer.Job.Fraction);
            }
            await task;
            // A run that ends without Done shows the job's error, or "Unknown error" when there is
            // none.
            if (renderer.Job.Status == RenderStatus.Done)
            {
                StatusText.Text = "Preview ready — opening it in your video player.";
                await OpenFileAsync(renderer.Job.OutputPath);
            }
            else await Dialogs.Info(this, "Preview failed", renderer.Job.Error ?? "Unknown error");
        }
        catch (OperationCanceledException) { StatusText.Text = "Preview cancelled."; }
        finally { _previewClipCts.Dispose(); _previewClipCts = null; UpdateEnabledStates(); }
    }

    // ------------------------------------------------------------- Snapshot

    private async Task SnapshotAsync()
    {
        // A snapshot needs both a preview and a selected clip.
        if (_preview is null || Sel is not { } clip) return;
        // The suggested name joins the source name and the playhead time, with colons replaced by
        // dots because Windows file names cannot contain colons.
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Save picture",
            SuggestedFileName = Path.GetFileNameWithoutExtension(clip.SourcePath) + " " + TimeText.Format(_pos).Replace(':', '.') + ".png",
            DefaultExtension = "png",
            SuggestedStartLocation = await FolderOrNull(Path.GetDirectoryName(clip.SourcePath)),
            FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("PNG image") { Patterns = new[] { "*.png" } } },
        });
        // A cancelled picker, or a storage item with no local path, gives null and ends here.
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        try
        {
            StatusText.Text = "Saving picture…";
            // Inside the clip range, and with the original view not selected, the edited picture
            // is saved. Otherwise the raw source frame is fetched and its bytes are written as
            // they are.
            if (_pos >= clip.In && _pos <= clip.Out && ViewOriginalRadio.IsChecked != true)
                await _preview.SaveSnapshotAsync(_project.Clone(), _sel, ClipTime(clip, _pos), path, CancellationToken.None);
            else
            {
                // A null frame is turned into an exception so that the shared catch reports it in
                // a dialog.
                var bytes = await _preview.OriginalFrameAsync(clip, _pos, 8192, 8192, CancellationToken.None)
                    ?? throw new ConversionException("No picture at this position.");
                await File.WriteAllBytesAsync(path, bytes);
            }
            StatusText.Text = "Picture saved: " + path;
        }
        catch (Exception ex) { await Dialogs.Info(this, "Snapshot failed", ex.Message); }
    }

    private async Task OfferCrashRecoveryAsync()
    {
        // An autosave with no clips is ignored.
        var saved = Autosave.Read();
        if (saved is null || saved.Value.Project.Clips.Count == 0) return;

        // If the saved project file loads and serializes to the same JSON as the autosave, nothing
        // was lost, so the autosave is cleared without asking. If the file cannot be read, the
        // code falls through to the question.
        if (saved.Value.Source is not null && File.Exists(saved.Value.Source))
        {
            try
            {
                if (Project.Load(saved.Value.Source).ToJson() == saved.Value.Project.ToJson()) { Autosave.Clear(); return; }
            }
            catch { }
        }

        string name = saved.Value.Source is null ? "an unsaved project" : Path.GetFileName(saved.Value.Source);
        var restore = await Dialogs.Choose(this, "Restore your work?",
            $"LightCut was not closed normally. There are unsaved changes in {name} ({saved.Value.Project.Clips.Count} clips, autosaved {saved.Value.When:g}).\n\nRestore them?",
            "Restore", "Discard");
        // Restore loads the autosaved project with its original path; any other answer clears the
        // autosave.
        if (restore == 0)
        {
            LoadProject(saved.Value.Project, saved.Value.Source, true);
            StatusText.Text = "Your work was restored. Save the project to keep it.";
            Log.Info("Autosave restored");
        }
        else Autosave.Clear();
    }

    /// <summary>
    /// After a crash, power cut or kill, the finished pieces of the export are still there.
    /// Let the user continue it instead of starting from nothing.
    /// </summary>
    private async Task OfferPendingExportsAsync(bool onlyIfAny)
    {
        // With onlyIfAny set, an empty list ends silently; otherwise the user is told that there
        // is nothing to continue.
        var pending = PendingRenders.List();
        if (pending.Count == 0)
        {
            if (!onlyIfAny) await Dialogs.Info(this, "Unfinished exports", "There are no unfinished exports.");
            return;
        }
        // Items are offered one at a time. Later moves to the next item, Delete discards that work
        // folder and moves on, and Continue ends the loop after one attempt, whether it succeeds
        // or not.
        foreach (var item in pending)
        {
            int answer = await Dialogs.Choose(this, "Unfinished export",
                $"An export was interrupted (crash, power cut or stopped):\n\n{item.OutputPath}\n{item.DonePieces} piece{(item.DonePieces == 1 ? "" : "s")} finished, last activity {item.Updated:g}" +
                (item.LastError.Length > 0 ? "\nLast message: " + item.LastError : "") +
                "\n\nContinue it now? Finished pieces are re-used.", "Continue export", "Later", "Delete its temporary files");
            if (answer == 0)
            {
                try
                {
                    // The project is loaded from the copy stored with the finished pieces and
                    // opened without a file path. The current project is replaced only after
                    // ConfirmDiscardAsync agrees.
                    var p = Project.Load(Path.Join(item.WorkDir, RenderManifest.ProjectFileName));
                    if (!await ConfirmDiscardAsync()) return;
                    LoadProject(p, null, true);
                    await StartExportAsync();
                }
                catch (Exception ex) { await Dialogs.Info(this, "Cannot continue", ex.Message); }
                return;
            }
            if (answer == 2) PendingRenders.Discard(item.WorkDir);
        }
    }

    // ------------------------------------------------------------- Refresh

    /// <summary>Last line of defence: an unexpected error must never kill the program or leave the work unsaved</summary>
    public async void ShowUnexpectedError(Exception ex)
    {
        // As an async void method, nothing awaits it. The empty catch swallows everything,
        // including a failing autosave or dialog, so this handler never throws itself.
        try
        {
            if (_dirty) Autosave.Write(_project, _projectPath);
            StatusText.Text = "Unexpected error: " + ex.Message;
            await Dialogs.Info(this, "Unexpected error",
                $"Something went wrong:\n{ex.GetType().Name}: {ex.Message}\n\nYour project is autosaved. The details are in the log (Log ▾ at the bottom right).");
        }
        catch { }
    }

    /// <summary>
    /// Each call does the periodic refresh: it commits history 700 ms after the last change,
    /// re-renders the preview 150 ms after a request, and autosaves at most every 20 s and only
    /// after 2 s without changes. It also mirrors the export job into the progress bar, status line
    /// and window title. Exceptions are logged as warnings, so one failing call does not stop later
    /// ones.
    /// </summary>
    private void Tick()
    {
        try
        {
            SyncRows(false);
            RefreshRows();

            var now = DateTime.Now;
            // Example: edits at 0.0 s and 0.5 s become one history step, committed at the first
            // call after 1.2 s.
            if (_historyPending && now - _lastChange > TimeSpan.FromMilliseconds(700)) { FlushHistory(); UpdateUndoButtons(); }
            if (_previewDirty && now - _previewRequested > TimeSpan.FromMilliseconds(150)) RenderPreviewAsync();

            if (_dirty && now - _lastAutosave > TimeSpan.FromSeconds(20) && now - _lastChange > TimeSpan.FromSeconds(2))
            {
                _lastAutosave = now;
                Autosave.Write(_project, _projectPath);
            }

            // The overlay is redrawn only when its size changes (cheap per tick)
            if (OverlayCanvas.Bounds.Size != _lastOverlaySize) DrawOverlay();
            // The summary is rebuilt only once per change request, and the flag is cleared before
            // the rebuild.
            if (_summaryDirty) { _summaryDirty = false; UpdateSummary(); }
            // The range is redrawn when its canvas is empty and a clip is selected.
            if (RangeCanvas.Children.Count == 0 && Sel is not null) DrawRange();

            var job = _renderer?.Job;
            // During an export the bar and text follow the job; the ETA is hidden while paused or
            // when it is not positive. Otherwise the bar is hidden only when no countdown, preview
            // or export uses it and the ffmpeg banner is not shown.
            if (job is not null && Exporting)
            {
                OverallProgress.IsVisible = true;
                OverallProgress.Value = job.Fraction;
                var text = new System.Text.StringBuilder();
                if (job.Status == RenderStatus.Paused) text.Append("Paused · ");
                text.Append($"Exporting {Format.Percent(job.Fraction)}");
                if (job.Eta is { } eta && eta > TimeSpan.Zero && job.Status != RenderStatus.Paused)
                    text.Append($" · about {Format.Eta(eta)} left");
                if (job.Phase.Length > 0) text.Append(" · " + job.Phase);
                StatusText.Text = text.ToString();
                Title = Format.Percent(job.Fraction) + " · LightCut";
                PauseButton.Content = job.Status == RenderStatus.Paused ? "▶  Resume" : "⏸  Pause";
            }
            else if (_powerCts is null && _previewClipCts is null && OverallProgress.IsVisible && !Exporting && !FFmpegBanner.IsVisible)
                OverallProgress.IsVisible = false;
        }
        catch (Exception ex) { Log.Warn("Refresh: " + ex.Message); }
    }

    private void UpdateSummary()
    {
        TotalText.Text = _project.Clips.Count == 0 ? "" :
            $"{_project.Clips.Count} clip{(_project.Clips.Count == 1 ? "" : "s")} · result {Format.Duration(TimeSpan.FromSeconds(_project.Duration))}";
        UpdateTitle();

        // Validation is skipped for an empty project, so the banner stays hidden.
        var problem = _project.Clips.Count == 0 ? null : _project.Validate();
        ValidationBanner.IsVisible = problem is not null;
        ValidationText.Text = problem ?? "";

        // An empty project clears the hint and summary, still redraws the result bar, and stops
        // here.
        if (_project.Clips.Count == 0) { ModeHint.Text = ""; ExportSummary.Text = ""; DrawResultBar(); return; }
        var why = RenderPlanner.WhyNotLossless(_project);
        // lossless is true for any mode other than ReEncode when nothing prevents it, so the hint
        // and summary reflect what the export would really do.
        bool lossless = Ex.Mode != ExportMode.ReEncode && why is null;
        ModeHint.Text = Ex.IsAudioOnly ? "Only the sound is exported."
            : lossless ? "✓ Lossless: very fast, no quality loss. A clip starts at the first keyframe at or after its start (you are asked first when that is more than 1 s later); use Re-encode for frame-exact cuts."
            : Ex.Mode == ExportMode.Lossless ? "⚠ Not possible: " + why
            : why is null ? "Re-encoding (exact to the frame)." : "Re-encoding because " + why + ".";

        DrawResultBar();
        var frame = OutputFrame.For(_project);
        // The lossless duration sums Out minus In over the clips, while the other cases use
        // _project.Duration.
        ExportSummary.Text = Ex.IsAudioOnly
            ? "Result: " + Ex.Extension.TrimStart('.').ToUpperInvariant() + " audio, " + Format.Duration(TimeSpan.FromSeconds(_project.Duration))
            : lossless
                ? "Result: same format as the source, " + Format.Duration(TimeSpan.FromSeconds(_project.Clips.Sum(c => c.Out - c.In)))
                : $"Result: {frame}, {Format.Duration(TimeSpan.FromSeconds(_project.Duration))}";
    }

    /// <summary>
    /// Button states are derived from Exporting, the loaded ffmpeg, the clips, the selection and
    /// the countdown and preview token sources, so this must run again after any of them change.
    /// </summary>
    private void UpdateEnabledStates()
    {
        bool busy = Exporting, loaded = _ff is not null, hasClips = _project.Clips.Count > 0;
        // Export stays disabled while a preview clip is being made.
        ExportButton.IsEnabled = loaded && !busy && hasClips && _previewClipCts is null;
        PauseButton.IsEnabled = busy;
        if (!busy) PauseButton.Content = "⏸  Pause";
        StopButton.IsEnabled = busy || _powerCts is not null || _previewClipCts is not null;
        PreviewClipButton.IsEnabled = loaded && !busy && Sel is not null && _previewClipCts is null;
        AddVideosButton.IsEnabled = loaded && !busy;
        NewButton.IsEnabled = OpenButton.IsEnabled = RecentButton.IsEnabled = !busy;
        foreach (var b in new Control[] { MoveUpButton, MoveDownButton, DuplicateButton, RemoveButton, SplitButton })
            b.IsEnabled = !busy && Sel is not null;
        // Navigation, marking and snapshot controls depend only on a selection, so they stay
        // usable during an export.
        foreach (var b in new Control[] { GoStartButton, GoEndButton, Back10Button, Back1Button, BackFrameButton, FwdFrameButton, Fwd1Button, Fwd10Button, MarkInButton, MarkOutButton, SnapshotButton, PlayOriginalButton, PositionBox, Scrubber })
            b.IsEnabled = Sel is not null;
        OutputPathBox.IsEnabled = OutputBrowseButton.IsEnabled = FormatBox.IsEnabled = !busy;
        UpdateExportStates();
        UpdateUndoButtons();
    }
}
