/*
 * Grades availability group and database settings against expected values and returns one list of
 * traffic-light results, identified as AG-00 to AG-25. Run first stops with a single grey result
 * when the topology has no AG. For each AG it reads the settings, replicas, routing and cluster
 * resource properties reported by that AG's primary. It then walks the databases and VLF rows of
 * every connected instance, and uses the overall primary for join state, owner logins and TDE.
 * Finally Compare and the configuration diff check that objects and settings match across
 * instances, with every result added to one shared Results object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core.Checks;

public static class AgChecks
{
    /// <summary>
    /// User-database checks skip these names, matched case-insensitively, so system databases are
    /// never reported as unprotected or misconfigured.
    /// </summary>
    static readonly string[] SystemDbs = { "master", "model", "msdb", "tempdb", "distribution", "SSISDB" };

    /// <summary>
    /// All checks append to r; the AG loop, the database pass and the cross-replica comparisons run
    /// in sequence and share the Facts snapshot f.
    /// </summary>
    public static List<CheckResult> Run(Facts f)
    {
        var r = new Results("ag");
        var topo = f.Topo;

        if (!topo.HasAg)
        {
            r.Add("AG-00", "Availability group exists", Light.Grey, topo.EntryServerName,
                "no availability group", "–", "Phase A (pre-installation): the AG checks apply after the AG has been created.", "2");
            return r.List;
        }

        foreach (var ag in topo.Ags)
        {
            // Every per-AG check needs the rows of that AG's own primary; without that connection,
            // or without a matching ags row, one grey AG-01 is emitted and the rest of this AG is
            // skipped, including the cluster resource checks.
            var prim = f.Primary(ag.Name);
            if (prim == null) { r.Grey("AG-01", "AG settings", ag.Name, "primary " + (ag.Primary ?? "unknown") + " not connected", "2.1"); continue; }
            var ags = prim.Rows("ags");
            var row = ags?.FirstOrDefault(x => x.Str("name") == ag.Name);
            if (row == null) { r.Grey("AG-01", "AG settings", ag.Name, prim.Why("ags"), "2.1"); continue; }

            // failure condition level
            var fc = row.Num("failure_condition_level");
            // Only level 3 is green, 2 or 4 is yellow, and anything else, including 1, 5 or a
            // missing value, is red because the pattern tests fail on null.
            r.Add("AG-01", "Failure condition level", fc == 3 ? Light.Green : fc is 2 or 4 ? Light.Yellow : Light.Red, ag.Name,
                Fmt.N(fc), "3",
                fc is 1 or 5 ? "1 reacts only to a stopped service, 5 to any qualified failure (very sensitive)." : null, "2.1");

            // Values are in milliseconds: 30000–60000 is green, anything else from 15000 upward
            // (for example 90000) is yellow, and below 15000 or missing is red.
            var hc = row.Num("health_check_timeout");
            r.Add("AG-02", "Health check timeout",
                hc >= 30000 && hc <= 60000 ? Light.Green : hc >= 15000 ? Light.Yellow : Light.Red, ag.Name,
                hc == null ? "–" : Fmt.Ms(hc.Value), "30 – 60 s", null, "2.1");

            // Emitted only when the row carries the column; OFF or null gives yellow together with
            // the ALTER statement that switches it on.
            if (row.ContainsKey("db_failover"))
                r.Add("AG-03", "Database level health detection", row.Bool("db_failover") == true ? Light.Green : Light.Yellow, ag.Name,
                    row.Bool("db_failover") == true ? "ON" : "OFF", "ON",
                    row.Bool("db_failover") == true ? null : "A database going offline / suspect does not trigger a failover.", "2.1",
                    row.Bool("db_failover") == true ? null : $"ALTER AVAILABILITY GROUP [{ag.Name}] SET (DB_FAILOVER = ON);");
            // Always green whatever the value, since the monitor cannot judge whether PER_DB is
            // needed.
            if (row.ContainsKey("dtc_support"))
                r.Add("AG-04", "DTC support", Light.Green, ag.Name, row.Num("dtc_support") == 1 ? "PER_DB" : "NONE",
                    "PER_DB if distributed transactions are used",
                    "Informational – the monitor cannot see whether the application uses distributed transactions.", "2.1", null, "BC", true);

            // Replica configuration from the primary's view
            var replicas = prim.Rows("replicas")?.Where(x => x.Str("ag_name") == ag.Name).ToList() ?? new();
            // Synchronous replicas are counted including the primary, and that full count is what
            // AG-07 compares with its limit.
            var syncs = replicas.Where(x => x.Str("availability_mode_desc") == "SYNCHRONOUS_COMMIT").ToList();
            // Excludes the primary by case-insensitive name, so three synchronous replicas
            // including the primary give 2.
            var syncSecondaries = syncs.Count(x => !string.Equals(x.Str("replica_server_name"), ag.Primary, StringComparison.OrdinalIgnoreCase));

            // A missing value counts as 0; with 2 synchronous secondaries, 1 is green, while 2 is
            // yellow because losing one secondary blocks commits.
            var rtc = row.Num("required_synchronized_secondaries_to_commit") ?? 0;
            if (row.ContainsKey("required_synchronized_secondaries_to_commit"))
                r.Add("AG-05", "Required synchronized secondaries to commit",
                    rtc == 0 || rtc < syncSecondaries ? Light.Green : Light.Yellow, ag.Name,
                    Fmt.N(rtc), $"0, or less than the synchronous secondaries ({syncSecondaries})",
                    rtc > 0 && rtc >= syncSecondaries ? "The primary stops accepting writes when a synchronous secondary is unavailable." : null, "2.1");

            // Automatic failover only counts when the replica is also synchronous commit.
            var auto = replicas.Where(x => x.Str("availability_mode_desc") == "SYNCHRONOUS_COMMIT" && x.Str("failover_mode_desc") == "AUTOMATIC").ToList();
            var pri = replicas.FirstOrDefault(x => string.Equals(x.Str("replica_server_name"), ag.Primary, StringComparison.OrdinalIgnoreCase));
            var partner = auto.Any(x => !string.Equals(x.Str("replica_server_name"), ag.Primary, StringComparison.OrdinalIgnoreCase));
            // pri comes from the same replicas list, so Contains tests that very row for
            // membership in the synchronous-automatic set.
            var primaryOk = pri != null && auto.Contains(pri);
            // Red if no secondary is synchronous + automatic, or if the primary itself is not; the
            // first case takes precedence in the explanation text.
            r.Add("AG-06", "Automatic failover partner", partner && primaryOk ? Light.Green : Light.Red, ag.Name,
                Fmt.Join(replicas.Select(x => $"{x.Str("replica_server_name")}: {Short(x.Str("availability_mode_desc"))}/{x.Str("failover_mode_desc")?.ToLowerInvariant()}")),
                "primary and ≥ 1 secondary synchronous + automatic",
                !partner ? "No secondary can take over automatically – the AG is a DR solution only (fine if documented as DR-only)." :
                !primaryOk ? "The primary itself is not synchronous + automatic – after a failover no automatic failback target exists." : null, "2.3");

            // The allowed number of synchronous replicas is 5 from major version 15 and 3 below
            // it; only an excess is reported, with no green result otherwise.
            var major = Fmt.Major(prim.One("server")?.Str("product_version"));
            var limit = major >= 15 ? 5 : 3;
            if (syncs.Count > limit)
                r.Add("AG-07", "Number of synchronous replicas", Light.Yellow, ag.Name, $"{syncs.Count}", $"≤ {limit}", null, "2.3");

            // Each replica is judged from the primary's view of the AG.
            foreach (var rep in replicas)
            {
                var server = rep.Str("replica_server_name") ?? "";
                var allow = rep.Str("secondary_role_allow_connections_desc") ?? "";
                var ro = rep.Str("read_only_routing_url");
                // The routing URL's port is compared with the endpoint URL's port as parsed by
                // Fmt.Port; equal ports mean read-intent traffic would hit the mirroring endpoint
                // and are red.
                var port = Fmt.Port(rep.Str("endpoint_url"));
                // A set routing URL is always judged by port; only when it is empty does a
                // readable secondary (READ_ONLY or ALL) produce a yellow result.
                if (!string.IsNullOrEmpty(ro))
                    r.Add("AG-08", "Read-only routing URL uses the client port", Fmt.Port(ro) == port ? Light.Red : Light.Green,
                        $"{server} ({ag.Name})", ro, "TCP://<fqdn>:<SQL port>",
                        Fmt.Port(ro) == port ? "The routing URL points to the endpoint port – read-intent connections fail." : null, "2.3");
                else if (allow is "READ_ONLY" or "ALL")
                    r.Add("AG-08", "Read-only routing URL uses the client port", Light.Yellow, $"{server} ({ag.Name})",
                        "not set", "TCP://<fqdn>:<SQL port>",
                        "Readable secondary without routing URL – read-intent connections cannot be routed to it.", "2.3");

                // server name vs @@SERVERNAME on that replica
                var serverName = f.Sql.GetValueOrDefault(server)?.One("server")?.Str("server_name");
                // Checked only when that replica is connected and reports its server name; a
                // mismatch is red and a match adds nothing.
                if (serverName != null && !serverName.Equals(server, StringComparison.OrdinalIgnoreCase))
                    r.Add("AG-09", "Replica name equals @@SERVERNAME", Light.Red, server, serverName, server,
                        "Renamed server: the replica name no longer matches.", "2.3");
            }

            // read-only routing list
            if (replicas.Count(x => x.Str("secondary_role_allow_connections_desc") is "READ_ONLY" or "ALL") > 0)
            {
                // Counts the distinct replicas that have a routing list for when they are primary;
                // with 3 replicas and lists for 2 the result is yellow, and green needs at least
                // as many lists as replicas.
                var rolled = prim.Rows("routing")?.Where(x => x.Str("ag_name") == ag.Name).Select(x => x.Str("when_primary")).Distinct().ToList() ?? new();
                r.Add("AG-10", "Read-only routing list", rolled.Count == 0 ? Light.Yellow : rolled.Count < replicas.Count ? Light.Yellow : Light.Green,
                    ag.Name, rolled.Count == 0 ? "none" : "defined for " + Fmt.Join(rolled), "for every replica in primary role",
                    rolled.Count == 0 ? "ApplicationIntent=ReadOnly connections land on the primary." : null, "2.3");
            }

            // backup priority
            if (replicas.Count > 0 && replicas.All(x => x.Num("backup_priority") == 0))
                r.Add("AG-11", "Backup priority", Light.Red, ag.Name, "0 on all replicas", "> 0 on at least one replica",
                    "No replica is ever preferred for backups.", "2.3");

            // cluster resource settings must match the AG settings
            var res = Cim.Resources(f.Cluster, "SQL Server Availability Group").FirstOrDefault(x =>
                string.Equals(JsonX.S(x, "Name"), ag.Name, StringComparison.OrdinalIgnoreCase));
            // The cluster resource is matched by AG name case-insensitively; when none is found,
            // AG-12 and AG-13 are both skipped.
            if (res != null)
            {
                var cp = Cim.Private(res);
                // Lease is in milliseconds: exactly 20000 is green, 10000–40000 yellow, any other
                // value red.
                var lease = JsonX.D(cp, "LeaseTimeout");
                if (lease != null)
                    r.Add("AG-12", "Lease timeout", lease == 20000 ? Light.Green : lease is >= 10000 and <= 40000 ? Light.Yellow : Light.Red,
                        ag.Name, Fmt.Ms(lease.Value), "20 s (default)",
                        lease != 20000 ? "Changed from the default – document why (VMs: up to 40 s deliberately)." : null, "2.2", null, "BC",
                        lease is >= 10000 and <= 40000);
                var hcres = JsonX.D(cp, "HealthCheckTimeout");
                var flres = JsonX.D(cp, "FailureConditionLevel");
                if (hcres != null && flres != null)
                {
                    // Compares the cluster's values with the hc and fc read from SQL; a missing
                    // SQL value makes the comparison false and the result red.
                    var aligned = hcres == hc && flres == fc;
                    r.Add("AG-13", "Cluster resource matches the AG settings", aligned ? Light.Green : Light.Red, ag.Name,
                        $"cluster: {Fmt.Ms(hcres.Value)} / level {flres}", $"SQL: {(hc == null ? "–" : Fmt.Ms(hc.Value))} / level {fc}",
                        aligned ? null : "Edited in Failover Cluster Manager – configure only with ALTER AVAILABILITY GROUP.", "2.2");
                }
            }
        }

        // ---- User databases and their protection -------------------------
        var primary = f.Primary();
        // Runs over every connected instance, primary or secondary; instances without a databases
        // row set are skipped entirely, including their VLF rows.
        foreach (var i in f.Connected)
        {
            var dbs = i.Rows("databases");
            if (dbs == null) continue;
            // True when this instance is the primary of any AG; only there are online databases
            // outside an AG reported as unprotected.
            var allAg = topo.Ags.Any(a => string.Equals(a.Primary, i.Name, StringComparison.OrdinalIgnoreCase));

            foreach (var d in dbs.Where(d => !SystemDbs.Contains(d.Str("name")!, StringComparer.OrdinalIgnoreCase)))
            {
                var name = d.Str("name") ?? "";
                // Either column being present marks the database as an AG member.
                var inAg = d.Str("ag_name") != null || d.Str("replica_id") != null;

                if (!inAg && allAg && d.Str("state_desc") == "ONLINE")
                {
                    var created = d.Date("create_date");
                    // A database created less than 24 hours ago by local clock is only yellow,
                    // since it may not have been added to the AG yet.
                    var veryNew = created != null && (DateTime.Now - created.Value).TotalHours < 24;
                    r.Add("AG-14", "User database protected by an AG", veryNew ? Light.Yellow : Light.Red, $"{i.Name}: {name}",
                        "not in an AG", "in an AG",
                        (veryNew ? "Created in the last 24 h. " : "") + $"Recovery model {d.Str("recovery_model_desc")}.", "2.4");
                }

                if (!inAg) continue;
                // On instances that are primary for some AG every AG database is graded, elsewhere
                // only READ_WRITE copies; CHECKSUM is green, NONE red, any other option yellow.
                if (allAg || d.Str("updateability") == "READ_WRITE")
                {
                    var poption = d.Str("page_verify_option_desc");
                    r.Add("AG-15", "Page verify CHECKSUM", poption == "CHECKSUM" ? Light.Green : poption == "NONE" ? Light.Red : Light.Yellow, name,
                        poption, "CHECKSUM", poption != "CHECKSUM" ? "Automatic page repair needs checksums to detect corruption." : null, "2.4",
                        poption != "CHECKSUM" ? $"ALTER DATABASE [{name}] SET PAGE_VERIFY CHECKSUM;" : null);

                    // Only the ON state is reported; OFF or unknown adds nothing.
                    if (d.Bool("is_auto_close_on") == true)
                        r.Add("AG-16", "AUTO_CLOSE off", Light.Red, name, "ON", "OFF", null, "2.4", $"ALTER DATABASE [{name}] SET AUTO_CLOSE OFF;");

                    // Any recovery model other than FULL, including a missing value, is red.
                    if (d.Str("recovery_model_desc") != "FULL")
                        r.Add("AG-17", "Recovery model FULL", Light.Red, name, d.Str("recovery_model_desc"), "FULL", null, "2.4");
                }
            }
            // VLF rows are graded per instance whatever the AG membership: 1000–10000 is yellow
            // (10000 itself is yellow) and above 10000 red.
            foreach (var v in i.Rows("vlf") ?? new())
            {
                var c = v.Num("vlf_count") ?? 0;
                if (c >= 1000)
                    r.Add("AG-18", "VLF count", c > 10000 ? Light.Red : Light.Yellow, $"{i.Name}: {v.Str("name")}", Fmt.N(c), "< 1000",
                        "Many VLFs slow down redo on the secondaries and recovery after a failover.", "2.4");
            }
        }

        // Uses the overall primary; only an explicit false counts as not joined, so a null join
        // flag is treated as joined.
        foreach (var s in primary?.Rows("db_cluster_states") ?? new())
        {
            if (s.Bool("is_database_joined") == false)
                r.Add("AG-19", "Database joined on every replica", Light.Red, s.Str("replica_server_name") + ": " + s.Str("database_name"),
                    "not joined", "joined", "The database is not protected on this replica.", "2.4");
        }

        // When nothing is unjoined a single green AG-19 is added, labelled with the first AG's
        // name even when several AGs exist.
        var dbStates = primary?.Rows("db_cluster_states");
        if (dbStates != null && dbStates.Count > 0)
        {
            if (dbStates.All(x => x.Bool("is_database_joined") != false))
                r.Add("AG-19", "Database joined on every replica", Light.Green, topo.Ags.First().Name, $"{dbStates.Count} database replica(s) joined", "joined", null, "2.4");
        }

        // Database owner must exist as a login on every replica
        var dbsAll = primary?.Rows("databases")?.Where(d => d.Str("replica_id") != null) ?? Enumerable.Empty<Row>();
        // Only databases with a replica_id on the overall primary are checked, and a database
        // without an owner SID is skipped.
        foreach (var d in dbsAll)
        {
            var owner = d.Str("owner_sid");
            if (owner == null) continue;
            // Instances whose logins cannot be read are left out rather than listed as missing;
            // SIDs are compared as exact strings.
            var missingOn = f.Connected.Where(i => i.Rows("logins") is { } lg && !lg.Any(x => x.Str("sid") == owner))
                                       .Select(i => i.Name).ToList();
            if (missingOn.Count > 0)
                r.Add("AG-20", "Database owner login exists on every replica", Light.Red, d.Str("name") ?? "", d.Str("owner_name") ?? owner,
                    "login on all replicas", "Missing on " + Fmt.Join(missingOn) + " – the owner is unknown after a failover.", "2.4",
                    "ALTER AUTHORIZATION ON DATABASE::[" + d.Str("name") + "] TO [sa];");
        }

        // Encrypted databases need their certificate / key on every replica
        foreach (var k in primary?.Rows("tde")?.Where(k => k.Str("thumbprint") != null) ?? Enumerable.Empty<Row>())
        {
            var thumb = k.Str("thumbprint");
            // As with logins, an instance without readable certificate rows is not counted as
            // missing; a thumbprint found on all readable instances gives green.
            var missingOn = f.Connected.Where(i => i.Rows("certificates") is { } cert && !cert.Any(x => x.Str("thumbprint") == thumb))
                                       .Select(i => i.Name).ToList();
            r.Add("AG-21", "TDE certificate on every replica", missingOn.Count == 0 ? Light.Green : Light.Red, k.Str("database_name") ?? "",
                k.Str("certificate_name"), "same certificate in master of every replica",
                missingOn.Count > 0 ? "Missing on " + Fmt.Join(missingOn) + " – the database cannot be opened there after a failover." : null, "2.4");
        }

        // Jobs, linked servers, credentials and server settings must match on every replica
        Compare(r, f, "AG-22", "SQL Agent jobs on every replica", "jobs", x => x.Str("job_name"),
            "Jobs do not fail over – maintenance and backups stop after a failover.");
        Compare(r, f, "AG-23", "Linked servers on every replica", "linked_servers", x => x.Str("name"),
            "Queries using these linked servers fail after a failover.");
        Compare(r, f, "AG-24", "Credentials on every replica", "credentials", x => x.Str("name"),
            "Proxies, backups to URL and linked server logins fail after a failover.");
        // The settings comparison needs configuration rows from at least two instances; otherwise
        // AG-25 is not produced at all.
        var conf = f.All("configurations").ToList();
        if (conf.Count > 1)
        {
            // Compare only the settings that matter after a failover
            var keys = new[] { "max server memory (MB)", "min server memory (MB)", "max degree of parallelism",
                               "cost threshold for parallelism", "optimize for ad hoc workloads", "backup compression default",
                               "backup checksum default", "max worker threads", "remote admin connections" };
            // For each key this builds the value_in_use per instance; a setting absent on one
            // instance yields null, which differs from any value, so for example MAXDOP 8 on one
            // replica and 4 on another is listed.
            var diff = keys.Select(k => (k, vals: conf.Select(c => (c.Instance.Name, v: c.Rows.FirstOrDefault(x => x.Str("name") == k)?.Str("value_in_use"))).ToList()))
                           .Where(x => x.vals.Select(v => v.v).Distinct().Count() > 1).ToList();
            r.Add("AG-25", "Instance settings identical on all replicas", diff.Count == 0 ? Light.Green : Light.Yellow, topo.Ags.First().Name,
                diff.Count == 0 ? $"{keys.Length} settings compared" : Fmt.Join(diff.Select(d => d.k + ": " + Fmt.Join(d.vals.Select(v => v.Name + "=" + v.v )))),
                "identical", diff.Count > 0 ? "Different settings change performance after a failover." : null, "2.5");
        }
        return r.List;
    }

    /// <summary>
    /// Shortens the commit mode for the AG-06 replica summary; an unknown mode passes through and
    /// null becomes "?".
    /// </summary>
    static string Short(string? mode) => mode switch { "SYNCHRONOUS_COMMIT" => "sync", "ASYNCHRONOUS_COMMIT" => "async", _ => mode ?? "?" };

    /// <summary>
    /// Builds one case-insensitive set of keys per instance that returned the query rows, dropping
    /// null keys, then reports, for each instance, the union members it lacks.
    /// </summary>
    internal static void Compare(Results r, Facts f, string id, string title, string query, Func<Row, string?> key, string why)
    {
        var sets = f.All(query).Select(x => (name: x.Instance.Name, names: x.Rows.Select(key).Where(n => n != null).Select(n => n!).ToHashSet(StringComparer.OrdinalIgnoreCase))).ToList();
        if (sets.Count < 2)
        {
            // A single readable set is expected on a one-instance topology, so nothing is reported
            // there.
            if (sets.Count == 1 && f.Topo.Instances.Count == 1) return; // nothing to compare on a stand-alone
            // Otherwise fewer than two readable sets give a grey result, labelled with the first
            // AG name or, without an AG, the entry server name.
            r.Grey(id, title, f.Topo.Ags.FirstOrDefault()?.Name ?? f.Topo.EntryServerName, sets.Count == 0 ? "not readable" : "only one replica readable", "2.5");
            return;
        }
        // The union of all instances' keys is the reference; an object present anywhere is
        // expected everywhere.
        var all = sets.SelectMany(s => s.names).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = sets.Select(s => (s.name, list: all.Where(n => !s.names.Contains(n)).OrderBy(n => n).ToList())).Where(x => x.list.Count > 0).ToList();
        // Each instance lists up to ten missing names in sorted order plus the remaining count, so
        // 12 missing jobs show 10 names and "(+2)".
        r.Add(id, title, missing.Count == 0 ? Light.Green : Light.Red, f.Topo.Ags.FirstOrDefault()?.Name ?? f.Topo.EntryServerName,
            missing.Count == 0 ? $"{all.Count} object(s), identical" : Fmt.Join(missing.Select(m => m.name + " misses " + Fmt.Join(m.list.Take(10)) + (m.list.Count > 10 ? $" (+{m.list.Count - 10})" : ""))),
            "identical on all replicas", missing.Count > 0 ? why : null, "2.5");
    }
}
