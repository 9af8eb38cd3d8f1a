/*
 * Turns collected facts about SQL Server instances, availability groups and the Windows failover
 * cluster into a list of health check results. Each result has a traffic-light severity, an
 * observed value and an expected value. Queries picks ten named query texts from
 * SqlQueries.Config, and Diagnostics holds a batch that captures sys.sp_server_diagnostics output.
 * FromFacts reshapes raw cluster data into the compact JSON layout that Run reads, then calls Run
 * with no incidents. Run works in stages: instance reachability, per-AG checks read from the
 * primary's rows, more per-instance checks, SQL-side quorum, cluster JSON checks and recent
 * incidents, all collected in one Results object whose list is returned.
 */
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core.Checks;

public static class HealthChecks
{
    /// <summary>
    /// The keys are also the row-set names later passed to Rows. Every key must exist in
    /// SqlQueries.Config, or the indexer throws while this class is being initialised.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Queries =
        new[] { "replica_states", "ag_states", "db_replica_states", "db_cluster_states",
                "cluster", "cluster_members", "services", "databases", "log_stats", "xe_alwayson" }
            .ToDictionary(k => k, k => SqlQueries.Config[k]);

    /// <summary>
    /// INSERT ... EXEC is how T-SQL captures a procedure's result set, hence the temp table.
    /// create_time and data are left out of the final SELECT. The table is dropped so the batch can
    /// run again in the same session without CREATE TABLE failing.
    /// </summary>
    public const string Diagnostics = """

CREATE TABLE #d (create_time datetime, component_type sysname, component_name sysname, state int, state_desc sysname, data xml);
INSERT #d EXEC sys.sp_server_diagnostics;
SELECT component_type, component_name, state, state_desc FROM #d;
DROP TABLE #d;
""";

    /// <summary>
    /// The lower-camel-case property names copied here are exactly the ones Run reads from its
    /// cluster argument, so renaming one side silently turns that value into null. When f.Cluster
    /// is null, null is passed on and Run skips every check that reads cluster JSON.
    /// </summary>
    public static List<CheckResult> FromFacts(Facts f)
    {
        var cl = f.Cluster;
        var clusterJson = cl == null ? null : new JsonObject
        {
            ["nodes"] = new JsonArray(JsonX.A(cl, "nodes").Select(n => (JsonNode)new JsonObject
            {
                ["name"] = JsonX.S(n, "Name"), ["state"] = JsonX.D(n, "State"),
                ["dynamicWeight"] = JsonX.D(n, "DynamicWeight"), ["nodeWeight"] = JsonX.D(n, "NodeWeight"),
            }).ToArray()),
            ["resources"] = new JsonArray(JsonX.A(cl, "resources").Select(n => (JsonNode)new JsonObject
            {
                ["name"] = JsonX.S(n, "Name"), ["type"] = JsonX.S(n, "Type"), ["state"] = JsonX.D(n, "State"),
                ["ownerNode"] = JsonX.S(n, "OwnerNode"), ["ownerGroup"] = JsonX.S(n, "OwnerGroup"),
            }).ToArray()),
            ["networks"] = new JsonArray(JsonX.A(cl, "networks").Select(n => (JsonNode)new JsonObject
            {
                ["name"] = JsonX.S(n, "Name"), ["state"] = JsonX.D(n, "State"), ["role"] = JsonX.D(n, "Role"),
            }).ToArray()),
            ["interfaces"] = new JsonArray(JsonX.A(cl, "interfaces").Select(n => (JsonNode)new JsonObject
            {
                ["name"] = JsonX.S(n, "Name"), ["node"] = JsonX.S(n, "SystemName"), ["state"] = JsonX.D(n, "State"),
            }).ToArray()),
            ["quorum"] = JsonX.Get(cl, "quorum")?.DeepClone(),
            ["witnessDynamicWeight"] = JsonX.D(JsonX.Get(cl, "cluster"), "WitnessDynamicWeight"),
        };
        // An empty incident list means H-20 never produces a result on this path.
        return Run(f.Topo, f.Sql, clusterJson, Array.Empty<Incident>());
    }

