using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LightCut.Core;

namespace LightCut.Tests;

/// <summary>Every edit of the clip panel reaches the project, the preview, Save/Open, Undo and the export.</summary>
[Collection("window")]
public class ClipPanelWindowTests : WindowTest
{
    readonly Cli _cli = new();

    /// <summary>Drags on the preview, in fractions of the picture canvas.</summary>
    async Task DragAsync(double x1, double y1, double x2, double y2)
    {
        var canvas = Get<Canvas>("OverlayCanvas");
        Point At(double fx, double fy) => canvas.TranslatePoint(new Point(canvas.Bounds.Width * fx, canvas.Bounds.Height * fy), W)!.Value;
        W.MouseDown(At(x1, y1), MouseButton.Left);
        W.MouseMove(At(x2, y2));
        W.MouseUp(At(x2, y2), MouseButton.Left);
        await Settle();
    }

    async Task<Project> SavedAsync() => Project.Load(await SaveProjectAsync());

    MediaInfo Export(string project, string name)
    {
        var output = Path.Join(Path.GetDirectoryName(project), name);
        var r = _cli.Run("render", project, "-o", output);
        Assert.True(r.Code == 0, r.Err);
        return Media.Probe(output);
    }

    [Fact]
    public void Crop_drawn_typed_and_reset_with_rotation_and_flips()
    {
        string path = "";
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Get<Image>("PreviewImage").Source is not null);
            Get<ComboBox>("CropAspectBox").SelectedIndex = 5;   // 1:1
            Get<ToggleButton>("CropDrawToggle").IsChecked = true;
            await Until(() => Get<TextBlock>("PreviewNote").Text == "Original — drag to set the crop area");
            await DragAsync(0.3, 0.3, 0.6, 0.5);
            Assert.Equal(Get<NumericUpDown>("CropW").Value, Get<NumericUpDown>("CropH").Value);
            Assert.True(Get<NumericUpDown>("CropW").Value >= 8);
            Get<NumericUpDown>("CropX").Value = 10;
            Get<NumericUpDown>("CropY").Value = 20;
            Get<NumericUpDown>("CropW").Value = 200;
            Get<NumericUpDown>("CropH").Value = 200;
            Get<CheckBox>("FlipHBox").IsChecked = true;
            path = await SaveProjectAsync();
            var c = Project.Load(path).Clips[0];
            Assert.Equal("200×200 at 10,20", c.Crop!.ToString());
            Assert.True(c.FlipH);

