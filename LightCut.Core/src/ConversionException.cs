namespace LightCut.Core;

/// <summary>Conversion problem — the message is meant to be shown to the user.</summary>
public sealed class ConversionException(string message) : Exception(message);
