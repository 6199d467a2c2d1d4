using System;
using System.Threading.Tasks;

namespace Pelbezo.App.Services.Integration;

/// <summary>UI thread marshalling.</summary>
internal interface IUiDispatcher
{
    bool CheckAccess();

    /// <summary>Runs <paramref name="work"/> on the UI thread and awaits it.</summary>
    Task InvokeAsync(Func<Task> work);

    Task<T> InvokeAsync<T>(Func<T> work);

    /// <summary>Fire-and-forget onto the UI thread.</summary>
    void Post(Func<Task> work, string what);
}
