using System.Text.Json.Nodes;

namespace Pelbezo.Core.Integration;

/// <summary>The reply to an <see cref="IpcRequest"/>: <c>{id, ok: true, data}</c> or <c>{id, ok: false, error}</c>.</summary>
public sealed class IpcResponse
{
    public string Id { get; private init; } = "";

    /// <summary>Null when the other side's reply left "ok" out or sent something else; callers test <c>Ok != true</c>.</summary>
    public bool? Ok { get; private init; }

    public JsonNode? Data { get; private init; }

    /// <summary>A short error code ("stopping", "unknown_type", ...), not a sentence.</summary>
    public string? Error { get; private init; }

    public static IpcResponse Success(string id, JsonNode? data) => new() { Id = id, Ok = true, Data = data };

    public static IpcResponse Failure(string id, string error) => new() { Id = id, Ok = false, Error = error };

    internal byte[] ToUtf8() => ProtocolJson.Write(writer =>
    {
        writer.WriteString("id", Id);
        writer.WriteBoolean("ok", Ok == true);
        if (Ok == true)
            ProtocolJson.WriteNode(writer, "data", Data);
        else
            writer.WriteString("error", Error ?? "failed");
    });

    internal static IpcResponse FromJson(JsonObject message) => new()
    {
        Id = ProtocolJson.IdOf(message),
        Ok = message["ok"] is JsonValue ok && ok.TryGetValue(out bool value) ? value : null,
        Data = message["data"]?.DeepClone(),
        Error = ProtocolJson.StringOf(message["error"]),
    };
}
