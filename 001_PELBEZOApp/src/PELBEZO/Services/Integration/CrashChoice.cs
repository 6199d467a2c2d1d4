namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>What the operator chose after a crash.</summary>
internal enum CrashChoice
{
    Continue,
    Exit,
    Restart,
}
