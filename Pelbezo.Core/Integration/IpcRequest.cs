using System.Text.Json.Nodes;

namespace Pelbezo.Core.Integration;

/// <summary>
/// A request on the pipe, <c>{id, type, data, url?, reason?}</c>: from the browser through the native host, from a
/// second PELBEZO run, or from the app to the browser (the app leaves Id empty and the connection numbers it).
/// </summary>
public sealed class IpcRequest
{
    public string Id { get; set; } = "";

    public string Type { get; set; } = "";

    public JsonObject? Data { get; set; }

    /// <summary>The page a cookies.request asks about.</summary>
    public string? Url { get; set; }

    /// <summary>Why the app asks ("api.request"), for the extension to weigh.</summary>
    public string? Reason { get; set; }

    internal byte[] ToUtf8() => ProtocolJson.Write(writer =>
    {
        writer.WriteString("id", Id);
        writer.WriteString("type", Type);
        if (Data is not null)
            ProtocolJson.WriteNode(writer, "data", Data);
        if (Url is not null)
            writer.WriteString("url", Url);
        if (Reason is not null)
            writer.WriteString("reason", Reason);
    });

    internal static IpcRequest FromJson(JsonObject message) => new()
    {
        Id = ProtocolJson.IdOf(message),
        Type = ProtocolJson.StringOf(message["type"]) ?? "",
        Data = message["data"]?.DeepClone() as JsonObject,
        Url = ProtocolJson.StringOf(message["url"]),
        Reason = ProtocolJson.StringOf(message["reason"]),
    };
}
