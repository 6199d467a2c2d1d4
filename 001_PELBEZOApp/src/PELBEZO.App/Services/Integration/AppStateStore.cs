using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>Remembered between runs: browser extension contact and update checks.</summary>
internal sealed class PersistedAppState
{
    public bool ExtensionSeen { get; set; }
    public string? ExtensionVersion { get; set; }
    public DateTime? LastExtensionContact { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public string? SkippedUpdateVersion { get; set; }
}

/// <summary>
/// Small state the shell keeps about itself, stored as app-state.json in the data folder.
/// Reads and writes are serialized; a failed save is logged and otherwise ignored.
/// </summary>
internal sealed class AppStateStore
{
    public const string FileName = "app-state.json";

    private readonly string _path;
    private PersistedAppState _state;
    private readonly object _gate = new();

    public AppStateStore(string dataDir)
    {
        _path = Path.Combine(dataDir, FileName);
        _state = JsonStore.Load<PersistedAppState>(_path) ?? new PersistedAppState();
    }

    public string FilePath => _path;

    public PersistedAppState Snapshot()
    {
        lock (_gate)
        {
            return new PersistedAppState
            {
                ExtensionSeen = _state.ExtensionSeen,
                ExtensionVersion = _state.ExtensionVersion,
                LastExtensionContact = _state.LastExtensionContact,
                LastUpdateCheck = _state.LastUpdateCheck,
                SkippedUpdateVersion = _state.SkippedUpdateVersion,
            };
        }
    }

    public void Update(Action<PersistedAppState> change)
    {
        lock (_gate)
        {
            change(_state);
            try { JsonStore.Save(_path, _state); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Saving {FileName} failed", ex);
            }
        }
    }
}
