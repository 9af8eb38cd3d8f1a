using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core;

public static class Collector
{
    /// <summary>Topology + all SQL instance queries + per-node system/network collection.</summary>
    public static async Task<Facts> Collect(Action<string>? progress = null)
    {
        progress?.Invoke("Discovering the topology");
        var topo = await Topology.Get();
        var f = new Facts { Topo = topo, Targets = AppConfig.Current.Targets };

        progress?.Invoke($"Querying {topo.Instances.Count} instance(s) and {topo.Nodes.Count} node(s)");
        var sqlTasks = Task.WhenAll(topo.Instances.Select(async i => f.Sql[i.Name] = await CollectInstance(i)));

        var ports = new HashSet<int> { 1433, 1434, 5022, 3343, 135, 445 };
        foreach (var i in topo.Instances.Where(i => i.Endpoint.Port > 0)) ports.Add(i.Endpoint.Port);
        foreach (var l in topo.Ags.SelectMany(a => a.Listeners).Where(l => l.Port > 0)) ports.Add(l.Port);
        var nodeTasks = Task.WhenAll(topo.Nodes.Select(async n => f.Nodes[n.Name] = await CollectNode(n, ports)));

        await Task.WhenAll(sqlTasks, nodeTasks);
        await Enrich(f, ports);

        progress?.Invoke("Checking DNS, Active Directory and reachability");
        await Task.WhenAll(CollectDns(f), CollectAd(f), CollectTcp(f));
        return f;
    }

    /// <summary>When SQL is unreachable the instances are unknown — fall back to cluster-node data.</summary>
    private static async Task Enrich(Facts f, IEnumerable<int> ports)
    {
        var t = f.Topo;
        t.Domain ??= f.Nodes.Values.Select(n => JsonX.S(JsonX.Get(n, "os"), "domain"))
            .FirstOrDefault(d => !string.IsNullOrEmpty(d) && d!.Contains('.'))?.ToLowerInvariant();
        t.ClusterName ??= JsonX.S(JsonX.Get(f.Cluster, "cluster"), "Name");

        if (t.SqlUnavailable)
            foreach (var r in JsonX.A(f.Cluster, "resources")
                         .Where(r => JsonX.S(r, "Type") == "SQL Server Availability Group"
                                     && !t.Ags.Any(a => a.Name == JsonX.S(r, "Name"))))
            {
                var owner = JsonX.S(r, "OwnerNode");
                var instance = t.Instances.FirstOrDefault(i => i.Host.Equals(owner, StringComparison.OrdinalIgnoreCase))?.Name ?? owner;
                t.Ags.Add(new(JsonX.S(r, "Name") ?? "", instance,
                             instance is null ? new() : new() { instance },
                             new()));
            }

        // A missing/failing node contributes nothing; retry it directly.
        var missing = JsonX.A(f.Cluster, "nodes").Select(n => JsonX.S(n, "Name") ?? "")
            .Where(n => n.Length > 0 && !t.Nodes.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
        foreach (var n in missing)
        {
            var node = new NodeInfo(n.ToUpperInvariant(), await Net.Resolve(n, t.Domain));
            t.Nodes.Add(node);
            f.Nodes[node.Name] = await CollectNode(node, ports);
        }
    }

    /// <summary>Per-instance SQL collection. A query that the instance doesn't support just yields empty data.</summary>
    public static async Task<InstanceFacts> CollectInstance(InstanceInfo i, IReadOnlyDictionary<string, string>? queries = null)
    {
        var f = new InstanceFacts { Name = i.Name, Address = i.Endpoint.DataSource };
        try { f.Q["server"] = await Sql.Query(i.Endpoint, SqlQueries.Config["server"]); f.Connected = true; }
        catch (Exception e) { f.Error = e.Message; return f; }
        foreach (var (name, sql) in queries ?? SqlQueries.Config) if (name != "server")
            try { f.Q[name] = await Sql.Query(i.Endpoint, sql); }
            catch (Exception e) { f.QErrors[name] = e.Message; }
        return f;
    }

    /// <summary>
    /// Per-node system/network collection. The agent emits one section per line, so a bad
    /// section (say, Win32 service enumeration) can't sink the rest.
    /// </summary>
    private static async Task<JsonNode> CollectNode(NodeInfo n, IEnumerable<int> ports)
    {
        var w = AppConfig.Current.Windows;
        var args = new List<string> { "-ComputerName", n.Address ?? n.Name, "-Protocol", w.Protocol, "-PortList" };
        args.Add(String.Join(",", ports));

        async Task<JsonNode> RunAgent(string sections)
        {
            var full = args.Concat(new[] { "-Sections", sections }).ToList();
            var (code, output, fail, timedOut) = await PowerShell.Run("collect-node.ps1", full, AppConfig.Current.Windows.Env(), TimeSpan.FromMinutes(5));
            return MergeNodeOutput(n.Name, output, timedOut ? "timeout" : (fail.Trim() is { Length: > 0 } e ? e : $"exit code {code}"), sections);
        }

        // Port enumeration alone runs tens of seconds, so the light group is split off to return
        // (and render) before the firewall section lands.
        var clusterTask = RunAgent("cluster");
        var rest = new[] { await RunAgent("os,services,network,power,registry,time"), await RunAgent("firewall") };
        var outs = new[] { await clusterTask, rest[1], rest[0] };

        // Merge: every section any emitter (JSON document, JSONL lines, script failure) produced.
        var doc = (JsonObject)outs[2].DeepClone();
        foreach (var o in outs.Take(2))
        {
            foreach (var (k, v) in o.AsObject().Where(x => x.Key is not ("node" or "ok" or "errors")))
                doc[k] = v?.DeepClone();
            foreach (var (k, v) in o["errors"]!.AsObject().Where(x => x.Key != "connect" || doc["errors"]!["connect"] is null))
                if (!o.AsObject().ContainsKey(k) || k == "connect")
                    doc["errors"]!.AsObject()[k] = v?.DeepClone();
        }
        foreach (var k in doc["errors"]!.AsObject().Select(x => x.Key).ToList())
            if (k != "connect" && doc[k] is not null) doc["errors"]!.AsObject().Remove(k);
        if (outs.Any(o => JsonX.B(o, "ok") == true)) doc["errors"]!.AsObject().Remove("connect");
        return doc;
    }

    /// <summary>Merges the JSON Lines stream from the node agent into one document, honouring each
    /// section's own error. <paramref name="failure"/> fills in the requested sections the stream never reported
    /// (the agent could not even run). <c>ok</c> is true when at least one section was collected
    /// successfully — i.e. there is data worth rendering.</summary>
    internal static JsonNode MergeNodeOutput(string node, string output, string failure, string sections)
    {
        static JsonNode? TryParse(string l) { try { return JsonNode.Parse(l); } catch { return null; } }

        var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('{')).ToList();

        // Still accept a single-object document (the pre-incremental agent form).
        var legacy = lines.Select(TryParse).LastOrDefault(x => x?["node"] != null);
        if (legacy != null) return legacy;

        var doc = new JsonObject { ["node"] = node, ["ok"] = false, ["errors"] = new JsonObject() };

        foreach (var o in lines.Select(TryParse).Where(x => x?["section"] != null))
        {
            var s = o!["section"]!.ToString();
            if (o["data"] is { } d) doc[s] = d.DeepClone();
            if (o["error"] is { } e) doc["errors"]!.AsObject()[s] = e.ToString();
        }

        var any = doc.Count > 3;
        foreach (var s in sections.Split(','))
            if (doc[s] is null && doc["errors"]![s] is null) doc["errors"]!.AsObject()[s] = failure;
        if (!any) doc["errors"]!.AsObject()["connect"] = failure;
        doc["ok"] = any;
        return doc;
    }

