/*
 * Lets the user draw a crop or blur rectangle on the preview, shows a strip of thumbnails for the
 * selected clip, turns dropped or picked files and folders into new clips, and sets up ffmpeg and
 * the hardware encoder checks. A drag is tracked in _dragStart: OnOverlayMoved reads it on every
 * move and OnOverlayReleased clears it before refreshing the clip UI. Videos can only be added
 * once InitFFmpegAsync has set _ff and while no export runs, and new clips go in after the
 * selected one. Hardware tests are keyed by _hwFor, so a slow test whose settings have since
 * changed does not overwrite the status shown for newer settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using LightCut.Core;

namespace LightCut.Views;

// Drawing on the preview (crop / blur area) → filmstrip → drag and drop and adding videos → ffmpeg and hardware encoders

public partial class MainWindow
{
    // ---------- The editing overlay on the preview (crop / blur area) -------

    /// <summary>Finger/mouse moved over the image → draw the crop (or blur area).</summary>
    private void OnOverlayMoved(object sender, PointerEventArgs e)
    {
        // Only acts while a drag is in progress and a clip is selected; otherwise the move is
        // ignored.
        if (_dragStart is not { } start || Sel is not { } clip)
            return;

        // Both corners are mapped to source-pixel coordinates, and the move is ignored if either
        // mapping returns null.
        var a = ToSource(start);
        var b = ToSource(e.GetPosition(OverlayCanvas));
        if (a is null || b is null)
            return;

        // Taking the min and the absolute difference lets the user drag in any direction, e.g.
        // start (300,200) and pointer (100,50) give x=100, y=50, w=200, h=150.
        int x = Math.Min(a.Value.X, b.Value.X);
        int y = Math.Min(a.Value.Y, b.Value.Y);
        int w = Math.Abs(b.Value.X - a.Value.X);
        int h = Math.Abs(b.Value.Y - a.Value.Y);

        if (CropDrawToggle.IsChecked == true)
        {
            // Keep the chosen aspect ratio: the rectangle follows the pointer but must not be stretched
            if (CropAspect() is { } aspect && w > 0 && h > 0)
            {
                // The short side grows to match the ratio, e.g. 16:9 (≈1.778) with w=200, h=150:
                // 200/150 ≈ 1.333 is below the ratio, so w = round(150 × 1.778) = 267.
                if (w / (double)h > aspect) h = (int)Math.Round(w / aspect);
                else                        w = (int)Math.Round(h * aspect);
                // The rectangle stays anchored at the drag start and extends back from it when the
                // pointer is left of or above the start.
                x = b.Value.X < a.Value.X ? a.Value.X - w : a.Value.X;
                y = b.Value.Y < a.Value.Y ? a.Value.Y - h : a.Value.Y;

                // If that doesn't fit where it ends, make it smaller (keeping the ratio)
                if (x < 0 || y < 0 || x + w > clip.DisplayWidth || y + h > clip.DisplayHeight)
                {
                    // The shrink factor is the room left from the start point in the drag
                    // direction divided by the size, capped at 1, e.g. start x=1800 on a 1920-wide
                    // clip with w=267 gives 120/267 ≈ 0.45. Both sides are scaled by that same
                    // factor, so the ratio holds up to integer truncation.
                    double shrink = Math.Min(1.0,
                        Math.Min((b.Value.X < a.Value.X ? a.Value.X : clip.DisplayWidth  - a.Value.X)             / (double)Math.Max(1, w),
                                 (b.Value.Y < a.Value.Y ? a.Value.Y : clip.DisplayHeight - a.Value.Y) / (double)Math.Max(1, h)));
                    w = (int)(w * shrink);
                    h = (int)(h * shrink);
                    x = b.Value.X < a.Value.X ? a.Value.X - w : a.Value.X;
                    y = b.Value.Y < a.Value.Y ? a.Value.Y - h : a.Value.Y;
                }
            }
            // Crops smaller than 8 px on either side are not applied, so a click or tiny drag
            // leaves the previous crop as it was.
            if (w >= 8 && h >= 8)
                clip.Crop = new LightCut.Core.Rect(x, y, w, h).Normalized(clip.DisplayWidth, clip.DisplayHeight);
        }
        else if (SelBlur is { } blur && w >= 4 && h >= 4)
        {
            // A blur area needs only 4 px per side and is set only when a blur is selected.
            blur.Area = new LightCut.Core.Rect(x, y, w, h).Normalized(clip.DisplayWidth, clip.DisplayHeight);
        }

        // The overlay is redrawn on every move so the rectangle follows the pointer.
        DrawOverlay();
        e.Handled = true;
    }

    /// <summary>Finger/mouse released the crop → check it and show the result on the preview.</summary>
    private void OnOverlayReleased(object sender, PointerReleasedEventArgs e)
    {
        // Releases that do not end a drag are left for other handlers.
        if (_dragStart is null)
            return;
        // Clearing the start point stops further moves from changing the rectangle, and the
        // pointer capture is released.
        _dragStart = null;
        e.Pointer.Capture(null);

        // The clip UI is reloaded only once the drag ends, not on every move.
        ReloadClipUi();
        ClipChanged(false);
        e.Handled = true;
    }

    /// <summary>The width/height ratio chosen for the crop. null = free.</summary>
    private double? CropAspect()
    {
        if (Sel is null)
            return null;
        // Index 1 follows the project's output frame, e.g. 1920×1080 gives ≈ 1.778; index 0 or any
        // unlisted index means a free ratio.
        var frame = OutputFrame.For(_project);
        return CropAspectBox.SelectedIndex switch
        {
            1 => (double)frame.Width / frame.Height,   // the video's own ratio
            2 => 16 / 9.0,
            3 => 9 / 16.0,
            4 => 4 / 3.0,
            5 => 1.0,
            6 => 21 / 9.0,
            _ => null                                  // free
        };
    }

    // ---------- The filmstrip under the timeline (thumbnails along the clip) -

    private async Task LoadFilmstripAsync(Clip c)
    {
        // The key joins the source path and the clip id, so reselecting the same clip does not
        // reload its strip.
        if (_preview is null || _filmFor == c.SourcePath + c.Id)
            return;
        _filmFor = c.SourcePath + c.Id;
        // Cancelling the previous token stops an older load that is still fetching thumbnails.
        _filmCts?.Cancel();
        var cts = _filmCts = new CancellationTokenSource();

        var images = new List<Image>();
        const int shown = 12;
        // Empty images are shown at once and filled in later; clicking one jumps to the time it
        // shows.
        for (int f = 0; f < shown; f++)
        {
            // Each thumbnail is taken at the middle of one of 12 equal slices, e.g. a 60 s clip
            // gives 2.5 s, 7.5 s … 57.5 s.
            double t = (f + 0.5) * c.SourceDuration / shown;
            var img = new Image { Stretch = Stretch.UniformToFill, Height = 46, Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(img, TimeText.Format(t));
            img.PointerPressed += (_, _) => SetPosition(t, fromScrubber: false);
            images.Add(img);
        }
        Filmstrip.ItemsSource = images;

        try
        {
            for (int f = 0; f < shown; f++)
            {
                double t = (f + 0.5) * c.SourceDuration / shown;
                // Thumbnails are fetched one after another on the thread pool; after each await
                // the token is checked so a cancelled load stops writing.
                byte[]? png = await Task.Run(() => _preview.ThumbnailAsync(c, t, 46, cts.Token), cts.Token);
                if (cts.IsCancellationRequested)
                    return;
                // When no image comes back, that slot stays empty.
                if (png is not null)
                {
                    using var ms = new MemoryStream(png);
                    images[f].Source = new Bitmap(ms);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Warn("Thumbnails failed: " + ex.Message); }
    }

    // ---------- Drag and drop --------------------------------

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when the drag carries files; the drop zone is highlighted in either
        // case.
        e.DragEffects = e.DataTransfer.Formats.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        DropZone.Classes.Set("dragover", true);
    }

    /// <summary>
    /// As an async void event handler, any exception is caught and shown here because no caller
    /// could observe it.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            DropZone.Classes.Set("dragover", false);
            // Items without a local file path are dropped.
            var paths = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
                .Select(f => f.TryGetLocalPath())
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p!)
                .ToList();
            if (paths.Count == 0)
                return;

            e.Handled = true;
            await OpenPathsAsync(paths);
        }
        catch (Exception ex)
        {
            ShowUnexpectedError(ex);
        }
    }

    private async Task OpenPathsAsync(List<string> paths)
    {
        // A project file (.lcproj) replaces everything — it is the whole work, not another video to combine
        if (paths.FirstOrDefault(p => p.EndsWith(".lcproj", StringComparison.OrdinalIgnoreCase) && File.Exists(p)) is { } projectFile)
        {
            if (!Exporting)
                await OpenProjectAsync(projectFile);
            return;
        }

        var files = new List<string>();
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                try
                {
                    // Only the top level of a folder is searched, keeping files with a known video
                    // extension, sorted by name without regard to case; a folder that cannot be
                    // read is logged and skipped.
                    files.AddRange(Directory.EnumerateFiles(p).Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    Log.Warn("Cannot read folder " + p + ": " + ex.Message);
                }
            }
            else if (File.Exists(p))
            {
                // Plain files are kept whatever their extension; probing decides later whether
                // they can be used.
                files.Add(p);
            }
        }
        await AddVideosAsync(files);
    }

    private async Task AddVideosDialogAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add videos",
            AllowMultiple = true,
            SuggestedStartLocation = await FolderOrNull(_settings.LastFolder),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Videos")
                {
                    Patterns = VideoExtensions.Select(x => "*" + x).ToList()
                },
                FilePickerFileTypes.All
            }
        });
        // Picked files without a local path are skipped.
        var paths = files.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Select(p => p!).ToList();
        if (paths.Count > 0)
            await AddVideosAsync(paths);
    }

    /// <summary>Adds the videos to the project (in the order given), reads their data and makes sure the rest can hold them.</summary>
    private async Task AddVideosAsync(List<string> files)
    {
        if (_ff == null)
        {
            StatusText.Text = "ffmpeg is needed first (see the message at the top).";
            return;
        }
        if (Exporting)
        {
            StatusText.Text = "Wait until the export has finished (or stop it) before adding videos.";
            return;
        }
        if (files.Count == 0)
            return;

        var problems = new List<string>();
        int added = 0;
        // New clips go after the selection, or at the end if none is selected; insertAt++ keeps
        // the given order, e.g. with clip 1 selected, three files land at 2, 3 and 4.
        int insertAt = _sel >= 0 ? _sel + 1 : _project.Clips.Count;

        OverallProgress.IsVisible = true;
        for (int i = 0; i < files.Count; i++)
        {
            string path = files[i];
            StatusText.Text = $"Reading {Path.GetFileName(path)} ({i + 1} of {files.Count})…";
            OverallProgress.Value = (double)i / files.Count;
            try
            {
                MediaInfo info = await MediaInfo.ProbeAsync(_ff, Path.GetFullPath(path));
                // The checks run in order, so a file with neither video nor audio gets the first
                // message, not the audio-only one.
                if (info.Video == null && !info.Audio.Any())
                    throw new InvalidDataException("no video or audio in this file");
                if (info.Video == null)
                    throw new InvalidDataException("this is an audio file — use it as background music (Export → Music)");
                if (info.Duration <= 0)
                    throw new InvalidDataException("the length of the video cannot be read (damaged file?)");

                var clip = LightCut.Core.Clip.FromMedia(info);
                _project.Clips.Insert(insertAt++, clip);
                added++;
                Log.Info($"Added {path}: {info.Summary}, {Format.Duration(TimeSpan.FromSeconds(info.Duration))}");
            }
            catch (Exception ex)
            {
                // One failing file does not stop the others; all problems are shown together in
                // one dialog at the end.
                problems.Add(Path.GetFileName(path) + ": " + ex.Message);
                Log.Warn("Cannot add " + path + ": " + ex.Message);
            }
        }
        OverallProgress.IsVisible = false;

        if (added > 0)
        {
            // The folder comes from the first file in the list, even if that file failed to add.
            _settings.LastFolder = Path.GetDirectoryName(Path.GetFullPath(files[0])) ?? "";

            // Default export file if none chosen yet (next to the first video)
            if (string.IsNullOrWhiteSpace(Ex.OutputPath))
            {
                // The default name is based on the project's first clip, which is not always one
                // of the clips just added.
                var first = _project.Clips[0];
                Ex.OutputPath = UniqueOutput(Path.Join(Path.GetDirectoryName(first.SourcePath),
                    Path.GetFileNameWithoutExtension(first.SourcePath) + " (edited)" + Ex.Extension));
                LoadExportToUi();
            }

            SyncRows(false);
            // insertAt now points past the last added clip, so that clip gets selected.
            SelectClip(insertAt - 1, false);
            MarkDirty();

            StatusText.Text = _project.Clips.Count >= 2
                ? $"{added} video{(added == 1 ? "" : "s")} added. Result: {OutputFrame.For(_project)}."
                : $"{added} video{(added == 1 ? "" : "s")} added. Choose the part you want (I / O), then Export.";
        }

        if (problems.Count > 0)
            await Dialogs.Info(this, "Some files could not be added", string.Join("\n", problems));
    }

    /// <summary>
    /// Tries "name (2).ext" up to "name (999).ext"; if all of them exist, the original path is
    /// returned.
    /// </summary>
    private static string UniqueOutput(string path)
    {
        if (!File.Exists(path))
            return path;
        string dir = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int n = 2; n < 1000; n++)
        {
            string candidate = Path.Join(dir, $"{name} ({n}){ext}");
            if (!File.Exists(candidate))
                return candidate;
        }
        return path;
    }

    private async Task BrowseOutputAsync()
    {
        string current = Ex.OutputPath;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the result as",
            SuggestedFileName = string.IsNullOrWhiteSpace(current) ? "My video" + Ex.Extension : Path.GetFileName(current),
            SuggestedStartLocation = await FolderOrNull(string.IsNullOrWhiteSpace(current) ? _settings.LastFolder : Path.GetDirectoryName(current)),
            DefaultExtension = Ex.Extension.TrimStart('.'),
            FileTypeChoices = new[] { new FilePickerFileType(ExportSettings.FormatName(Ex.Format)) { Patterns = new[] { "*" + Ex.Extension } } }
        });
        // Cancelling the dialog gives null and leaves the box unchanged; only the text box is set
        // here.
        string? path = file?.TryGetLocalPath();
        if (path is not null)
            OutputPathBox.Text = path;
    }

    // ---------- Starting up and setting up tools (ffmpeg) ----------

    private async Task OnOpenedAsync()
    {
        try
        {
            // ffmpeg is set up before recovery and pending exports are offered; startup paths are
            // opened last, and only those that still exist.
            await InitFFmpegAsync();
            await OfferCrashRecoveryAsync();
            await OfferPendingExportsAsync(true);

            var paths = StartupPaths?.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            if (paths is { Count: > 0 })
                await OpenPathsAsync(paths);
        }
        catch (Exception ex)
        {
            ShowUnexpectedError(ex);
        }
    }

    private async Task InitFFmpegAsync()
    {
        // If nothing is found, the banner is shown and _ff is not set, so adding videos stays
        // blocked.
        var ff = FFmpeg.Locate(_settings.FFmpegPath);
        if (ff == null)
        {
            FFmpegBanner.IsVisible = true;
            FFmpegHelpText.Text = FFmpegInstaller.ManualInstructions;
            DownloadFFmpegButton.IsVisible = FFmpegInstaller.IsSupported;
            FFmpegText.Text = "ffmpeg not found";
            UpdateEnabledStates();
            return;
        }
        try
        {
            await ff.InitAsync();
        }
        catch (Exception ex)
        {
            // If ffmpeg cannot start, _ff and the preview keep their old values.
            FFmpegBanner.IsVisible = true;
            FFmpegHelpText.Text = ff.FFmpegPath + " could not be started: " + ex.Message;
            return;
        }

        _ff = ff;
        // The old preview is cleaned up before a new one is built for this ffmpeg.
        _preview?.Cleanup();
        _preview = new Preview(ff);
        FFmpegBanner.IsVisible = false;
        FFmpegText.Text = "ffmpeg " + ff.ShortVersion;
        ToolTip.SetTip(FFmpegText, ff.FFmpegPath + Environment.NewLine + ff.Version);
        Log.Info("ffmpeg: " + ff.FFmpegPath + " — " + ff.Version);

        // Only the first missing filter is named, xfade before drawtext.
        if (!ff.HasFilter("xfade") || !ff.HasFilter("drawtext"))
            StatusText.Text = "Note: this ffmpeg is old or limited (no " + (!ff.HasFilter("xfade") ? "xfade" : "drawtext") + " filter) — transitions or texts will not work. Use ffmpeg 5 or newer.";

        // Casting -1 gives a key that no real settings match, so the hardware test runs again for
        // the new ffmpeg.
        _hwFor = ((VideoCodec)(-1), (HwAccel)(-1));    // matches no settings, so the hardware is tested again
        await ResolveHardwareAsync();
        UpdateEnabledStates();
        RequestPreview();
    }

    private async Task DownloadFFmpegAsync()
    {
        DownloadFFmpegButton.IsEnabled = LocateFFmpegButton.IsEnabled = false;
        OverallProgress.IsVisible = true;
        // The Progress is created on the UI thread, so its reports can update the progress bar and
        // status text directly.
        var progress = new Progress<(double Fraction, string Message)>(p =>
        {
            OverallProgress.Value = p.Fraction;
            StatusText.Text = p.Message;
        });
        try
        {
            using var cts = new CancellationTokenSource();
            await FFmpegInstaller.InstallAsync(progress, cts.Token);
            _settings.FFmpegPath = "";    // use our own copy from now on
            FFmpegPathBox.Text = "";
            // After installing, ffmpeg is set up again with the empty path.
            await InitFFmpegAsync();
            StatusText.Text = "ffmpeg is installed. Drop videos onto the window to start.";
        }
        catch (Exception ex)
        {
            Log.Error("ffmpeg download failed: " + ex);
            await Dialogs.Info(this, "Download failed", "ffmpeg could not be downloaded:\n" + ex.Message + "\n\n" + FFmpegInstaller.ManualInstructions);
            StatusText.Text = "ffmpeg download failed.";
        }
        finally
        {
            // Both buttons are enabled again whether the install succeeded or failed.
            DownloadFFmpegButton.IsEnabled = LocateFFmpegButton.IsEnabled = true;
            OverallProgress.IsVisible = false;
        }
    }

    private async Task BrowseFFmpegAsync()
    {
        string? path = await PickFileAsync("Choose the ffmpeg program (ffprobe must be in the same folder)");
        if (path is null)
            return;
        // The choice is rejected unless Locate finds ffmpeg and ffprobe next to the picked file.
        if (FFmpeg.Locate(path) == null)
        {
            await Dialogs.Info(this, "ffmpeg not found", "No ffmpeg and ffprobe found in " + Path.GetDirectoryName(path) + ".\nBoth programs must be in the same folder.");
            return;
        }
        _settings.FFmpegPath = path;
        FFmpegPathBox.Text = path;
        await InitFFmpegAsync();
    }

    // ---------- Hardware acceleration ------------

    private async Task ResolveHardwareAsync()
    {
        if (_ff == null)
            return;
        // The key is stored before the await so the check after the test can tell whether the
        // settings changed in the meantime.
        var key = (Ex.VideoCodec, Ex.HwAccel);
        _hwFor = key;

        // With no hardware acceleration chosen, no test runs and the status is cleared.
        if (Ex.HwAccel == HwAccel.None)
        {
            HardwareStatus.Text = "";
            return;
        }
        HardwareStatus.Text = "Testing the hardware encoder…";

        HwAccel resolved;
        try
        {
            resolved = await _ff.ResolveHardwareAsync(Ex.HwAccel, Ex.VideoCodec);
        }
        catch (Exception ex)
        {
            Log.Warn("Hardware test failed: " + ex.Message);
            // A test that throws counts as no working hardware, so the CPU message is shown.
            resolved = HwAccel.None;
        }
        if (_hwFor != key)
            return;    // the settings changed while testing; the test now running will show the result
        HardwareStatus.Text = resolved == HwAccel.None
            ? "⚠ No working hardware encoder for this codec — the CPU is used."
            : "✓ " + FFmpeg.HwName(resolved) + " works on this computer.";
    }

    private async Task DetectHardwareAsync()
    {
        if (_ff == null)
            return;
        DetectHwButton.IsEnabled = false;
        StatusText.Text = "Testing hardware encoders…";
        try
        {
            var found = await _ff.DetectHardwareAsync();
            // Only H.264 and H.265 codecs are listed for each accelerator found.
            string text = found.Count == 0
                ? "No working hardware encoder was found. Exports use the CPU: slower, but reliable and the best quality per MB.\n\n" +
                  "On Intel N100/N150 mini PCs: on Windows install the latest Intel graphics driver; on Linux install the VA-API driver (intel-media-va-driver-non-free) and make sure your user can use /dev/dri."
                : "These hardware encoders work on this computer:\n\n" + string.Join("\n", found
                    .Select(x => "• " + FFmpeg.HwName(x.Accel) + ": " + string.Join(", ", x.Codecs
                        .Where(c => c is VideoCodec.H264 or VideoCodec.Hevc)
                        .Select(c => c == VideoCodec.H264 ? "H.264" : "H.265")))) +
                  "\n\nChoose one under Export → Encoder, or “Auto”.";
            await Dialogs.Info(this, "Hardware encoders", text);
            StatusText.Text = "";
        }
        finally
        {
            // The button is enabled again even if detection throws; that exception is passed on to
            // the caller.
            DetectHwButton.IsEnabled = true;
        }
    }
}
