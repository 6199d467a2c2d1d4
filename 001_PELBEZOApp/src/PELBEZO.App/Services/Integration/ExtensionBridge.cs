using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Pelbezo.Core.Integration;
using Pelbezo.Core.Util;

namespace Pelbezo.App.Services.Integration;

/// <summary>
/// App-lifetime authority for the browser extension's two cross-client capabilities:
/// answering a cookies.request with the cookie jar, and
/// re-pulling the forwarded configuration.
/// 
/// Requests are routed through the open IPC sessions of the browser. The extension may
/// have more than one live IPC client at once, so the sessions are tracked by connection
/// id and the most recently active one is asked first.
/// 
/// The cookie provider is published while at least one browser session is open and is
/// cleared when the last one disconnects.
/// </summary>
internal sealed class ExtensionBridge {
    public static readonly TimeSpan CookieTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan RefreshTimeout = TimeSpan.FromSeconds(5);

    /// <summary>A connection already seen sends liveness at most this often
    /// (at most once per 30 s).</summary>
    private static readonly TimeSpan ContactResolution = TimeSpan.FromSeconds(30);

    /// <summary>A malformed or inflated answer cannot become unbounded app memory.</summary>
    private const int MaxCookies = 4000;

    private readonly AppState _state;
    private readonly AppStateStore _store;
    private readonly TimeProvider _time;
    private readonly TimeSpan _cookieTimeout;
    private readonly object _gate = new();
    private readonly Dictionary<long, Session> _sessions = new();

    public ExtensionBridge(AppState state, AppStateStore store, TimeProvider? time = null,
        TimeSpan? cookieTimeout = null) {
        _state = state;
        _store = store;
        _time = time ?? TimeProvider.System;
        _cookieTimeout = cookieTimeout ?? CookieTimeout;

        // Hydrate liveness: the connection state distinguishes
        // a last-known-active install from one never seen, across app restarts.
        var snapshot = store.Snapshot();
        _state.ExtensionVersion = snapshot.ExtensionVersion;
        _state.LastExtensionContact = snapshot.LastExtensionContact;
        _state.ExtensionState = snapshot.ExtensionSeen
            ? Views.Shell.ExtensionConnectionState.Disconnected
            : Views.Shell.ExtensionConnectionState.NotConnected;
    }

    /// <summary>Open browser sessions.</summary>
    public int SessionCount {
        get {
            lock (_gate) return _sessions.Count;
        }
    }

    /// <summary>A browser client opened a session.</summary>
    public void OnHostHello(IpcConnection connection, string? origin) {
        Track(connection);
        Log.Info($"Browser session {connection.Id} connected"
                 + (string.IsNullOrEmpty(origin) ? "" : $" ({origin})"));
    }

    /// <summary>A browser-descended message crossed the bridge on a tracked session.
    /// Records liveness, plus the observed version when the caller supplied one.
    /// We persist at most once per 30 seconds outside a version change or a first
    /// observation. The seen-state rides the same debounced write.</summary>
    public void OnExtensionMessage(IpcConnection connection, string? extensionVersion = null) {
        Track(connection);

        var now = _time.GetUtcNow().UtcDateTime;
        var previous = _state.LastExtensionContact;
        // Blank or whitespace versions count as none. Longer values are cut to 32 chars, so an
        // oversized string cannot inflate persisted state.
        var version = string.IsNullOrWhiteSpace(extensionVersion) ? null : extensionVersion.Trim();
        if (version?.Length > 32)
            version = version[..32];
        // Skips the store write when the version is absent or unchanged and the last contact is
        // under 30 s old. Example: contact at 10:00:00 and a same-version message at 10:00:20 is
        // skipped; at 10:00:31 it is persisted. With no previous contact, it always writes.
        if ((version is null || version == _state.ExtensionVersion)
            && previous is { } last && now - last < ContactResolution) return;

        // The in-memory state is updated before the persisted copy, so readers of _state see the
        // new contact immediately.
        if (version is not null) _state.ExtensionVersion = version;
        _state.LastExtensionContact = now;
        _store.Update(state => {
            state.ExtensionSeen = true;
            state.LastExtensionContact = now;
            if (version is not null) state.ExtensionVersion = version;
        });
    }

    /// <summary>A browser-session connection ended. While another session is still open,
    /// the provider and the connected state stay intact.</summary>
    public void OnDisconnected(IpcConnection connection) {
        bool removed;
        bool empty;
        lock (_gate) {
            removed = _sessions.Remove(connection.Id);
            empty = _sessions.Count == 0;
        }
        // An unknown or already-removed id returns silently, so a repeated disconnect logs once
        // and never clears state twice.
        if (!removed) return;

        Log.Info($"Browser session {connection.Id} disconnected");
        // Only the last session closing withdraws the cookie provider and marks the extension
        // Disconnected.
        if (!empty) return;
        _state.CookieProvider = null;
        _state.ExtensionState = Views.Shell.ExtensionConnectionState.Disconnected;
    }

