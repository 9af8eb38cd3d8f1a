/*
 * Discovers and caches the layout of a SQL Server estate. Starting from the configured server, it
 * queries the entry instance and, when HADR is enabled, also reads replicas, replica states,
 * listeners, listener IPs, cluster members and the instance-to-node map, then builds instances,
 * nodes and availability groups from them. Get serves one process-wide snapshot behind a semaphore
 * with a double check, so concurrent callers share a single discovery. If the entry query fails,
 * Discover returns a minimal snapshot flagged SqlUnavailable, which Get treats as stale sooner,
 * while failed optional sections only add to Errors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlClusterMonitor.Core;

public sealed class Topology
{
    /// <summary>
    /// Shared snapshot, replaced whole by Get and cleared by Reset so the next Get discovers again.
    /// </summary>
    private static Topology? _current;
    /// <summary>
    /// Single permit, so at most one Discover runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static Topology? Current => _current;
    public static void Reset() => _current = null;

    public static async Task<Topology> Get(bool force = false, TimeSpan? maxAge = null)
    {
        // An explicit maxAge wins; otherwise the limit is 30 seconds after a SQL failure and 5
        // minutes otherwise. For example, a 2-minute-old snapshot is refreshed if SqlUnavailable
        // is set and served if it is not.
        var age = maxAge ?? (_current is { SqlUnavailable: true } ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(5));
        if (!force && _current is { } b && DateTime.UtcNow - b.DiscoveredAt < age) return b;
        await Gate.WaitAsync();
        try
        {
            // Re-checked under the gate so callers queued behind a running discovery reuse its
            // result. If Discover throws, _current keeps its old value and the exception reaches
            // the caller.
            if (!force && _current is { } c && DateTime.UtcNow - c.DiscoveredAt < age) return c;
            return _current = await Discover();
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Resolve an arbitrary server name to an endpoint — for nodes or instances discovered outside the known topology.
    /// </summary>
    public static async Task<SqlEndpoint> EndpointFor(string serverName, string? domain, int defaultPort)
    {
        // "SRV01\INST" yields host SRV01 and instance INST; a name without a backslash gets an
        // empty instance.
        var parts = serverName.Split('\\', 2);
        var host = parts[0];
        var inst = parts.Length > 1 ? parts[1] : "";
        var addr = await Net.Resolve(host, domain) ?? host;
        // A per-host override wins; a default instance takes defaultPort; a named instance starts
        // at 0 and asks the browser service, staying 0 if that gives nothing.
        var port = Net.PortOverride(host) ?? (inst.Length == 0 ? defaultPort : 0);
        if (port == 0 && inst.Length > 0) port = await Net.BrowserPort(addr, inst) ?? 0;
        return new SqlEndpoint(serverName, addr, port, inst);
    }

    private static async Task<Topology> Discover()
    {
        var cfg = AppConfig.Current.Sql;
        if (string.IsNullOrWhiteSpace(cfg.Server))
            throw new InvalidOperationException("No SQL Server configured – open the connection settings");

        var errors = new List<string>();
        var entryName = string.IsNullOrEmpty(cfg.InstanceName) ? cfg.Server : $"{cfg.Server}\\{cfg.InstanceName}";
        var entryAddr = await Net.Resolve(cfg.Server) ?? cfg.Server;
        // A named instance whose port is still 1433 is treated as having no explicit port and is
        // looked up through the browser service; any other port, or a default instance, uses
        // cfg.Port as given.
        var entryPort = string.IsNullOrEmpty(cfg.InstanceName) || cfg.Port != 1433
            ? cfg.Port
            : await Net.BrowserPort(entryAddr, cfg.InstanceName) ?? 0;
        var entry = new SqlEndpoint(entryName, entryAddr, entryPort, cfg.InstanceName);

        Row server;
        try
        {
            var rows = await Sql.Query(entry, SqlQueries.Config["server"]);
            // An empty result is turned into an exception so it takes the same fallback path as a
            // failed query.
            server = rows.FirstOrDefault() ?? throw new InvalidOperationException("Entry point returned no server information");
        }
        catch (Exception ex)
        {
            // Fallback: even without SQL access, return the entry point.
            var host = cfg.Server;
            // When the entry is an IP address, each configured DNS server is asked for a PTR
            // record in turn, and the first non-empty answer gives the host, e.g.
            // "sql01.corp.local." becomes "SQL01".
            if (System.Net.IPAddress.TryParse(entryAddr, out _))
                foreach (var dns in AppConfig.Current.Environment.DnsServers)
                {
                    var r = await DnsClient.Query(dns, DnsClient.ReverseName(entryAddr), "PTR", 2000);
                    var ptr = r.Records.FirstOrDefault()?.Data;
                    if (!string.IsNullOrEmpty(ptr)) { host = ptr.Split('.')[0].ToUpperInvariant(); break; }
                }
            var name = string.IsNullOrEmpty(cfg.InstanceName) ? host : $"{host}\\{cfg.InstanceName}";
            return new Topology
            {
                Entry = entry with { Name = name },
                EntryServerName = name,
                SqlUnavailable = true,
                Instances = [new InstanceInfo(name, host, cfg.InstanceName, entry with { Name = name })],
                Nodes = [new NodeInfo(host.ToUpperInvariant(), entryAddr)],
                Errors = [$"SQL Server {entry.DataSource}: {ex.Message}"]
            };
        }

        var hadr = server.Num("is_hadr_enabled") == 1;
        string? domain = null;
        try
        {
            // The domain lookup is optional; its failure is ignored and the domain may still be
            // inferred from replica endpoint URLs below.
            var dns = await Sql.Query(entry, SqlQueries.Config["dns_domain"]);
            domain = dns.FirstOrDefault()?.Str("dns_domain");
        }
        catch { }

        // A failed section is recorded as "name: message" and yields no rows, so discovery
        // continues with partial data.
        async Task<List<Row>> SafeSection(string name)
        {
            try { return await Sql.Query(entry, SqlQueries.Config[name]); }
            catch (Exception ex)
            {
                errors.Add($"{name}: {ex.Message}");
                return [];
            }
        }

        // Without HADR every AG section stays empty, leaving only the entry and the configured
        // extra instances.
        var replicas = hadr ? await SafeSection("replicas") : [];
        var states = hadr ? await SafeSection("replica_states") : [];
        var listeners = hadr ? await SafeSection("listeners") : [];
        var listenerIps = hadr ? await SafeSection("listener_ips") : [];
        var members = hadr ? await SafeSection("cluster_members") : [];
        var nodeMap = hadr ? await SafeSection("instance_node_map") : [];
        var cluster = hadr ? (await SafeSection("cluster")).FirstOrDefault() : null;

        if (string.IsNullOrEmpty(domain))
            domain = replicas.Select(r => r.Str("endpoint_url")).Select(u =>
            {
                if (!Uri.TryCreate(u, UriKind.Absolute, out var x)) return null;
                return x.Host;
            })
                .Where(h => h is not null && h.Contains('.') && !System.Net.IPAddress.TryParse(h, out _))
                .Select(h => h![(h!.IndexOf('.') + 1)..])
                .FirstOrDefault();

        // Instances = every AG replica + the entry + extra instances configured by the administrator
        var names = new List<string>
        {
            server.Str("server_name") ?? entryName
        };
        names.AddRange(replicas.Select(r => r.Str("replica_server_name")).Where(n => n != null)!);
        // Extra instances are configured as "name" or "name,port"; only the name part is used
        // here.
        names.AddRange(AppConfig.Current.Environment.Instances.Select(i => i.Split(',')[0]));

        var instances = new List<InstanceInfo>();
        // Distinct is case-insensitive and keeps the first spelling, so the entry's reported
        // server name wins over replica or configured spellings.
        foreach (var n in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var isEntry = string.Equals(n, server.Str("server_name"), StringComparison.OrdinalIgnoreCase);
            var extra = AppConfig.Current.Environment.Instances.FirstOrDefault(i => i.Split(',')[0].Equals(n, StringComparison.OrdinalIgnoreCase));
            SqlEndpoint ep;
            // The entry endpoint is reused only when the configured server addresses this instance
            // itself; if it points at a listener or another host, the instance is resolved on its
            // own.
            if (isEntry && EntryIsInstance(cfg.Server, n, listenerIps)) ep = entry with { Name = n };
            else if (extra is not null && extra.Contains(',') && int.TryParse(extra.Split(',')[1], out var extraPort)) ep = await EndpointFor(n, domain, cfg.Port) with { Port = extraPort };
            else ep = await EndpointFor(n, domain, cfg.Port);
            var j = n.Split('\\', 2);
            instances.Add(new InstanceInfo(n, j[0], j.Length > 1 ? j[1] : "", ep));
        }

        // Node hosts come from cluster members of type CLUSTER_NODE, the node map and the
        // instances' hosts, with empties dropped and duplicates removed case-insensitively.
        var hostNames = members.Where(m => m.Str("member_type_desc") == "CLUSTER_NODE").Select(m => m.Str("member_name"))
            .Concat(nodeMap.Select(m => m.Str("node_name")))
            .Concat(instances.Select(i => i.Host))
            .Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var nodes = new List<NodeInfo>();
        foreach (var n in hostNames) nodes.Add(new NodeInfo(n.ToUpperInvariant(), await Net.Resolve(n, domain)));

        // One AgInfo per ag_name, with a null name grouped under "". The primary is the replica
        // whose state row says PRIMARY, or null. Listeners match by AG name, their IPs match by
        // dns_name, and a missing port becomes 0.
        var ags = replicas.GroupBy(r => r.Str("ag_name") ?? "").Select(g => new AgInfo(
            g.Key,
            states.FirstOrDefault(s => s.Str("ag_name") == g.Key && s.Str("role_desc") == "PRIMARY")?.Str("replica_server_name"),
            g.Select(r => r.Str("replica_server_name")!).ToList(),
            listeners.Where(l => l.Str("ag_name") == g.Key)
                .Select(l => new ListenerInfo(g.Key, l.Str("dns_name"), (int?)l.Num("port") ?? 0,
                    listenerIps.Where(ip => ip.Str("dns_name") == l.Str("dns_name")).Select(ip => ip.Str("ip_address")!).ToList())).ToList()))
            .ToList();

        return new Topology
        {
            Entry = entry,
            EntryServerName = server.Str("server_name") ?? entryName,
            Domain = domain?.ToLowerInvariant(),
            NetbiosDomain = server.Str("netbios_domain"),
            ClusterName = cluster?.Str("cluster_name"),
            Instances = instances,
            Nodes = nodes,
            Ags = ags,
            Errors = errors
        };
    }

    /// <summary>
    /// An IP counts as the instance unless it is one of the listener addresses. A name is compared
    /// by its first DNS label against the instance's host, so "sql01.corp.local" matches
    /// "SQL01\INST".
    /// </summary>
    private static bool EntryIsInstance(string configured, string instance, List<Row> listenerIps)
    {
        if (System.Net.IPAddress.TryParse(configured, out _))
        {
            // An IP pointing at an AG listener is not an instance address
            return !listenerIps.Any(ip => ip.Str("ip_address") == configured);
        }
        return string.Equals(configured.Split('.')[0], instance.Split('\\')[0], StringComparison.OrdinalIgnoreCase);
    }

    public SqlEndpoint Entry { get; init; }
    public string EntryServerName { get; init; } = "";
    /// <summary>
    /// Domain and ClusterName stay settable after construction, unlike the other properties.
    /// </summary>
    public string? Domain { get; set; }
    public string? NetbiosDomain { get; init; }
    public string? ClusterName { get; set; }
    public List<InstanceInfo> Instances { get; init; } = [];
    public List<NodeInfo> Nodes { get; init; } = [];
    public List<AgInfo> Ags { get; init; } = [];
    public List<string> Errors { get; init; } = [];
    /// <summary>
    /// Stamped when the snapshot is built; Get compares it against the allowed age.
    /// </summary>
    public DateTime DiscoveredAt { get; init; } = DateTime.UtcNow;
    public bool SqlUnavailable { get; init; }

    public bool HasAg => Ags.Count > 0;
    public InstanceInfo? Instance(string? name) => name is null ? null : Instances.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Picks the first matching AG that has a known primary, then looks that name up in Instances,
    /// so the result is null when no primary is known or it is not a listed instance.
    /// </summary>
    public InstanceInfo? Primary(string? ag = null) => Instance(Ags.Where(a => ag is null || a.Name == ag).Select(a => a.Primary).FirstOrDefault(p => p is not null));

    /// <summary>
    /// Append the domain when the host name is unqualified.
    /// </summary>
    public string Fqdn(string host) => !host.Contains('.') && !string.IsNullOrEmpty(Domain) ? $"{host}.{Domain}" : host;

    /// <summary>
    /// What is shown to the user: the configured server and the discovered topology.
    /// </summary>
    public object View() => new
    {
        entry = Entry.DataSource,
        serverName = EntryServerName,
        domain = Domain,
        netbiosDomain = NetbiosDomain,
        clusterName = ClusterName,
        sqlUnavailable = SqlUnavailable,
        instances = Instances.Select(i => new { i.Name, i.Host, instance = i.InstanceName, sql = i.Endpoint.DataSource }),
        nodes = Nodes,
        availabilityGroups = Ags,
        errors = Errors,
        discoveredAt = DiscoveredAt
    };
}
