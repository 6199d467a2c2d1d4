using System.Runtime.CompilerServices;
using Pelbezo.Core.Engine;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Models;
using Pelbezo.App.Controls;
using Pelbezo.App.Views.Shell;
using SpeedHistory = Pelbezo.App.Controls.SpeedHistory;

namespace Pelbezo.App.ViewModels.Main;

/// <summary>
/// The listing's dependencies for one row — applied both when a row is built and when it is
/// refreshed, so that the two cannot drift apart about which language a name is shown in.
/// </summary>
internal interface IRowContext
{
    string QueueName(string? queueId);
    int DefaultConnections { get; }
    DateTime UtcNow { get; }

    /// <summary>Position of the row's queue among the running queues, 1-based,
    /// with how many there are. Nothing for a row that is not in one running.</summary>
    (int Position, int Of)? QueuePosition(DownloadRowViewModel row);
}
