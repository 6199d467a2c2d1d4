using System.Text;

namespace Pelbezo.App.Localization;

/// <summary>Button captions carry WPF access keys ("_Save to"); a dialog title made from one must not.</summary>
public static class AccessKeys
{
    /// <summary>The caption as read: a single underscore (the access key mark) goes, a doubled one stays as one.</summary>
    public static string Strip(string text)
    {
        var plain = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '_' && i + 1 < text.Length && text[i + 1] == '_') { plain.Append('_'); i++; }
            else if (text[i] != '_') plain.Append(text[i]);
        }
        return plain.ToString();
    }
}
