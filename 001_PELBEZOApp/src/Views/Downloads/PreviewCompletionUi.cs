using System;
using System.Threading.Tasks;

using Pelbezo.App.ViewModels.Downloads;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Views.Downloads.Design;

/// <summary>
/// The completion boundary for the design window: callbacks run where they were posted and no
/// window is ever shown.
/// </summary>
public sealed class PreviewCompletionUi : ICompletionUi
{
    public void Post(Action action) => action();
    public void ShowComplete(Guid downloadId) { }
    public Task<bool> ConfirmPowerActionAsync(CompletionAction action) => Task.FromResult(false);
}
