namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>What the operator chose after a crash.</summary>
internal enum CrashChoice
{
    Continue,
    Exit,
    /// <summary>The crash handler's word for Exit: the window was closed and the app cannot go on.</summary>
    Close = Exit,
    Restart,
}
