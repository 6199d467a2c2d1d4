using Pelbezo.App.Localization;
using Pelbezo.Core.Downloads;

namespace Pelbezo.App.ViewModels.Downloads;

/// <summary>
///     Asks whether a copied link should be downloaded.
/// </summary>
public sealed class ClipboardPromptViewModel : ViewModelBase
{
    public ClipboardPromptViewModel(IDownloadsServices services, string url)
    {
        _services = services;
        Url = url.Trim();
        // The file name the address carries, or its host when it has none;
        // text that is not an address is shown as it is.
        FileName = DownloadUrl.TryNormalize(Url, out var address)
            ? DownloadFileNames.FromUrl(address!) ?? address!.Host
            : Url;
        DownloadCommand = new RelayCommand(() => Finish(true));
        IgnoreCommand = new RelayCommand(() => Finish(false));
        StopMonitoringCommand = new RelayCommand(StopMonitoring);
    }

    public RelayCommand DownloadCommand { get; }
    public RelayCommand IgnoreCommand { get; }

    /// <summary>
    ///     The prompt's "Don't monitor clipboard" link: turns clipboard
    ///     monitoring off instead of only dismissing this one copy.
    /// </summary>
    public RelayCommand StopMonitoringCommand { get; }

    /// <summary>
    ///     The copied link, trimmed.
    /// </summary>
    public string Url { get; }

    public string FileName { get; }

    /// <summary>
    ///     The host of the link, for "Download from [host]". Empty when the
    ///     copied text was not an address at all.
    /// </summary>
    public string Host => DownloadUrl.TryNormalize(Url, out var address) ? address!.Host : "";

    public bool Result { get; private set; }

    private void Finish(bool download)
    {
        Result = download;
        Interaction.Close(download);
    }

    private void StopMonitoring()
    {
        if (_services.Settings.General.MonitorClipboard)
        {
            _services.Settings.General.MonitorClipboard = false;
            _services.SaveSettings();
        }
        Finish(false);
    }

    public IDialogInteraction Interaction { get; set; } = NullInteraction.Instance;

    private readonly IDownloadsServices _services;
}