            Click("CropResetButton");
            Get<ComboBox>("RotateBox").SelectedIndex = 1;
            Get<CheckBox>("FlipVBox").IsChecked = true;
            var after = await SavedAsync();
            Assert.Null(after.Clips[0].Crop);
            Assert.Equal((90, true), (after.Clips[0].Rotate, after.Clips[0].FlipV));
        });
        var square = Export(path, "square.mp4").Video!;
        Assert.Equal((200, 200), (square.Width, square.Height));
    }

    [Fact]
    public void Light_and_colour_sliders_reset_copy_and_undo()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A, Media.B);
            await Until(() => Rows == 2);
            await Settle(1000);
            var brightness = Get<Slider>("BrightnessSlider");
            brightness.Value = 40;
            Assert.Equal("+40", Get<TextBlock>("BrightnessValue").Text);
            Get<Slider>("WarmthSlider").Value = -30;
            Assert.Equal("-30", Get<TextBlock>("WarmthValue").Text);
            Get<Slider>("SharpenSlider").Value = 50;
            Get<CheckBox>("DeinterlaceBox").IsChecked = true;
            Get<CheckBox>("StabilizeBox").IsChecked = true;
            await Settle(1000);

            // A double click on a slider's knob puts it back to neutral.
            var knob = brightness.GetVisualDescendants().OfType<Thumb>().First();
            var at = knob.TranslatePoint(new Point(knob.Bounds.Width / 2, knob.Bounds.Height / 2), W)!.Value;
            W.MouseDown(at, MouseButton.Left); W.MouseUp(at, MouseButton.Left);
            W.MouseDown(at, MouseButton.Left); W.MouseUp(at, MouseButton.Left);
            await Settle();
            Assert.Equal(0, brightness.Value);

            Click("ColorToAllButton");
            var p = await SavedAsync();
            Assert.All(p.Clips, c => Assert.Equal((0.0, -30.0, 50.0), (c.Color.Brightness, c.Color.Warmth, c.Color.Sharpen)));
            Assert.True(p.Clips[1].Deinterlace && p.Clips[1].Stabilize);

            await Settle(1000);
            await KeyAsync(Key.Z, RawInputModifiers.Control);
            Assert.Equal(40, brightness.Value);
            Click("ColorResetButton");
            Assert.True((await SavedAsync()).Clips[1].Color.IsNeutral);
        });
    }

    [Fact]
    public void Texts_are_edited_checked_and_burned_into_the_result()
    {
        string path = "";
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Rows == 1);
            Type("PositionBox", "1");
            Click("TextAddButton");
            Get<TextBox>("TextContentBox").Text = "It's 10:30, [live]";
            await Settle(100);
            Type("TextStartBox", "2");
            Type("TextEndBox", "1");
            Assert.Equal("The text must end after it starts.", Get<TextBlock>("StatusText").Text);
            Type("TextEndBox", "4");
            Type("PositionBox", "3");
            Click("TextFromHereButton");
            Assert.Equal(("3", "5"), (Get<TextBox>("TextStartBox").Text, Get<TextBox>("TextEndBox").Text));
            Get<ComboBox>("TextPositionBox").SelectedIndex = 7;   // top left
            Get<Slider>("TextSizeSlider").Value = 12;
            Get<ComboBox>("TextColorBox").SelectedIndex = 1;      // yellow
            Get<Slider>("TextFadeSlider").Value = 0.5;
            Get<CheckBox>("TextBackgroundBox").IsChecked = false;
            Get<CheckBox>("TextOutlineBox").IsChecked = false;
            Pickers.Answers.Enqueue(["/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf"]);
            Click("TextFontBrowseButton");
            path = await SaveProjectAsync();
            var t = Project.Load(path).Clips[0].Texts.Single();
            Assert.Equal(("It's 10:30, [live]", 3.0, 5.0, Anchor.TopLeft, 12.0, "#FFE100", 0.5, false, false, "/usr/share/fonts/truetype/dejavu/DejaVuSerif.ttf"),
                (t.Text, t.Start, t.End, t.Position, t.SizePercent, t.Color, t.Fade, t.Background, t.Outline, t.FontFile));

            var typed = Get<TextBox>("TextFontBox");
            typed.Focus();
            typed.Text = "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf";
            Get<Button>("SaveButton").Focus();
            Assert.EndsWith("DejaVuSans-Bold.ttf", (await SavedAsync()).Clips[0].Texts[0].FontFile);
            Click("TextRemoveButton");
            Assert.Empty((await SavedAsync()).Clips[0].Texts);
        });
        var with = Path.Join(Path.GetDirectoryName(path), "with.png");
        var without = Path.Join(Path.GetDirectoryName(path), "without.png");
        Assert.Equal(0, _cli.Run("frame", path, "--time", "4", "-o", with).Code);
        var p = Project.Load(path);
        p.Clips[0].Texts.Clear();
        p.Save(path);
        Assert.Equal(0, _cli.Run("frame", path, "--time", "4", "-o", without).Code);
        Assert.NotEqual(File.ReadAllBytes(with), File.ReadAllBytes(without));
    }

    [Fact]
    public void Blurs_are_added_drawn_set_and_removed()
    {
        Ui(async () =>
        {
            await OpenAsync(Media.A);
            await Until(() => Get<Image>("PreviewImage").Source is not null);
            Click("BlurAddButton");
            Assert.True(Get<ToggleButton>("BlurDrawToggle").IsChecked);
            await Until(() => Get<TextBlock>("PreviewNote").Text == "Original — drag over the area to blur");
            await DragAsync(0.5, 0.5, 0.7, 0.7);
            Get<Slider>("BlurStrengthSlider").Value = 80;
            Get<CheckBox>("BlurPixelateBox").IsChecked = true;
            Type("BlurStartBox", "1");
            Type("BlurEndBox", "0.5");
            Assert.Equal("The blur must end after it starts.", Get<TextBlock>("StatusText").Text);
            Type("BlurEndBox", "6");
            var b = (await SavedAsync()).Clips[0].Blurs.Single();
            Assert.Equal((80.0, true, 1.0, 6.0), (b.Strength, b.Pixelate, b.Start, b.End));
            Assert.NotEqual("64×48 at 128,96", b.Area.ToString());
            Click("BlurRemoveButton");
            Assert.False(Get<ToggleButton>("BlurDrawToggle").IsChecked);
            Assert.Empty((await SavedAsync()).Clips[0].Blurs);
        });
    }

    [Fact]
    public void Speed_sound_and_transitions_reach_the_export()
    {
        string path = "";
        Ui(async () =>
        {
            await OpenAsync(Media.A, Media.B, Media.B);
            await Until(() => Rows == 3);
            Get<DataGrid>("ClipGrid").SelectedIndex = 0;
            await Settle();
            Get<ComboBox>("SpeedBox").SelectedIndex = 6;          // 2×
            Assert.Equal("0:00:10.000  → 0:00:05.000 at 2×", Get<TextBlock>("LengthText").Text);
            Get<Slider>("VolumeSlider").Value = -10;
            Assert.Equal("-10 dB", Get<TextBlock>("VolumeValue").Text);
            Get<Slider>("FadeInSlider").Value = 1.5;
            Get<Slider>("FadeOutSlider").Value = 1;
            Get<CheckBox>("MuteBox").IsChecked = true;
            Get<ComboBox>("TransitionBox").SelectedIndex = 1;     // crossfade
            Get<Slider>("TransitionDurationSlider").Value = 2;
            Click("TransitionToAllButton");
            path = await SaveProjectAsync();
            var p = Project.Load(path);
            var c = p.Clips[0];
            Assert.Equal((2.0, -10.0, 1.5, 1.0, true), (c.Speed, c.VolumeDb, c.FadeIn, c.FadeOut, c.Mute));
            Assert.All(p.Clips.Take(2), x => Assert.Equal((TransitionKind.Crossfade, 2.0), (x.TransitionToNext.Kind, x.TransitionToNext.Duration)));
            Assert.Equal(TransitionKind.None, p.Clips[2].TransitionToNext.Kind);
        });
        // 5 s + 6 s + 6 s, less two transitions of 2 s.
        Assert.Equal(13, Export(path, "joined.mp4").Duration, 0);
    }
}
