/*
 * Runs the export panel of the main window. Fixed tables pair display names with anchors, text
 * colours and source colours. Load methods copy `_project` and `Ex` values into the controls.
 * Change handlers return early while `_loading` is set; otherwise they write the control's value
 * back and call `ExportChanged`. Two helpers draw rectangles on `OverlayCanvas`, and `FrameMap`
 * turns frame coordinates into canvas coordinates.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using LightCut.Core;

namespace LightCut.Views;

public partial class MainWindow
{
    private static readonly string[] VideoExtensions =
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".webm", ".mts", ".m2ts", ".ts",
        ".mpg", ".mpeg", ".vob", ".3gp", ".flv", ".mxf", ".dv", ".ogv"
    };

    private static readonly (string Name, Anchor Value)[] AnchorNames =
    {
        ("Bottom (subtitle)", Anchor.Bottom),
        ("Bottom left", Anchor.BottomLeft),
        ("Bottom right", Anchor.BottomRight),
        ("Centre", Anchor.Center),
        ("Left", Anchor.Left),
        ("Right", Anchor.Right),
        ("Top", Anchor.Top),
        ("Top left", Anchor.TopLeft),
        ("Top right", Anchor.TopRight),
    };

    private static readonly (string Name, string Hex)[] TextColors =
    {
        ("White", "#FFFFFF"),
        ("Yellow", "#FFE100"),
        ("Black", "#000000"),
        ("Red", "#E53935"),
        ("Orange", "#FB8C00"),
        ("Green", "#43A047"),
        ("Light blue", "#4FC3F7"),
        ("Blue", "#1E63D6"),
        ("Pink", "#EC407A"),
        ("Grey", "#9E9E9E"),
    };

    /// <summary>
    /// Entry order must match the items of `LogoPositionBox`, because both loading and
    /// `LogoPositionChanged` go by index. A stored anchor missing here, such as `Left`, loads as
    /// entry 0, which is Top right.
    /// </summary>
    private static readonly (string Name, Anchor Value)[] LogoPositions =
    {
        ("Top right", Anchor.TopRight),
        ("Top left", Anchor.TopLeft),
        ("Bottom right", Anchor.BottomRight),
        ("Bottom left", Anchor.BottomLeft),
        ("Centre", Anchor.Center),
        ("Top", Anchor.Top),
        ("Bottom", Anchor.Bottom),
    };

    private static readonly Avalonia.Media.Color[] SourceColors =
    {
        Avalonia.Media.Color.Parse("#3B82F6"),
        Avalonia.Media.Color.Parse("#10B981"),
        Avalonia.Media.Color.Parse("#F59E0B"),
        Avalonia.Media.Color.Parse("#8B5CF6"),
        Avalonia.Media.Color.Parse("#EF4444"),
        Avalonia.Media.Color.Parse("#06B6D4"),
        Avalonia.Media.Color.Parse("#EC4899"),
        Avalonia.Media.Color.Parse("#84CC16"),
    };

    /// <summary>
    /// Only an exact zero gives "0". A positive value gets a "+", and a negative value takes its
    /// minus from the format. For example, 2.4 gives "+2", -3 gives "-3", and 0.3 gives "+0".
    /// </summary>
    internal static string FormatSigned(double v) => v == 0 ? "0" : ((v > 0 ? "+" : "") + Inv.F(v, "0"));

    private async void OutputBrowse(object? s, RoutedEventArgs e) => await BrowseOutputAsync();

    /// <summary>A format was chosen · point the file name at that format too.</summary>
    private void SetOutputFormat(ExportSettings e, OutputFormat v)
    {
        e.Format = v;
        // A blank path stays blank. Otherwise only the extension changes, so "clip.mov" becomes
        // "clip" plus the new format's extension.
        if (!string.IsNullOrWhiteSpace(e.OutputPath))
            e.OutputPath = System.IO.Path.ChangeExtension(e.OutputPath, e.Extension);
        // Posted rather than called, so the controls are reloaded after the current selection
        // handler has returned.
        Avalonia.Threading.Dispatcher.UIThread.Post(LoadExportToUi);
    }

    // ---------- music ----------
    private async void MusicBrowse(object? s, RoutedEventArgs e)
    {
        var f = await PickFileAsync("Choose background music", new[]
        {
            new Avalonia.Platform.Storage.FilePickerFileType("Audio")
            { Patterns = new[] { "*.mp3", "*.m4a", "*.aac", "*.wav", "*.flac", "*.ogg", "*.opus", "*.wma" } },
            Avalonia.Platform.Storage.FilePickerFileTypes.All
        });
        // A cancelled picker returns null and leaves the box unchanged.
        if (f != null) MusicPathBox.Text = f;
    }
    private void MusicClear(object? s, RoutedEventArgs e) => MusicPathBox.Text = "";

    // ---------- logo ----------
    private void LoadLogoToUi()
    {
        LogoPathBox.Text = _project.Watermark.ImagePath;
        // `FindIndex` gives -1 for an anchor not in `LogoPositions`, and `Math.Max` turns that
        // into the first entry.
        LogoPositionBox.SelectedIndex = Math.Max(0, Array.FindIndex(LogoPositions, a => a.Value == _project.Watermark.Position));
        LogoSizeSlider.Value = _project.Watermark.SizePercent;
        LogoSizeValue.Text = Inv.F(LogoSizeSlider.Value, "0") + " %";
        LogoOpacitySlider.Value = _project.Watermark.Opacity;
        // Opacity is stored from 0 to 1 and shown as a percentage, so 0.75 shows "75 %".
        LogoOpacityValue.Text = Inv.F(LogoOpacitySlider.Value * 100, "0") + " %";
    }
    private void LogoPathChanged(object? s, TextChangedEventArgs e)
    {
        // TextChanged arrives after _loading is over, so text that LoadLogoToUi put in is no edit.
        var path = LogoPathBox.Text?.Trim().Trim('"') ?? "";
        // Equal text is no change, so retyping the same path does not call `ExportChanged`.
        if (_loading || path == _project.Watermark.ImagePath) return;
        _project.Watermark.ImagePath = path;
        ExportChanged();
    }
    private async void LogoBrowse(object? s, RoutedEventArgs e)
    {
        var f = await PickFileAsync("Choose a logo", new[]
        { new Avalonia.Platform.Storage.FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp" } } });
        if (f != null) LogoPathBox.Text = f;
    }
    private void LogoClear(object? s, RoutedEventArgs e) => LogoPathBox.Text = "";
    private void LogoPositionChanged(object? s, SelectionChangedEventArgs e)
    {
        // An index of -1 means nothing is selected; it would otherwise index outside the table.
        if (_loading || LogoPositionBox.SelectedIndex < 0) return;
        _project.Watermark.Position = LogoPositions[LogoPositionBox.SelectedIndex].Value;
        ExportChanged();
    }
    private void LogoSizeChanged(object? s, RangeBaseValueChangedEventArgs e)
    {
        // The label updates before the `_loading` check so it follows the slider even during
        // loading.
        LogoSizeValue.Text = Inv.F(LogoSizeSlider.Value, "0") + " %";
        if (_loading) return;
        // Stored as a whole percent, so 12.6 becomes 13.
        _project.Watermark.SizePercent = Math.Round(LogoSizeSlider.Value);
        ExportChanged();
    }
    private void LogoOpacityChanged(object? s, RangeBaseValueChangedEventArgs e)
    {
        LogoOpacityValue.Text = Inv.F(LogoOpacitySlider.Value * 100, "0") + " %";
        if (_loading) return;
        // Kept to two decimals, so 0.456 becomes 0.46.
        _project.Watermark.Opacity = Math.Round(LogoOpacitySlider.Value, 2);
        ExportChanged();
    }
    private void LoadSplitToUi() =>
        SegmentBox.Value = Ex.SegmentMinutes;

    private void SegmentChanged(object? s, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
    {
        if (_loading) return;
        // An empty box counts as 5 minutes, and values are held to 1 to 30, so 45 becomes 30.
        Ex.SegmentMinutes = (int)Math.Clamp(SegmentBox.Value ?? 5, 1, 30);
        ExportChanged();
    }
    private async void TempFolderBrowse(object? s, RoutedEventArgs e)
    {
        // The picker opens at the current temporary folder.
        var f = await PickFolderAsync("Folder for temporary pieces", Ex.TempFolder);
        if (f != null) TempFolderBox.Text = f;
    }
    // ---------- drawn tools ----------
    private readonly struct FrameMap
    {
        /// <summary>
        /// `Scale` multiplies frame units into canvas units, and `Offset` is where the frame's
        /// top-left sits on the canvas.
        /// </summary>
        public readonly double Scale; public readonly (double, double) Offset;
        public FrameMap(double scale, (double, double) offset) { Scale = scale; Offset = offset; }
    }

    private void Stroke(LightCut.Core.Rect r, IBrush stroke, double thickness, IBrush? fill, in FrameMap map)
    {
        // Width and height are at least 1, so a zero-sized rectangle still shows. For example, a 0
        // by 0 rectangle is drawn as 1 by 1.
        var rect = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = Math.Max(1, r.W * map.Scale), Height = Math.Max(1, r.H * map.Scale),
            Stroke = stroke, StrokeThickness = thickness, Fill = fill
        };
        // With X=100, Scale 0.5 and Offset (20, 10), the left edge lands at 20 + 50 = 70.
        Canvas.SetLeft(rect, map.Offset.Item1 + r.X * map.Scale);
        Canvas.SetTop(rect, map.Offset.Item2 + r.Y * map.Scale);
        OverlayCanvas.Children.Add(rect);
    }

    /// <summary>Covers what is cut away: the part outside the crop frame.</summary>
    private void Shade(double x, double y, double w, double h, in FrameMap map)
    {
        // Unlike `Stroke`, these values are already canvas units. Bands with no width or height
        // are skipped, so no empty rectangle is added.
        if (w <= 0 || h <= 0) return;
        var rect = new Avalonia.Controls.Shapes.Rectangle { Width = w, Height = h, Fill = Palette.CropShade };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        OverlayCanvas.Children.Add(rect);
    }
}
