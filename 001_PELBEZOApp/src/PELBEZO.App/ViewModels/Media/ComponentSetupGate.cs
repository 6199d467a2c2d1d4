using System;
using System.Threading.Tasks;

namespace Pelbezo.App.ViewModels.Media;

/// <summary>
/// Keeps the setup from starting several times at once. Each stage calls <see cref="EnsureAsync"/> with
/// its own readiness check; one setup runs, and every stage asking while it is running joins that run and
/// then checks its own condition instead of prompting again. A setup that ended without success is not
/// started again by the stages that were waiting for it.
/// </summary>
public sealed class ComponentSetupGate
{
    public bool IsRunning => _running is { IsCompleted: false };

    /// <summary>
    /// Runs the setup when it is needed and reports whether it is in place afterwards. Another stage joins
    /// the setup that is already running; if that one did not succeed, the joining stage gives up instead
    /// of prompting again. <paramref name="runSetup"/> owns the prompt and the consent record.
    /// </summary>
    public async Task<bool> EnsureAsync(Func<bool> ready, Func<Task<bool>> runSetup)
    {
        ArgumentNullException.ThrowIfNull(ready);
        ArgumentNullException.ThrowIfNull(runSetup);
        if (ready())
        {
            return true;
        }
        for (Task<bool>? running = _running; running is { IsCompleted: false }; running = _running)
        {
            bool succeeded;
            try
            {
                succeeded = await running;
            }
            catch (OperationCanceledException)
            {
                succeeded = false;
            }
            // The setup another stage ran may have put this stage's component in place as well.
            if (ready())
            {
                return true;
            }
            if (!succeeded)
            {
                return false;
            }
        }
        Task<bool> setup = runSetup();
        _running = setup;
        try
        {
            return await setup && ready();
        }
        finally
        {
            if (ReferenceEquals(_running, setup))
            {
                _running = null;
            }
        }
    }

    private Task<bool>? _running;
}
