using Pelbezo.App.Controls;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace Pelbezo.App.ViewModels.Main;

// Inline bidi markup (LRE/RLE/PDF) for mixed-direction text.
public static class BidiText
{
    public const char LeftToRightEmbedding = '\x202A';   // LRE
    public const char RightToLeftEmbedding = '\x202B';   // RLE
    public const char PopDirectionalFormatting = '\x202C'; // PDF

    // Wrap a text string so it's embedded at its true reading direction.
    public static string Embed(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var embedding = Ui.DetectDirection(text) == FlowDirection.RightToLeft
            ? RightToLeftEmbedding : LeftToRightEmbedding;
        return $"{embedding}{text}{PopDirectionalFormatting}";
    }

    // Strip inline bidi markup from a string.
    public static string Strip(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch == LeftToRightEmbedding || ch == RightToLeftEmbedding || ch == PopDirectionalFormatting)
                continue; // skip control chars
            sb.Append(ch);
        }
        return sb.ToString();
    }

    // Split a string into (direction, segment) runs at LRE/RLE/PDF boundaries.
    // Returns list of segments with their direction tags.
    public static IReadOnlyList<(string Text, FlowDirection? Direction)> Split(string text)
    {
        var segments = new List<(string, FlowDirection?)>();
        if (string.IsNullOrEmpty(text)) return segments;

        var current = new StringBuilder();
        FlowDirection? currentDir = null;

        foreach (var ch in text)
        {
            if (ch == LeftToRightEmbedding || ch == RightToLeftEmbedding)
            {
                Flush(segments, current, currentDir);
                currentDir = ch == RightToLeftEmbedding ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            }
            else if (ch == PopDirectionalFormatting)
            {
                Flush(segments, current, currentDir);
                currentDir = null;
            }
            else
            {
                current.Append(ch);
            }
        }

        Flush(segments, current, currentDir);
        return segments;
    }

    private static void Flush(List<(string Text, FlowDirection? Direction)> segments, StringBuilder current, FlowDirection? direction)
    {
        if (current.Length == 0) return;
        segments.Add((current.ToString(), direction));
        current.Clear();
    }
}
