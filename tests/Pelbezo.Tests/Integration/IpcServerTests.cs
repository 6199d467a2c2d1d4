/*
 * Exercises IpcServer on a unique test pipe: one owner per pipe name, takeover of a socket file
 * left by a crashed owner outside Windows, and replies routed to the client that asked. A
 * disconnecting client is also reported through ClientDisconnected. Clients are PipeNativeHostApp
 * instances that never launch the app.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Util;

namespace Pelbezo.Tests.Integration;

public sealed class IpcServerTests
{
    /// <summary>
    /// Every wait is bounded, so a lost reply fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly string _pipeName = "PELBEZO.Test." + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Echoes the serving connection's id, which lets a test tell which connection answered.
    /// </summary>
    private IpcServer Echo() => new(_pipeName, (request, connection, _) =>
        Task.FromResult(IpcResponse.Success(request.Id, new JsonObject { ["connection"] = connection.Id })));

    [Fact]
    public async Task A_second_server_on_a_taken_name_is_refused_until_the_owner_stops()
    {
        IpcServer owner = Echo();
        owner.Start();
        // While the owner runs, a second server on the same name fails on Start rather than
        // sharing the pipe.
        Assert.Throws<IpcServerUnavailableException>(() => Echo().Start());
        await owner.StopAsync();

        IpcServer next = Echo();
        next.Start();
        await next.StopAsync();
    }

    /// <summary>Outside Windows a pipe is a socket file that a crashed owner leaves behind; nobody listens on it, so
    /// the name is free.</summary>
    [Fact]
    public async Task A_pipe_left_by_a_crashed_owner_is_taken_over()
    {
        if (OperatingSystem.IsWindows())
            return;
        // .NET's socket file for a pipe name, bound and closed without removing it, as a killed process leaves it.
        using (Socket stale = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            stale.Bind(new UnixDomainSocketEndPoint(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipeName)));

        // Start succeeds even though a socket file with the pipe's name already exists.
        IpcServer server = Echo();
        server.Start();
        await server.StopAsync();
    }

    [Fact]
    public async Task Several_clients_each_get_their_own_replies_and_a_leaving_one_is_reported()
    {
        IpcServer server = Echo();
        // Continuations run asynchronously so the test does not resume on the thread raising the
        // event.
        TaskCompletionSource<long> disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        server.ClientDisconnected += connection => disconnected.TrySetResult(connection.Id);
        server.Start();
        try
        {
            Action<LogLevel, string, Exception?> noLog = (_, _, _) => { };
            await using PipeNativeHostApp first = new(_pipeName, "", noLog, publicPipe: false);
            await using PipeNativeHostApp second = new(_pipeName, "", noLog, publicPipe: false);
            // launch: false connects to the running server only and never tries to start the app.
            Assert.True(await first.ConnectAsync(launch: false, CancellationToken.None));
            Assert.True(await second.ConnectAsync(launch: false, CancellationToken.None));

            long firstId = await AskAsync(first, "a");
            long secondId = await AskAsync(second, "b");
            Assert.NotEqual(firstId, secondId);

            // Disposed early, ahead of its "await using", so the disconnect is seen while the
            // second client is still open.
            await first.DisposeAsync();
            Assert.Equal(firstId, await disconnected.Task.WaitAsync(Wait));
            // The second client keeps its own connection id after the first leaves.
            Assert.Equal(secondId, await AskAsync(second, "c"));
        }
        finally
        {
            await server.StopAsync();
        }
    }

    /// <summary>
    /// Sends a "show" request with the given id, reads the first reply, checks the id came back,
    /// and returns the connection id from the reply data.
    /// </summary>
    private static async Task<long> AskAsync(PipeNativeHostApp client, string id)
    {
        await client.SendAsync(Encoding.UTF8.GetBytes($$"""{"id":"{{id}}","type":"show"}"""), CancellationToken.None);
        await using IAsyncEnumerator<JsonObject> replies = client.ReceiveAsync().GetAsyncEnumerator();
        Assert.True(await replies.MoveNextAsync().AsTask().WaitAsync(Wait));
        Assert.Equal(id, replies.Current["id"]!.GetValue<string>());
        return replies.Current["data"]!["connection"]!.GetValue<long>();
    }
}
