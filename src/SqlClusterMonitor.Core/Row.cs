/*
 * Holds one result row keyed by column name, matched case-insensitively, with typed readers that
 * return null for a missing key.
 */
namespace SqlClusterMonitor.Core;

/// <summary>One row of a collection or probe. Column names as in SQL (PascalCase).</summary>
public sealed class Row : Dictionary<string, object?>
{
    public Row() : base(StringComparer.OrdinalIgnoreCase) { }

    public double? Num(string key) => TryGetValue(key, out var v) && v is not (null or string) ? Convert.ToDouble(v) : null;
    /// <summary>
    /// Byte arrays become 0x-prefixed hex, e.g. bytes 0A FF give "0x0AFF".
    /// </summary>
    public string? Str(string key) => TryGetValue(key, out var v) ? v switch { null => null, byte[] b => "0x" + Convert.ToHexString(b), var x => x.ToString() } : null;
    /// <summary>
    /// A string is true only for "1", "true" or "Y" in any case; other non-bool values are true
    /// when nonzero.
    /// </summary>
    public bool? Bool(string key) => TryGetValue(key, out var v) && v is not null
        ? v is bool b ? b
        : v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("Y", StringComparison.OrdinalIgnoreCase) || s.Equals("y", StringComparison.OrdinalIgnoreCase)
        : Convert.ToDouble(v) != 0
        : null;
    /// <summary>
    /// DateTimeOffset values are returned as their UTC DateTime; other types give null.
    /// </summary>
    public DateTime? Date(string key) => TryGetValue(key, out var v) && v is DateTime d ? d : (TryGetValue(key, out var x) && x is DateTimeOffset o ? o.UtcDateTime : null);
}