    private void Track(IpcConnection connection) {
        // A connection that has already closed is never tracked, so a late message cannot bring
        // back a session that OnDisconnected removed.
        if (!connection.IsConnected) return;
        connection.IsBrowserSession = true;

        bool isNewSession;
        lock (_gate) {
            isNewSession = !_sessions.TryGetValue(connection.Id, out var session);
            if (isNewSession)
                _sessions[connection.Id] = session = new Session(connection);
            // Every message refreshes LastActivity, which orders ActiveSessions so the most recent
            // session is asked first.
            session!.LastActivity = _time.GetUtcNow().UtcDateTime;
        }
        // A known session while already Connected needs no further work. This keeps the frequent
        // per-message path free of state and store writes.
        if (!isNewSession && _state.ExtensionState == Views.Shell.ExtensionConnectionState.Connected)
            return;

        _state.CookieProvider = GetCookiesAsync;
        if (_state.ExtensionState != Views.Shell.ExtensionConnectionState.Connected) {
            _state.ExtensionState = Views.Shell.ExtensionConnectionState.Connected;
            // ExtensionSeen is persisted only on the transition into Connected, not on every new
            // session.
            _store.Update(state => state.ExtensionSeen = true);
        }
    }

    /// <summary>
    /// The list is copied under the lock so that the sends afterwards run without holding _gate.
    /// Closed connections are filtered out here, not removed.
    /// </summary>
    private List<IpcConnection> ActiveSessions() {
        lock (_gate)
            return _sessions.Values
                .Where(session => session.Connection.IsConnected)
                .OrderByDescending(session => session.LastActivity)
                .Select(session => session.Connection)
                .ToList();
    }

    /// <summary>
    /// Asks the extension for its cookie jar, sent as an app-origin request through an open
    /// browser session. Every malformed shape is treated as a miss.
    /// </summary>
    public async Task<IReadOnlyList<NetscapeCookie>> GetCookiesAsync(string url, CancellationToken ct) {
        // An invalid URL returns no cookies without contacting any session.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _)) return [];
        // Sessions are asked one after another, each with its own timeout, so N unresponsive
        // sessions can take N × 5 s. Cancellation is not caught and propagates.
        foreach (var connection in ActiveSessions()) {
            try {
                var response = await connection.SendRequestAsync(
                    new IpcRequest {
                        Type = "cookies.request",
                        Url = url,
                        Reason = "api.request"
                    }, _cookieTimeout, ct).ConfigureAwait(false);
                // A non-ok answer moves on to the next session. An ok answer is final, even if it
                // parses to no cookies.
                if (response.Ok != true) continue;
                return ParseCookies(response.Data);
            } catch (Exception ex) when (ex is IpcUnavailableException or TimeoutException) {
                // This stale or busy client missed the deadline; another open session can still
                // answer.
            }
        }
        return [];
    }

    /// <summary>Asks every open browser session to re-pull configuration. Fire-and-forget: a
    /// missed push is healed on the extension's next worker wake by the version check.</summary>
    public void RequestConfigRefresh() {
        // Each send runs on its own task, so a slow session does not delay the others.
        foreach (var session in ActiveSessions())
            _ = Task.Run(async () => {
                try {
                    await session.SendRequestAsync(
                        new IpcRequest { Type = "refreshConfig", Data = new JsonObject() },
                        RefreshTimeout).ConfigureAwait(false);
                } catch (Exception ex) when (ex is IpcUnavailableException or TimeoutException) {
                    Log.Debug($"refreshConfig through session {session.Id} failed: {ex.Message}");
                }
            });
    }

    /// <summary>Parses a cookies.ok payload defensively: malformed entries are skipped and the
    /// count is bounded.</summary>
    internal static List<NetscapeCookie> ParseCookies(JsonNode? data) {
        var result = new List<NetscapeCookie>();
        if (data?["cookies"] is not JsonArray cookies) return result;
        foreach (var node in cookies) {
            // Non-object entries are skipped. Once 4000 cookies are kept, the rest of the array is
            // ignored.
            if (node is not JsonObject || result.Count >= MaxCookies) continue;
            try {
                var cookie = node.Deserialize<NetscapeCookie>(ProtocolJson.Options);
                // A cookie needs a name and a domain that is more than dots, so "." or ".." is
                // rejected.
                if (cookie is not null && cookie.Name.Length > 0
                    && cookie.Domain.Trim('.').Length > 0) result.Add(cookie);
            } catch (System.Text.Json.JsonException) {
                // A malformed cookie is no cookie.
                continue;
            }
        }
        return result;
    }

    private sealed class Session {
        public Session(IpcConnection connection) => Connection = connection;

        public IpcConnection Connection { get; }
        public DateTime LastActivity { get; set; }
    }
}
