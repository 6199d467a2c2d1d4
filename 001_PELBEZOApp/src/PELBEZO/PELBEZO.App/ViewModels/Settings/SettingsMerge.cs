/*
 * Turns the baseline, edited and live settings into JSON trees, copies onto the live tree only the
 * keys whose value differs between baseline and edited, then reads the result back as settings.
 * Nested objects are compared member by member.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelbezo.Core.Settings;
using Pelbezo.Core.Storage;

namespace Pelbezo.App.ViewModels.Settings;

/// <summary>
/// Writes onto the live settings only what was changed from the baseline, so values
/// changed elsewhere in the meantime are kept.
/// </summary>
internal static class SettingsMerge
{
    public static AppSettings Merge(AppSettings baseline, AppSettings edited, AppSettings live)
    {
        var baselineNode = ToNode(baseline);
        var editedNode = ToNode(edited);
        var liveNode = ToNode(live);
        MergeInto(liveNode, baselineNode, editedNode);
        // If the merged tree deserializes to null, the unmerged live settings are returned.
        return JsonSerializer.Deserialize<AppSettings>(liveNode, JsonStore.Options) ?? live;
    }

    private static JsonObject ToNode(AppSettings settings)
        => JsonSerializer.SerializeToNode(settings, JsonStore.Options) as JsonObject ?? new JsonObject();

    private static void MergeInto(JsonObject live, JsonObject? baseline, JsonObject edited)
    {
        var editedKeys = edited.Select(p => p.Key);
        var baselineKeys = baseline?.Select(p => p.Key) ?? Array.Empty<string>();

        foreach (var key in editedKeys.Union(baselineKeys, StringComparer.Ordinal).ToList())
        {
            var before = baseline?[key];
            var after = edited[key];
            // Keys equal in baseline and edited are skipped, so live keeps whatever value it has
            // there.
            if (JsonNode.DeepEquals(before, after)) continue;

            // Nested objects merge member by member.
            if (after is JsonObject afterObject && before is JsonObject beforeObject
                && live[key] is JsonObject liveObject)
            {
                MergeInto(liveObject, beforeObject, afterObject);
                continue;
            }

            // A key gone from edited is removed from live, while a key edited to an explicit null
            // is written as null.
            if (after is null && !edited.ContainsKey(key)) live.Remove(key);
            else live[key] = after?.DeepClone();
        }
    }
}
