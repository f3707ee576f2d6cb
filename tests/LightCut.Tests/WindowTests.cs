/*
 * Starts the main window in different setups and checks what it shows: the ffmpeg version or the
 * install help, the clip rows built from start-up paths, picked files or dropped files, and the
 * suggested output path. Files that cannot be added are reported in a dialog, which the test reads
 * and then closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using LightCut.Core;
using LightCut.Views;

namespace LightCut.Tests;

/// <summary>Start-up and adding videos.</summary>
[Collection("window")]
public class WindowStartTests : WindowTest
{
    [Fact]
    public void Start_shows_the_ffmpeg_version_and_opens_the_given_file_and_folder()
    {
        var folder = Media.NewFolder("start");
        File.Copy(Media.B, Path.Join(folder, "b.mp4"));
        File.Copy(Media.A, Path.Join(folder, "c.mkv"));
        Ui(async () =>
        {
            await OpenAsync(Media.A, folder);
            // The file gives one row and the folder its two videos, three rows in all.
            await Until(() => Rows == 3);
            Assert.StartsWith("ffmpeg 5", Get<TextBlock>("FFmpegText").Text);
            Assert.False(Get<Border>("FFmpegBanner").IsVisible);
            // The suggested output sits beside the first clip, named after it with " (edited)"
            // added.
            Assert.Equal(Path.Join(Media.Folder, "a (edited).mp4"), Get<TextBox>("OutputPathBox").Text);
        });
    }

    [Fact]
    public void Start_without_ffmpeg_shows_how_to_get_it()
    {
        // Points the saved settings at an ffmpeg under the test's data folder that is never
        // created.
        new AppSettings { FFmpegPath = Path.Join(Data, "nowhere", "ffmpeg") }.Save();
        Ui(async () =>
        {
            await OpenAsync();
            Assert.True(Get<Border>("FFmpegBanner").IsVisible);
            Assert.Equal(FFmpegInstaller.ManualInstructions, Get<TextBlock>("FFmpegHelpText").Text);
            Assert.Equal("ffmpeg not found", Get<TextBlock>("FFmpegText").Text);
        });
    }

    [Fact]
    public void Add_videos_refuses_sound_and_unreadable_files_with_their_reason()
    {
        var folder = Media.NewFolder("add");
        var sound = Path.Join(folder, "song.m4a");
        File.Copy(Media.A, sound);
        // ffmpeg rewrites the copy with only its audio stream: -vn drops the video and -c:a copy
        // keeps the sound unchanged.
        var r = FFmpeg.RunAsync(Media.FFmpeg.FFmpegPath, ["-v", "error", "-y", "-i", Media.A, "-vn", "-c:a", "copy", sound], default).Result;
        Assert.Equal(0, r.ExitCode);
        var junk = Path.Join(folder, "junk.mp4");
        File.WriteAllText(junk, "not a video");
        Ui(async () =>
        {
            await OpenAsync();
            Pickers.Answers.Enqueue([Media.B, sound, junk]);
            Click("AddVideosButton");
            var text = await AnswerAsync("Some files could not be added", "OK");
            Assert.Contains("song.m4a: this is an audio file", text);
            Assert.Contains("junk.mp4: ", text);
            // Only b.mp4 is added, and as the first clip it then names the output.
            Assert.Equal(1, Rows);
            Assert.Equal(Path.Join(Media.Folder, "b (edited).mp4"), Get<TextBox>("OutputPathBox").Text);
        });
    }

    [Fact]
    public void Dropped_files_become_clips_after_the_selected_one()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            var data = new DataTransfer();
            foreach (var f in Pickers.Files(Media.B, Media.B))
            {
                var item = new DataTransferItem();
                item.SetFile(f);
                data.Add(item);
            }
            var zone = Get<Border>("DropZone");
            zone.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, zone, new Point(5, 5), KeyModifiers.None));
            await Until(() => Rows == 3);
            // Two drops of the 6 s b.mp4 after the 10 s a.mp4 give 22 s in total.
            Assert.Equal(22, Project.Load(await SaveProjectAsync()).Duration, 1);
        });
    }

}
