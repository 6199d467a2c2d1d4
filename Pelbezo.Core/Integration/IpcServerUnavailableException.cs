namespace Pelbezo.Core.Integration;

/// <summary>Another process (or another server in this one) already owns the pipe name, so this one cannot listen.</summary>
public sealed class IpcServerUnavailableException : Exception
{
    public IpcServerUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
