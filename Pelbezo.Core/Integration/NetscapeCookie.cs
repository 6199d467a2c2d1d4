namespace Pelbezo.Core.Integration;

/// <summary>One browser cookie, as the extension sends it and as a Netscape cookies file line holds it.</summary>
public sealed class NetscapeCookie
{
    public string Domain { get; set; } = "";

    public string Name { get; set; } = "";

    public string Value { get; set; } = "";

    public string Path { get; set; } = "/";

    public bool Secure { get; set; }

    public bool HttpOnly { get; set; }

    /// <summary>Unix seconds; 0 for a session cookie.</summary>
    public long Expires { get; set; }
}
