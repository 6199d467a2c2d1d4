namespace Pelbezo.Core.Models;

/// <summary>What happens after a queue (or a download) finishes. Callers of several generations use different names
/// for the same action; synonyms share a value.</summary>
public enum CompletionAction
{
    None = 0,
    Nothing = None,
    Exit = 1,
    ExitApp = Exit,
    ExitProgram = Exit,
    Shutdown = 2,
    Sleep = 3,
    Hibernate = 4,
}
