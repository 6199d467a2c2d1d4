namespace Pelbezo.Core.Integration;

/// <summary>The other end of a pipe connection is gone (or was never there): a request could not be sent or will get
/// no reply.</summary>
public sealed class IpcUnavailableException : Exception
{
    public IpcUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
