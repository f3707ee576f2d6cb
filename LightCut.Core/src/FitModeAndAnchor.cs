using System.Text.Json.Serialization;

namespace LightCut.Core;

/// <summary>
///     How a clip fills the output canvas when aspects differ: Fit letterboxes, Fill crops to fill, Stretch distorts.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<FitMode>))]
public enum FitMode
{
    /// <summary>
    /// Fit is 0, the default. Names are stored in JSON, so renaming breaks saved projects.
    /// </summary>
    Fit,

    Fill,
    Stretch
}

/// <summary>
///     Which part of a clip survives when sizes differ: the 3x3 anchors (corners, edges, center) or a free Custom
///     position.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Anchor>))]
public enum Anchor
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Center,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
    Custom
}
