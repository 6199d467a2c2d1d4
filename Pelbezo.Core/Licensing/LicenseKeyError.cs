namespace Pelbezo.Core.Licensing;

/// <summary>Why a key was refused, in the order the checks run.</summary>
public enum LicenseKeyError
{
    None,
    Empty,
    NotAKey,
    Malformed,
    InvalidSignature,
}
