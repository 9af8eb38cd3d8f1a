/*
 * Builds the firewall section of the check results from the collected facts and the cluster
 * topology. For each node that has firewall data, it records the profile states, checks the
 * adapters' network category and looks for an enabled inbound allow rule for every port the
 * topology says must be reachable. The per-node outcomes feed two cross-node checks: profile
 * consistency (FW-01) and equal port coverage (FW-04). Probes from the monitor host add FW-05, and
 * node-to-node reachability is always reported grey.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core.Checks;

/// <summary>
/// Block 2.2 – 2.4. Ports are not guessed: every instance endpoint, listener and
/// mirroring endpoint comes from the topology. The listener port answers from whichever
/// node currently owns it, so its rule has to exist on every node (FW-04).
/// </summary>
public static class FirewallChecks
{
    /// <summary>
    /// Returns every result added to the "firewall" collector, in the order the checks run.
    /// </summary>
    public static List<CheckResult> Run(Facts f)
    {
        Results b = new("firewall");
        Topology t = f.Topo;
        // Holds one entry per node with firewall data; nodes without it are listed later as not
        // read.
        var profiles = new List<(string node, string? domain, string? priv, string? pub)>();
        // (node, "proto port", covered) for every port that should be reachable on the node
        var shouldOpen = new List<(string node, string port, bool covered)>();

        // ---------------------------------------------------------------------
        // 2.2 firewall profiles per node, on top of the per-node facts already collected
        // ---------------------------------------------------------------------
        var listenerPorts = t.Ags.SelectMany(a => a.Listeners).Where(l => l.Port > 0).Select(l => l.Port).Distinct().ToList();
        // Takes the port column of every "endpoints" row; zero or missing ports are dropped. Each
        // node is expected to open all of these ports, whichever node the row came from.
        var mirPorts = f.All("endpoints").SelectMany(x => x.Rows).Select(e => (int)(e.Num("port") ?? 0)).Where(p => p > 0).Distinct().ToList();
        // A single named instance is enough to require UDP 1434 for SQL Browser on every node.
        bool namedInstances = t.Instances.Any(i => i.InstanceName.Length > 0);

        foreach ((string node, JsonNode nf) in f.Nodes)
        {
            JsonNode? fw = nf.Get("firewall");
            // Looks up a profile by name and returns "?" when it is missing or has no enabled
            // value, so P never yields null.
            string? P(string name)
            {
                JsonNode? s = fw.A("profiles").FirstOrDefault(p => p.S("name") == name);
                return s?.S("enabled") ?? "?";
            }

            if (fw is null)
            {
                // Reports this node grey and skips the rest, so it adds nothing to the FW-04
                // comparison.
                b.Grey("FW-01", "Windows Firewall state", node, f.NodeError(node, "firewall") ?? "not collected", "2.2", "ABC");
                continue;
            }

            profiles.Add((node, P("Domain"), P("Private"), P("Public")));
            // Only the exact string "True" counts as active. Any other value, including "?", makes
            // every port on this node count as covered below.
            bool domainActive = P("Domain") == "True";

            // network category of the adapters the endpoints live on – the profile applies to the
            // NETWORK, so a domain-profile rule does not count on a Public connection
            var net = nf.Get("network").A("profiles").ToList();
            // Any interface whose category is not 2 (DomainAuthenticated) is counted here, Private
            // ones included.
            var publicNets = net.Where(p => p.D("category") != 2).ToList();
            if (net.Count > 0)
                b.Add("FW-02", "Active network profile is Domain", publicNets.Count == 0 ? Light.Green : Light.Red, node,
                    Fmt.Join(net.Select(p => p.S("interfaceAlias") + ": " + (p.D("category") switch { 2 => "DomainAuthenticated", 1 => "Private", 0 => "Public", _ => "?" }))),
                    "DomainAuthenticated", publicNets.Count > 0 ? "Rules scoped to the domain profile do not apply on these interfaces (NLA started before a DC was reachable?)." : null, "2.2");

            // Only enabled inbound allow rules can cover a port; the values are compared as the
            // strings "True", "Inbound" and "Allow".
            var rules = fw.A("rules").Where(x => x.S("enabled") == "True" && x.S("direction") == "Inbound" && x.S("action") == "Allow").ToList();
            var ports = new List<(int port, string proto, string purpose)>();
            // every instance endpoint on this node
            foreach (InstanceInfo inst in t.Instances.Where(i => i.Host.Equals(node, StringComparison.OrdinalIgnoreCase) && i.Endpoint.Port > 0))
                ports.Add((inst.Endpoint.Port, "TCP", "instance " + inst.Name));
            // Listener ports are added on every node because the listener can move to any of them.
            ports.AddRange(listenerPorts.Select(p => (p, "TCP", "listener")));
            ports.AddRange(mirPorts.Select(p => (p, "TCP", "mirroring endpoint")));
            if (namedInstances) ports.Add((1434, "UDP", "SQL Browser"));
            if (t.ClusterName is not null) ports.Add((3343, "UDP", "cluster service"));

            // Distinct removes only identical tuples. If a listener uses the same port as an
            // instance, both purposes are still checked and reported.
            foreach ((int port, string proto, string purpose) in ports.Distinct())
            {
                JsonNode? rule = rules.FirstOrDefault(x =>
                {
                    string prof = x.S("profile") ?? "";
                    // The rule's profile text must contain "Any" or "Domain"; for example "Domain,
                    // Private" passes and "Public" fails.
                    if (!prof.Contains("Any") && !prof.Contains("Domain")) return false;
                    string ruleProtocol = x.S("protocol") ?? "";
                    // A rule with protocol "Any" matches both TCP and UDP; any other value must
                    // equal the wanted protocol, ignoring case.
                    if (ruleProtocol != "Any" && !ruleProtocol.Equals(proto, StringComparison.OrdinalIgnoreCase)) return false;
                    var locals = x.A("localPort").Select(p => p.ToString()).ToList();
                    // localPort may arrive as an array or as a single string, so both shapes are
                    // turned into one list.
                    if (locals.Count == 0 && x.S("localPort") is { } s) locals.Add(s);
                    string prog = x.S("program") ?? "";
                    // Matches an exact port or a dash range: "1430-1440" covers 1434 because 1430
                    // <= 1434 <= 1440.
                    bool portMatch = locals.Any(lp =>
                        lp == port.ToString() ||
                        (lp.Contains('-') && int.TryParse(lp.Split('-')[0], out int lo) && int.TryParse(lp.Split('-')[1], out int hi) && port >= lo && port <= hi));
                    // A rule that allows any local port counts only when it is TCP, not the
                    // cluster port, and scoped to sqlservr.exe.
                    bool anyLocal = locals.Contains("Any");
                    // an app-scoped rule counts only for the SQL Server engine itself
                    return portMatch || (anyLocal && proto == "TCP" && purpose != "cluster service" && prog.EndsWith("sqlservr.exe", StringComparison.OrdinalIgnoreCase));
                });

                // a disabled firewall blocks nothing – FW-01 reports the state
                bool covered = !domainActive || rule is not null;
                // Keyed by "proto port", for example "TCP 1433", so FW-04 can compare the same
                // port across nodes.
                shouldOpen.Add((node, proto + " " + port, covered));
                // The suggested New-NetFirewallRule command is filled in only when the port is not
                // covered.
                b.Add("FW-03", "Inbound rule for the " + purpose + " port",
                    covered ? Light.Green : Light.Red, node + ": " + proto + " " + port,
                    !domainActive ? "firewall disabled for the domain profile" : rule is not null ? "rule \"" + rule.S("name") + "\"" : "no enabled allow rule",
                    "enabled inbound allow rule (domain profile)",
                    covered ? (domainActive ? null : "Covered because the firewall is off – see FW-01.") :
                    purpose == "listener" ? "Most frequent cause of \"failover OK, application down\": the listener moves to this node and the port is closed." : null,
                    "2.3",
                    covered ? null : $"New-NetFirewallRule -DisplayName 'SQL {purpose} ({proto} {port})' -Direction Inbound -Protocol {proto} -LocalPort {port} -Action Allow -Profile Domain",
                    purpose == "listener" ? "BC" : "ABC");
            }
        }

        // ---------------------------------------------------------------------
        // 2.2 profile consistency
        // ---------------------------------------------------------------------
        if (profiles.Count > 0)
        {
            // Green requires all three profiles to read "True" on every node with data.
            bool allOn = profiles.All(s => s.domain == "True" && s.priv == "True" && s.pub == "True");
            bool allOff = profiles.All(s => s.domain == "False");
            // Red if the domain values differ, for example one node "True" and another "False"; a
            // "?" also counts as a different value.
            bool mismatch = profiles.Select(s => s.domain).Distinct().Count() > 1;
            string? note = mismatch ? "Enabled on some nodes only – rules tested on one node prove nothing for the other." : allOff ? "Disabled – acceptable only with a documented network firewall." : null;
            // Lists the nodes that got a grey FW-01 earlier. When note is null, the concatenation
            // starts with a space, which Trim removes.
            var missing = f.Nodes.Keys.Except(profiles.Select(s => s.node)).ToList();
            b.Add("FW-01", "Windows Firewall state", mismatch ? Light.Red : allOn ? Light.Green : Light.Yellow,
                t.ClusterName ?? "nodes",
                Fmt.Join(profiles.Select(s => $"{s.node}: domain {Onoff(s.domain)}, private {Onoff(s.priv)}, public {Onoff(s.pub)}")),
                "enabled for all profiles on all nodes",
                missing.Count > 0 ? (note + " Not read: " + Fmt.Join(missing) + " (see the grey check).").Trim() : note,
                "2.2");
        }

        // FW-04 – the same port is open on every node or none (a listener port answers from one)
        foreach (var g in shouldOpen.GroupBy(c => c.port).Where(g => g.Select(x => x.covered).Distinct().Count() > 1))
            b.Add("FW-04", "Same rule coverage on all nodes", Light.Red, g.Key,
                Fmt.Join(g.Select(x => x.node + ": " + (x.covered ? "open" : "closed"))), "identical",
                "The port works only while certain nodes are primary.", "2.3");

        // ---------------------------------------------------------------------
        // 2.4 ports reached from the monitor host (FW-05)
        // ---------------------------------------------------------------------
        foreach (TcpResult r in f.Tcp.Where(x => x.Purpose is "instance" or "listener"))
            b.Add("FW-05", (r.Purpose == "listener" ? "Listener" : "Instance") + " port reachable from the monitor host", r.Ok ? Light.Green : Light.Red,
                r.Target + " (" + r.Address + ":" + r.Port + ")", r.Ok ? "open (" + r.Ms + " ms)" : r.Error, "open",
                r.Ok ? null : "Blocked by a host or network firewall, or the service does not listen.", "2.4", null,
                r.Purpose == "listener" ? "BC" : "ABC");

        // ---------------------------------------------------------------------
        // 2.4 / 2.5 node-to-node – the cluster network, the replica connection and the alerts are the evidence
        // ---------------------------------------------------------------------
        if (t.Nodes.Count > 1)
            b.Grey("FW-06", "Node-to-node reachability (cluster, endpoint, SMB)", t.ClusterName ?? "nodes",
                "Needs PowerShell remoting on the nodes; the cluster network state (health) and the replica connection state show the effect of blocked ports.",
                "2.4", "ABC");

        return b.List;
    }

    /// <summary>
    /// Maps "True" and "False" to on and off. Other values, such as "?" from P, are passed through
    /// unchanged.
    /// </summary>
    private static string Onoff(string? v) => v == "True" ? "on" : v == "False" ? "off" : v!;
}
