/*
 * Drives the main window through its timeline controls and checks the boxes, the row count and the
 * clip title after each step. Each test opens sample media, edits with buttons, keys, the scrubber
 * or typed boxes, then checks that Ctrl+Z and Ctrl+Y step back and forward through those edits.
 * The window and its UI thread come from the shared WindowTest base, so these tests run one at a
 * time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using LightCut.Core;

namespace LightCut.Tests;

/// <summary>Trimming, moving the position and editing the clip list, each undone and redone.</summary>
[Collection("window")]
public class TimelineWindowTests : WindowTest
{
    /// <summary>
    /// Reads the position back from its box; text that TimeText.Parse rejects gives -1, which no
    /// assertion expects.
    /// </summary>
    double Position => TimeText.Parse(Get<TextBox>("PositionBox").Text) ?? -1;
    string In => Get<TextBox>("InBox").Text!;
    string Out => Get<TextBox>("OutBox").Text!;

    [Fact]
    public void In_and_out_by_button_key_and_box_are_undone_and_redone()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            Type("PositionBox", "2");
            Click("MarkInButton");
            Assert.Equal("0:00:02.000", In);
            Get<Slider>("Scrubber").Value = 8;
            await KeyAsync(Key.O);
            Assert.Equal("0:00:08.000", Out);
            await Settle(1000);
            Type("InBox", "0:00:01.5");
            Assert.Equal("0:00:01.500", In);
            // An out point of 0.5 s lies before the 1.5 s in point and is refused, so Out keeps
            // 8.000 and the next Ctrl+Z undoes the in-box edit instead.
            Type("OutBox", "0:00:00.5");
            Assert.Equal("0:00:08.000", Out);
            await KeyAsync(Key.Z, RawInputModifiers.Control);
            Assert.Equal("0:00:02.000", In);
            await KeyAsync(Key.Y, RawInputModifiers.Control);
            Assert.Equal("0:00:01.500", In);
        });
    }

    [Fact]
    public void Position_follows_the_scrubber_box_step_buttons_and_arrow_keys()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            Get<Slider>("Scrubber").Value = 3;
            Assert.Equal(3, Position, 3);
            Click("Fwd1Button");
            Assert.Equal(4, Position, 3);
            Click("BackFrameButton");
            // One frame back from 4 s lands on 3.96, a step of 0.04 s.
            Assert.Equal(3.96, Position, 3);
            await KeyAsync(Key.Right);
            Assert.Equal(4, Position, 3);
            await KeyAsync(Key.Left, RawInputModifiers.Control);
            Assert.Equal(0, Position, 3);
            Type("PositionBox", "nonsense");
            Assert.Equal("0:00:00.000", Get<TextBox>("PositionBox").Text);
            Click("GoEndButton");
            // The end of the 10 s clip is one 0.04 s step short of 10, so the position is 9.96.
            Assert.Equal(9.96, Position, 3);
        });
    }

    [Fact]
    public void Split_move_duplicate_remove_and_pick_on_the_result_bar_each_undo()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A, Media.B);
            await Until(() => Rows == 2);
            Get<DataGrid>("ClipGrid").SelectedIndex = 0;
            await Settle(1000);
            Type("PositionBox", "4");
            // Splitting clip 1 at 4 s yields three rows, with the second part selected as clip 2.
            await KeyAsync(Key.S);
            Assert.Equal(3, Rows);
            Assert.StartsWith("2. a.mp4", Get<TextBlock>("ClipTitle").Text);
            await Settle(1000);

            Click("MoveDownButton");
            Assert.StartsWith("3. a.mp4", Get<TextBlock>("ClipTitle").Text);
            await Settle(1000);
            Click("DuplicateButton");
            Assert.Equal(4, Rows);
            await Settle(1000);
            var grid = Get<DataGrid>("ClipGrid");
            grid.Focus();
            // The key goes straight to the focused grid, because KeyAsync would first move the
            // focus to the window.
            W.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
            await Settle(1000);
            Assert.Equal(3, Rows);

            await KeyAsync(Key.Z, RawInputModifiers.Control);
            Assert.Equal(4, Rows);
            await KeyAsync(Key.Z, RawInputModifiers.Control);
            Assert.Equal(3, Rows);
            await KeyAsync(Key.Z, RawInputModifiers.Control);
            // Undoing the move leaves the row count unchanged, so the clip order is checked in a
            // saved project instead.
            Assert.Equal(["a.mp4", "a.mp4", "b.mp4"], Project.Load(await SaveProjectAsync()).Clips.Select(c => c.FileName));
            await KeyAsync(Key.Z, RawInputModifiers.Control);
            Assert.Equal(2, Rows);

            // The result bar: clip 2 (b.mp4, 6 s of 16) sits at its right end.
            var bar = Get<Canvas>("ResultCanvas");
            // A point 10 px left of the right edge at half height falls inside b.mp4's last 6/16
            // of the width; it is translated into window coordinates for the mouse events.
            var at = bar.TranslatePoint(new Point(bar.Bounds.Width - 10, bar.Bounds.Height / 2), W)!.Value;
            W.MouseDown(at, MouseButton.Left);
            W.MouseUp(at, MouseButton.Left);
            await Settle();
            Assert.StartsWith("2. b.mp4", Get<TextBlock>("ClipTitle").Text);
        });
    }
}
