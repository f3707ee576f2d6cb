/*
 * Binds the export controls to the project's ExportSettings, the same way the clip panel binds to
 * the clip: fills go in _exportUi, and handlers write values back and then call ExportChanged.
 * Edits pass through MarkDirty, which only flags a pending history step. FlushHistory later turns
 * that step into a JSON snapshot of the project, so a burst of edits becomes one undo point. Undo
 * and redo move through these snapshots and rebuild the whole project from one of them.
 * LoadProject and NewProjectAsync replace the project, then reset the views and the history.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using LightCut.Core;
using System.Text.Json;

namespace LightCut.Views;

public partial class MainWindow
{
    /// <summary>
    /// Ex is read through _project on every access, so handlers keep working after a restore or
    /// load replaces _project.
    /// </summary>
    ExportSettings Ex => _project.Export;

    /// <summary>
    /// Unlike the clip combos, these need no selection. A stored value matching no item selects the
    /// first item.
    /// </summary>
    void ExportCombo<T>(ComboBox box, (T Value, string Label)[] items, Func<ExportSettings,T> get, Action<ExportSettings,T> set)
    {
        box.ItemsSource = items.Select(i => i.Label).ToList();
        _exportUi.Add(() =>
        {
            var current = get(Ex);
            var i = Array.FindIndex(items, it => EqualityComparer<T>.Default.Equals(it.Value, current));
            box.SelectedIndex = Math.Max(0, i);
        });
        box.SelectionChanged += (_, _) =>
        {
            if (_loading || box.SelectedIndex < 0 || box.SelectedIndex >= items.Length) return;
            set(Ex, items[box.SelectedIndex].Value);
            ExportChanged();
        };
    }

    void ExportCheck(CheckBox box, Func<ExportSettings,bool> get, Action<ExportSettings,bool> set)
    {
        // A null IsChecked is stored as false by the handler.
        _exportUi.Add(() => box.IsChecked = get(Ex));
        box.IsCheckedChanged += (_, _) =>
        {
            if (_loading) return;
            set(Ex, box.IsChecked == true);
            ExportChanged();
        };
    }

    void ExportText(TextBox box, Func<ExportSettings,string> get, Action<ExportSettings,string> set)
    {
        // A null Text is stored as "". Every keystroke marks the project changed. TextChanged comes
        // later, after _loading is over, so the Text property itself is watched.
        _exportUi.Add(() => box.Text = get(Ex));
        box.PropertyChanged += (_, e) =>
        {
            // Changes to other properties are ignored.
            if (_loading || e.Property != TextBox.TextProperty) return;
            set(Ex, box.Text ?? "");
            ExportChanged();
        };
    }

    void ExportSlider(Slider s, TextBlock value, Func<ExportSettings,double> get, Action<ExportSettings,double> set, Func<double,string> fmt)
    {
        // The value is stored exactly as the slider gives it. Any rounding is left to the setter,
        // as the music volume does by rounding to whole dB.
        _exportUi.Add(() => { s.Value = get(Ex); value.Text = fmt(s.Value); });
        s.ValueChanged += (_, _) =>
        {
            value.Text = fmt(s.Value);
            if (_loading) return;
            set(Ex, s.Value);
            ExportChanged();
        };
    }

    /// <summary>Hooks every export control to the project's ExportSettings.</summary>
    void SetupExportControls()
    {
        // Paths are trimmed of spaces and of surrounding quote marks, so a pasted value with
        // spaces and quotes around it is stored without them.
        ExportText(OutputPathBox, e => e.OutputPath, (e, v) => e.OutputPath = v.Trim().Trim('"'));
        // The format goes through SetOutputFormat rather than a plain assignment.
        ExportCombo(FormatBox, Enum.GetValues<OutputFormat>().Select(f => (f, ExportSettings.FormatName(f))).ToArray(), e => e.Format, SetOutputFormat);
        ExportCombo(ModeBox, [(ExportMode.Auto, "Automatic (lossless when possible)"), (ExportMode.Lossless, "Lossless (fast, cuts at keyframes)"), (ExportMode.ReEncode, "Re-encode (exact to the frame)")],
            e => e.Mode, (e, v) => e.Mode = v);
        ExportCombo(CodecBox, [(VideoCodec.H264, "H.264 (plays everywhere)"), (VideoCodec.Hevc, "H.265 / HEVC (smaller files)")], e => e.VideoCodec, (e, v) => e.VideoCodec = v);
        ExportCombo(QualityBox, [(Quality.Best, "Quality: best"), (Quality.High, "Quality: high"), (Quality.Balanced, "Quality: balanced"), (Quality.Small, "Quality: small file"), (Quality.Smallest, "Quality: smallest file")],
            e => e.Quality, (e, v) => e.Quality = v);
        ExportCombo(EncSpeedBox, [(EncoderSpeed.Fastest, "Encoder: fastest"), (EncoderSpeed.Fast, "Encoder: fast"), (EncoderSpeed.Balanced, "Encoder: balanced"), (EncoderSpeed.Slow, "Encoder: slow (smaller)"), (EncoderSpeed.Slowest, "Encoder: slowest (smallest)")],
            e => e.Speed, (e, v) => e.Speed = v);
        ExportCombo(HardwareBox, Enum.GetValues<HwAccel>().Select(h => (h, "Encoder hardware: " + FFmpeg.HwName(h))).ToArray(), e => e.HwAccel, (e, v) => e.HwAccel = v);
        // The value 0 stands for the source size, and the other values are output heights.
        ExportCombo(ResolutionBox, [(0, "Size: same as the source"), (2160, "Size: 2160p (4K)"), (1440, "Size: 1440p"), (1080, "Size: 1080p (Full HD)"), (720, "Size: 720p"), (480, "Size: 480p"), (360, "Size: 360p")],
            e => e.Resolution, (e, v) => e.Resolution = v);
        // Empty strings mean the source's own shape or rate. Rates such as 30000/1001 are given as
        // fractions (about 29.97 fps).
        ExportCombo(AspectBox, [("", "Shape: same as the source"), ("16:9", "Shape: 16:9"), ("9:16", "Shape: 9:16 (phone)"), ("4:3", "Shape: 4:3"), ("1:1", "Shape: 1:1 (square)"), ("21:9", "Shape: 21:9")],
            e => e.AspectRatio, (e, v) => e.AspectRatio = v);
        ExportCombo(FrameRateBox, [("", "Frame rate: same as the source"), ("24000/1001", "23.976 fps"), ("24", "24 fps"), ("25", "25 fps"), ("30000/1001", "29.97 fps"), ("30", "30 fps"), ("50", "50 fps"), ("60000/1001", "59.94 fps"), ("60", "60 fps")],
            e => e.FrameRate, (e, v) => e.FrameRate = v);
        ExportCombo(FitBox, [(FitMode.Fit, "Fit (black bars)"), (FitMode.Fill, "Fill (crop the edges)"), (FitMode.Stretch, "Stretch")], e => e.Fit, (e, v) => e.Fit = v);
        ExportCombo(AudioBitrateBox, [(128, "Sound: 128 kbit/s"), (160, "Sound: 160 kbit/s"), (192, "Sound: 192 kbit/s"), (256, "Sound: 256 kbit/s"), (320, "Sound: 320 kbit/s")],
            e => e.AudioBitrate, (e, v) => e.AudioBitrate = v);
        ExportText(MusicPathBox, e => e.MusicPath, (e, v) => e.MusicPath = v.Trim().Trim('"'));
        ExportSlider(MusicVolumeSlider, MusicVolumeValue, e => e.MusicVolumeDb, (e, v) => e.MusicVolumeDb = Math.Round(v), v => Inv.F(v, "0") + " dB");
        ExportCheck(MusicLoopBox, e => e.MusicLoop, (e, v) => e.MusicLoop = v);
        ExportCheck(MusicDuckBox, e => e.MusicDucking, (e, v) => e.MusicDucking = v);
        ExportText(TempFolderBox, e => e.TempFolder, (e, v) => e.TempFolder = v.Trim().Trim('"'));
        // Only the logo position names are filled here. Logo and split fields are loaded by their
        // own methods, which run with the other fills.
        LogoPositionBox.ItemsSource = LogoPositions.Select(l => l.Name).ToList();
        _exportUi.Add(LoadLogoToUi);
        _exportUi.Add(LoadSplitToUi);
    }

    void LoadExportToUi()
    {
        var was = _loading;
        _loading = true;
        try { foreach (var fill in _exportUi) fill(); }
        finally { _loading = was; }
        // States are updated after _loading is restored, because they depend on the values just
        // loaded.
        UpdateExportStates();
    }

    // Enables/disables controls that depend on other choices.
    void UpdateExportStates()
    {
        var audio = Ex.IsAudioOnly;
        // Encoding controls apply only to video exports outside Lossless mode, and are locked while
        // exporting.
        var encoding = !audio && Ex.Mode != ExportMode.Lossless;
        // These controls are also locked while an export is running.
        foreach (Control ctl in new Control[] { ResolutionBox, AspectBox, FrameRateBox, FitBox, CodecBox, QualityBox, EncSpeedBox, HardwareBox, DetectHwButton })
            ctl.IsEnabled = encoding && !Exporting;
        ModeBox.IsEnabled = !audio && !Exporting;
        var hasMusic = !string.IsNullOrWhiteSpace(Ex.MusicPath);
        // Music options stay disabled until a music path with non-space text is set.
        MusicLoopBox.IsEnabled = MusicDuckBox.IsEnabled = MusicVolumeSlider.IsEnabled = hasMusic;
        var hasLogo = _project.Watermark.IsSet;
        LogoPositionBox.IsEnabled = LogoSizeSlider.IsEnabled = LogoOpacitySlider.IsEnabled = hasLogo;
        AudioBitrateBox.IsEnabled = Ex.Format != OutputFormat.Wav; // WAV is lossless
    }

    // A setting changed by hand: refresh size estimate, save later, redo the preview.
    void ClipChanged(bool preview = true)
    {
        // Preview can be skipped by the caller, but the project is always marked dirty.
        MarkDirty();
        if (preview) RequestPreview();
        // keep UI consistent with clip edits made in the panels
        var was = _loading;
        _loading = true;
        // Only the first registered clip fill is rerun, with _loading raised so its handler does
        // not write the value back to the clip.
        foreach (var fill in _clipUi.Take(1)) fill();
        _loading = was;
    }

    void ExportChanged()
    {
        MarkDirty();
        UpdateExportStates();
        // Switching the codec or acceleration path requires a quick probe; the resolved
        // value is then handled as an external change.
        if (_hwFor != (Ex.VideoCodec, Ex.HwAccel)) ResolveHardwareAsync();
        // only some changes alter the rendered look — don't re-render for the rest
        var lookKey = (_project.Clips.Count > 0 ? OutputFrame.For(_project).ToString() : "")
            + Ex.Fit + JsonSerializer.Serialize(_project.Watermark);
        if (lookKey != _previewKey)
        {
            _previewKey = lookKey;
            RequestPreview();
        }
    }

    void MarkDirty()
    {
        // No snapshot is taken here. The pending flag and the _lastChange time leave it to
        // FlushHistory to record one later.
        _dirty = true;
        _historyPending = true;
        _lastChange = DateTime.Now;
        _summaryDirty = true;
        UpdateTitle();
    }

    void ResetHistory()
    {
        // History restarts with a single snapshot of the current project at position 0, so there
        // is nothing to undo.
        _history.Clear();
        _history.Add(_project.ToJson());
        _historyPos = 0;
        _historyPending = false;
        UpdateUndoButtons();
    }

    // Coalesce a burst of changes (dragging a slider) into one undo point.
    void FlushHistory()
    {
        if (!_historyPending) return;
        _historyPending = false;
        var snapshot = _project.ToJson();
        // A snapshot equal to the current one adds no step.
        if (_historyPos >= 0 && _history[_historyPos] == snapshot) return;
        // A new step drops any redo entries after the current position. For example, with 5
        // entries at position 2, entries 3 and 4 are removed and the new one becomes entry 3.
        if (_historyPos < _history.Count - 1) _history.RemoveRange(_historyPos + 1, _history.Count - _historyPos - 1);
        _history.Add(snapshot);
        // At most 200 entries are kept. The oldest is dropped, and the position then points at the
        // last entry.
        if (_history.Count > 200) _history.RemoveAt(0);
        _historyPos = _history.Count - 1;
        UpdateUndoButtons();
    }

    void Undo()
    {
        // Flushing first turns pending edits into a step, so undo goes back to the state before
        // them.
        FlushHistory();
        if (_historyPos <= 0) return;
        _historyPos--;
        RestoreSnapshot(_history[_historyPos]);
        StatusText.Text = "Undone.";
    }

    void Redo()
    {
        // Flushing a pending edit truncates the redo entries, so redo does nothing after a new
        // edit.
        FlushHistory();
        if (_historyPos >= _history.Count - 1) return;
        _historyPos++;
        RestoreSnapshot(_history[_historyPos]);
        StatusText.Text = "Redone.";
    }

    void RestoreSnapshot(string json)
    {
        // The selected index is kept, but clamped to the restored clip count, or -1 when there are
        // no clips.
        var keep = _sel;
        _project = Project.FromJson(json);
        // A restored project is treated as unsaved.
        _dirty = true;
        _summaryDirty = true;
        SyncRows(force: true);
        SelectClip(Math.Min(keep, _project.Clips.Count - 1), true);
        LoadExportToUi();
        UpdateTitle();
        UpdateUndoButtons();
    }

    void UpdateUndoButtons()
    {
        // Undo is enabled at position 0 when edits are pending, because flushing them creates a
        // step to undo.
        UndoButton.IsEnabled = _historyPos > 0 || _historyPending;
        RedoButton.IsEnabled = _historyPos < _history.Count - 1;
    }

    void UpdateTitle()
    {
        var name = _projectPath is null ? "Untitled project" : Path.GetFileNameWithoutExtension(_projectPath);
        // The text shows, for example, "● name · 3 clips · duration", with "clip" in the singular
        // for one. The window title is left unchanged during an export.
        ProjectNameText.Text = (_dirty ? "● " : "") + name
            + (_project.Clips.Count > 0 ? $" · {_project.Clips.Count} clip{(_project.Clips.Count == 1 ? "" : "s")} · {Format.Duration(TimeSpan.FromSeconds(_project.Duration))}" : "");
        if (!Exporting) Title = name + (_dirty ? " *" : "") + " — LightCut";
    }

    // ----- project lifecycle ------------------------------------------------------------
    void LoadProject(Project p, string? path, bool dirty)
    {
        _project = p;
        _projectPath = path;
        _dirty = dirty;
        _summaryDirty = true;
        _filmFor = null;
        SyncRows(force: true);
        // The first clip is selected, or none when the project is empty.
        SelectClip(p.Clips.Count > 0 ? 0 : -1, keepPosition: false);
        LoadExportToUi();
        // History is reset after the views are loaded, so the first snapshot is the loaded
        // project.
        ResetHistory();
        UpdateTitle();
        UpdateEnabledStates();
        // Missing or changed source files are listed in one dialog. The project still loads.
        var changed = p.ChangedSources();
        if (changed.Count > 0)
        {
            Dialogs.Info(this, "Some source videos are missing or changed",
                string.Join("\n", changed) + "\n\nMove the videos back, or remove these clips and add the videos again.");
        }
    }

    async Task<bool> ConfirmDiscardAsync()
    {
        // No prompt is shown when nothing is unsaved or the project has no clips.
        if (!_dirty || _project.Clips.Count == 0) return true;
        var r = await Dialogs.Choose(this, "Unsaved changes", "Save the changes to the current project first?", ["Save", "Don't save", "Cancel"]);
        // Save continues only if saving succeeds. Any choice other than Save or Don't save,
        // including closing the dialog, cancels.
        return r switch
        {
            0 => await SaveAsync(),
            1 => true,
            _ => false,
        };
    }

    async Task NewProjectAsync()
    {
        if (Exporting || !await ConfirmDiscardAsync()) return;
        // The new project starts from a copy of the default export settings, with the output path
        // cleared.
        var p = new Project { Export = _settings.DefaultExport.Clone() };
        p.Export.OutputPath = "";
        LoadProject(p, null, false);
        // The autosave is cleared.
        Autosave.Clear();
        StatusText.Text = "New project. Add videos to start.";
    }
}
