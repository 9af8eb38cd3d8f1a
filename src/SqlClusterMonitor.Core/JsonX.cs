using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core;

/// <summary>Null-safe reads of the collectors' JSON: a missing key, a null receiver or another
/// kind of node gives null (or an empty sequence), never an exception.</summary>
public static class JsonX
{
    /// <summary>
    /// Only a JsonObject receiver yields anything: an array or scalar receiver, a missing key and a
    /// key holding JSON null all give null here, and so from every reader below. D parses strings
    /// with the invariant culture, so "1,5" gives null, and so do "NaN" and "Infinity". B trims and
    /// ignores case, so " TRUE " is true.
    /// </summary>
    public static JsonNode? Get(this JsonNode? node, string key) =>
        node is JsonObject o && o.TryGetPropertyValue(key, out var v) ? v : null;

    /// <summary>A string as is, a number as its JSON text, a bool as True/False; objects and arrays give null.</summary>
    public static string? S(this JsonNode? node, string key) => Get(node, key) is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            JsonValueKind.Number => v.ToJsonString(),
            _ => null,
        }
        : null;

    /// <summary>A number, a numeric string or a bool (1/0).</summary>
    public static double? D(this JsonNode? node, string key) => Get(node, key) is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.Number => v.GetValue<double>(),
            JsonValueKind.String => double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null,
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null,
        }
        : null;

    /// <summary>A bool, "true"/"false"/"1"/"0" or a number (≠ 0).</summary>
    public static bool? B(this JsonNode? node, string key) => Get(node, key) is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.GetValue<double>() != 0,
            JsonValueKind.String => v.GetValue<string>().Trim().ToLowerInvariant() switch { "true" or "1" => true, "false" or "0" => false, _ => null },
            _ => null,
        }
        : null;

    /// <summary>The elements of an array (null elements skipped); anything else is empty.</summary>
    public static IEnumerable<JsonNode?> A(this JsonNode? node, string key) =>
        Get(node, key) is JsonArray a ? a.Where(x => x is not null) : [];
}
