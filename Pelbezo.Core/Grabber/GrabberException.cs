namespace Pelbezo.Core.Grabber;

/// <summary>The start page could not be scanned; the message says why ("The server answered HTTP 403 (Forbidden).").</summary>
public sealed class GrabberException(string message, Exception? inner = null) : Exception(message, inner);
