using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Pelbezo.Core.Integration;

/// <summary>
/// The JSON of the browser protocol: camelCase names as the extension writes them, names matched without case, and
/// nulls left out so an absent field and a null one read the same on the other side.
/// </summary>
public static class ProtocolJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>A message as a JSON object; null when the bytes are not JSON or not an object.</summary>
    internal static JsonObject? Parse(byte[] utf8)
    {
        try
        {
            return JsonNode.Parse(utf8) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A message's id as text. The extension's ids are strings; a number is kept as its digits so the
    /// reply can still be matched.</summary>
    internal static string IdOf(JsonObject message) => message["id"] is JsonValue id
        ? id.TryGetValue(out string? text) ? text : id.ToJsonString()
        : "";

    internal static string? StringOf(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>A reply carries "ok"; a request does not.</summary>
    internal static bool IsResponse(JsonObject message) => message.ContainsKey("ok");

    /// <summary>Writes one JSON object straight to UTF-8, so nodes handed in by a caller keep their own parents.</summary>
    internal static byte[] Write(Action<Utf8JsonWriter> properties)
    {
        ArrayBufferWriter<byte> buffer = new();
        using (Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            properties(writer);
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    internal static void WriteNode(Utf8JsonWriter writer, string name, JsonNode? node)
    {
        writer.WritePropertyName(name);
        if (node is null)
            writer.WriteNullValue();
        else
            node.WriteTo(writer, Options);
    }
}
