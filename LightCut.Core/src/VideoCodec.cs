using System.Text.Json.Serialization;

namespace LightCut.Core;

/// <summary>Re-encode targets. Copy keeps the video stream as it is.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<VideoCodec>))]
public enum VideoCodec
{
    /// <summary>
    /// Copy is 0, so an unset codec means stream copy.
    /// </summary>
    Copy,
    H264,
    Hevc,
    Av1,
    Vp9
}