    /// <summary>Runs a collector script and returns its single JSON object, never throwing.</summary>
    public static async Task<JsonNode> RunJson(string script, IEnumerable<string> args, TimeSpan timeout,
        Dictionary<string, string>? env = null)
    {
        var (code, output, fail, timedOut) =
            await PowerShell.Run(script, args, env ?? AppConfig.Current.Windows.Env(), timeout);
        var o = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith('{') || l.StartsWith('['));
        if (o is null)
            return new JsonObject { ["ok"] = false,
                ["errors"] = new JsonObject { ["connect"] = (timedOut ? "timeout" : fail.Trim() is { Length: > 0 } e ? e : $"exit code {code}") is var em && em.Length > 500 ? em[..500] : em } };
        try { return JsonNode.Parse(o)!; }
        catch (Exception e) { return new JsonObject { ["ok"] = false, ["errors"] = new JsonObject { ["connect"] = "invalid collector output: " + e.Message } }; }
    }

    // ---------------------------------------------------------------- DNS

    public static List<string> DnsServerList(Facts f)
    {
        var list = AppConfig.Current.Environment.DnsServers.ToList();
        foreach (var n in f.Nodes.Values)
            foreach (var nic in JsonX.A(JsonX.Get(n, "network"), "dnsServers"))
                foreach (var s in JsonX.A(nic, "servers"))
                    if (s?.ToString() is { Length: > 0 } ip && IPAddress.TryParse(ip, out _) && !ip.StartsWith("127."))
                        list.Add(ip);
        return list.Distinct().ToList();
    }

    /// <summary>Names that exist in DNS and must resolve consistently: the listener/CNO FQDNs and the nodes.</summary>
    public static List<string> DnsNames(Facts f)
    {
        var t = f.Topo;
        var names = new List<string>();
        names.AddRange(t.Ags.SelectMany(a => a.Listeners).Select(l => t.Fqdn(l.DnsName)));
        if (t.ClusterName != null) names.Add(t.Fqdn(t.ClusterName));
        names.AddRange(t.Nodes.Select(n => t.Fqdn(n.Name)));
        foreach (var (_, rows) in f.All("replicas"))
            foreach (var r in rows)
                foreach (var u in new[] { r.Str("endpoint_url"), r.Str("read_only_routing_url"), r.Str("read_write_routing_url") })
                    if (Uri.TryCreate(u, UriKind.Absolute, out var uri) && !IPAddress.TryParse(uri.Host, out _))
                        names.Add(t.Fqdn(uri.Host));
        return names.Select(n => n.ToLowerInvariant()).Distinct().ToList();
    }

    private static async Task CollectDns(Facts f)
    {
        var servers = DnsServerList(f);
        var names = DnsNames(f);
        var queries = servers.SelectMany(s => names.Select(n => DnsClient.Query(s, n)))
            .ToList();
        var nodeIps = f.Topo.Nodes.Select(n => n.Address)
            .Where(a => a is not null && IPAddress.TryParse(a, out _)).Distinct().ToList();
        queries.AddRange(servers.SelectMany(s => nodeIps.Select(ip => DnsClient.Query(s, DnsClient.ReverseName(ip!), "PTR"))));
        f.Dns.AddRange(await Task.WhenAll(queries));

        if (servers.Count > 0 && !string.IsNullOrEmpty(f.Topo.Domain))
        {
            var refNames = f.Topo.Ags.SelectMany(a => a.Listeners).Select(l => l.DnsName)
                .Concat(f.Topo.ClusterName is { } c ? new[] { c } : Array.Empty<string>()).Distinct().ToList();
            f.DnsServers = await RunJson("collect-dnsserver.ps1",
                new[] { "-Servers", string.Join(",", servers), "-Zone", f.Topo.Domain,
                        "-Names", string.Join(",", refNames),
                        "-Protocol", AppConfig.Current.Windows.Protocol },
                TimeSpan.FromMinutes(2));
        }
    }

    // ---------------------------------------------------------------- AD

    /// <summary>Domain service accounts in use: SQL services plus agent accounts and proxies.</summary>
    public static List<string> ServiceAccounts(Facts f) =>
        f.All("services").SelectMany(x => x.Item2).Select(r => r.Str("service_account") ?? "")
            .Where(IsDomainAccount).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static bool IsDomainAccount(string a) => (a.Contains('\\') || a.Contains('@'))
        && !a.StartsWith("NT ", StringComparison.OrdinalIgnoreCase)
        && !a.StartsWith(".\\") && !a.StartsWith("LocalSystem", StringComparison.OrdinalIgnoreCase);

    private static async Task CollectAd(Facts f)
    {
        var dc = AppConfig.Current.Environment.EffectiveDc;
        if (string.IsNullOrEmpty(dc))
        {
            f.Ad = new JsonObject { ["ok"] = false, ["errors"] = new JsonObject { ["connect"] = "no domain controller / DNS server configured" } };
            return;
        }
        var t = f.Topo;
        f.Ad = await RunJson("collect-ad.ps1",
            new[] { "-Server", dc, "-Cno", t.ClusterName ?? "",
                    "-Computers", string.Join(",", t.Ags.SelectMany(a => a.Listeners).Select(l => l.DnsName).Distinct()),
                    "-Accounts", string.Join(",", ServiceAccounts(f)),
                    "-DnsNames", string.Join(",", t.Ags.SelectMany(a => a.Listeners).Select(l => l.DnsName).Distinct()) },
            TimeSpan.FromMinutes(2));
    }

    // ---------------------------------------------------------------- reachability

    private static async Task CollectTcp(Facts f)
    {
        var tests = new List<Task<TcpResult>>();
        foreach (var i in f.Topo.Instances.Where(i => i.Endpoint.Port > 0))
            tests.Add(TestPort(i.Name, i.Endpoint.Address!, i.Endpoint.Port, "instance"));
        foreach (var l in f.Topo.Ags.SelectMany(a => a.Listeners).Where(l => l.Port > 0))
        {
            var ip = l.Ips.FirstOrDefault(ip => f.Dns.Any(d => d.Addresses.Contains(ip))) ?? l.Ips.FirstOrDefault()
                     ?? await Net.Resolve(l.DnsName, f.Topo.Domain);
            if (ip != null) tests.Add(TestPort(l.DnsName, ip, l.Port, "listener"));
        }
        foreach (var (inst, rows) in f.All("endpoints"))
            foreach (var r in rows.Where(e => e.Num("port") > 0))
            {
                var addr = f.Topo.Instance(inst.Name)?.Endpoint.Address;
                if (addr != null) tests.Add(TestPort(inst.Name, addr, (int)r.Num("port")!, "endpoint"));
            }
        f.Tcp.AddRange(await Task.WhenAll(tests));
    }

    internal static async Task<TcpResult> TestPort(string target, string addr, int port, string purpose)
    {
        var (ok, ms, err) = await Net.TcpTest(addr, port);
        return new TcpResult(target, addr, port, purpose, ok, ms, err);
    }
}