    public static List<CheckResult> Run(
        Topology t, IReadOnlyDictionary<string, InstanceFacts> sql,
        JsonNode cluster, IEnumerable<Incident> incidents)
    {
        // Checks only append to this collector, so the output order follows the order of the
        // stages below.
        var res = new Results("health");

        // Resolves the AG's primary from the topology, not from SQL, and returns its facts only
        // when that instance is connected. An unknown AG, a missing primary name or an instance
        // absent from sql all give null.
        InstanceFacts? Primary(string ag)
        {
            var node = t.Ags.FirstOrDefault(a => a.Name == ag)?.Primary;
            return node != null && sql.TryGetValue(node, out var f) && f.Connected ? f : null;
        }

        // Every instance in sql gets exactly one H-01, and a failed connection shows its error
        // text as the observed value.
        foreach (var i in sql.Values)
            res.Add("H-01", "Instance reachable", i.Connected ? Light.Green : Light.Red, i.Name,
                i.Connected ? "connected" : i.Error, "connected",
                clause: "2.5", evidence: "sql:sys.dm_server_services / sys.dm_os_sys_info");

        foreach (var ag in t.Ags)
        {
            var p = Primary(ag.Name);
            // With no connected instance at all there is nothing to ask, so the AG gets a Grey
            // (unknown) result and its remaining checks are skipped.
            if (p == null && !sql.Values.Any(i => i.Connected))
            {
                res.Grey("H-02", "Primary replica", ag.Name,
                    "No SQL Server instance readable – the AG state is unknown.", "2.2");
                continue;
            }

            if (p == null)
            {
                // A connected secondary may still report who the primary is, so the replica_states
                // rows of all connected instances are searched for this AG's PRIMARY row. If one
                // is found the result is Yellow and shows the reported server name; if none is
                // found it is Red.
                var other = sql.Values.Where(i => i.Connected)
                    .SelectMany(i => i.Rows("replica_states") ?? new List<Row>())
                    .FirstOrDefault(x => x.Str("ag_name") == ag.Name && x.Str("role_desc") == "PRIMARY");
                res.Add("H-02", "Primary replica", other != null ? Light.Yellow : Light.Red, ag.Name,
                    other?.Str("replica_server_name") ?? "no primary / not reachable", "online primary",
                    reason: other != null ? "The primary is not reachable from the monitor – the full health view needs a connection to it."
                        : "No replica reports a primary – the AG may be RESOLVING.",
                    clause: "2.2", evidence: "sql:sys.availability_replicas");
                // Past this point p is non-null because both null cases continue, and the later
                // p?. and p! rely on that.
                continue;
            }

            // H-02 and H-03 come from the primary's ag_states row for this AG. If that row set or
            // row is missing, neither is added, but the later checks still run.
            if (p != null && p.Rows("ag_states") is { } ags
                && ags.FirstOrDefault(a => a.Str("ag_name") == ag.Name) is { } agState)
            {
                var rec = agState.Str("primary_recovery_health_desc");
                res.Add("H-02", "Primary replica", rec == "ONLINE" ? Light.Green : Light.Yellow, ag.Name,
                    agState.Str("primary_replica") + " (" + rec + ")", "ONLINE", clause: "2.2",
                    evidence: "sql:sys.dm_hadr_availability_replica_states.primary_recovery_health_desc");
                var sh = agState.Str("synchronization_health_desc");
                res.Add("H-03", "AG synchronisation health",
                    sh == "HEALTHY" ? Light.Green : sh == "PARTIALLY_HEALTHY" ? Light.Yellow : Light.Red, ag.Name,
                    sh, "HEALTHY", clause: "2.2", evidence: "sql:…synchronization_health_desc");
            }

            // The primary's replica_states rows give one H-04 per replica row of this AG.
            foreach (var r in p.Rows("replica_states")?.Where(x => x.Str("ag_name") == ag.Name) ?? Enumerable.Empty<Row>())
            {
                var role = r.Str("role_desc") ?? ""; var con = r.Str("connected_state_desc") ?? ""; var op = r.Str("operational_state_desc");
                var sh = r.Str("synchronization_health_desc") ?? "";
                // Red always beats Yellow. SECONDARY, CONNECTED, ONLINE, PARTIALLY_HEALTHY gives
                // warn and Yellow, while the same row with DISCONNECTED is Red whatever its
                // health. A null operational state matches none of the patterns and does not
                // change the light by itself.
                var disc = role == "RESOLVING" || con == "DISCONNECTED";
                var bad = disc || op is "OFFLINE" or "FAILED" or "FAILED_NO_QUORUM" || sh == "NOT_HEALTHY";
                var warn = !bad && (sh == "PARTIALLY_HEALTHY" || op is "PENDING" or "PENDING_FAILOVER");
                var sev = bad ? Light.Red : warn ? Light.Yellow : Light.Green;
                // The last connect error is shown only for a disconnected replica whose error
                // number is above zero; a null number fails the pattern.
                var show = con == "DISCONNECTED" && r.Num("last_connect_error_number") is > 0
                    ? $"Last connect error {r.Num("last_connect_error_number")}: {r.Str("last_connect_error_description")}" : null;
                res.Add("H-04", "Replica state", sev, r.Str("replica_server_name") + " (" + ag.Name + ")",
                    role + ", " + con + (op != null ? ", " + op : "") + ", " + sh, "CONNECTED, HEALTHY",
                    show, clause: "2.3",
                    evidence: "sql:sys.dm_hadr_availability_replica_states");
            }

            // db_cluster_states rows feed H-06 after this loop, and db_replica_states rows feed
            // H-05 in it.
            var dbs = p?.Rows("db_cluster_states")?.Where(x => x.Str("ag_name") == ag.Name).ToList() ?? new();
            var drs = p?.Rows("db_replica_states")?.Where(x => x.Str("ag_name") == ag.Name) ?? Enumerable.Empty<Row>();
            foreach (var rs in drs)
            {
                var db = rs.Str("database_name") ?? ""; var repl = rs.Str("replica_server_name") ?? "";
                var sync = rs.Str("availability_mode_desc") == "SYNCHRONOUS_COMMIT";
                var state = rs.Str("synchronization_state_desc") ?? "";
                var sus = rs.Bool("is_suspended") ?? false; var reason = rs.Str("suspend_reason_desc");
                var ds = rs.Str("database_state_desc");
                var primary = rs.Bool("is_primary_replica") ?? false;
                Light sev;
                // Rules are tried in order and the first match wins. First comes suspension:
                // Yellow when the user suspended it, Red for any other reason. Next, a SUSPECT,
                // RECOVERY_PENDING, EMERGENCY or OFFLINE database is Red. Next, the primary copy
                // is Green. A synchronous copy is then Green only when SYNCHRONIZED and Yellow
                // when SYNCHRONIZING. Last, an asynchronous copy is Green in either state. A
                // suspended primary is therefore still Yellow or Red.
                if (sus) sev = reason == "SUSPEND_FROM_USER" ? Light.Yellow : Light.Red;
                else if (ds is "SUSPECT" or "RECOVERY_PENDING" or "EMERGENCY" or "OFFLINE") sev = Light.Red;
                else if (primary) sev = Light.Green;
                else if (sync) sev = state == "SYNCHRONIZED" ? Light.Green : state == "SYNCHRONIZING" ? Light.Yellow : Light.Red;
                else sev = state is "SYNCHRONIZING" or "SYNCHRONIZED" ? Light.Green : Light.Red;
                // The expected column follows the same branches: primary, then SYNCHRONIZED for
                // synchronous and SYNCHRONIZING for asynchronous copies. The reason is set only
                // for a system suspension or a synchronous secondary still catching up.
                res.Add("H-05", "Database synchronisation", sev, db + " @ " + repl,
                    state + (sus ? ", SUSPENDED (" + reason + ")" : "") + (ds != null && ds != "ONLINE" ? ", " + ds : ""),
                    primary ? "primary" : sync ? "SYNCHRONIZED" : "SYNCHRONIZING",
                    sus && reason != "SUSPEND_FROM_USER" ? "Suspended by the system – check the error log of the replica (disk full, IO error, corruption)."
                    : sync && !primary && state == "SYNCHRONIZING" ? "Synchronous replica catching up – no automatic failover without data loss until SYNCHRONIZED." : null,
                    clause: "2.4", evidence: "sql:sys.dm_hadr_database_replica_states");
            }

            // H-06 is limited to database rows on secondaries with automatic failover.
            // is_failover_ready must be exactly true; null counts as not ready.
            var autoReplicas = (p!.Rows("replica_states") ?? new())
                .Where(x => x.Str("ag_name") == ag.Name && x.Str("failover_mode_desc") == "AUTOMATIC" && x.Str("role_desc") == "SECONDARY")
                .Select(x => x.Str("replica_server_name")).ToHashSet();
            foreach (var c in dbs.Where(x => autoReplicas.Contains(x.Str("replica_server_name"))))
                res.Add("H-06", "Failover ready (automatic partner)",
                    c.Bool("is_failover_ready") == true ? Light.Green : Light.Red,
                    c.Str("database_name") + " @ " + c.Str("replica_server_name"),
                    c.Bool("is_failover_ready") == true ? "ready" : "not ready",
                    "ready", clause: "2.4");

            // H-07 runs only for AG databases whose log reuse waits on AVAILABILITY_REPLICA,
            // matched to log_stats by database name.
            foreach (var d in p.Rows("databases")?.Where(x => x.Str("ag_name") == ag.Name && x.Str("log_reuse_wait_desc") == "AVAILABILITY_REPLICA") ?? Enumerable.Empty<Row>())
            {
                var st = p.Rows("log_stats")?.FirstOrDefault(x => x.Str("name") == d.Str("name"));
                // pct is the active share of the log: 600 of 1000 MB gives 60 (Yellow) and 900
                // gives 90 (Red). With no log_stats row, or a total that is null or not above
                // zero, pct is null, both comparisons are false and the light is Green.
                var pct = st?.Num("total_log_size_mb") is > 0 ? 100.0 * (st.Num("active_log_size_mb") ?? 0) / st.Num("total_log_size_mb")!.Value : (double?)null;
                res.Add("H-07", "Log truncation held by a replica",
                    pct > 80 ? Light.Red : pct > 50 ? Light.Yellow : Light.Green, d.Str("name") ?? "",
                    "AVAILABILITY_REPLICA" + (pct != null ? $", {pct:0} % active" : ""),
                    "< 50 % of the log active", "A secondary is behind – the log of the primary cannot be truncated.",
                    clause: "2.4", evidence: "sql:sys.dm_db_log_stats");
            }
        }

        foreach (var i in sql.Values.Where(x => x.Connected))
        {
            // The Agent service is found by a case-insensitive name prefix, and the first match is
            // used. When no row matches, the instance gets no H-08.
            var svc = i.Rows("services")?.FirstOrDefault(s => (s.Str("servicename") ?? "").StartsWith("SQL Server Agent", StringComparison.OrdinalIgnoreCase));
            if (svc != null)
                res.Add("H-08", "SQL Server Agent running", svc.Str("status_desc") == "Running" ? Light.Green : Light.Red,
                    i.Name, svc.Str("status_desc"), "Running", clause: "2.5", evidence: "sql:sys.dm_server_services");

            // H-21: without this session there is no history of AG role changes, lease expirations and failed
            // replicas – the incident timeline in the report is empty, exactly when it is needed. Only where an
            // AG exists: on a standalone instance there is nothing for it to record.
            if (i.Rows("xe_alwayson") is { } xs && t.HasAg)
            {
                var s = xs.FirstOrDefault();
                // running is true only for a value of exactly 1, and atStartup only for a
                // startup_state of true; a missing row makes both false.
                bool running = s != null && s.Num("running") == 1, atStartup = s?.Bool("startup_state") == true;
                // Red means there is no session row. Yellow means the session exists but is
                // stopped or does not start with the server. The fix holds only the statement for
                // each setting that is off, and there is no fix when the session is missing.
                res.Add("H-21", "AlwaysOn_health session", s == null ? Light.Red : running && atStartup ? Light.Green : Light.Yellow,
                    i.Name, s == null ? "missing" : (running ? "running" : "stopped") + ", start with server " + (atStartup ? "on" : "off"),
                    "running, starts with the server",
                    running && atStartup ? null : "Without it there is no history of role changes, lease expirations and AG errors (incident timeline).",
                    clause: "2.6",
                    evidence: "sql:sys.dm_xe_sessions / sys.dm_xe_session_objects (admin)",
                    fix: s == null ? null
                       : (running ? "" : "ALTER EVENT SESSION [AlwaysOn_health] ON SERVER STATE = START;\n")
                       + (atStartup ? "" : "ALTER EVENT SESSION [AlwaysOn_health] ON SERVER WITH (STARTUP_STATE = ON);"));
            }

            // H-09: the 'events' component is skipped – its error events belong in the incident timeline.
            foreach (var component in i.Rows("diagnostics") ?? new List<Row>())
            {
                // Unknown or missing state text falls through to Yellow, so only clean is Green
                // and only error is Red.
                var st = component.Str("state_desc") ?? "";
                if (component.Str("component_name") != "events")
                    res.Add("H-09", "Internal diagnostics", st == "clean" ? Light.Green : st == "warning" ? Light.Yellow : st == "error" ? Light.Red : Light.Yellow,
                        i.Name + ": " + component.Str("component_name"), st, "clean",
                        clause: "2.5", evidence: "sql:sys.sp_server_diagnostics");
            }
        }

        // cluster
        var pri = t.Ags.Select(a => a.Name).Select(Primary).FirstOrDefault(x => x != null)
                  ?? sql.Values.FirstOrDefault(x => x.Connected && x.Rows("cluster")?.Count > 0);
        // pri is the first connected primary in topology AG order; otherwise it is the first
        // connected instance that has cluster rows. If the chosen primary has no cluster row, H-10
        // is skipped even when another instance has one.
        if (pri?.One("cluster") is { } cq)
        {
            var q = cq.Str("quorum_state_desc");
            // Every quorum state other than NORMAL_QUORUM, null included, is Red.
            res.Add("H-10", "Quorum", q == "NORMAL_QUORUM" ? Light.Green : Light.Red,
                t.ClusterName ?? "cluster", q, "NORMAL_QUORUM", clause: "2.1", evidence: "sql:sys.dm_hadr_cluster");
        }

        if (cluster != null)
        {
            var nodes = JsonX.A(cluster, "nodes").ToList();
            foreach (var n in nodes)
            {
                var st = Cim.NodeState(JsonX.D(n, "state"));
                var hasSql = t.Instances.Any(i => i.Host.Equals(JsonX.S(n, "name"), StringComparison.OrdinalIgnoreCase));
                // A node that is not Up is Yellow when it is Paused or when no topology instance
                // runs on that host (host compared case-insensitively). A down node that hosts SQL
                // Server is Red.
                res.Add("H-11", "Cluster node", st == "Up" ? Light.Green : st == "Paused" || !hasSql ? Light.Yellow : Light.Red,
                    JsonX.S(n, "name") ?? "", st, "Up", clause: "2.1", evidence: "cim:MSCluster_Node.State");
            }

            var quorum = JsonX.Get(cluster, "quorum");
            // minority is true when the quorum resource's state equals 2. It decides whether the
            // witness vote counts in H-12 and whether H-13 is Green.
            var minority = quorum != null && JsonX.D(quorum, "state") == 2;
            if (nodes.Count > 0)
            {
                // A node's vote is its dynamic weight, else its node weight, else 1. votes sums
                // this only over nodes whose state is 0, while total sums it over all nodes.
                var votes = nodes.Where(n => JsonX.D(n, "state") == 0).Sum(n => JsonX.D(n, "dynamicWeight") ?? JsonX.D(n, "nodeWeight") ?? 1);
                var total = nodes.Sum(n => JsonX.D(n, "dynamicWeight") ?? JsonX.D(n, "nodeWeight") ?? 1);
                var witness = JsonX.D(cluster, "witnessDynamicWeight") ?? 0;
                // margin is the votes held minus the majority needed, floor((total + witness) / 2)
                // + 1. Take two nodes of weight 1 and a counted witness of 1: both nodes at state
                // 0 give 3 - 2 = +1 (Green), and one node off state 0 gives 2 - 2 = 0 (Yellow).
                // The witness always raises the majority but adds to votes only when minority is
                // true.
                var margin = votes + (minority ? witness : 0) - (Math.Floor((total + witness) / 2d) + 1);
                res.Add("H-12", "Quorum margin", margin >= 1 ? Light.Green : margin == 0 ? Light.Yellow : Light.Red,
                    t.ClusterName ?? "cluster", $"{margin:+0;-0;0} vote(s)", "≥ 1 (one more failure survivable)",
                    margin == 0 ? "The next failure stops the cluster." : null, clause: "2.1",
                    evidence: "cim:MSCluster_Node.DynamicWeight");
            }

            // Only these three quorum types produce an H-13; with any other type no witness result
            // appears.
            if (quorum != null && JsonX.S(quorum, "type") is "File Share Witness" or "Cloud Witness" or "Physical Disk")
                res.Add("H-13", "Witness", minority ? Light.Green : Light.Red, JsonX.S(quorum, "name") ?? "witness",
                    Cim.ResourceState(JsonX.D(quorum, "state")), "Online", clause: "2.1", evidence: "cim:MSCluster_Resource (quorum)");

            var nets = JsonX.A(cluster, "networks").ToList();
            foreach (var net in nets)
            {
                var st = Cim.NetworkState(JsonX.D(net, "state"));
                var role = (int)(JsonX.D(net, "role") ?? 0);
                // A network that is not Up is Red only when it is the sole network with role bit 2
                // set, and Yellow otherwise. With roles 1 and 3, the network with role 3 is that
                // sole one, since 3 & 2 = 2 and 1 & 2 = 0.
                var onlyClientNetwork = (role & 2) == 2 && nets.Count(x => ((int)(JsonX.D(x, "role") ?? 0) & 2) == 2) == 1;
                res.Add("H-14", "Cluster network", st == "Up" ? Light.Green : onlyClientNetwork ? Light.Red : Light.Yellow,
                    JsonX.S(net, "name") ?? "", st + ", " + Cim.NetworkRole(JsonX.D(net, "role")), "Up", clause: "2.1",
                    evidence: "cim:MSCluster_Network.Role/State");
            }

            // Each interface whose state is not 3, including one with no state, gets a Yellow
            // H-15; interfaces at state 3 produce nothing.
            foreach (var nic in JsonX.A(cluster, "interfaces").Where(x => JsonX.D(x, "state") != 3))
                res.Add("H-15", "Cluster network interface", Light.Yellow, JsonX.S(nic, "name") ?? "",
                    Cim.InterfaceState(JsonX.D(nic, "state")), "Up", clause: "2.1", evidence: "cim:MSCluster_NetworkInterface.State");

            foreach (var ag in t.Ags)
            {
                // The AG resource is matched by its exact type and by name ignoring case; if none
                // matches, H-16 is skipped.
                var agResource = JsonX.A(cluster, "resources").FirstOrDefault(x =>
                    JsonX.S(x, "type") == "SQL Server Availability Group" && string.Equals(JsonX.S(x, "name"), ag.Name, StringComparison.OrdinalIgnoreCase));
                if (agResource != null)
                {
                    var rstate = Cim.ResourceState(JsonX.D(agResource, "state"));
                    var owner = JsonX.S(agResource, "ownerNode") ?? "";
                    // OwnerGroup is the AG's name, not the node hosting it
                    var primary = ag.Primary?.Split('\\')[0];
                    // Any instance name after a backslash in ag.Primary is cut off, so the host is
                    // compared with the owner node ignoring case; with no known primary, the owner
                    // counts as right. A resource that is Online on the wrong node does not end in
                    // Pending and is therefore Red.
                    var right = primary == null || owner.Equals(primary, StringComparison.OrdinalIgnoreCase);
                    res.Add("H-16", "AG cluster resource", rstate == "Online" && right ? Light.Green : rstate.EndsWith("Pending") ? Light.Yellow : Light.Red,
                        ag.Name, rstate + " on " + owner, "Online on the primary node (" + primary + ")",
                        right ? null : "Cluster and SQL Server disagree about the primary – failover in progress or stuck.",
                        clause: "2.1", evidence: "cim:MSCluster_Resource (OwnerGroup = AG)");
                }

                // Listener resources are matched by an ownerGroup equal to the AG name, compared
                // case-sensitively, unlike the AG resource match above.
                foreach (var r in JsonX.A(cluster, "resources").Where(x =>
                             JsonX.S(x, "ownerGroup") == ag.Name && JsonX.S(x, "type") is "Network Name" or "IP Address"))
                {
                    var rstate = Cim.ResourceState(JsonX.D(r, "state"));
                    // An offline IP Address is Green and passed as acceptable, whereas an offline
                    // Network Name falls through to Red.
                    var ip = JsonX.S(r, "type") == "IP Address" && rstate == "Offline";
                    res.Add("H-17", "Listener resource", rstate == "Online" || ip ? Light.Green : rstate.EndsWith("Pending") ? Light.Yellow : Light.Red,
                        JsonX.S(r, "name") ?? "", rstate, "Online",
                        ip ? "Offline IP of the other subnet (OR dependency) – expected." : null, clause: "2.1",
                        evidence: "cim:MSCluster_Resource (OwnerGroup = AG)",
                        acceptable: ip);
                }
            }
        }

        var now = DateTime.UtcNow;
        // Only non-Green incidents from the last 24 hours count, giving one result per Kind and
        // Target pair. Times are compared with DateTime.UtcNow, so incident times are taken as UTC
        // and converted to local time only for display.
        foreach (var g in incidents.Where(x => x.Severity != Light.Green && now - x.Time < TimeSpan.FromHours(24)).GroupBy(x => (x.Kind, x.Target)))
        {
            var last = g.Max(x => x.Time);
            // A group is Red only when it holds a Red incident and its latest incident is under an
            // hour old. Three Yellow incidents give Yellow with "3×", and a Red one from two hours
            // ago also stays Yellow. The detail is the newest incident's text.
            res.Add("H-20", "Recent incidents (24 h)", g.Any(x => x.Severity == Light.Red) && now - last < TimeSpan.FromHours(1) ? Light.Red : Light.Yellow,
                g.Key.Kind + ": " + g.Key.Target, $"{g.Count()}×, last {last.ToLocalTime():HH:mm}", "none",
                g.OrderByDescending(x => x.Time).First().Text,
                clause: "2.6", evidence: "monitor:issue history");
        }

        return res.List;
    }
}
