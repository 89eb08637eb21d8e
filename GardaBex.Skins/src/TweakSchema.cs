/*
 * Describes adjustable skin settings as records: each nested variant passes its key and label to
 * the base and adds its own default value.
 */
using System.Collections.Immutable;

namespace GardaBex.Skins;

public abstract record TweakSchema(string Key, string Label)
{
    public sealed record SliderTweak(string Key, string Label,
        double Min, double Max, double Default, double Step, string Unit)
        : TweakSchema(Key, Label);

    public sealed record ToggleTweak(string Key, string Label, bool Default)
        : TweakSchema(Key, Label);

    /// <summary>
    /// Default is held as plain text; nothing here checks it against Options.
    /// </summary>
    public sealed record SegmentTweak(string Key, string Label,
        ImmutableArray<string> Options, string Default)
        : TweakSchema(Key, Label);

    public sealed record ColorTweak(string Key, string Label, string Default)
        : TweakSchema(Key, Label);
}
