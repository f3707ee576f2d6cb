/*
 * Lists what a conversion can write (three video containers, three audio-only formats) and stream
 * kinds; OutputFormat is stored in JSON by name.
 */
namespace LightCut.Core;

/// <summary>What conversion writes.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<OutputFormat>))]
public enum OutputFormat
{
    Mp4,
    Mkv,
    Mov,
    Mp3,
    M4a,
    Wav
}

public enum StreamKind
{
    Video,
    Audio,
    Subtitle,
    Attachment,
    Data
}
