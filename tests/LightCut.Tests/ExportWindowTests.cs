/*
 * Drives the main window through the shared WindowTest helpers. A video is opened, export fields
 * are set by control name and Export is clicked. Each dialog that follows is awaited by its title
 * and answered with one button, and the test can check the text it returns. The tests cover the
 * questions asked before writing, pausing, stopping and re-exporting a long video whose finished
 * pieces are kept, and cancelling the countdown after an export.
 */
using Avalonia.Controls;
using LightCut.Core;
using LightCut.Views;

namespace LightCut.Tests;

/// <summary>Exporting from the window: the questions, progress, pause, stop and resume, the summary and what follows it.</summary>
[Collection("window")]
public class ExportWindowTests : WindowTest
{
    /// <summary>
    /// 130 s long and made once, so that with SegmentBox at 1 the re-encode is split into several
    /// pieces and runs long enough to pause and stop.
    /// </summary>
    internal static readonly string Long = Media.Make("long-window.mp4", 130, "320x240");

    [Fact]
    public void Export_asks_what_it_must_and_writes_the_result()
    {
        var folder = Media.NewFolder("ask");
        var src = Path.Join(folder, "talk.mp4");
        File.Copy(Media.A, src);
        Ui(async () =>
        {
            await OpenAsync(src);
            await Until(() => Rows == 1);
            // An empty output path stops the export before any other question is asked.
            Get<TextBox>("OutputPathBox").Text = "";
            Click("ExportButton");
            Assert.Contains("Choose where to save the result", await AnswerAsync("Not ready to export", "OK"));

            var output = Path.Join(folder, "cut.mp4");
            Get<TextBox>("OutputPathBox").Text = output;
            // Media.A has a keyframe every 2 s, so an in point at 2.5 s falls between the
            // keyframes at 2 and 4. The dialog offers the one at 4.0 s, 1.5 s later, and Cancel
            // writes nothing.
            Type("PositionBox", "2.5");
            Click("MarkInButton");
            Click("ExportButton");
            Assert.Contains("Clip 1: would start at 0:00:04.000 instead of 0:00:02.500 (1.5 s later)", await AnswerAsync("Cuts are not on a keyframe", "Cancel"));
            Assert.False(File.Exists(output));

            // Growing the source changes its size, and writing a file at the output path makes it
            // exist. The next export therefore asks about the keyframe, the changed source and the
            // existing file, in that order.
            File.AppendAllText(src, "changed");
            File.WriteAllText(output, "old");
            Click("ExportButton");
            await AnswerAsync("Cuts are not on a keyframe", "Fast (from the keyframe)");
            Assert.Contains("Changed (different size): " + src, await AnswerAsync("Source files changed", "Export anyway"));
            await AnswerAsync("File exists", "Replace");
            await Until(() => Status == "Export finished.");
            Assert.True(Get<Border>("SummaryBanner").IsVisible);
            Assert.StartsWith("✓ Ready: cut.mp4", Get<TextBlock>("SummaryText").Text);
            // Starting from the keyframe at 4 s of the 10 s source leaves 6 s.
            Assert.Equal(6, Media.Probe(output).Duration, 0);

            Click("RevealResultButton");
            await Until(() => StubCalls.Contains("xdg-open " + folder));
        });
    }

    [Fact]
    public void Pause_stop_and_a_second_export_that_reuses_the_pieces()
    {
        var output = Path.Join(Media.NewFolder("stop"), "long.mp4");
        Ui(async () =>
        {
            await OpenAsync(Long);
            await Until(() => Rows == 1);
            Get<TextBox>("OutputPathBox").Text = output;
            Get<ComboBox>("ModeBox").SelectedIndex = 2;          // re-encode
            Get<ComboBox>("EncSpeedBox").SelectedIndex = 4;      // slowest
            Get<NumericUpDown>("SegmentBox").Value = 1;
            Click("ExportButton");
            await Until(() => Status.StartsWith("Exporting "));
            Assert.EndsWith("· LightCut", W.Title);
            var row = (ClipRow)((System.Collections.IList)Get<DataGrid>("ClipGrid").ItemsSource!)[0]!;
            await Until(() => row.ShowProgress && row.StatusText.StartsWith("Exporting"));

            Click("PauseButton");
            await Until(() => Status.StartsWith("Paused · "));
            Assert.Equal("▶  Resume", Get<Button>("PauseButton").Content);
            Click("PauseButton");
            await Until(() => Status.StartsWith("Exporting "));

            // The pieces and their manifest live in a hidden folder beside the output, named after
            // it. Waiting until one piece is done before Stop gives the second export something to
            // re-use.
            var manifest = Path.Join(Path.GetDirectoryName(output), ".long.mp4.lightcut-work");
            await Until(() => RenderManifest.Load(manifest)?.Done.Count > 0, 120);
            Click("StopButton");
            await Until(() => Status == "Export stopped.");
            Assert.StartsWith("■ Stopped.", Get<TextBlock>("SummaryText").Text);
            Assert.False(File.Exists(output));

            Get<ComboBox>("EncSpeedBox").SelectedIndex = 4;
            Click("ExportButton");
            await Until(() => Status == "Export finished.", 180);
            Assert.Matches(@"\(\d pieces re-used from an earlier attempt\)", Get<TextBlock>("SummaryText").Text);
        });
        Assert.Equal(130, Media.Probe(output).Duration, 0);
    }

    [Fact]
    public void Sleep_after_export_counts_down_and_stop_cancels_it()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.B);
            await Until(() => Rows == 1);
            Get<TextBox>("OutputPathBox").Text = Path.Join(Media.NewFolder("sleep"), "b.mp4");
            // This choice makes the window count down to sleep after the export. Stop, enabled
            // during the countdown, cancels it, and StubCalls then holds no systemctl call.
            Get<ComboBox>("WhenDoneBox").SelectedIndex = 1;
            Click("ExportButton");
            await Until(() => Status.StartsWith("Going to sleep in "));
            Assert.True(Get<Button>("StopButton").IsEnabled);
            Click("StopButton");
            await Until(() => Status == "Going to sleep cancelled.");
        });
        Assert.DoesNotContain("systemctl", StubCalls);
    }
}
