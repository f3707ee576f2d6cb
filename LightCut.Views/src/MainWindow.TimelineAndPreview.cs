/*
 * Handles opening and saving projects, the recent-projects menu, keeping the clip grid in step
 * with the project's clip list, clip selection, timeline edits, the result and range bars, and the
 * preview picture with its crop and blur overlay. Timeline edits go to Timeline first, then
 * SyncRows rebuilds the row wrappers, SelectClip refreshes the controls for the chosen index, and
 * MarkDirty records the change. Position changes go through SetPosition, which only marks the
 * preview as wanted; RenderPreviewAsync renders a frame from a cloned project on a background task
 * and drops results that a newer request has replaced. Whenever code sets the grid selection or
 * scrubber value itself, _loading is set for that moment and then put back to its earlier value,
 * not simply cleared.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using LightCut.Core;
using Rect = LightCut.Core.Rect;

namespace LightCut.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing while an export runs; if the picker is cancelled it returns a null path and no
    /// project is opened.
    /// </summary>
    private async Task OpenProjectDialogAsync()
    {
        if (Exporting)
        {
            return;
        }

        string? path = await PickFileAsync("Open a LightCut project",
            [new FilePickerFileType("LightCut project") { Patterns = ["*.lcproj"] }]);
        if (path != null)
        {
            await OpenProjectAsync(path);
        }
    }

    /// <summary>
    /// Asks ConfirmDiscardAsync first, so unsaved work is never replaced without consent. If
    /// loading fails and a file named like the project plus ".bak" exists, the user is offered that
    /// backup instead.
    /// </summary>
    private async Task OpenProjectAsync(string path)
    {
        if (!await ConfirmDiscardAsync())
        {
            return;
        }

        try
        {
            Project project = Project.Load(path);
            LoadProject(project, Path.GetFullPath(path), false);
            // The full path is stored, which is the same form passed to LoadProject as the
            // project's path.
            AppSettings.AddRecent(_settings.RecentProjects, Path.GetFullPath(path));
            _settings.Save();
            StatusText.Text = $"Opened {Path.GetFileName(path)}.";
            Log.Info($"Project opened: {path}");
        }
        catch (Exception ex)
        {
            Log.Error($"Could not open {path}: {ex}");
            string backup = path + ".bak";
            if (File.Exists(backup) && await Dialogs.Confirm(this, "Project could not be opened",
                    $"{Path.GetFileName(path)} could not be read:\n{ex.Message}\n\nThere is a backup of the previous version. Open the backup?",
                    "Open backup", "Cancel", false))
            {
                try
                {
                    // The backup's contents are loaded, but LoadProject gets the original file's
                    // full path, not the backup's, and true where a normal open passes false.
                    LoadProject(Project.Load(backup), Path.GetFullPath(path), true);
                }
                catch (Exception backupEx)
                {
                    await Dialogs.Info(this, "Backup could not be opened", backupEx.Message);
                }
            }
            else
            {
                await Dialogs.Info(this, "Project could not be opened", ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns true only when the file was written; a cancelled picker or a failed save returns
    /// false, and a failed save also shows an error dialog. Pending text boxes are flushed first so
    /// values typed but not yet applied are saved too.
    /// </summary>
    private async Task<bool> SaveAsync(bool saveAs = false)
    {
        ApplyPendingTextBoxes();
        string? path = _projectPath;
        if (saveAs || path == null)
        {
            // Example: a first clip from "holiday.mp4" suggests "holiday.lcproj"; with no clips
            // the name is "My video.lcproj". The start folder follows the same rule, falling back
            // to the last used folder.
            string suggested = _project.Clips.FirstOrDefault() is { } c
                ? Path.GetFileNameWithoutExtension(c.SourcePath) + ".lcproj"
                : "My video.lcproj";
            IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save project",
                SuggestedFileName = suggested,
                DefaultExtension = "lcproj",
                SuggestedStartLocation = await FolderOrNull(
                    _project.Clips.FirstOrDefault() is { } first ? Path.GetDirectoryName(first.SourcePath) : _settings.LastFolder),
                FileTypeChoices = [new FilePickerFileType("LightCut project") { Patterns = ["*.lcproj"] }]
            });
            // A chosen file with no local path is treated like a cancelled picker.
            path = file?.TryGetLocalPath();
            if (path == null)
            {
                return false;
            }
        }

        try
        {
            // The path is stored and the dirty flag cleared only after Save returns, so an
            // exception leaves both unchanged and the project still counts as unsaved.
            _project.Save(path);
            _projectPath = Path.GetFullPath(path);
            _dirty = false;
            AppSettings.AddRecent(_settings.RecentProjects, _projectPath);
            _settings.Save();
            // The autosave is written from the state that was just saved, under the new path.
            Autosave.Write(_project, _projectPath);
            UpdateTitle();
            StatusText.Text = $"Project saved: {_projectPath}";
            Log.Info($"Project saved: {_projectPath}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"Could not save {path}: {ex}");
            await Dialogs.Info(this, "Could not save", $"The project could not be saved:\n{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Files that no longer exist are hidden from the menu but left in the settings list. Each
    /// item's handler captures its own path, so clicking opens exactly the shown entry.
    /// </summary>
    private void ShowRecent()
    {
        var menu = new MenuFlyout();
        var paths = _settings.RecentProjects.Where(File.Exists).ToList();
        if (paths.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(no recent projects)", IsEnabled = false });
        }

        foreach (string p in paths)
        {
            var item = new MenuItem { Header = p };
            item.Click += async (_, _) => await OpenProjectAsync(p);
            menu.Items.Add(item);
        }

        menu.ShowAt(RecentButton);
    }

    private void ApplyPendingTextBoxes()
    {
        // Focus swaps (clicking the Export button) can skip LostFocus in the
        // desktop package, so the boxes are flushed explicitly wherever the
        // values are read for real work.
        ApplyInOutBoxes();
        ApplyTextTimes();
        ApplyBlurTimes();
        // An empty font box yields an empty string, not null, as the font file.
        if (SelText is { } t)
        {
            string f = TextFontBox.Text?.Trim() ?? "";
            if (f != t.FontFile)
            {
                t.FontFile = f;
            }
        }
    }

    /// <summary>
    /// Skips the rebuild when the rows already wrap the same clips in the same order, unless force
    /// is set. A rebuild makes new wrappers, refreshes them, gives the grid a new collection and
    /// reselects the current clip while _loading is set, then marks the summary for recalculation.
    /// </summary>
    private void SyncRows(bool force = false)
    {
        List<Clip> structure = _project.Clips;
        if (!force && _rows.Count == structure.Count && _rows.Select(r => r.Clip).SequenceEqual(structure))
        {
            return;
        }

        // One wrapper per clip, in order.
        _rows.Clear();
        _rows.AddRange(structure.Select(c => new ClipRow(c)));
        RefreshRows();
        bool wasLoading = _loading;
        _loading = true;
        _view = new System.Collections.ObjectModel.ObservableCollection<ClipRow>(_rows);
        ClipGrid.ItemsSource = _view;
        if (_sel >= 0 && _sel < _rows.Count)
        {
            ClipGrid.SelectedItem = _rows[_sel];
        }

        _loading = wasLoading;
        _summaryDirty = true;
    }

    /// <summary>
    /// Missing-file checks are cached per source path and the cache is thrown away when it is older
    /// than 5 seconds, so a file deleted or restored shows up at the first refresh after that. Each
    /// row gets its index, whether it is the last row, the project, the current render job (null
    /// without a renderer) and the missing flag.
    /// </summary>
    private void RefreshRows()
    {
        RenderJob? job = _renderer?.Job;
        if (DateTime.Now - _missingChecked > TimeSpan.FromSeconds(5))
        {
            _missingChecked = DateTime.Now; // refreshed at most every 5 s
            _missing.Clear();
        }

        for (int i = 0; i < _rows.Count; i++)
        {
            Clip c = _rows[i].Clip;
            if (!_missing.TryGetValue(c.SourcePath, out bool lost))
            {
                _missing[c.SourcePath] = lost = !File.Exists(c.SourcePath);
            }

            _rows[i].Refresh(i, i == _rows.Count - 1,
                _project, job, lost);
        }
    }

    /// <summary>
    /// An index outside the clip list gives no selection (-1). With keepPosition the current
    /// position is kept, clamped to the new clip; otherwise the position jumps to the clip's start.
    /// Example: position 12 s with an 8 s clip calls SetPosition(8), which clamps further to 7.999.
    /// </summary>
    private void SelectClip(int index, bool keepPosition = false)
    {
        _sel = index >= 0 && index < _project.Clips.Count ? index : -1;
        bool wasLoading = _loading;
        _loading = true;
        ClipGrid.SelectedItem = _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;
        if (ClipGrid.SelectedItem is { } selected)
        {
            ClipGrid.ScrollIntoView(selected, null);
        }

        _loading = wasLoading;
        // A drawing mode does not survive a clip change: left on, the next
        // drag on the preview would silently edit the new clip's crop or
        // blur.
        CropDrawToggle.IsChecked = false;
        BlurDrawToggle.IsChecked = false;
        _textIndex = 0;
        _blurIndex = 0;
        ReloadClipUi();
        Clip? clip = Sel;
        _loading = true;
        // The maximum is at least 0.01, so a zero-length clip still gives the scrubber a range;
        // with no clip it is 1.
        Scrubber.Maximum = Math.Max(0.01, clip?.SourceDuration ?? 1);
        _loading = wasLoading;
        if (clip == null)
        {
            ClearFrame();
            // The empty placeholder appears only when the project has no clips, not when clips
            // exist but none is selected.
            PreviewEmpty.IsVisible = _project.Clips.Count == 0;
            Filmstrip.ItemsSource = null;
            _filmFor = null;
            PositionBox.Text = "";
        }
        else
        {
            PreviewEmpty.IsVisible = false;
            SetPosition(keepPosition ? Math.Clamp(_pos, 0, clip.SourceDuration) : clip.In);
            LoadFilmstripAsync(clip);
        }

        DrawRange();
        DrawResultBar();
        UpdateEnabledStates();
    }

    // ---------------------------------------------------- Timeline editing

    private void MoveClip(int delta)
    {
        if (Sel == null || Exporting)
        {
            return;
        }

        // Timeline.Move returns the index the clip ends up at; getting the same index back, as
        // when moving the first clip earlier, means nothing changed, so nothing is marked dirty.
        int to = Timeline.Move(_project, _sel, _sel + delta);
        if (to == _sel)
        {
            return;
        }

        // The selection index is updated before SyncRows, which reselects _sel in the rebuilt
        // grid.
        _sel = to;
        SyncRows();
        SelectClip(to, true);
        MarkDirty();
        StatusText.Text = $"Clip moved to place {to + 1} of {_project.Clips.Count}.";
    }

    private void DuplicateClip()
    {
        if (Sel == null || Exporting)
        {
            return;
        }

        // The returned index is the duplicate's place, and the duplicate becomes selected.
        int at = Timeline.Duplicate(_project, _sel);
        SyncRows();
        SelectClip(at);
        MarkDirty();
        StatusText.Text =
            "Clip duplicated — set its start and end to use another part of the same video.";
    }

    private void RemoveClip()
    {
        Clip? clip = Sel;
        if (clip == null || Exporting)
        {
            return;
        }

        // The one-based number and the clip itself are kept before removal, because the message is
        // built after the clip has left the list and _sel has changed.
        int shown = _sel + 1;
        int next = Timeline.Remove(_project, _sel);
        SyncRows();
        SelectClip(next);
        MarkDirty();
        StatusText.Text = $"Clip {shown} ({TimeText.Format(clip.In)}–{TimeText.Format(clip.Out)}) removed: " +
                          "it is not in the result any more. Ctrl+Z brings it back; " +
                          "the video file itself is not touched.";
    }

    private void Split()
    {
        if (Sel == null || Exporting)
        {
            return;
        }

        // Fails with a hint instead of splitting when Timeline.CanSplit rejects the current
        // position.
        if (!Timeline.CanSplit(_project, _sel, _pos))
        {
            StatusText.Text = "Move the position inside the clip (between its start and end) to split it.";
            return;
        }

        // The split time is captured first because SelectClip with keepPosition may change _pos
        // through clamping.
        double at = _pos;
        int next = Timeline.Split(_project, _sel, at);
        SyncRows();
        SelectClip(next, true);
        MarkDirty();
        StatusText.Text = $"Split at {TimeText.Format(at)} into clips {next} and {next + 1}. " +
                          "Select a part you don't want (click it below) and press Delete.";
    }

    // ------------------------------------------------- Result bar and scrubber

    private void DrawResultBar()
    {
        // Draws one segment per clip, sized by its output duration, with 2-pixel gaps, and records
        // each segment's horizontal span and clip index in _resultHits. Nothing is drawn without
        // clips, without a laid-out canvas, or when the total output duration is zero.
        ResultCanvas.Children.Clear();
        _resultHits.Clear();
        double w = ResultCanvas.Bounds.Width;
        double h = ResultCanvas.Bounds.Height;
        List<Clip> clips = _project.Clips;
        if (clips.Count == 0 || w <= 0 || h <= 0)
        {
            return;
        }

        double total = clips.Sum(c => c.OutputDuration);
        if (total <= 0)
        {
            return;
        }

        List<string> sources = clips.Select(c => c.SourcePath).Distinct().ToList();
        double[] starts = Timeline.Starts(_project);
        // Example: width 402 and three clips of 10, 20 and 10 s give usable 398 and widths 99.5,
        // 199 and 99.5, starting at x 0, 101.5 and 302.5. The 4-pixel minimum keeps very short
        // clips visible, which can make the bar slightly wider than the canvas.
        double usable = Math.Max(1, w - 2 * (clips.Count - 1));
        double x = 0;
        for (int i = 0; i < clips.Count; i++)
        {
            Clip c = clips[i];
            double segW = Math.Max(4, usable * c.OutputDuration / total);
            bool sel = i == _sel;
            // Colours go by distinct source file, in order of first appearance, and cycle through
            // SourceColors when there are more files than colours.
            Color col = SourceColors[sources.IndexOf(c.SourcePath) % SourceColors.Length];
            var seg = new Border
            {
                Width = segW,
                Height = h,
                Background = new SolidColorBrush(col, sel ? 1.0 : 0.5),
                BorderBrush = sel ? Brushes.White : null,
                BorderThickness = new Thickness(sel ? 2 : 0),
                CornerRadius = new CornerRadius(3)
            };
            // Segments wider than 18 pixels show the clip number; wider than 150 they also show
            // the used range.
            if (segW > 18)
            {
                seg.Child = new TextBlock
                {
                    Text = segW > 150 ? $"{i + 1}  {TimeText.Format(c.In)} – {TimeText.Format(c.Out)}" : $"{i + 1}",
                    FontSize = 11,
                    FontWeight = sel ? FontWeight.Bold : FontWeight.Normal,
                    Foreground = Brushes.White,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Thickness(5, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
            }

            ToolTip.SetTip(seg, $"Clip {i + 1}: {c.FileName}\n" +
                                $"Uses {TimeText.Format(c.In)} – {TimeText.Format(c.Out)} of the video" +
                                $"\nIn the result from {TimeText.Format(starts[i])}, {Format.Duration(TimeSpan.FromSeconds(c.OutputDuration))} long");
            Canvas.SetLeft(seg, x);
            ResultCanvas.Children.Add(seg);
            _resultHits.Add((x, x + segW, i));
            x += segW + 2;
        }
    }

    private double FrameStep()
    {
        // Uses the selected clip's frame rate, or 25 when it is unknown or zero; Math.Max(1, fps)
        // keeps the step at most one second. Example: 25 fps gives 0.04 s.
        double fps = Sel?.SourceFps is > 0 ? Sel.SourceFps : 25;
        return 1.0 / Math.Max(1, fps);
    }

    private static double ClipTime(Clip c, double sourcePos) => Timeline.ClipTime(c, sourcePos);

    private void Step(double seconds)
    {
        if (Sel == null)
        {
            return;
        }

        SetPosition(_pos + seconds);
    }

    private void SetPosition(double seconds, bool fromScrubber = false)
    {
        Clip? clip = Sel;
        if (clip == null)
        {
            return;
        }

        // The position is kept 1 ms before the end of the source; a zero-length source gives 0.
        _pos = Math.Clamp(seconds, 0, Math.Max(0, clip.SourceDuration - 0.001));
        // When the scrubber itself reported the change its value is not written back.
        if (!fromScrubber)
        {
            bool wasLoading = _loading;
            _loading = true;
            Scrubber.Value = _pos;
            _loading = wasLoading;
        }

        PositionBox.Text = TimeText.Format(_pos);
        RequestPreview();
    }

    private void SetIn()
    {
        Clip? clip = Sel;
        if (clip == null)
        {
            return;
        }

        // Timeline.SetIn returns null on success, or a message explaining why the start was
        // refused, which is shown instead.
        string? problem = Timeline.SetIn(clip, _pos);
        if (problem != null)
        {
            StatusText.Text = problem;
            return;
        }

        ReloadClipUi();
        ClipChanged(true);
        DrawRange();
        StatusText.Text = $"Start set to {TimeText.Format(clip.In)}: the part before it is left out.";
    }

    private void SetOut()
    {
        Clip? clip = Sel;
        if (clip == null)
        {
            return;
        }

        // Same contract as SetIn: null means the end was set.
        string? problem = Timeline.SetOut(clip, _pos);
        if (problem != null)
        {
            StatusText.Text = problem;
            return;
        }

        ReloadClipUi();
        ClipChanged(true);
        DrawRange();
        StatusText.Text = $"End set to {TimeText.Format(clip.Out)}: the part after it is left out.";
    }

    private void DrawRange()
    {
        RangeCanvas.Children.Clear();
        Clip? clip = Sel;
        double w = RangeCanvas.Bounds.Width;
        if (clip == null || w <= 0 || clip.SourceDuration <= 0)
        {
            return;
        }

        // A visible track with the kept part drawn over it, so the whole
        // source video is always recognisable as one unit.
        var track = new Avalonia.Controls.Shapes.Rectangle { Width = w, Height = 6, Fill = Palette.RangeBack, RadiusX = 3, RadiusY = 3 };
        RangeCanvas.Children.Add(track);
        // Example: width 300, a 60 s source, start 15 and end 45 give x1 75, x2 225 and a
        // 150-pixel bar; the bar is at least 2 pixels wide even when start and end are almost
        // equal.
        double x1 = w * clip.In / clip.SourceDuration;
        double x2 = w * clip.Out / clip.SourceDuration;
        var range = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = Math.Max(2, x2 - x1),
            Height = 6,
            Fill = Palette.Range,
            RadiusX = 3,
            RadiusY = 3
        };
        Canvas.SetLeft(range, x1);
        RangeCanvas.Children.Add(range);
    }

    // ------------------------------------------------------------- Preview

    private void RequestPreview()
    {
        // Only records that a frame is wanted and when; rendering happens in RenderPreviewAsync,
        // which clears the flag.
        _previewDirty = true;
        _previewRequested = DateTime.Now;
    }

    /// <summary>The clip's source frame, without crop and size (or outside the range).</summary>
    private bool ShowOriginal(Clip c) =>
        ViewOriginalRadio.IsChecked == true || CropDrawToggle.IsChecked == true ||
        BlurDrawToggle.IsChecked == true || _pos < c.In - 0.0005 || _pos > c.Out + 0.0005;

    /// <summary>
    /// Each call cancels the previous render and takes a new version number; after the await, a
    /// result or error belonging to an older version is dropped, so only the newest request updates
    /// the picture. Cancellation is ignored silently.
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        _previewDirty = false;
        if (_preview == null || Sel is not { } clip)
        {
            return;
        }

        _previewCts?.Cancel();
        var cts = _previewCts = new CancellationTokenSource();
        int version = ++_previewVersion;
        bool original = ShowOriginal(clip);
        Avalonia.Rect bounds = PreviewBorder.Bounds;
        double scaling = RenderScaling;
        // Requested size follows the preview's pixel size, limited to 320–1920 by 180–1080.
        // Example: 800 pixels wide at scaling 1.5 asks for 1200; 100 wide asks for 320.
        int maxW = Math.Clamp((int)(bounds.Width * scaling), 320, 1920);
        int maxH = Math.Clamp((int)(bounds.Height * scaling), 180, 1080);
        Project project = _project.Clone(); // the background thread never touches the live project
        // Index and position are captured here so later changes to the selection cannot alter what
        // this render is for.
        int index = _sel;
        double pos = _pos;
        try
        {
            if (!File.Exists(clip.SourcePath))
            {
                ShowNote("The source file is missing.");
                return;
            }

            byte[]? jpeg = original
                ? await Task.Run(() => _preview.OriginalFrameAsync(project.Clips[index], pos, maxW, maxH, cts.Token), cts.Token)
                : await Task.Run(() => _preview.ResultFrameAsync(
                    project, index, ClipTime(project.Clips[index], pos), maxW, maxH, cts.Token), cts.Token);
            if (version != _previewVersion)
            {
                return;
            }

            if (jpeg == null)
            {
                ShowNote("No picture at this position (end of the video?)");
                return;
            }

            using var ms = new MemoryStream(jpeg);
            // The new bitmap is installed before the old one is disposed, so the image never
            // refers to a disposed bitmap.
            var bmp = new Bitmap(ms);
            Bitmap? old = _frame;
            _frame = bmp;
            _frameIsOriginal = original;
            PreviewImage.Source = bmp;
            old?.Dispose();
            if (original)
            {
                ShowNote(ViewOriginalRadio.IsChecked == true ? "Original" :
                    CropDrawToggle.IsChecked == true ? "Original — drag to set the crop area" :
                    BlurDrawToggle.IsChecked == true ? "Original — drag over the area to blur" : "Outside the clip (original shown)");
            }
            else
            {
                ShowNote("");
            }

            // The overlay is redrawn after each new frame because its placement depends on the
            // frame's size.
            DrawOverlay();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (version != _previewVersion)
            {
                return;
            }

            Log.Warn("Preview failed: " + ex.Message);
            ShowNote("Preview failed: " + ex.Message);
        }
    }

    private void ShowNote(string text)
    {
        PreviewNote.Text = text;
        // An empty text hides the note's border as well.
        PreviewNoteBorder.IsVisible = text.Length > 0;
    }

    private void ClearFrame()
    {
        PreviewImage.Source = null;
        _frame?.Dispose();
        _frame = null;
        OverlayCanvas.Children.Clear();
        ShowNote("");
    }

    /// <summary>Where the picture is on screen (it has black margins), as (X, Y, W, H).</summary>
    private (double X, double Y, double W, double H)? FrameRect()
    {
        if (_frame == null)
        {
            return null;
        }

        Size s = OverlayCanvas.Bounds.Size;
        double iw = _frame.Size.Width;
        double ih = _frame.Size.Height;
        if (s.Width <= 0 || s.Height <= 0 || iw <= 0 || ih <= 0)
        {
            return null;
        }

        // Fits the picture inside the canvas keeping its shape and centres it. Example: canvas
        // 800×600 and image 1600×900 give scale 0.5, a picture of 800×450 and offsets (0, 75).
        double scale = Math.Min(s.Width / iw, s.Height / ih);
        double w = iw * scale;
        double h = ih * scale;
        return ((s.Width - w) / 2, (s.Height - h) / 2, w, h);
    }

    private void DrawOverlay()
    {
        OverlayCanvas.Children.Clear();
        _lastOverlaySize = OverlayCanvas.Bounds.Size;
        Clip? clip = Sel;
        // Crop and blur outlines are in source display pixels, so they are drawn only over an
        // original frame, whose placement matches that coordinate space.
        if (clip == null || !_frameIsOriginal || FrameRect() is not (var fx, var fy, var fw, var fh) || clip.DisplayWidth <= 0)
        {
            return;
        }

        // Example: a picture 800 pixels wide for a 1920-pixel display width gives a scale of about
        // 0.4167.
        double s = fw / clip.DisplayWidth;
        var map = new FrameMap(s, (fx, fy));
        Rect? crop = clip.Crop;
        if (crop != null && !crop.IsEmpty)
        {
            // Darken everything outside the crop, in four strips around it.
            double x = fx + crop.X * s;
            double y = fy + crop.Y * s;
            double w = crop.W * s;
            double h = crop.H * s;
            // Top and bottom strips span the full width; the side strips span only the crop's
            // height, so no area is darkened twice.
            Shade(fx, fy, fw, y - fy, map);
            Shade(fx, y + h, fw, fy + fh - y - h, map);
            Shade(fx, y, x - fx, h, map);
            Shade(x + w, y, fx + fw - x - w, h, map);
            Stroke(crop, Palette.Crop, CropDrawToggle.IsChecked == true ? 2 : 1, null, map);
        }

        for (int i = 0; i < clip.Blurs.Count; i++)
        {
            // Only the selected blur is emphasised, and only while blur drawing is on.
            Stroke(clip.Blurs[i].Area, Palette.Blur, i == _blurIndex && BlurDrawToggle.IsChecked == true ? 2.5 : 1, null, map);
        }
    }

    /// <summary>The source position (source pixels) under a screen point, clamped to the frame.</summary>
    private (int X, int Y)? ToSource(Point p)
    {
        Clip? clip = Sel;
        if (clip == null || FrameRect() is not (var fx, var fy, var fw, var fh))
        {
            return null;
        }

        // Inverts the mapping used by DrawOverlay. Example: picture at (0, 75), scale 0.4167,
        // point (400, 300) gives source (960, 540); points beyond the picture are clamped to its
        // edges.
        double s = fw / clip.DisplayWidth;
        return (Math.Clamp((int)Math.Round((p.X - fx) / s), 0, clip.DisplayWidth),
                Math.Clamp((int)Math.Round((p.Y - fy) / s), 0, clip.DisplayHeight));
    }

    // ------------------------------------------------------- Drawing on the preview

    private void OnOverlayPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // A drag starts only on an original frame, with crop or blur drawing switched on, and with
        // the left button. Capturing the pointer keeps later move and release events on the canvas
        // even when the pointer leaves it.
        if (!_frameIsOriginal || (CropDrawToggle.IsChecked != true && BlurDrawToggle.IsChecked != true) ||
            !e.GetCurrentPoint(OverlayCanvas).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragStart = e.GetPosition(OverlayCanvas);
        e.Pointer.Capture(OverlayCanvas);
        e.Handled = true;
    }

}
