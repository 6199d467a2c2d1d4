namespace Pelbezo.App.Localization;

/// <summary>Button captions carry WPF access keys ("_Save to"); a dialog title made from one must not.</summary>
public static class AccessKeys
{
    /// <summary>The caption as read: a single underscore (the access key mark) goes, a doubled one stays as one. The
    /// rule is <see cref="Controls.PlainText"/>'s, which strips the marks from captions shown as plain text.</summary>
    public static string Strip(string text) => Controls.PlainText.StripAccessKey(text);
}
