using System.Net;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core;

/// <summary>One SQL instance's probe results: its connection state and, per query,
/// the rows it returned or the reason it has none.</summary>
public sealed class InstanceFacts
{
	/// <summary>Instance token: its DNS name, or the literal host:port the config carried.</summary>
	public required string Name { get; init; }

	/// <summary>The TDS address (server name or IP literal).</summary>
	public string Address { get; init; } = "";

	/// <summary>
	/// Connected and Error are set by the probe after construction; Why falls back to them when
	/// QErrors has no entry.
	/// </summary>
	public bool Connected { get; set; }
	public string? Error { get; set; }

	/// <summary>query-id → rows. Absent when that query was not run here.</summary>
	public Dictionary<string, List<Row>> Q { get; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>query-id → why it is absent while <see cref="Q"/> lacks its key: the T-SQL
	/// error, or "not connected". Lets a probe tell "SQL refused it" from "nobody asked".</summary>
	public Dictionary<string, string> QErrors { get; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Null means the query has no entry here, which is distinct from an empty list of rows; use
	/// Why for the reason.
	/// </summary>
	public List<Row>? Rows(string query) => Q.TryGetValue(query, out var r) ? r : null;
	public Row? One(string query) => Rows(query)?.FirstOrDefault();

	/// <summary>Why <see cref="Q"/> has no `query` entry: the recorded error, the
	/// connection error or "not connected" when not connected, else "query not run".</summary>
	public string Why(string query) =>
		QErrors.TryGetValue(query, out var e) ? e
		: !Connected ? (Error ?? "not connected")
		: "query not run";
}

/// <summary>A verdict's source: the parsed JSON and the TDS rows beside it. No live
/// handles — the nodes are immutable once the run ends.</summary>
public sealed class Facts
{
	public required Topology Topo { get; init; }

	/// <summary>instance name → that instance's own probe results.</summary>
	public Dictionary<string, InstanceFacts> Sql { get; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>node name → its collected node output.</summary>
	public Dictionary<string, JsonNode> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>The DNS answers gathered for the run's target names.</summary>
	public List<DnsAnswer> Dns { get; } = new();

	/// <summary>The direct port probes, one result per probed endpoint. Empty when none ran.</summary>
	public List<TcpResult> Tcp { get; } = new();

	public JsonNode? DnsServers { get; set; }
	public JsonNode? Ad { get; set; }

	/// <summary>
	/// This is evaluated lazily on each use, so it reflects Connected flags changed after the Facts
	/// were built.
	/// </summary>
	public IEnumerable<InstanceFacts> Connected => Sql.Values.Where(i => i.Connected);

	public InstanceFacts? Primary(string? ag = null)
	{
		var p = Topo.Primary(ag);
		// Null both when the topology names no primary and when that instance was not probed or
		// not connected.
		return p is not null && Sql.TryGetValue(p.Name, out var i) && i.Connected ? i : null;
	}

	/// <summary>The first node's cluster section, if any node has one.</summary>
	public JsonNode? Cluster => Nodes.Values.Select(n => JsonX.Get(n, "cluster")).FirstOrDefault(c => c is not null);

	public JsonNode? Node(string name) => Nodes.TryGetValue(name, out var n) ? n : null;

	/// <summary>Ran-but-failed evidence for a node's probe, else null for fresh data:
	/// "node not collected" when the node is missing, then errors.connect, then
	/// errors.&lt;section&gt;, and "section not collected" when the section is absent.</summary>
	public string? NodeError(string node, string section)
	{
		var n = Node(node);
		if (n is null) return "node not collected";
		// A connect error takes precedence over the section's own error, even if the section is
		// present.
		return JsonX.S(JsonX.Get(n, "errors"), "connect")
			?? JsonX.S(JsonX.Get(n, "errors"), section)
			?? (JsonX.Get(n, section) is not null ? null : "section not collected");
	}

	/// <summary>
	/// This defaults to the time the Facts object is constructed, in UTC, unless the initializer
	/// sets it.
	/// </summary>
	public DateTime CollectedAt { get; init; } = DateTime.UtcNow;

	/// <summary>Rows of one query across connected instances, each naming its source.</summary>
	public IEnumerable<(InstanceFacts Instance, List<Row> Rows)> All(string query) =>
		Connected.Where(i => i.Rows(query) is not null).Select(i => (i, i.Rows(query)!));

	public TargetSettings Targets { get; init; } = new();
}
