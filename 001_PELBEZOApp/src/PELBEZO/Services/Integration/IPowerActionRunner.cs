using System;
using System.Threading;
using System.Threading.Tasks;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Services.Integration;

/// <summary>Runs the power action chosen for a queue's completion.</summary>
internal interface IPowerActionRunner
{
    Task<bool> RunAsync(CompletionAction action, Func<Task> exitApp, CancellationToken ct = default);
}
