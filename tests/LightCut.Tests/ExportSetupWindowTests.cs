using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using LightCut.Core;
using LightCut.Views;

namespace LightCut.Tests;

/// <summary>Export settings, the preview clip, unfinished exports, crash recovery, ffmpeg setup and the log.</summary>
[Collection("window")]
public class ExportSetupWindowTests : WindowTest
{

    /// <summary>
    /// Runs the bundled ffmpeg to make test media and fails at once on a non-zero exit. "-y"
    /// overwrites an existing file instead of stopping to ask.
    /// </summary>
    static void FFmpegMakes(params string[] args)
    {
        var exe = Media.FFmpeg.FFmpegPath;
        Assert.Equal(0, Task.Run(() => FFmpeg.RunAsync(exe, ["-v", "error", "-y", .. args], default)).Result.ExitCode);
    }

    [Fact]
    public void Export_settings_follow_the_controls_and_become_the_next_projects_defaults()
    {
        var folder = Media.NewFolder("settings");
        var logo = Path.Join(folder, "logo.png");
        var music = Path.Join(folder, "music.m4a");
        // A single 64×64 red frame serves as the logo.
        FFmpegMakes("-f", "lavfi", "-i", "color=c=red:s=64x64", "-frames:v", "1", logo);
        // A 3-second 220 Hz tone in AAC, shorter than the 10-second clip.
        FFmpegMakes("-f", "lavfi", "-i", "sine=f=220:d=3", "-c:a", "aac", music);
        var output = Path.Join(folder, "out.mp4");
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            Pickers.Answers.Enqueue([output]);
            Click("OutputBrowseButton");
            await Settle(100);
            Assert.Equal(output, Get<TextBox>("OutputPathBox").Text);
            Get<ComboBox>("FormatBox").SelectedIndex = 1;
            await Settle(100);
            // Switching the format rewrites the output path's extension.
            Assert.Equal(Path.ChangeExtension(output, ".mkv"), Get<TextBox>("OutputPathBox").Text);
            // With the format at index 5, the audio bitrate box is disabled and the hint speaks of
            // sound only.
            Get<ComboBox>("FormatBox").SelectedIndex = 5;
            await Settle(300);
            Assert.False(Get<ComboBox>("AudioBitrateBox").IsEnabled);
            Assert.Equal("Only the sound is exported.", Get<TextBlock>("ModeHint").Text);
            // The format goes back to index 0 before the mode changes, and the output path returns
            // to .mp4, which the saved project shows below.
            Get<ComboBox>("FormatBox").SelectedIndex = 0;
            Get<ComboBox>("ModeBox").SelectedIndex = 2;
            await Settle(300);
            Assert.Equal("Re-encoding (exact to the frame).", Get<TextBlock>("ModeHint").Text);

            Get<ComboBox>("CodecBox").SelectedIndex = 1;
            Get<ComboBox>("QualityBox").SelectedIndex = 3;
            Get<ComboBox>("EncSpeedBox").SelectedIndex = 0;
            Get<ComboBox>("HardwareBox").SelectedIndex = 6;       // VA-API
            // Until polls, so the status may be set some time after the selection.
            await Until(() => Get<TextBlock>("HardwareStatus").Text == "⚠ No working hardware encoder for this codec — the CPU is used.");
            Get<ComboBox>("ResolutionBox").SelectedIndex = 5;     // 480
            Get<ComboBox>("AspectBox").SelectedIndex = 4;         // 1:1
            Get<ComboBox>("FrameRateBox").SelectedIndex = 3;      // 25
            Get<ComboBox>("FitBox").SelectedIndex = 1;            // fill
            Get<ComboBox>("AudioBitrateBox").SelectedIndex = 3;   // 256
            await Settle(300);
            // Resolution 480 with a 1:1 aspect gives 480×480; 0:00:10 is the whole length of
            // Media.A.
            Assert.Equal("Result: 480×480 25 fps, 0:00:10", Get<TextBlock>("ExportSummary").Text);

            Pickers.Answers.Enqueue([music]);
            ClickBeside("MusicPathBox", "…");
            await Settle(100);
            Assert.Equal(music, Get<TextBox>("MusicPathBox").Text);
            // ✕ empties the path; the path is then typed straight into the box, so a typed path
            // must be kept as well.
            ClickBeside("MusicPathBox", "✕");
            await Settle(100);
            Assert.Equal("", Get<TextBox>("MusicPathBox").Text);
            Get<TextBox>("MusicPathBox").Text = music;
            Get<Slider>("MusicVolumeSlider").Value = -6;
            Get<CheckBox>("MusicLoopBox").IsChecked = false;
            Get<CheckBox>("MusicDuckBox").IsChecked = false;
            Pickers.Answers.Enqueue([logo]);
            ClickBeside("LogoPathBox", "…");
            await Settle(100);
            Get<ComboBox>("LogoPositionBox").SelectedIndex = 2;   // bottom right
            Get<Slider>("LogoSizeSlider").Value = 30;
            Get<Slider>("LogoOpacitySlider").Value = 0.5;
            Get<NumericUpDown>("SegmentBox").Value = 2;
            Get<TextBox>("TempFolderBox").Text = Path.Join(folder, "tmp");
            await Settle(100);

            // Saving and reloading shows the settings reached the project, not only the controls.
            var p = Project.Load(await SaveProjectAsync());
            var e = p.Export;
            Assert.Equal((output, OutputFormat.Mp4, ExportMode.ReEncode, VideoCodec.Hevc, Quality.Small, EncoderSpeed.Fastest, HwAccel.Vaapi),
                (e.OutputPath, e.Format, e.Mode, e.VideoCodec, e.Quality, e.Speed, e.HwAccel));
            Assert.Equal((480, "1:1", "25", FitMode.Fill, 256), (e.Resolution, e.AspectRatio, e.FrameRate, e.Fit, e.AudioBitrate));
            Assert.Equal((music, -6.0, false, false, 2, Path.Join(folder, "tmp")), (e.MusicPath, e.MusicVolumeDb, e.MusicLoop, e.MusicDucking, e.SegmentMinutes, e.TempFolder));
            Assert.Equal((logo, Anchor.BottomRight, 30.0, 0.5), (p.Watermark.ImagePath, p.Watermark.Position, p.Watermark.SizePercent, p.Watermark.Opacity));

            Click("ExportButton");
            await Until(() => Status == "Export finished.", 120);
            // New clears the clips and the output path but keeps the codec (index 1) and
            // resolution (index 5) as defaults.
            Click("NewButton");
            await Until(() => Rows == 0);
            Assert.Equal((1, 5, ""), (Get<ComboBox>("CodecBox").SelectedIndex, Get<ComboBox>("ResolutionBox").SelectedIndex, Get<TextBox>("OutputPathBox").Text));
        });
        // Probed after the window work ends: an hevc stream of 480×480 shows the export used the
        // codec and the square fill.
        var result = Media.Probe(output);
        Assert.Equal(("hevc", 480, 480), (result.Video!.Codec, result.Video.Width, result.Video.Height));
    }

    [Fact]
    public void Preview_clip_renders_five_seconds_and_hands_them_to_the_opener()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            Click("TextAddButton");
            Get<TextBox>("TextContentBox").Text = "Gone";
            // The text ends at 1 s, before the playhead at 3 s.
            Type("TextEndBox", "1");
            Type("PositionBox", "3");
            Click("PreviewClipButton");
            // No program to open files is found here, so this message shows that the clip was
            // handed on.
            await Until(() => Status.StartsWith("No program found to open preview-"), 120);
        });
        // Single fails if more than one preview file is found.
        var clip = Directory.GetFiles(Path.Join(Path.GetTempPath(), "LightCut-preview"), "preview-*.mp4").Single();
        Assert.Equal(5, Media.Probe(clip).Duration, 0);
        // The text ended before the playhead, so the preview has none.
        Assert.DoesNotContain(File.ReadLines(Log.CurrentFile), l => l.Contains("LightCut-preview") && l.Contains("drawtext"));
    }

    [Fact]
    public void Unfinished_exports_are_offered_at_start_and_by_the_pending_button()
    {
        // XDG_DATA_HOME points the CLI at the same data folder as the window, so both see one list
        // of unfinished exports.
        var cli = new Cli();
        cli.Env["XDG_DATA_HOME"] = Data;
        var (deleted, _) = ResumeTests.StoppedRender(cli);
        var (_, kept) = ResumeTests.StoppedRender(cli);
        Ui(async () =>
        {
            await OpenAsync();
            // The first question names the kept render; "Later" leaves it pending, and the next
            // question deletes the other one.
            Assert.Contains(kept, await AnswerAsync("Unfinished export", "Later"));
            await AnswerAsync("Unfinished export", "Delete its temporary files");
            // The work folder sits beside the output and is named after it.
            Assert.False(Directory.Exists(Path.Join(Path.GetDirectoryName(deleted), ".long (edited).mp4.lightcut-work")));

            Click("PendingButton");
            await AnswerAsync("Unfinished export", "Continue export");
            await Until(() => Status == "Export finished.", 180);
            Assert.Matches(@"\(\d pieces re-used from an earlier attempt\)", Get<TextBlock>("SummaryText").Text);
        });
        Assert.Equal(130, Media.Probe(kept).Duration, 0);
    }

    [Fact]
    public void An_autosave_left_by_a_crash_is_offered_and_a_clean_close_clears_it()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.B);
            await Until(() => Rows == 1);
            Get<TextBox>("OutputPathBox").Text = Path.Join(Media.NewFolder("crash"), "b.mp4");
            Click("ExportButton");
            await Until(() => Status == "Export finished.");
            // This window is never closed, so its autosave remains as if left by a crash.
            var crashed = W;

            await OpenAsync();
            await AnswerAsync("Restore your work?", "Restore");
            await Until(() => Rows == 1);
            W.Close();
            await AnswerAsync("Unsaved changes", "Don't save");
            // Closing without saving clears the autosave.
            Assert.Null(Autosave.Read());

            Autosave.Write(new Project { Clips = [Clip.FromMedia(Media.Probe(Media.B))] }, null);
            await OpenAsync();
            await AnswerAsync("Restore your work?", "Discard");
            Assert.Null(Autosave.Read());
            Assert.Equal(0, Rows);
            W.Close();
            // W refers again to the window that was never closed.
            W = crashed;
        });
    }

    [Fact]
    public void Ffmpeg_is_chosen_by_hand_or_downloaded_and_the_hardware_tested()
    {
        var lone = Media.NewFolder("lone");
        // Only ffmpeg is copied into the folder, not its companion program, so this folder is not
        // enough.
        File.Copy(Media.FFmpeg.FFmpegPath, Path.Join(lone, "ffmpeg"));
        new AppSettings { FFmpegPath = lone }.Save();
        using var server = new DownloadServer();
        // The installer downloads from the local server; the finally block clears the variable
        // again.
        Environment.SetEnvironmentVariable(FFmpegInstaller.UrlVariable, server.Url);
        try
        {
            Ui(async () =>
            {
                await OpenAsync();
                Assert.True(Get<Border>("FFmpegBanner").IsVisible);
                Pickers.Answers.Enqueue([Path.Join(lone, "ffmpeg")]);
                Click("LocateFFmpegButton");
                Assert.Contains("Both programs must be in the same folder.", await AnswerAsync("ffmpeg not found", "OK"));

                Click("DownloadFFmpegButton");
                await Until(() => Status == "ffmpeg is installed. Drop videos onto the window to start.", 120);
                Assert.False(Get<Border>("FFmpegBanner").IsVisible);
                // Only the start of the tooltip is compared: the installed path followed by a
                // newline.
                Assert.Equal(Path.Join(Data, "LightCut", "ffmpeg", "ffmpeg") + Environment.NewLine, ToolTip.GetTip(Get<TextBlock>("FFmpegText"))!.ToString()![..(Path.Join(Data, "LightCut", "ffmpeg", "ffmpeg").Length + Environment.NewLine.Length)]);

                var box = Get<TextBox>("FFmpegPathBox");
                box.Focus();
                box.Text = Media.FFmpeg.FFmpegPath;
                // Moving focus away from the box is the step after which the typed path is
                // expected to take effect.
                Get<Button>("SaveButton").Focus();
                await Until(() => ToolTip.GetTip(Get<TextBlock>("FFmpegText"))!.ToString()!.StartsWith(Media.FFmpeg.FFmpegPath + Environment.NewLine));

                Click("DetectHwButton");
                // No hardware encoder works in the test environment.
                Assert.Contains("No working hardware encoder was found.", await AnswerAsync("Hardware encoders", "OK"));
                Get<ComboBox>("HardwareBox").SelectedIndex = 1;   // automatic
                await Until(() => Get<TextBlock>("HardwareStatus").Text == "⚠ No working hardware encoder for this codec — the CPU is used.");
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable(FFmpegInstaller.UrlVariable, null);
        }
    }

    [Fact]
    public void The_log_menu_offers_the_log_its_folder_and_the_last_exports_details()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.B);
            await Until(() => Rows == 1);
            Click("LogButton");
            await Settle();
            // Before any export, the details entry is disabled.
            Assert.False(W.GetVisualDescendants().OfType<MenuItem>().Single(m => m.Header as string == "Details of the last export…").IsEnabled);
            W.GetVisualDescendants().OfType<MenuItem>().Single(m => m.Header as string == "Open log folder").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Settle();
            Assert.True(Directory.Exists(Path.Join(Data, "LightCut", "logs")));
            Assert.True(File.Exists(Log.CurrentFile));

            Get<TextBox>("OutputPathBox").Text = Path.Join(Media.NewFolder("log"), "b.mp4");
            Click("ExportButton");
            await Until(() => Status == "Export finished.");
            Click("LogButton");
            await Settle();
            // The menu has been opened twice, so Last picks the entry from the newest menu.
            W.GetVisualDescendants().OfType<MenuItem>().Last(m => m.Header as string == "Details of the last export…").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            var details = await AnswerAsync("Export details", "Close");
            Assert.Contains("Status:  Done  Done", details);
            Assert.Contains("Plan:    Lossless (no re-encoding)", details);
        });
    }
}
