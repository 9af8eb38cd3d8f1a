/*
 * Grades the cluster side of SQL Server Always On from one collected Facts snapshot and returns
 * the graded results as a list. Run works in a fixed order and adds every result to one Results
 * object. It first checks the HADR feature on each instance. It then checks the AG cluster type,
 * the quorum state and the vote model, using DMV cluster members first and the cluster API JSON
 * when there are none. Next come heartbeat, lease, witness, network, AG-group and cluster-log
 * settings, all read from f.Cluster. Last, it compares OS builds and SQL Server versions across
 * nodes. A check whose data is missing is either greyed with a reason or left out.
 */
namespace SqlClusterMonitor.Core.Checks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json.Nodes;
    using static Fmt;

    /// <summary>
    /// Hardware, OS and cluster answers.
    /// </summary>
    public static class ClusterChecks
    {
        /// <summary>
        /// Helps grade network redundancy: a node counts as virtual when the hardware strings
        /// contain any of the listed markers.
        /// </summary>
        internal static bool IsVirtual(string manufacturer, string model)
        {
            // Joining both fields lets one case-insensitive substring test cover both. For
            // example, a model of "Virtual Machine" matches "Virtual" whatever the manufacturer
            // is.
            var s = manufacturer + " " + model;
            return new[] { "Virtual", "VMware", "QEMU", "KVM", "Xen", "VirtualBox", "innotek", "Parallels" }
                .Any(x => s.Contains(x, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Results come back in the order they were added: foundations, quorum, cluster API
        /// settings, then homogeneity. A check ID can appear once per instance, AG or network
        /// object, and some IDs never appear when their inputs are absent.
        /// </summary>
        public static List<CheckResult> Run(Facts f)
        {
            var r = new Results("cluster");
            // The topology supplies the cluster name used as the subject label, the node names for
            // the witness-location test and the AG list for the group checks.
            var topo = f.Topo;

            // --- foundations ---------------------------------------------
            foreach (var i in f.Sql.Values)
            {
                // An unreachable instance gets a grey CLU-01 and no CLU-02, because neither can be
                // judged without its server row.
                if (!i.Connected)
                {
                    r.Grey("CLU-01", "Always On feature enabled", i.Name, i.Error ?? "not connected", "2.1");
                    continue;
                }
                var s = i.One("server");
                // A missing value does not equal 1, so it is graded like a disabled feature, red.
                var hadr = s.Num("is_hadr_enabled");
                r.Add("CLU-01", "Always On feature enabled", hadr == 1 ? Light.Green : Light.Red, i.Name,
                    hadr == 1 ? "enabled" : "disabled", "enabled",
                    hadr == 1 ? null : "The instance cannot host availability replicas.", "2.1",
                    hadr == 1 ? null : "SQL Server Configuration Manager → service properties → Always On, or Enable-SqlAlwaysOn; restart the service");

                // Status 1 is green, 0 is yellow and 2 is red; any other value or null is grey. It
                // is only reported when the feature is enabled, because the manager status means
                // nothing otherwise.
                var mgr = s.Num("hadr_manager_status");
                if (hadr == 1)
                    r.Add("CLU-02", "HADR manager status",
                        mgr == 1 ? Light.Green : mgr == 0 ? Light.Yellow : mgr == 2 ? Light.Red : Light.Grey,
                        i.Name, mgr == 1 ? "started and running" : mgr == 0 ? "not started, pending communication" : mgr == 2 ? "not started and failed" : "unknown",
                        "started and running", null, "2.1");
            }

            // AG visible in DMVs?
            var agRows = f.Primary()?.Rows("ags")
                ?? f.Connected.FirstOrDefault()?.Rows("ags")
                ?? new List<Row>();
            // The AG list comes from the primary, falls back to the first connected instance, and
            // is empty when neither has an "ags" row set.
            foreach (var agRow in agRows)
            {
                // A missing cluster type is treated as WSFC, which grades green. Only NONE gets
                // the read-scale explanation; any other non-WSFC value is yellow with no note.
                var cl = agRow.Str("cluster_type_desc") ?? "WSFC";
                r.Add("CLU-03", "Cluster type of the AG", cl.Equals("WSFC", StringComparison.OrdinalIgnoreCase) ? Light.Green : Light.Yellow,
                    agRow.Str("name") ?? "", cl, "WSFC", cl.Equals("NONE", StringComparison.OrdinalIgnoreCase) ? "Read-scale AG: no automatic failover, no cluster health detection." : null, "2.1");
            }

            // Cluster data is read from the primary if there is one. Otherwise it comes from the
            // first connected instance that reports Always On enabled, so the cluster DMVs can
            // still be read when no primary is found.
            var src = f.Primary() ?? f.Connected.FirstOrDefault(i => i.One("server")?.Num("is_hadr_enabled") == 1);
            var cs = src?.One("cluster");
            var members = src?.Rows("cluster_members") ?? new List<Row>();
            var clusterName = topo.ClusterName ?? "cluster";

            // With no cluster row, the reason comes from the source instance, or a fixed text when
            // no instance qualified at all.
            if (cs == null)
                r.Grey("CLU-04", "Quorum state", clusterName, src?.Why("cluster") ?? "no instance with Always On enabled", "2.2");
            else
            {
                var qs = cs.Str("quorum_state_desc") ?? "";
                // Any state other than NORMAL_QUORUM is red, including an empty or missing state.
                // Only forced quorum gets an explanatory note.
                r.Add("CLU-04", "Quorum state", qs == "NORMAL_QUORUM" ? Light.Green : Light.Red, clusterName, qs, "NORMAL_QUORUM",
                    qs == "FORCED_QUORUM" ? "The cluster was started with forced quorum – reset it after the disaster is resolved." : null, "2.2");
            }

            // --- quorum model: votes and witness --------------------------
            var nodesRows = members.Where(m => m.Str("member_type_desc") == "CLUSTER_NODE").ToList();
            // The first member whose type contains WITNESS is taken as the witness, whatever the
            // witness kind.
            var witness = members.FirstOrDefault(m => (m.Str("member_type_desc") ?? "").Contains("WITNESS"));
            if (members.Count > 0)
            {
                // The witness row's votes are included in the sum. A member without a vote count
                // adds 0.
                var votes = members.Sum(m => m.Num("number_of_quorum_votes") ?? 0);
                // Rules apply in order. One node or fewer is red. Two nodes without a witness is
                // red. An even vote total without a witness is red. Anything else is green.
                // Examples: three nodes and no witness give 3 votes, green; four nodes and no
                // witness give 4 votes, red; two nodes plus a witness give 3 votes, green.
                var ok = nodesRows.Count <= 1 ? Light.Red
                    : witness == null && nodesRows.Count == 2 ? Light.Red
                    : votes % 2 == 0 && witness == null ? Light.Red
                    : Light.Green;
                // When cs is null, the quorum type is left out of the text because a null
                // interpolates as empty.
                var qModel = $"{nodesRows.Count} node(s), witness: {witness?.Str("member_type_desc") ?? "none"}, quorum type {cs?.Str("quorum_type_desc")}";
                // The remediation hint is only given for red multi-node clusters, since adding a
                // witness cannot help a single node.
                r.Add("CLU-05", "Quorum votes and witness", ok, clusterName, $"{votes} vote(s)", "odd number of votes, witness for even node counts",
                    nodesRows.Count <= 1 ? qModel + ". Single-node cluster: no failover target – no high availability." : qModel,
                    "2.2",
                    ok == Light.Red && nodesRows.Count > 1
                        ? "Add a file share witness in a third location or a cloud witness (Set-ClusterQuorum)" : null);
            }
            else
            {
                // With no DMV member rows, the same vote model is rebuilt from the cluster API
                // node list.
                var nodes = JsonX.A(f.Cluster, "nodes").ToList();
                if (nodes.Count > 0)
                {
                    var q = JsonX.Get(f.Cluster, "quorum");
                    var qt = JsonX.S(q, "type") ?? "";
                    // A witness is recognised only by these three quorum type strings. Any other
                    // type counts as no witness.
                    var hasWitness = qt is "File Share Witness" or "Cloud Witness" or "Physical Disk";
                    // A node with no NodeWeight counts as one vote, and a witness adds one. For
                    // example, two weighted nodes plus a cloud witness give 3 votes, which grades
                    // green.
                    var votes = nodes.Sum(n => JsonX.D(n, "NodeWeight") ?? 1) + (hasWitness ? 1 : 0);
                    // This uses the same three red rules as the DMV path, written with witness
                    // presence in place of a witness row.
                    var ok = nodes.Count <= 1 || !hasWitness && nodes.Count == 2 || votes % 2 == 0 && !hasWitness ? Light.Red : Light.Green;
                    var qModel = $"{nodes.Count} node(s), witness: {(hasWitness ? JsonX.S(q, "type") : "none")}, quorum type {JsonX.S(JsonX.Get(f.Cluster, "cluster"), "QuorumType")} (cluster API)";
                    r.Add("CLU-05", "Quorum votes and witness", ok, clusterName, $"{votes} vote(s)", "odd number of votes, witness for even node counts",
                        nodes.Count <= 1 ? qModel + ". Single-node cluster: no failover target – no high availability." : qModel,
                        "2.2",
                        ok == Light.Red && nodes.Count > 1
                            ? "Add a file share witness in a third location or a cloud witness (Set-ClusterQuorum)" : null);
                }
                else
                    r.Grey("CLU-05", "Quorum votes and witness", clusterName, src?.Why("cluster_members") ?? "no cluster information", "2.2");
            }

            // --- heartbeat settings (Root\MSCluster) -----------------------
            var c = f.Cluster;
            var info = JsonX.Get(c, "cluster");
            // The failure reason is taken from the first collected node's "cluster" error only.
            var why = f.Nodes.Count == 0 ? "no nodes collected" : f.NodeError(f.Nodes.Keys.First(), "cluster");
            if (info == null)
            {
                // Without cluster API data, only these four checks are greyed. The other settings
                // checks are not emitted at all.
                foreach (var (id, name, section) in new[] {
                    ("CLU-06", "Dynamic quorum", "2.2"), ("CLU-07", "Same-subnet heartbeat timeout", "2.3"),
                    ("CLU-12", "Redundant cluster networks", "2.4"), ("CLU-14", "AG group failback / failover policy", "2.5") })
                    r.Grey(id, name, clusterName, "Cluster API (root\\MSCluster) not readable: " + why, section);
            }
            else
            {
                var dq = JsonX.D(info, "DynamicQuorumEnabled");
                // An absent DynamicQuorumEnabled property produces no CLU-06. Any value other than
                // 1 is red.
                if (dq != null)
                    r.Add("CLU-06", "Dynamic quorum", dq == 1 ? Light.Green : Light.Red, clusterName,
                        dq == 1 ? "enabled" : "disabled", "enabled", null, "2.2",
                        dq == 1 ? null : "(Get-Cluster).DynamicQuorum = 1");

                // witness resource
                var q = JsonX.Get(c, "quorum");
                var wt = JsonX.S(q, "type");
                // The witness resource checks run only for the three recognised witness types.
                if (q != null && wt is "File Share Witness" or "Cloud Witness" or "Physical Disk")
                {
                    // The numeric resource state is turned into text by Cim.ResourceState. Only
                    // "Online" is green.
                    var st = Cim.ResourceState(JsonX.D(q, "state"));
                    r.Add("CLU-21", "Witness resource", st == "Online" ? Light.Green : Light.Red, JsonX.S(q, "name") ?? "witness",
                        wt + ", " + st, "Online", null, "2.2");
                    var share = JsonX.S(Cim.Private(q), "SharePath");
                    // Only UNC paths starting with two backslashes are examined, so local or empty
                    // paths give no CLU-22.
                    if (share != null && share.Length > 2 && share.StartsWith(@"\\"))
                    {
                        // This takes the server part of the path and drops any domain suffix. For
                        // example, \\srv1.dom\wit becomes "srv1", which is then matched against
                        // node names case-insensitively.
                        var host = share[2..].Split('\\')[0].Split('.')[0];
                        var onNode = topo.Nodes.Any(n => n.Name.Equals(host, StringComparison.OrdinalIgnoreCase));
                        r.Add("CLU-22", "File share witness location", onNode ? Light.Red : Light.Green, share,
                            onNode ? "on a cluster node" : "outside the cluster nodes", "third location, not on a node",
                            onNode ? "A witness on a cluster node fails together with that node." : null, "2.2");
                    }
                }

                var sameDelay = JsonX.D(info, "SameSubnetDelay");
                var sameThr = JsonX.D(info, "SameSubnetThreshold");
                var crossDelay = JsonX.D(info, "CrossSubnetDelay");
                var crossThr = JsonX.D(info, "CrossSubnetThreshold");
                var primary = f.Primary();
                // Listener IPs in more than one distinct subnet mark the AG as multi-subnet. With
                // no primary or no listener rows, the count defaults to 1, which is single-subnet.
                var multiSubnet = (primary?.Rows("listener_ips")?.Select(x => x.Str("network_subnet_ip")).Distinct().Count() ?? 1) > 1;

                if (sameDelay != null && sameThr != null)
                {
                    // The timeout is delay multiplied by threshold. For example, 1000 ms × 10 = 10
                    // s is green, 1000 × 5 = 5 s is yellow, and 1000 × 4 = 4 s is red.
                    var ms = sameDelay.Value * sameThr.Value;
                    var lv = ms is >= 10000 and <= 20000 ? Light.Green : ms is >= 5000 and <= 40000 ? Light.Yellow : Light.Red;
                    r.Add("CLU-07", "Same-subnet heartbeat timeout", lv, clusterName, $"{Ms(ms)} ({sameDelay} ms × {sameThr})", "10 – 20 s",
                        ms < 5000 ? "Aggressive: short network glitches or VM freezes cause failovers." : ms > 40000 ? "Very relaxed: failures are detected late." : null,
                        "2.3", lv == Light.Green ? null : "(Get-Cluster).SameSubnetThreshold = 20   # with SameSubnetDelay 1000");
                }

                if (crossDelay != null && crossThr != null)
                {
                    var ms = crossDelay.Value * crossThr.Value;
                    // The cross-subnet bands are twice as wide as the same-subnet ones. For
                    // example, 1000 ms × 20 = 20 s is green.
                    var lv = ms is >= 20000 and <= 40000 ? Light.Green : ms is >= 10000 and <= 60000 ? Light.Yellow : Light.Red;
                    // In a single-subnet AG the result is still shown but not scored.
                    r.Add("CLU-08", "Cross-subnet heartbeat timeout", lv, clusterName, $"{Ms(ms)} ({crossDelay} ms × {crossThr})", "20 – 40 s",
                        multiSubnet ? null : "Single-subnet AG: only relevant if nodes are added in another subnet.",
                        "2.3", notScored: !multiSubnet);
                }

                // All four values must be present, because comparisons between nullable values
                // would read as false and give a spurious red.
                if (sameDelay != null && sameThr != null && crossDelay != null && crossThr != null)
                {
                    // Both the threshold and the delay must be no larger on the same-subnet side.
                    var ok = sameThr <= crossThr && sameDelay <= crossDelay;
                    r.Add("CLU-09", "Cross-subnet at least as tolerant as same-subnet", ok ? Light.Green : Light.Red, clusterName,
                        $"threshold {sameThr} / {crossThr}, delay {sameDelay} / {crossDelay}", "same ≤ cross", null, "2.3");
                }

                var rhl = JsonX.D(info, "RouteHistoryLength");
                // The required length is twice the larger threshold. For example, thresholds 10
                // and 20 need a route history of at least 40, otherwise yellow. The result is not
                // scored.
                if (rhl != null && sameThr != null && crossThr != null)
                    r.Add("CLU-11", "Route history length", rhl >= 2 * Math.Max(sameThr.Value, crossThr.Value) ? Light.Green : Light.Yellow, clusterName,
                        Fmt.N(rhl), $"≥ {2 * Math.Max(sameThr.Value, crossThr.Value)}", "Diagnostics only (cluster log).", "2.3", notScored: true);

                // AG resource lease timeout (private props)
                foreach (var ag in Cim.Resources(c, "SQL Server Availability Group"))
                {
                    var lease = JsonX.D(Cim.Private(ag), "LeaseTimeout");
                    if (lease != null && sameDelay != null && sameThr != null)
                    {
                        // The limit is twice the same-subnet timeout. For example, delay 1000 and
                        // threshold 10 give 20,000 ms, and a lease of exactly 20,000 ms is not
                        // below it, so red.
                        var limit = 2d * sameDelay.Value * sameThr.Value;
                        r.Add("CLU-10", "Lease timeout vs. heartbeat", lease < limit ? Light.Green : Light.Red,
                            JsonX.S(ag, "Name") ?? "", "LeaseTimeout " + Ms(lease.Value), "< 2 × threshold × delay = " + Ms(limit), null, "2.3");
                    }
                }

                var qth = JsonX.D(info, "QuarantineThreshold");
                // Any positive threshold is green. Zero or below is yellow. The result is not
                // scored.
                if (qth != null)
                    r.Add("CLU-23", "Node quarantine", qth > 0 ? Light.Green : Light.Yellow, clusterName,
                        qth > 0 ? $"threshold {qth}, duration {JsonX.D(info, "QuarantineDuration")} s" : "disabled", "enabled (default 3 failures / 7200 s)", null, "2.3",
                        notScored: true);

                // --- networks and addresses -------------------------------
                var nets = JsonX.A(c, "networks").ToList();
                if (nets.Count > 0)
                {
                    // Role is read as bit flags: bit 1 is cluster use and bit 2 is client access.
                    // Role 3 puts a network in both lists, and a missing role is 0 and lands in
                    // neither.
                    var cluNets = nets.Where(n => ((int)(JsonX.D(n, "Role") ?? 0) & 1) == 1).ToList();
                    var accNets = nets.Where(n => ((int)(JsonX.D(n, "Role") ?? 0) & 2) == 2).ToList();
                    // One virtual node is enough to soften a single cluster network from red to
                    // yellow.
                    var multiHost = f.Nodes.Values.Any(n => IsVirtual(JsonX.S(JsonX.Get(n, "os"), "manufacturer") ?? "", JsonX.S(JsonX.Get(n, "os"), "model") ?? ""));
                    // Two or more cluster networks are green. Exactly one is yellow on virtual
                    // hardware and red otherwise. None is red.
                    r.Add("CLU-12", "Redundant cluster networks", cluNets.Count >= 2 ? Light.Green : cluNets.Count == 1 && multiHost ? Light.Yellow : Light.Red, clusterName,
                        $"{cluNets.Count} network(s) with cluster role",
                        "≥ 2 independent paths",
                        Fmt.Join(nets.Select(n => $"{JsonX.S(n, "Name")} ({Cim.NetworkRole(JsonX.D(n, "Role"))}, {JsonX.S(n, "Address")})"))
                            + (cluNets.Count == 1 && multiHost ? ". Virtual machine: redundancy may be provided by the hypervisor uplinks." : ""), "2.4");
                    r.Add("CLU-13", "Client access network", accNets.Count > 0 ? Light.Green : Light.Red, clusterName,
                        accNets.Count > 0 ? Fmt.Join(accNets.Select(n => JsonX.S(n, "Name"))) : "none", "network with role \"Cluster and client\"",
                        accNets.Count > 0 ? null : "The listener IP can only come online on a network that allows client access.", "2.4");
                }

                // --- AG group in the cluster -------------------------------
                foreach (var ag in topo.Ags)
                {
                    // The AG's cluster group is found by name, case-insensitively. An AG with no
                    // group is greyed, and its remaining group checks are skipped.
                    var grp = JsonX.A(c, "groups").FirstOrDefault(x => string.Equals(JsonX.S(x, "Name"), ag.Name, StringComparison.OrdinalIgnoreCase));
                    if (grp == null) { r.Grey("CLU-14", "AG group failback / failover policy", ag.Name, "cluster group of the AG not found", "2.5"); continue; }

                    var ft = JsonX.D(grp, "AutoFailbackType");
                    // AutoFailbackType 0 is green and missing is grey. Any other value is red, but
                    // only 1 is shown as "allowed" and gets a remediation.
                    r.Add("CLU-14", "AG group automatic failback", ft == 0 ? Light.Green : ft == null ? Light.Grey : Light.Red, ag.Name,
                        ft == 0 ? "prevented" : ft == 1 ? "allowed" : "unknown",
                        "prevented (0)", ft == 1 ? "Automatic failback causes a second, unplanned outage." : null, "2.5",
                        ft == 1 ? "(Get-ClusterGroup -Name '" + ag.Name + "').AutoFailbackType = 0" : null, "BC");

                    var th = JsonX.D(grp, "FailoverThreshold");
                    // Threshold 0 is red, 1 is yellow and higher is green. A value of 4294967295
                    // or above is displayed as the default.
                    if (th != null)
                        r.Add("CLU-15", "AG group failover threshold", th == 0 ? Light.Red : th == 1 ? Light.Yellow : Light.Green, ag.Name,
                            th >= 4294967295 ? "default (N-1)" : Fmt.N(th), "default or > 1", $"Failover period {JsonX.D(grp, "FailoverPeriod")} h.", "2.5", null, "BC");

                    var resNames = JsonX.A(c, "groupResources").Where(x => string.Equals(JsonX.S(x, "group"), ag.Name, StringComparison.OrdinalIgnoreCase)).Select(x => JsonX.S(x, "resource")).ToList();
                    if (resNames.Count > 0)
                    {
                        var allowed = new[] { "SQL Server Availability Group", "Network Name", "IP Address", "IPv6 Address", "Distributed Network Name" };
                        var foreign = resNames.Where(n =>
                        {
                            // Resource types are looked up by exact, case-sensitive name. A group
                            // resource with no matching resource row is not counted as foreign.
                            var t = JsonX.A(c, "resources").FirstOrDefault(x => JsonX.S(x, "Name") == n);
                            return t != null && !allowed.Contains(JsonX.S(t, "Type"));
                        }).ToList();
                        r.Add("CLU-16", "Only AG resources in the AG group", foreign.Count == 0 ? Light.Green : Light.Red, ag.Name,
                            foreign.Count > 0 ? Fmt.Join(foreign) : $"{resNames.Count} resource(s)", "AG, listener network name and IPs only",
                            foreign.Count > 0 ? "A failing foreign resource can trigger an AG failover." : null, "2.5", null, "BC");
                    }

                    var owners = JsonX.A(c, "possibleOwners").Where(x => string.Equals(JsonX.S(x, "resource"), ag.Name, StringComparison.OrdinalIgnoreCase))
                        .Select(x => JsonX.S(x, "node") ?? "").ToList();
                    // The replica list comes from the primary of this AG. Only synchronous-commit
                    // replicas with automatic failover are kept, and each instance name is cut to
                    // its host, so NODE1\INST becomes NODE1.
                    var syncReplicas = (f.Primary(ag.Name)?.Rows("replicas") ?? new List<Row>())
                        .Where(x => x.Str("ag_name") == ag.Name && x.Str("failover_mode_desc") == "AUTOMATIC" && x.Str("availability_mode_desc") == "SYNCHRONOUS_COMMIT")
                        .Select(x => (x.Str("replica_server_name") ?? "").Split('\\')[0]).ToList();
                    // The comparison needs both lists. If either is empty, CLU-17 is not emitted.
                    if (owners.Count > 0 && syncReplicas.Count > 0)
                    {
                        // Host names are matched against possible owners case-insensitively. Any
                        // unmatched automatic-failover host turns the check red.
                        var missing = syncReplicas.Where(n => !owners.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
                        r.Add("CLU-17", "Possible owners of the AG resource", missing.Count == 0 ? Light.Green : Light.Red, ag.Name,
                            Fmt.Join(owners), "all synchronous automatic-failover replica nodes",
                            missing.Count > 0 ? $"Missing: {Fmt.Join(missing)} – automatic failover to these nodes fails. Possible owners were changed outside SQL Server." : null, "2.5", null, "BC");
                    }
                }

                var logLevel = JsonX.D(info, "ClusterLogLevel");
                // Level 3 is green. Level 4 or higher is yellow and not scored. Anything lower is
                // red.
                if (logLevel != null)
                    r.Add("CLU-19", "Cluster log level", logLevel == 3 ? Light.Green : logLevel >= 4 ? Light.Yellow : Light.Red,
                        clusterName, Fmt.N(logLevel), "3", null, "2.6", null, "ABC", notScored: logLevel >= 4);
                var logSize = JsonX.D(info, "ClusterLogSize");
                // Sizes are in MB: 300 or more is green, 100 to 299 is yellow, and less is red.
                if (logSize != null)
                    r.Add("CLU-20", "Cluster log size", logSize >= 300 ? Light.Green : logSize >= 100 ? Light.Yellow : Light.Red,
                        clusterName, $"{logSize} MB", "≥ 300 MB", null, "2.6");
            }

            // --- homogeneity ----------------------------------------------
            var osBuilds = f.Nodes
                .Where(n => JsonX.Get(n.Value, "os") != null)
                .Select(n => (n.Key, $"{JsonX.S(JsonX.Get(n.Value, "os"), "caption")} {JsonX.S(JsonX.Get(n.Value, "os"), "build")}.{JsonX.S(JsonX.Get(n.Value, "os"), "ubr")}"))
                .ToList();
            // Each node's build string is caption, build and UBR. Nodes without OS data are left
            // out, and any difference between the remaining nodes is yellow.
            if (osBuilds.Count > 1)
            {
                var distinct = osBuilds.Select(b => b.Item2).Distinct().Count();
                r.Add("CLU-24", "Same OS build on all nodes", distinct == 1 ? Light.Green : Light.Yellow, clusterName,
                    Fmt.Join(osBuilds.Select(b => b.Key + ": " + b.Item2)), "identical", null, "2.1");
            }
            else if (osBuilds.Count == 1)
            {
                // With one node there is nothing to compare, so the result is green and not
                // scored.
                r.Add("CLU-24", "Same OS build on all nodes", Light.Green, clusterName, osBuilds[0].Key + ": " + osBuilds[0].Item2, "identical", "Only one node.", "2.1", notScored: true);
            }

            // Instances with no product version are left out of the version comparison.
            var versions = f.Connected.Select(i => (i.Name, ver: i.One("server")?.Str("product_version") ?? "")).Where(x => x.ver.Length > 0).ToList();
            if (versions.Count > 1)
            {
                // Identical version strings are green. Differing strings are red when the values
                // from Fmt.Major differ, and yellow when only the update level differs.
                var majors = versions.Select(v => Fmt.Major(v.ver)).Distinct().Count();
                var same = versions.Select(v => v.ver).Distinct().Count() == 1;
                // The subject is the first AG's name, or the cluster name when there are no AGs.
                r.Add("CLU-18", "Same SQL Server version on all replicas", same ? Light.Green : majors > 1 ? Light.Red : Light.Yellow,
                    topo.Ags.FirstOrDefault()?.Name ?? clusterName,
                    Fmt.Join(versions.Select(v => v.Name + ": " + v.ver)), "identical",
                    same ? null : "Different CUs are only acceptable during a rolling update.", "2.1");
            }

            return r.List;
        }
    }
}
