using System.Windows;
using Pelbezo.Core;
using Pelbezo.Core.Downloads;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Licensing;
using Pelbezo.Core.Media;
using Pelbezo.Core.Settings;
using Pelbezo.App.Services;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>The shell's services, bundled so its constructor stays readable and tests build one instance.</summary>
public sealed record MainServices(
    IDownloadManager Downloads,
    IQueueManager Queues,
    SettingsService Settings,
    ILicenseService License,
    AppState State,
    IHttpEngine? Engine = null)
{
    public static MainServices FromCore(CoreServices core, AppState state) =>
        new(core.Downloads, core.Queues, core.Settings, core.License, state, core.Engine);
}
