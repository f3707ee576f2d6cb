using Avalonia.Media;

namespace LightCut.Views;

/// <summary>The window's own colours: the trim range, the drawn crop and blur boxes and the result banners.</summary>
public static class Palette
{
    public static readonly IBrush RangeBack = new SolidColorBrush(Color.Parse("#40808080"));
    public static readonly IBrush Range = new SolidColorBrush(Color.Parse("#3B82F6"));
    public static readonly IBrush Crop = new SolidColorBrush(Color.Parse("#FFD54F"));
    public static readonly IBrush Blur = new SolidColorBrush(Color.Parse("#EC407A"));
    /// <summary>Darkens what the crop removes.</summary>
    public static readonly IBrush CropShade = new SolidColorBrush(Color.Parse("#A0000000"));
    public static readonly IBrush OkBg = new SolidColorBrush(Color.Parse("#D7F5DD"));
    public static readonly IBrush WarningBg = new SolidColorBrush(Color.Parse("#FFF1C2"));
    public static readonly IBrush ErrorBg = new SolidColorBrush(Color.Parse("#FADBD8"));
}
