/*
 * Option enums for quality, encoder speed, GPU use, export mode and the after-conversion action,
 * each read and written in JSON as its member name.
 */
using System.Text.Json.Serialization;

namespace LightCut.Core;

/// <summary>
/// Five steps from Best to Smallest; declaration order sets each numeric value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Quality>))]
public enum Quality
{
    Best,

    High,
    Balanced,
    Small,
    Smallest
}

[JsonConverter(typeof(JsonStringEnumConverter<EncoderSpeed>))]
public enum EncoderSpeed
{
    Fastest,

    Fast,
    Balanced,
    Slow,
    Slowest
}

/// <summary>How conversion uses the GPU: not at all, automatically, or a specific hardware encoder.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<HwAccel>))]
public enum HwAccel
{
    /// <summary>
    /// None is first, so an unset HwAccel defaults to it.
    /// </summary>
    None,
    Auto,
    Nvenc,
    Qsv,
    Amf,
    VideoToolbox,
    Vaapi
}

[JsonConverter(typeof(JsonStringEnumConverter<ExportMode>))]
public enum ExportMode
{
    Auto,
    Lossless,
    ReEncode
}

[JsonConverter(typeof(JsonStringEnumConverter<WhenDone>))]
public enum WhenDone
{
    Nothing,
    Sleep,
    Shutdown
}
