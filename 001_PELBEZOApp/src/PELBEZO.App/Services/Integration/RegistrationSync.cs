namespace Pelbezo.App.Services.Integration;

internal sealed class RegistrationSync : IDisposable
{
    private readonly Pelbezo.Core.Settings.SettingsService _settings;
    private readonly Pelbezo.Core.Integration.BrowserRegistration _browser;
    private readonly Pelbezo.Core.Integration.StartupRegistration _startup;
    private readonly Pelbezo.Core.Integration.ProtocolRegistration _protocol;
    private readonly string _exePath;
    private readonly string _exeDir;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// This is the cached setting. SyncAll reads it, and OnSettingsChanged writes it on whatever
    /// thread raises Changed. It is volatile so each side sees the latest write without a lock.
    /// </summary>
    private volatile bool _runAtStartup;

    public RegistrationSync(Pelbezo.Core.Settings.SettingsService settings,
        Pelbezo.Core.Integration.BrowserRegistration browser,
        Pelbezo.Core.Integration.StartupRegistration startup,
        Pelbezo.Core.Integration.ProtocolRegistration protocol,
        string exePath, IUiDispatcher ui)
    {
        _ui = ui;
        _settings = settings;
        _browser = browser;
        _startup = startup;
        _protocol = protocol;
        _exePath = exePath;
        // GetFullPath runs first so that a relative exePath still yields a directory.
        // GetDirectoryName returns null for a root path, and the app base directory is used in
        // that case.
        _exeDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(exePath))
            ?? AppContext.BaseDirectory;
        _runAtStartup = settings.Current.General.RunAtStartup;
        // The subscription is made in the constructor, so Dispose must be called to detach this
        // instance from the settings service.
        _settings.Changed += OnSettingsChanged;
    }

    public void SyncAll(bool firstRun = false)
    {
        try
        {
            var runAtStartup = _runAtStartup;

            // This applies only on a first run where the setting asks for startup but no entry
            // exists. The missing entry is kept, and the setting is turned off to match it.
            if (firstRun && runAtStartup && !_startup.IsEnabled(null))
            {
                Pelbezo.Core.Util.Log.Info(
                    "First start without a startup entry: \"Start with Windows\" stays off, as chosen in Setup");
                // Both the local and the field are cleared. Apply below then uses false, and the
                // Changed event raised by the posted Save sees no change, so it does not apply the
                // entry a second time.
                runAtStartup = _runAtStartup = false;
                // Deliberately through the UI thread and through settings.
                _ui.Post(() =>
                {
                    _settings.Current.General.RunAtStartup = false;
                    _settings.Save();
                    return Task.CompletedTask;
                }, "Keeping Setup's \"Start with Windows\" choice");
            }

            var hostPath = Pelbezo.Core.Integration.BrowserRegistration.HostExePath(_exeDir);
            // If the host executable is missing, browser registration is neither repaired nor
            // touched and only a log line is written.
            if (System.IO.File.Exists(hostPath))
            {
                if (_browser.EnsureRegistered(_exeDir))
                    Pelbezo.Core.Util.Log.Info("Browser integration registration repaired");
            }
            else
            {
                Pelbezo.Core.Util.Log.Info(
                    $"{System.IO.Path.GetFileName(hostPath)} is not next to the app; browser registration left alone");
            }

            // Apply runs on every pass with the effective value, whatever state the entry is
            // currently in.
            _startup.Apply(runAtStartup, _exePath);

            if (_protocol.EnsureRegistered(_exePath))
                Pelbezo.Core.Util.Log.Info("pelbezo:// handler registration repaired");
        }
        catch (Exception ex)
        {
            // An exception from any step skips the remaining steps and is logged, not rethrown.
            // For example, a throwing browser registration means neither the startup entry nor the
            // handler is checked on that pass.
            Pelbezo.Core.Util.Log.Warn("Registration self-check failed", ex);
        }
    }

    private void OnSettingsChanged(Pelbezo.Core.Settings.AppSettings s)
    {
        var wanted = s.General.RunAtStartup;
        // Repeated values and changes to other settings return here, so only a real flip of
        // RunAtStartup reaches Apply.
        if (wanted == _runAtStartup) return;
        _runAtStartup = wanted;

        // Apply runs on the thread pool and the task is discarded, so the settings event returns
        // without waiting for the registry work.
        _ = Task.Run(() => _startup.Apply(wanted, _exePath));
    }

    public void Dispose()
    {
        _settings.Changed -= OnSettingsChanged;
    }
}
