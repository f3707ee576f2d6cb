/*
 * Tests saving, opening and closing projects in the window, and the settings file. Projects made
 * by ProjectOf are written straight to disk. They are then opened through a queued picker answer,
 * a simulated file drop or the recent list. Dialogs about unsaved changes or missing videos are
 * answered by button text, and AppSettings is read back to check what the window stored.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LightCut.Core;
using LightCut.Views;

namespace LightCut.Tests;

/// <summary>Project files and closing.</summary>
[Collection("window")]
public class ProjectWindowTests : WindowTest
{
    /// <summary>
    /// Builds and saves a project of the probed videos in a new folder, named by the video count.
    /// One video gives p1.lcproj, and that name appears in the window header.
    /// </summary>
    static string ProjectOf(params string[] videos)
    {
        var p = new Project { Clips = videos.Select(v => Clip.FromMedia(Media.Probe(v))).ToList() };
        p.Export.OutputPath = Path.Join(Media.Folder, "result.mp4");
        p.Watermark.ImagePath = Path.Join(Media.Folder, "logo.png");
        var path = Path.Join(Media.NewFolder("proj"), $"p{videos.Length}.lcproj");
        p.Save(path);
        return path;
    }

    [Fact]
    public void Save_keeps_the_previous_file_as_bak()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            var path = await SaveProjectAsync();
            Assert.Contains("p", Get<TextBlock>("ProjectNameText").Text);
            // Saving again after moving the in point to 2 s leaves the new In on disk and the
            // previous save, with In 0, in the .bak file. The ● mark is gone once saved.
            Type("InBox", "0:00:02");
            Click("SaveButton");
            await Settle();
            Assert.Equal(2, Project.Load(path).Clips[0].In);
            Assert.Equal(0, Project.Load(path + ".bak").Clips[0].In);
            Assert.DoesNotContain("●", Get<TextBlock>("ProjectNameText").Text);
        });
    }

    [Fact]
    public void Open_by_dialog_recent_list_and_drop()
    {
        var one = ProjectOf(Media.A);
        var two = ProjectOf(Media.A, Media.B);
        Ui(async () =>
        {
            await OpenAsync();
            Pickers.Answers.Enqueue([one]);
            Click("OpenButton");
            await Until(() => Rows == 1);
            await Settle();
            // The header shows the project name, clip count and total length, here Media.A's 10 s.
            Assert.Equal("p1 · 1 clip · 0:00:10", Get<TextBlock>("ProjectNameText").Text);

            // The drop is built as the platform would deliver it: one file item carrying the
            // two-video project, raised as a Drop event on the window.
            var data = new DataTransfer();
            var item = new DataTransferItem();
            item.SetFile(Pickers.Files(two)[0]);
            data.Add(item);
            W.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, W, default, KeyModifiers.None));
            await Until(() => Rows == 2);

            Click("RecentButton");
            await Settle();
            var recent = W.GetVisualDescendants().OfType<MenuItem>().Select(m => m.Header as string).ToList();
            // The newest project comes first, so the last menu item reopens p1 and the grid
            // returns to one row.
            Assert.Equal([two, one], recent);
            W.GetVisualDescendants().OfType<MenuItem>().Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Until(() => Rows == 1);
        });
    }

    [Fact]
    public void A_project_whose_video_is_gone_opens_with_a_warning_and_the_row_says_so()
    {
        var copy = Path.Join(Media.NewFolder("gone"), "gone.mp4");
        File.Copy(Media.A, copy);
        var path = ProjectOf(copy);
        // Deleting the copy after saving leaves the project pointing at a missing file. The open
        // reports it in a dialog, the row status and the validation banner.
        File.Delete(copy);
        Ui(async () =>
        {
            await OpenAsync();
            Pickers.Answers.Enqueue([path]);
            Click("OpenButton");
            Assert.Contains("Missing: " + copy, await AnswerAsync("Some source videos are missing or changed", "OK"));
            var row = (ClipRow)((System.Collections.IList)Get<DataGrid>("ClipGrid").ItemsSource!)[0]!;
            Assert.Equal("⚠ The source file is missing", row.StatusText);
            await Until(() => Get<Border>("ValidationBanner").IsVisible);
            Assert.Equal($"Clip 1: the source file is missing: {copy}", Get<TextBlock>("ValidationText").Text);
        });
    }

    [Fact]
    public void Settings_survive_a_broken_file_and_the_recent_list_stays_short()
    {
        Directory.CreateDirectory(Path.Join(Data, "LightCut"));
        // Unreadable JSON falls back to the defaults, where the window width is 1400.
        File.WriteAllText(Path.Join(Data, "LightCut", "settings.json"), "{ broken");
        Assert.Equal(1400, AppSettings.Load().WindowWidth);
        var recent = new List<string>();
        // Twelve adds keep only the ten newest, 11 down to 2. Adding 5 again moves it to the front
        // instead of listing it twice, giving 5, 11, 10.
        for (int i = 0; i < 12; i++) AppSettings.AddRecent(recent, $"/p/{i}.lcproj");
        AppSettings.AddRecent(recent, "/p/5.lcproj");
        Assert.Equal(10, recent.Count);
        Assert.Equal(["/p/5.lcproj", "/p/11.lcproj", "/p/10.lcproj"], recent.Take(3));
    }

    [Fact]
    public void New_asks_about_unsaved_changes()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            Click("NewButton");
            await AnswerAsync("Unsaved changes", "Cancel");
            Assert.Equal(1, Rows);
            Click("NewButton");
            await AnswerAsync("Unsaved changes", "Don't save");
            await Until(() => Rows == 0);
            Assert.Equal("", Get<TextBox>("OutputPathBox").Text);
        });
    }

    [Fact]
    public void Closing_with_unsaved_changes_asks_and_the_size_is_kept()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            // The width set before closing is written to the settings once the close goes ahead.
            W.Width = 1234;
            W.Close();
            await AnswerAsync("Unsaved changes", "Cancel");
            Assert.True(W.IsVisible);
            W.Close();
            await AnswerAsync("Unsaved changes", "Don't save");
            await Until(() => !W.IsVisible);
            Assert.Equal(1234, AppSettings.Load().WindowWidth);
        });
    }
}
