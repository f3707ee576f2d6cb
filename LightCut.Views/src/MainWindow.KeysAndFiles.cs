/*
 * Handles the editor window's keyboard shortcuts, file and folder pickers, opening or revealing
 * files, the log menu and window shutdown. OnKeyDown runs file commands (save, export, open, new,
 * add videos) even while a text field has focus, and leaves every other key to the field. Outside
 * a text field it maps keys to playback steps, in and out points, cuts and clip selection. The
 * picker helpers return a local path or null, and FolderOrNull supplies their start folder. The
 * log menu and the export details dialog both read the last export job from _renderer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LightCut.Core;

namespace LightCut.Views
{
    public partial class MainWindow : Window
    {
        // ---- hotkeys --------------------------------------------------
        //
        //   Left / Right       one frame               Shift: 1 s , Ctrl: 10 s
        //   PageUp / PageDown  back / forward 60 s
        //   Home / End         to start/end of clip
        //   I                  set the clip's start    O  set the clip's end
        //   S                  cut at the playhead     Del / Backspace  remove the clip
        //   Up / Down          previous/next clip      Ctrl+Up/Down  move the clip
        //   Ctrl+Z / Ctrl+Shift+Z / Ctrl+Y  undo / redo    Ctrl+D duplicate the clip
        //   Ctrl+S / Ctrl+Shift+S save   Ctrl+E export   Ctrl+O open   Ctrl+N new   Ctrl+I add videos
        //
        // Hotkeys are ignored while a text box is being edited.
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            // The base handler runs first, so a child control that already handled the key stops
            // it here.
            base.OnKeyDown(e);
            if (e.Handled) return;

            // The method is async void, so an exception must be caught here. It would not reach
            // any caller.
            try
            {
                // Meta counts as Ctrl, so the Command key on macOS triggers the same shortcuts.
                bool cmd = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
                bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                // Focus on a TextBox, or anywhere inside a TextBox or NumericUpDown, counts as
                // editing.
                bool typing = e.Source is TextBox || (e.Source as Visual)?.FindAncestorOfType<TextBox>() != null
                           || (e.Source as Visual)?.FindAncestorOfType<NumericUpDown>() != null;

                // Ctrl+... work even in a text field
                if (cmd && e.Key == Key.S) { e.Handled = true; await SaveAsync(shift); return; }
                if (cmd && e.Key == Key.E) { e.Handled = true; await StartExportAsync(); return; }
                if (cmd && e.Key == Key.O) { e.Handled = true; await OpenProjectDialogAsync(); return; }
                if (cmd && e.Key == Key.N) { e.Handled = true; await NewProjectAsync(); return; }
                if (cmd && e.Key == Key.I) { e.Handled = true; await AddVideosDialogAsync(); return; }

                // While editing, plain keys return without Handled so arrows, Delete and letters
                // still reach the field.
                if (typing) return;

                // The first matching case wins, so the guarded cases must stay above the plain
                // ones for the same key. Ctrl+Shift+Left matches the cmd case and steps 10 s, not
                // 1 s.
                switch (e.Key)
                {
                    case Key.Z when cmd:
                        if (shift) Redo(); else Undo(); break;
                    case Key.Y when cmd:
                        Redo(); break;
                    case Key.D when cmd:
                        DuplicateClip(); break;

                    case Key.Left when cmd: Step(-10); break;
                    case Key.Right when cmd: Step(10); break;
                    case Key.Left when shift: Step(-1); break;
                    case Key.Right when shift: Step(1); break;
                    case Key.Left: Step(-FrameStep()); break;
                    case Key.Right: Step(FrameStep()); break;
                    case Key.PageUp: Step(-60); break;
                    case Key.PageDown: Step(60); break;

                    case Key.Home: if (Sel != null) SetPosition(Sel.In, false); break;
                    // Jumps to the clip's last frame, not to Out itself, and never before In. With
                    // In 2, Out 2.02 and a frame of 0.04, Max(2, 1.98) gives 2.
                    case Key.End: if (Sel != null) SetPosition(Math.Max(Sel.In, Sel.Out - FrameStep()), false); break;

                    case Key.I: SetIn(); break;
                    case Key.O: SetOut(); break;
                    case Key.S: Split(); break;
                    case Key.Delete:
                    case Key.Back: RemoveClip(); break;

                    case Key.Up when cmd: MoveClip(-1); break;
                    case Key.Down when cmd: MoveClip(1); break;
                    // Up on the first clip or Down on the last does nothing, but the key is still
                    // marked handled.
                    case Key.Up: if (_sel > 0) SelectClip(_sel - 1, false); break;
                    case Key.Down: if (_sel < _project.Clips.Count - 1) SelectClip(_sel + 1, false); break;
                    // Unlisted keys return without Handled, so they pass on to other handlers.
                    default: return;
                }
                e.Handled = true;
            }
            catch (Exception ex)
            {
                ShowUnexpectedError(ex);
            }
        }

        // ---- closing the app ------------------------------------------

        /// <summary>Stops the timer and background work, clears the autosave, cleans up the preview
        /// and stores the window placement in the settings.</summary>
        private void CleanupOnExit()
        {
            _forceClose = true;
            _timer.Stop();
            // Each token source may not exist yet, so a null one is skipped.
            _powerCts?.Cancel();
            _previewCts?.Cancel();
            _filmCts?.Cancel();
            _previewClipCts?.Cancel();
            Autosave.Clear();
            _preview?.Cleanup();

            // Width and height are saved only in the Normal state, so a maximized or minimized
            // size never replaces the restored size. Maximized is stored as its own flag.
            _settings.WindowMaximized = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal) { _settings.WindowWidth = Width; _settings.WindowHeight = Height; }
            _settings.Save();
        }

        // ---- shared helpers -------------------------------------------

        private async Task<string> PickFileAsync(string title, IReadOnlyList<FilePickerFileType>? types = null)
        {
            // Opens the picker in the last used folder. If that folder is missing, FolderOrNull
            // gives null and the picker uses its own default.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = types,
                SuggestedStartLocation = await FolderOrNull(_settings.LastFolder)
            });
            // Returns null if the user cancels, or if the picked item has no local path.
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        }

        private async Task<string> PickFolderAsync(string title, string current)
        {
            var dirs = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = title, AllowMultiple = false,
                SuggestedStartLocation = await FolderOrNull(current)
            });
            return dirs.Count > 0 ? dirs[0].TryGetLocalPath() : null;
        }

        /// <summary>
        /// Returns null for an empty or missing path and for any error. A bad remembered folder
        /// must never stop the picker from opening.
        /// </summary>
        private async Task<IStorageFolder> FolderOrNull(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    return await StorageProvider.TryGetFolderFromPathAsync(path);
            }
            catch { }
            return null;
        }

        private async Task OpenFileAsync(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            { StatusText.Text = "The file does not exist (yet)."; return; }
            // The launcher returns false when it cannot open the file, and the status bar says so.
            if (!await Launcher.LaunchFileInfoAsync(new FileInfo(path)))
                StatusText.Text = "No program found to open " + Path.GetFileName(path);
        }

        private void Reveal(string path)
        {
            if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path)))
            { StatusText.Text = "The file does not exist (yet)."; return; }

            try
            {
                // Explorer's /select switch opens the folder with the item highlighted. The path
                // is quoted so spaces in it survive.
                if (OperatingSystem.IsWindows())
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (OperatingSystem.IsMacOS())
                    Process.Start("open", new[] { "-R", path });
                else
                {
                    // Linux: take the file manager there
                    var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                    // xdg-open only opens a folder and cannot highlight an item, so a file is
                    // shown through its parent directory. The argument list is passed with
                    // UseShellExecute off, so no shell parses the path.
                    Process.Start(new ProcessStartInfo("xdg-open", new[] { dir }) { UseShellExecute = false });
                }
            }
            catch (Exception ex) { StatusText.Text = "Could not open the file manager: " + ex.Message; }
        }

        // ---- the log -----------------------------------------------------

        private void ShowLogMenu()
        {
            // The menu is rebuilt each time, so the enabled state of the export item reflects the
            // current _renderer.
            var menu = new MenuFlyout();
            var open = new MenuItem { Header = "Open today's log file" };
            open.Click += async (_, _) =>
            {
                if (File.Exists(Log.CurrentFile))
                    await Launcher.LaunchFileInfoAsync(new FileInfo(Log.CurrentFile));
                else
                    StatusText.Text = "No log yet today (" + Log.CurrentFile + ")";
            };
            var folder = new MenuItem { Header = "Open log folder" };
            folder.Click += async (_, _) =>
            {
                // The folder is created first, so the launcher has a directory to open even before
                // any log has been written.
                Directory.CreateDirectory(Log.Directory);
                await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(Log.Directory));
            };
            // Disabled when no export has run. ShowExportDetailsAsync also returns early when
            // there is no job.
            var last = new MenuItem { Header = "Details of the last export…", IsEnabled = _renderer != null };
            last.Click += async (_, _) => await ShowExportDetailsAsync();

            menu.Items.Add(open);
            menu.Items.Add(folder);
            menu.Items.Add(last);
            menu.Items.Add(new Separator());
            // A disabled item that only shows the log folder's path.
            menu.Items.Add(new MenuItem { Header = Log.Directory, IsEnabled = false });
            menu.ShowAt(LogButton);
        }

        /// <summary>Shows the state, plan, errors, notes, pieces and last ffmpeg command and output
        /// of the last export job in a text dialog.</summary>
        private async Task ShowExportDetailsAsync()
        {
            var job = _renderer?.Job;
            // Without a job, nothing is shown.
            if (job == null) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Status:  {job.Status}  {job.Phase}");
            sb.AppendLine($"Output:  {job.OutputPath}");
            if (job.Plan != null) { sb.AppendLine($"Plan:    {job.Plan.Summary()}"); sb.AppendLine($"Work:    {job.Plan.WorkDir}"); }
            if (job.Error != null) sb.AppendLine($"Error:   {job.Error}");
            // Distinct keeps a warning raised several times from being listed more than once.
            foreach (var w in job.Warnings.Distinct()) sb.AppendLine($"Note:    {w}");

            sb.AppendLine();
            foreach (var p in job.Pieces)
                sb.AppendLine($"{p.Status,-8} {p.Segment.Description}{(p.Error != null ? "  — " + p.Error : "")}");
            if (job.CurrentCommand != null) { sb.AppendLine(); sb.AppendLine("Last ffmpeg command:"); sb.AppendLine(job.CurrentCommand); }
            // ffmpeg output is added only when some was captured, which avoids an empty heading.
            if (job.LastFFmpegOutput.Length > 0) { sb.AppendLine(); sb.AppendLine("ffmpeg messages:"); sb.AppendLine(job.LastFFmpegOutput); }

            await Dialogs.ShowText(this, "Export details", sb.ToString());
        }
    }
}
