using System;
using System.Globalization;
using Pelbezo.Core.Media;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>One of a save rule's menu entries: a height ("1080"/"720") or an audio
/// format ("mp3"/"m4a").</summary>
public sealed record RuleChoice(string Key, string Label)
{
    /// <summary>Whether the choice names an audio format rather than a resolution.</summary>
    public bool IsAudio => Key.StartsWith("mp3", StringComparison.Ordinal)
                           || Key is "m4a" or "opus";

    /// <summary>The vertical resolution a video choice names, else null.</summary>
    public int? Height => int.TryParse(Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int h)
        ? h : null;

    /// <summary>The audio format a choice names: "mp3" for any mp3 choice, else the key
    /// itself.</summary>
    public string? AudioFormat => Key.StartsWith("mp3", StringComparison.Ordinal) ? "mp3" : Key;

    /// <summary>An "mp3-320" choice's kbps figure, else 0.</summary>
    public int AudioBitrateKbps => Key.StartsWith("mp3-", StringComparison.Ordinal)
        && int.TryParse(Key[4..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) ? b : 0;
}
