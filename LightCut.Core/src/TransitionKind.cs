/*
 * Transition styles between clips; JSON stores each member by name, so renaming one changes the
 * stored text.
 */
using System.Text.Json.Serialization;

namespace LightCut.Core;

/// <summary>Video transition styles between clips.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<TransitionKind>))]
public enum TransitionKind
{
    /// <summary>
    /// None is first, so it is the zero default.
    /// </summary>
    None,

    Crossfade,
    FadeBlack,
    FadeWhite,
    Dissolve,
    WipeLeft,
    WipeRight,
    WipeUp,
    WipeDown,
    SlideLeft,
    SlideRight,
    CircleOpen,
    CircleClose,
    Radial,
    Pixelize
}
