/*
 * Opens Media.A in the window and checks what the preview shows: the frame at the source's 320×240
 * size, the note naming the original view or a position outside the clip, and a filmstrip of
 * twelve thumbnails whose clicks move the position. It also checks a snapshot saved through a
 * queued picker answer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using LightCut.Core;

namespace LightCut.Tests;

/// <summary>The preview: the finished look, the original, the filmstrip and snapshots.</summary>
[Collection("window")]
public class PreviewWindowTests : WindowTest
{
    [Fact]
    public void Preview_shows_result_or_original_and_the_filmstrip_moves_the_position()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            var image = Get<Image>("PreviewImage");
            await Until(() => image.Source is Bitmap);
            Assert.Equal(new PixelSize(320, 240), ((Bitmap)image.Source!).PixelSize);
            Assert.False(Get<Border>("PreviewNoteBorder").IsVisible);

            Get<RadioButton>("ViewOriginalRadio").IsChecked = true;
            await Until(() => Get<TextBlock>("PreviewNote").Text == "Original");
            Get<RadioButton>("ViewResultRadio").IsChecked = true;
            Type("PositionBox", "2");
            Click("MarkInButton");
            Type("PositionBox", "1");
            await Until(() => Get<TextBlock>("PreviewNote").Text == "Outside the clip (original shown)");

            var strip = Get<ItemsControl>("Filmstrip");
            await Until(() => strip.Items.Count == 12 && strip.Items.OfType<Image>().All(i => i.Source is not null));
            // The twelve thumbnails share the 10 s of Media.A, 10/12 s each, so the middle of the
            // fifth (index 4) lies 4.5 widths in: 4.5 × 10 / 12 = 3.75 s.
            var fifth = strip.Items.OfType<Image>().ElementAt(4);
            var at = fifth.TranslatePoint(new Point(fifth.Bounds.Width / 2, fifth.Bounds.Height / 2), W)!.Value;
            W.MouseDown(at, MouseButton.Left);
            W.MouseUp(at, MouseButton.Left);
            Assert.Equal(4.5 * 10 / 12, TimeText.Parse(Get<TextBox>("PositionBox").Text)!.Value, 3);
        });
    }

    [Fact]
    public void Snapshot_saves_the_finished_look()
    {
        var png = Path.Join(Media.NewFolder("snap"), "shot.png");
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            Get<ComboBox>("RotateBox").SelectedIndex = 1;
            Type("PositionBox", "3");
            // The save picker takes this queued path instead of showing a dialog.
            Pickers.Answers.Enqueue([png]);
            Click("SnapshotButton");
            await Until(() => Get<TextBlock>("StatusText").Text == "Picture saved: " + png);
        });
        var picture = Media.Probe(png).Streams.Single();
        // Width and height are swapped from the 320×240 source, which shows the rotation is part
        // of the saved picture.
        Assert.Equal((240, 320), (picture.Width, picture.Height));
    }
}
