/*
 * Collects check results and formats values for cluster checks. Results gathers CheckResult
 * entries for one area: it folds alternate parameter names into the core fields and attaches each
 * entry's documentation link from Areas.Doc. Cim turns the numeric cluster states read from JSON
 * into names and filters the cluster's resources by type. Fmt renders durations, numbers, ages,
 * dates, version majors and endpoint parts for display.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core.Checks;

/// <summary>
/// Collects the check results of one area; each result links to the area's documentation section.
/// </summary>
sealed class Results
{
    /// <summary>
    /// Area name stamped on every result and used with the section to build its documentation link.
    /// </summary>
    readonly string _area;

    public List<CheckResult> List { get; } = [];

    public Results(string area) => _area = area;

    public void Add(
        string id, string title, Light state, string target,
        string? value = null, string? expected = null, string? detail = null, string section = "2",
        string? fix = null, string phases = "ABC", bool info = false,
        string? clause = null, string? reason = null, string? scope = null, string? ac = null, bool bp = false,
        bool notScored = false, bool acceptable = false, bool missing = false, string? evidence = null)
    {
        // Alternate names take precedence over the base ones: clause replaces section, reason
        // replaces detail, and scope, then ac, replaces phases. For example, scope null and ac "B"
        // give phases "B".
        section = clause ?? section; detail = reason ?? detail; phases = scope ?? ac ?? phases;
        // The flags bp, notScored, acceptable and missing are not stored on their own. Setting any
        // of them only marks the result informational.
        info = info || bp || notScored || acceptable || missing;
        List.Add(new CheckResult
        {
            Id = id,
            Area = _area,
            Title = title,
            State = state,
            Target = target,
            Value = value,
            Expected = expected,
            Detail = detail,
            Doc = Areas.Doc(_area, section),
            Fix = fix,
            Phases = phases,
            Informational = info
        });
    }

    /// <summary>Adds a grey result for a check that does not apply; the reason becomes the detail.</summary>
    public void Grey(string id, string title, string target, string why, string section = "2", string phases = "ABC")
    {
        // The reason for not applying is stored as the result's detail, and the light is always
        // Grey.
        Add(id, title, Light.Grey, target, detail: why, section: section, phases: phases);
    }
}

/// <summary>The cluster state numbers (Get-ClusterGroup, Get-ClusterResource, Get-ClusterNode).</summary>
static class Cim
{
    /// <summary>
    /// Each mapping below has its own numbering: 0 is "Up" for nodes but "Online" for groups, while
    /// resources use 2 for "Online". Null gives "unknown", and an unlisted value such as 5 gives
    /// "state 5".
    /// </summary>
    public static string ResourceState(double? s) => s switch
    {
        2 => "Online",
        3 => "Offline",
        4 => "Failed",
        129 => "OnlinePending",
        130 => "OfflinePending",
        1 => "Initializing",
        128 => "Pending",
        null => "unknown",
        _ => $"state {s}"
    };

    public static string NodeState(double? s) => s switch
    {
        0 => "Up",
        1 => "Down",
        2 => "Paused",
        3 => "Joining",
        null => "unknown",
        _ => $"state {s}"
    };

    public static string NetworkState(double? s) => s switch
    {
        0 => "Unavailable",
        1 => "Down",
        2 => "Partitioned",
        3 => "Up",
        null => "unknown",
        _ => $"state {s}"
    };

    public static string InterfaceState(double? s) => s switch
    {
        0 => "Unavailable",
        1 => "Failed",
        2 => "Unreachable",
        3 => "Up",
        null => "unknown",
        _ => $"state {s}"
    };

    public static string GroupState(double? s) => s switch
    {
        0 => "Online",
        1 => "Offline",
        2 => "Failed",
        3 => "PartialOnline",
        4 => "Pending",
        null => "unknown",
        _ => $"state {s}"
    };

    /// <summary>
    /// Unlisted roles are labelled "role N" rather than "state N".
    /// </summary>
    public static string NetworkRole(double? r) => r switch
    {
        0 => "None",
        1 => "Cluster only",
        2 => "Client only",
        3 => "Cluster and client",
        null => "unknown",
        _ => $"role {r}"
    };

    /// <summary>PrivateProperties of a cluster resource: its configuration values (FailureConditionLevel, IsAlwaysOn, DatabaseName, ...).</summary>
    public static JsonNode? Private(JsonNode? resource) => JsonX.Get(resource, "PrivateProperties");

    /// <summary>The cluster's resources of one type ("SQL Server", "SQL Server Availability Group", "Network Name", "IP Address").</summary>
    public static IEnumerable<JsonNode?> Resources(JsonNode? cluster, string type) =>
        JsonX.A(cluster, "resources").Where(r => string.Equals(JsonX.S(r, "Type"), type, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Formatting shared by several checks.</summary>
static class Fmt
{
    /// <summary>
    /// Values from 1000 up switch to seconds with one optional decimal, so 1500 gives "1.5 s" and
    /// 2000 gives "2 s". Below that the value is rounded, so 999.6 gives "1000 ms".
    /// </summary>
    public static string Ms(double ms) => ms >= 1000 ? $"{ms / 1000:0.#} s" : $"{ms:0} ms";

    /// <summary>
    /// Uses invariant culture with thousands separators and up to two decimals, so 1234.5 gives
    /// "1,234.5". A missing value gives a dash.
    /// </summary>
    public static string N(double? v) => v.HasValue ? v.Value.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) : "–";

    /// <summary>
    /// Null and empty entries are dropped, so no stray separators appear.
    /// </summary>
    public static string Join(IEnumerable<string> items) => string.Join(", ", items.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>"Updated X ago" – from an UTC timestamp.</summary>
    public static string Age(DateTime? utc)
    {
        if (utc == null) return "never";
        var span = DateTime.UtcNow - utc.Value;
        // Minutes are shown up to 2 hours and hours up to 2 days, so a 90-minute span reads "90
        // min ago" and a 30-hour span reads "30 h ago".
        if (span.TotalMinutes < 120) return $"{span.TotalMinutes:0} min ago";
        if (span.TotalHours < 48) return $"{span.TotalHours:0} h ago";
        return $"{span.TotalDays:0} days ago";
    }

    /// <summary>
    /// Text without an offset is read as UTC and the result is converted to UTC. Unparseable text
    /// gives null.
    /// </summary>
    public static DateTime? Date(string iso) =>
        DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;

    /// <summary>Major part of a SQL version ("16.0.4175.1" -> 16); 0 when the text cannot be read as one.</summary>
    public static int Major(string version) =>
        int.TryParse(version?.Split('.')[0], out var m) ? m : 0;

    /// <summary>Host part of an endpoint URL/string ("TCP://node1.example:5022" -> "node1.example").</summary>
    public static string Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";

    /// <summary>
    /// Returns 0 when the text is not an absolute URI. Otherwise it returns whatever Uri reports as
    /// the port.
    /// </summary>
    public static int Port(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Port : 0;
}
