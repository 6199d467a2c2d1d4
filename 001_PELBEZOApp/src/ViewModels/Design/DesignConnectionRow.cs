using Pelbezo.App.Views.Shell;

namespace Pelbezo.App.ViewModels.Design;

/// <summary>A design-time row of the connections table.</summary>
public sealed record DesignConnectionRow(int Number, string DownloadedText, string InfoText, bool IsActive)
    : IConnectionRow;
