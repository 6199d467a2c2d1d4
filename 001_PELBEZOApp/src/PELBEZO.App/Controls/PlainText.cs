/*
 * Exposes an attached Text property that, when set on a TextBlock, writes the value into its Text
 * with access-key underscores removed. StripAccessKey does the conversion and can also be called
 * on its own.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Pelbezo.App.Controls;

/// <summary>Sets the text of a <c>TextBlock</c> with WPF's access-key underscores removed.</summary>
public static class PlainText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(PlainText),
            new PropertyMetadata(null, (d, e) =>
            {
                // Targets that are not TextBlocks are ignored silently.
                if (d is TextBlock t)
                    t.Text = StripAccessKey(e.NewValue as string);
            }));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    /// <summary>Removes access-key marks: <c>__</c> → <c>_</c>, any other <c>_</c> is dropped.</summary>
    public static string StripAccessKey(string? text)
    {
        // A null or empty input gives "", so a TextBlock is never handed null.
        if (string.IsNullOrEmpty(text)) return "";
        var b = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '_')
            {
                // A doubled underscore keeps one and skips its partner, while a lone one is
                // dropped; "a__b_c" becomes "a_bc", and "___" becomes "_".
                if (i + 1 < text.Length && text[i + 1] == '_') { b.Append('_'); i++; }
            }
            else
            {
                b.Append(text[i]);
            }
        }
        return b.ToString();
    }
}
