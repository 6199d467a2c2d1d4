using Pelbezo.Core.Storage;
using Pelbezo.Core.Util;

namespace Pelbezo.Core.Licensing;

/// <summary>
/// The licence and the trial. The trial runs <see cref="TrialDays"/> days from the first run and is kept
/// in the data folder with the latest time the program has seen, so setting the clock back does not give
/// days back: the trial never counts from a time earlier than one it already saw. An activated key is
/// stored there too and checked again on every start, so an edited file cannot pass for a licence.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>The trial's length, as the registration page says it.</summary>
    public const int TrialDays = 30;

    /// <summary>How far the clock must move before the latest-seen time is written again.</summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(10);

    private readonly string _file;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private LicenseFile _state;
    private LicensePayload? _licence;
    private LicenseState? _lastState;
    private DateTime _savedSeenUtc;

    public LicenseService(AppPaths paths, TimeProvider? time = null)
    {
        _file = Path.Combine(paths.DataDir, "license.json");
        _time = time ?? TimeProvider.System;
        var now = _time.GetUtcNow().UtcDateTime;
        _state = JsonStore.Load<LicenseFile>(_file) ?? new LicenseFile();
        var fresh = _state.FirstRunUtc is null;
        _state.FirstRunUtc ??= now;
        _state.LastSeenUtc ??= now;
        _savedSeenUtc = _state.LastSeenUtc.Value;

        if (_state.Key is { } key)
        {
            var check = LicenseKeyCheck.Verify(key);
            if (check.IsValid) _licence = check.Payload;
            else Log.Warn($"The stored licence key was refused ({check.Error}); running on the trial");
        }
        if (fresh) Save();
    }

    public event Action<LicenseInfo>? Changed;

    public LicenseInfo Current
    {
        get
        {
            LicenseInfo info;
            bool changed;
            lock (_gate)
            {
                info = Compute();
                changed = _lastState is { } last && last != info.State;
                _lastState = info.State;
            }
            // The trial running out (or a licence reaching its end) is a change too.
            if (changed) Changed?.Invoke(info);
            return info;
        }
    }

    public bool CanDownload => Current.State is LicenseState.Trial or LicenseState.Licensed;

    public string? Activate(string key)
    {
        var check = LicenseKeyCheck.Verify(key);
        if (!check.IsValid)
        {
            Log.Info($"A licence key was refused: {check.Error}");
            return "The licence key is not valid.";
        }
        lock (_gate)
        {
            if (check.Payload.ExpiresAtUtc is { } end && end <= Now())
            {
                Log.Info("A licence key was refused: it has expired");
                return $"The licence expired on {end:yyyy-MM-dd}.";
            }
            _state.Key = key.Trim();
            _licence = check.Payload;
            Save();
        }
        Log.Info("Licence activated");
        Raise();
        return null;
    }

    public void Deactivate()
    {
        lock (_gate)
        {
            _state.Key = null;
            _licence = null;
            Save();
        }
        Log.Info("Licence removed");
        Raise();
    }

    private void Raise()
    {
        LicenseInfo info;
        lock (_gate)
        {
            info = Compute();
            _lastState = info.State;
        }
        Changed?.Invoke(info);
    }

    /// <summary>The state right now. Called under the lock.</summary>
    private LicenseInfo Compute()
    {
        var now = Now();
        if (_licence is { } l && (l.ExpiresAtUtc is not { } end || end > now))
        {
            return new LicenseInfo
            {
                State = LicenseState.Licensed,
                LicensedTo = l.Name,
                Email = l.Email,
                Edition = l.Edition,
                IssuedAt = l.IssuedAtUtc,
                ExpiresAt = l.ExpiresAtUtc,
            };
        }

        var left = (_state.FirstRunUtc!.Value.AddDays(TrialDays) - now).TotalDays;
        var days = (int)Math.Clamp(Math.Ceiling(left), 0, TrialDays);
        return new LicenseInfo
        {
            State = days > 0 ? LicenseState.Trial : LicenseState.TrialExpired,
            TrialDaysLeft = days,
            // A licence that ran out still says whose it was.
            LicensedTo = _licence?.Name,
            Email = _licence?.Email,
            Edition = _licence?.Edition,
            ExpiresAt = _licence?.ExpiresAtUtc,
        };
    }

    /// <summary>The clock, never earlier than the latest time already seen. Called under the lock.</summary>
    private DateTime Now()
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var seen = _state.LastSeenUtc ?? now;
        if (now <= seen) return seen;
        _state.LastSeenUtc = now;
        // Measured from the time last written, so frequent checks still get it written.
        if (now - _savedSeenUtc >= SaveEvery) Save();
        return now;
    }

    private void Save()
    {
        try
        {
            JsonStore.Save(_file, _state);
            _savedSeenUtc = _state.LastSeenUtc ?? _savedSeenUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Saving the licence state failed", ex);
        }
    }

    /// <summary>What <c>license.json</c> holds.</summary>
    private sealed class LicenseFile
    {
        public DateTime? FirstRunUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public string? Key { get; set; }
    }
}
