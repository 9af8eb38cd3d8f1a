/*
 * Runs three background loops that keep an in-memory picture of a SQL Server cluster, and serves
 * that picture as view objects and broadcast events. The health loop reads topology and
 * per-instance facts, along with diagnostics and the AlwaysOn_health session, every few seconds.
 * It detects primary role changes, turns cluster and Extended Events records into incidents, and
 * publishes health checks whose red states must be confirmed by a second sample. The performance
 * loop adds counter, queue and node samples to the Perf series, and the misc loop periodically
 * combines backup, AG, login and configuration-derived checks. All mutable state shared between
 * loops and readers is guarded by Gate or held in concurrent dictionaries, and Restart clears it
 * only after the loops have finished.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SqlClusterMonitor.Core.Checks;

namespace SqlClusterMonitor.Core;

/// <summary>
/// The monitoring loops. Everything visible is an in-memory snapshot – the application has no database;
/// a restart starts empty and rebuilds from the next sample.
/// </summary>
public static class Live
{
    /// <summary>
    /// Guards the lists, Incidents, LastPrimary, Collectors and _lastSql. The result lists are
    /// swapped for new lists rather than changed in place, so a reader can take a reference under
    /// the lock and use it afterwards, as Overview does.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Non-null while the loops run; Start and Stop use it to tell whether the monitor is running.
    /// </summary>
    private static CancellationTokenSource? _cts;
    private static Task[] _loops = [];
    /// <summary>
    /// The published health checks, after Confirm has downgraded unconfirmed red states.
    /// </summary>
    private static List<CheckResult> _health = new();
    /// <summary>
    /// Confirm compares each new sample against this raw previous sample, so two consecutive red
    /// measurements give red even though the published list showed yellow in between.
    /// </summary>
    private static List<CheckResult> _measured = new();   // the last sample as measured, before Confirm
    private static DateTime? _healthAt;
    private static List<CheckResult> _misc = new();
    private static DateTime? _miscAt;
    /// <summary>
    /// Capped at 2000 entries and pruned after 7 days in AddIncident.
    /// </summary>
    private static readonly List<Incident> Incidents = new();
    /// <summary>
    /// AG name to the last primary replica seen, used by DetectRoleChanges to notice a failover.
    /// </summary>
    private static readonly Dictionary<string, string> LastPrimary = new();
    /// <summary>
    /// Per-instance watermark for ReadXe. It is concurrent because the per-instance tasks of one
    /// health pass write it in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> XeSince = new();
    /// <summary>
    /// Cached diagnostics rows per instance, refreshed every fourth health pass and attached to
    /// every pass in between.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<Row>> Diagnostics = new();
    /// <summary>
    /// Per collector: the time of the last success in round-trip format, the current error (null
    /// when working), and the time it was last reported.
    /// </summary>
    private static readonly Dictionary<string, (string At, string? Error, DateTime? SeenAt)> Collectors = new();

    internal const string XeQuery = @"
DECLARE @f nvarchar(260) = (SELECT TOP (1) CAST(t.target_data AS xml).value('(EventFileTarget/File/@name)[1]', 'nvarchar(260)')
    FROM sys.dm_xe_session_targets AS t JOIN sys.dm_xe_sessions AS s ON s.address = t.event_session_address
    WHERE s.name = N'AlwaysOn_health' AND t.target_name = N'event_file');
IF @f IS NULL BEGIN SELECT CAST(NULL AS nvarchar(60)) AS event_name, CAST(NULL AS nvarchar(max)) AS event_data WHERE 1 = 0; RETURN; END;
DECLARE @p nvarchar(260) = LEFT(@f, LEN(@f) - CHARINDEX(N'\', REVERSE(@f)) + 1) + N'AlwaysOn_health*.xel';
SELECT object_name AS event_name, CAST(event_data AS nvarchar(max)) AS event_data
FROM sys.fn_xe_file_target_read_file(@p, NULL, NULL, NULL)
WHERE object_name IN (N'availability_replica_state_change', N'availability_group_lease_expired', N'error_reported',
                      N'availability_replica_automatic_failover_validation', N'alwayson_ddl_executed')
  AND CAST(event_data AS xml).value('(event/@timestamp)[1]', 'datetime2') > @since;";

    /// <summary>The last collected facts per instance.</summary>
    private static Dictionary<string, InstanceFacts> _lastSql = new();
    /// <summary>
    /// Returns the dictionary reference itself; the health loop replaces the whole dictionary each
    /// pass instead of changing it.
    /// </summary>
    public static Dictionary<string, InstanceFacts> LastSql { get { lock (Gate) return _lastSql; } }
    /// <summary>
    /// Query names looked up in SqlQueries.Config for the misc collection pass in RunMisc.
    /// </summary>
    private static readonly string[] MiscQueryNames =
    {
        "ags", "replicas", "replica_states", "databases", "log_stats",
        "backups", "last_backups", "jobs", "job_outcomes", "preferred_backup",
        "restores", "configurations", "certificates", "tde", "logins",
        "role_members", "server_perms", "ag_db_users", "linked_servers", "credentials",
        "failed_logins", "audit_level"
    };

    /// <summary>
    /// Only AG and login checks with these Ids enter the misc list; backup checks are taken in
    /// full.
    /// </summary>
    private static readonly HashSet<string> MiscIds = new(new[]
        { "AG-20", "AG-21", "AG-22", "AG-23", "AG-24", "AG-25", "LOG-01", "LOG-02", "LOG-03", "LOG-04", "LOG-05", "LOG-06", "LOG-07", "LOG-08", "LOG-13", "LOG-18" });

    /// <summary>Misc checks whose logic already lives in the configuration check – taken over from its last run.</summary>
    private static readonly HashSet<string> FromConfigIds = new(new[]
        { "SVC-25", "AD-03", "AD-09", "MIR-09", "SVC-10", "CLU-24", "CLU-18", "FW-04", "SVC-15" });

    // ------------------------------------------------------------------ lifecycle

    public static event Action<string, object>? Broadcast;
    /// <summary>
    /// Subscribers run synchronously on the calling loop's thread.
    /// </summary>
    public static void Emit(string evt, object data) => Broadcast?.Invoke(evt, data);

    public static void Start()
    {
        lock (Gate)
        {
            // A second Start while running is ignored, so at most one set of loops exists.
            if (_cts != null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Each loop gets the token captured here, so a later Stop cancels exactly these loops.
            _loops = [Task.Run(() => HealthLoop(ct)), Task.Run(() => PerfLoop(ct)), Task.Run(() => MiscLoop(ct))];
        }

        MonitorLog.Event(Severity.Info, "app", "START", Environment.MachineName, "monitor started", "entry point " + AppConfig.Current.Sql.Server);
    }

    public static void Stop()
    {
        lock (Gate)
        {
            if (_cts == null)
            {
                return;
            }

            // Cancels without waiting for the loops; clearing _cts lets Start run again. Restart
            // does the waiting itself.
            _cts.Cancel();
            _cts = null;
        }

        MonitorLog.Event(Severity.Info, "app", "STOP", Environment.MachineName, "monitor stopped");
        NodeSampler.Stop();
    }

    /// <summary>'Reset everything': everything visible is gone as if the application had just started.</summary>
    public static void Restart()
    {
        // Waits for the loops to end with SuppressThrowing, so a loop that faulted does not make
        // the reset throw.
        Stop();
        // A pass in flight must not write its old state back after the reset (a failed loop has ended too).
        Task.WhenAll(_loops).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing).GetAwaiter().GetResult();
        Topology.Reset();
        Net.ClearCache();
        Sql.ResetPools();
        Perf.Reset();
        // Every list is replaced and every map cleared under the lock, so a view taken right after
        // the reset sees the empty state.
        lock (Gate)
        {
            _health = new List<CheckResult>();
            _measured = new List<CheckResult>();
            _healthAt = null;
            _misc = new List<CheckResult>();
            _miscAt = null;
            Incidents.Clear();
            LastPrimary.Clear();
            Collectors.Clear();
            _lastSql = new Dictionary<string, InstanceFacts>();
        }

        XeSince.Clear();
        Diagnostics.Clear();
        MonitorLog.Reset();
        Emit("reset", new { });
        // Starts fresh loops on new state; the first samples rebuild everything.
        Start();
    }

    /// <summary>
    /// Logs only transitions. The first error after success logs a warning, and the first success
    /// after an error logs recovery. On failure, the last success time is kept: a collector that
    /// has never succeeded keeps a null At, because the default tuple is used.
    /// </summary>
    private static void Mark(string collector, string? error)
    {
        bool known, failing;
        lock (Gate)
        {
            known = Collectors.TryGetValue(collector, out var old);
            // For an unknown collector, old is the default tuple, so failing is false and a
            // first-ever error is logged.
            failing = old.Error != null;
            Collectors[collector] = error == null ? (DateTime.UtcNow.ToString("o"), null, DateTime.UtcNow)
                : (old.At, error, DateTime.UtcNow);
        }

        // Example: with errors "x" and then "y", only "x" is logged; a success that follows logs
        // "working again" once.
        if (error != null && !failing)
        {
            MonitorLog.Event(Severity.Warn, "app", "COLLECTOR", collector, "collector failed", error);
        }
        else if (error == null && known && failing)
        {
            MonitorLog.Event(Severity.Ok, "app", "COLLECTOR", collector, "collector working again");
        }
    }

    // ------------------------------------------------------------------ views

    public static object Status()
    {
        lock (Gate)
        {
            // The whole object is built under Gate, which includes the Collectors snapshot taken
            // through ToDictionary.
            return new
            {
                configured = !string.IsNullOrWhiteSpace(AppConfig.Current.Sql.Server),
                collectors = Collectors.ToDictionary(x => x.Key, x => new { at = x.Value.At, error = x.Value.Error, seenAt = x.Value.SeenAt }),
                nodes = NodeSampler.Status(),
                configRun = ConfigCheck.Running ? ConfigCheck.Progress : null,
                monitorLog = MonitorLog.Status(),
                problems = Secret.Problems,
                topology = Topology.Current?.View()
            };
        }
    }

    public static object HealthView()
    {
        lock (Gate)
        {
            // The checks and the newest 200 incidents are copied, so the returned object does not
            // share the live lists.
            return new
            {
                at = _healthAt,
                state = Lights.Worst(_health),
                checks = _health.ToList(),
                summary = Lights.Summary(_health, ["health"]),
                incidents = Incidents.OrderByDescending(i => i.Time).Take(200).ToList(),
                topology = Topology.Current?.View()
            };
        }
    }

    public static object MiscView()
    {
        lock (Gate)
        {
            return new { at = _miscAt, state = Lights.Worst(_misc), checks = _misc.ToList(), summary = Lights.Summary(_misc, null) };
        }
    }

    /// <summary>The performance series with their latest value and sustained state, optionally with their history.</summary>
    public static object PerfView(bool withHistory)
    {
        var targets = AppConfig.Current.Targets;
        var catalog = Perf.Catalog(targets);
        var series = Perf.Snapshot()
            .Select(x =>
            {
                // Series keys have the form metric|scope; the split at the first bar separates the
                // catalog key from the scope.
                var parts = x.Key.Split('|', 2);
                var m = catalog.FirstOrDefault(c => c.Key == parts[0]);
                // The newest sample with a value; a series of only null samples shows no value or
                // time.
                var latest = x.Value.LastOrDefault(p => p.V != null);
                return new
                {
                    key = x.Key,
                    metric = parts[0],
                    scope = parts[1],
                    value = latest?.V,
                    at = latest?.T,
                    state = m == null ? Light.Grey : Perf.Sustained(m, x.Value),
                    history = withHistory ? x.Value : null
                };
            })
            .OrderBy(x => x.metric).ThenBy(x => x.scope).ToList();
        // The overall state counts only metrics with a yellow or red threshold, so series without
        // thresholds cannot change it.
        var states = series
            .Where(s => catalog.FirstOrDefault(c => c.Key == s.metric) is { } m && (m.Warn != null || m.Sick != null))
            .Select(s => s.state)
            .ToArray();
        return new { catalog, series, state = Lights.Worst(states), sampleSeconds = AppConfig.Current.Intervals.PerfSeconds };
    }

    /// <summary>
    /// Same selection rule as PerfView's overall state, computed without building the view objects.
    /// </summary>
    private static Light PerfState()
    {
        var catalog = Perf.Catalog(AppConfig.Current.Targets).ToDictionary(c => c.Key);
        var states = Perf.Snapshot()
            .Select(x => (m: catalog.GetValueOrDefault(x.Key.Split('|')[0]), v: x.Value))
            .Where(x => x.m != null && (x.m.Warn != null || x.m.Sick != null))
            .Select(x => Perf.Sustained(x.m!, x.v));
        return Lights.Worst(states.ToArray());
    }

    public static object Overview()
    {
        var cfg = ConfigCheck.Last;
        List<CheckResult> health, misc;
        DateTime? hAt, mAt;
        // References are taken under the lock and used afterwards; this holds because the lists
        // are replaced rather than changed.
        lock (Gate) { health = _health; misc = _misc; hAt = _healthAt; mAt = _miscAt; }
        return new
        {
            config = cfg == null ? null : ConfigCheck.Summary(cfg),
            health = new { at = hAt, state = Lights.Worst(health), red = health.Count(c => c.State == Light.Red), yellow = health.Count(c => c.State == Light.Yellow) },
            performance = new { state = PerfState() },
            misc = new { at = mAt, state = Lights.Worst(misc), red = misc.Count(c => c.State == Light.Red), yellow = misc.Count(c => c.State == Light.Yellow) },
            status = Status()
        };
    }

    /// <summary>Checks over the current performance series, one per metric and scope with thresholds.</summary>
    private static List<CheckResult> PerfChecks()
    {
        var catalog = Perf.Catalog(AppConfig.Current.Targets).ToDictionary(c => c.Key);
        var list = new List<CheckResult>();
        foreach (var (key, v) in Perf.Snapshot())
        {
            var parts = key.Split('|', 2);
            // Series whose metric has no thresholds cannot be judged, so they produce no check.
            if (!catalog.TryGetValue(parts[0], out var m) || (m.Warn == null && m.Sick == null))
            {
                continue;
            }

            // A series whose samples are all null is skipped instead of being reported as a check.
            var latest = v.LastOrDefault(p => p.V != null)?.V;
            if (latest == null)
            {
                continue;
            }

            // Example: with Warn 80, Sick 95, Decimals 1, Unit "%" and a latest value of 83.27,
            // Value is "83.3 %" and Expected is "yellow at 80, red at 95 %". With no unit, the
            // trims remove the trailing space.
            list.Add(new CheckResult
            {
                Id = m.Key,
                Area = "performance",
                Title = m.Title,
                Target = parts.ElementAtOrDefault(1) ?? "",
                State = Perf.Sustained(m, v),
                Value = (Math.Round(latest.Value, m.Decimals).ToString(CultureInfo.InvariantCulture) + " " + m.Unit).Trim(),
                Expected = string.Join(", ", new[] { m.Warn is { } w ? "yellow at " + w.ToString(CultureInfo.InvariantCulture) : null,
                    m.Sick is { } s ? "red at " + s.ToString(CultureInfo.InvariantCulture) : null }.Where(x => x != null)) + (" " + m.Unit).TrimEnd()
            });
        }

        return list;
    }

    /// <summary>The heartbeat line: the worst state per area, with the red/yellow counts where checks exist.</summary>
    private static string HeartbeatText()
    {
        List<CheckResult> health, misc;
        lock (Gate)
        {
            health = _health;
            misc = _misc;
        }

        var config = ConfigCheck.Last;
        // Example: "config=none health=green(0/0) performance=yellow misc=red(2/1)"; performance
        // carries no counts because it passes no checks.
        return string.Join(" ",
            config == null ? "config=none" : StateText("config", Lights.Worst(config.Checks), config.Checks),
            StateText("health", Lights.Worst(health), health),
            StateText("performance", PerfState()),
            StateText("misc", Lights.Worst(misc), misc));
    }

    /// <summary>A number in invariant culture.</summary>
    internal static string InvariantText(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>name=state, with the red/yellow counts when checks are given.</summary>
    internal static string StateText(string name, Light state, IEnumerable<CheckResult>? checks = null) =>
        name + "=" + state.ToString().ToLowerInvariant()
        + (checks is null ? "" : $"({checks.Count(c => c.State == Light.Red)}/{checks.Count(c => c.State == Light.Yellow)})");

    // ------------------------------------------------------------------ health loop (every collector in parallel)

    private static async Task HealthLoop(CancellationToken ct)
    {
        // Counts passes, including failed ones; diagnostics and XE reads run when it is a multiple
        // of 4.
        var tick = 0;
        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            // Until a server is configured, the loop only publishes status every 5 seconds.
            if (string.IsNullOrWhiteSpace(AppConfig.Current.Sql.Server))
            {
                Emit("status", Status());
                await Delay(5, ct);
                continue;
            }

            try
            {
                var topo = await Topology.Get();
                Mark("topology", null);
                try
                {
                    // A node sampler failure is recorded separately and does not stop the SQL
                    // collection.
                    NodeSampler.Ensure(topo);
                    Mark("nodes", null);
                }
                catch (Exception ex)
                {
                    Mark("nodes", ex.Message);
                }

                var sql = new ConcurrentDictionary<string, InstanceFacts>(StringComparer.OrdinalIgnoreCase);
                // Every instance is collected in parallel. A failed connection ends up as facts
                // with Connected false, not as an exception.
                await Task.WhenAll(topo.Instances.Select(async i =>
                {
                    var f = await Collector.CollectInstance(i, HealthChecks.Queries);
                    if (f.Connected)
                    {
                        // Refreshed every fourth pass, or at once when this instance has no cached
                        // diagnostics yet, such as after a reset or a new instance.
                        if (tick % 4 == 0 || !Diagnostics.ContainsKey(i.Name))
                        {
                            try
                            {
                                Diagnostics[i.Name] = await Sql.Query(i.Endpoint, HealthChecks.Diagnostics, null, null, 30);
                            }
                            catch (Exception ex)
                            {
                                // On failure, the previous cached rows are still attached below;
                                // the error is kept next to them.
                                f.QErrors["diagnostics"] = ex.Message;
                            }
                        }

                        if (Diagnostics.TryGetValue(i.Name, out var d))
                        {
                            f.Q["diagnostics"] = d;
                        }

                        if (tick % 4 == 0)
                        {
                            await ReadXe(i);
                        }
                    }

                    sql[i.Name] = f;
                }));

                var sqlMap = sql.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
                lock (Gate)
                {
                    _lastSql = sqlMap;
                }

                // Reports the first disconnected instance only; all connected means null, and the
                // collector counts as working.
                Mark("sql", sqlMap.Values.Where(i => !i.Connected).Select(i => i.Name + ": " + i.Error).FirstOrDefault());

                // After a primary change, the topology is fetched again with true, so the checks
                // below run against the new roles.
                if (DetectRoleChanges(topo, sqlMap))
                {
                    topo = await Topology.Get(true);
                }

                foreach (var e in NodeSampler.DrainEvents())
                {
                    AddIncident(ClusterIncident(e));
                }

                var cluster = JsonX.Get(NodeSampler.Latest, "cluster");
                // Incidents are passed as a copy taken under Gate, so the checks do not read a
                // list that other tasks change.
                var fresh = HealthChecks.Run(topo, sqlMap, cluster, IncidentsCopy());
                List<CheckResult> previous;
                // The raw sample is stored before confirmation, so the next pass compares against
                // what was measured.
                lock (Gate)
                {
                    previous = _measured;
                    _measured = fresh;
                }

                // Red must be confirmed by the next sample (a single dropped query must not page anyone);
                // H-02/H-10/H-20 count at the first observation.
                fresh = Confirm(fresh, previous);
                lock (Gate)
                {
                    _health = fresh;
                    _healthAt = DateTime.UtcNow;
                }

                Mark("health", null);
                Emit("health", HealthView());
                MonitorLog.Track("health", fresh);
                MonitorLog.Heartbeat(HeartbeatText);
            }
            catch (Exception ex)
            {
                // Any failure in the pass keeps the last published checks; only the collector
                // state and status change.
                Mark("health", ex.Message);
                Emit("status", Status());
            }

            tick++;
            // The pass duration is subtracted from the interval. Example: HealthSeconds 15 and a 4
            // s pass wait 11 s; a 20 s pass waits the 1 s minimum.
            var wait = AppConfig.Current.Intervals.HealthSeconds - (DateTime.UtcNow - started).TotalSeconds;
            await Delay(Math.Max(1, wait), ct);
        }
    }

    private static List<Incident> IncidentsCopy()
    {
        lock (Gate)
        {
            return Incidents.ToList();
        }
    }

    /// <summary>Red must be confirmed by the next sample (a single dropped query must not page anyone).</summary>
    internal static List<CheckResult> Confirm(List<CheckResult> current, List<CheckResult> previous)
    {
        // Previous states are keyed by Key; for duplicate keys, the first entry wins.
        var prev = previous.GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.First().State);
        // A red check is shown as yellow unless the same Key was already red in the previous
        // measured sample. Key missing means grey, so it is not confirmed. H-02, H-10 and H-20,
        // matched by Id, stay red at once. Example: red, then red gives yellow on the first pass
        // and red on the second.
        return current.Select(c => c.State == Light.Red && !(c.Id is "H-02" or "H-10" or "H-20")
                && prev.GetValueOrDefault(c.Key, Light.Grey) != Light.Red
            ? c with { State = Light.Yellow, Detail = (c.Detail + " (red in this sample – confirmed at the next one)").Trim() }
            : c).ToList();
    }

    private static void AddIncident(Incident? i)
    {
        if (i == null)
        {
            return;
        }

        lock (Gate)
        {
            // The same event may arrive more than once – deduplicate.
            if (Incidents.Any(x => x.Time == i.Time && x.Target == i.Target && x.Text == i.Text))
            {
                return;
            }

            Incidents.Add(i);
            // The 7-day cutoff is measured against the current clock, so old incidents are dropped
            // only when a new one arrives.
            Incidents.RemoveAll(x => DateTime.UtcNow - x.Time > TimeSpan.FromDays(7));
            if (Incidents.Count > 2000)
            {
                // Removes from the start of the list, which holds the earliest inserted entries;
                // these are not necessarily the ones with the oldest Time.
                Incidents.RemoveRange(0, Incidents.Count - 2000);
            }
        }

        // Raised outside the lock so subscribers cannot block other writers.
        Emit("incident", i);
    }

    private static bool DetectRoleChanges(Topology t, Dictionary<string, InstanceFacts> sql)
    {
        var changed = false;
        foreach (var ag in t.Ags)
        {
            // The primary is taken from the first connected instance whose replica_states lists
            // this AG with role PRIMARY; it is null when none reports one.
            var primary = sql.Values.Where(i => i.Connected)
                .SelectMany(i => i.Rows("replica_states") ?? new List<Row>())
                .FirstOrDefault(x => x.Str("ag_name") == ag.Name && x.Str("role_desc") == "PRIMARY")?.Str("replica_server_name");

            string? previous;
            lock (Gate)
            {
                // The first time an AG is seen, only its current primary is recorded, so startup
                // raises no role-change incident.
                if (!LastPrimary.TryGetValue(ag.Name, out previous))
                {
                    LastPrimary[ag.Name] = primary ?? ag.Primary;
                    continue;
                }

                // No primary reported, as during a failover or when every replica is unreachable,
                // keeps the recorded one. Names are compared case-insensitively.
                if (primary == null || primary.Equals(previous, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                LastPrimary[ag.Name] = primary;
            }

            changed = true;
            AddIncident(new Incident(DateTime.UtcNow, "monitor", "role change", ag.Name, Light.Yellow, $"Primary changed from {previous} to {primary}"));
            // Runs unawaited, so the health pass continues while the follow-up checks wait for
            // minutes.
            _ = PostFailover(ag.Name, primary, DateTime.UtcNow);
        }

        return changed;
    }

    /// <summary>
    /// After a failover: does DNS answer with the address of the new primary's listener, and is the listener port
    /// reachable? (Stale DNS records and synchronous DNS updates are the classic causes of outages after a failover.)
    /// </summary>
    private static async Task PostFailover(string ag, string newPrimary, DateTime at)
    {
        // Checked 30 s, 120 s and 300 s after the role change.
        foreach (var delay in new[] { 30, 120, 300 })
        {
            // Waits are measured from the role change, not from the previous check. If an earlier
            // round ran late, the next wait is shorter or skipped.
            var wait = at.AddSeconds(delay) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait);
            }

            try
            {
                var t = await Topology.Get();
                var a = t.Ags.FirstOrDefault(x => x.Name == ag);
                var inst = t.Instance(newPrimary);
                // If the AG or the new primary is no longer in the topology, this round is skipped
                // and the next delay is still tried.
                if (a == null || inst == null)
                {
                    continue;
                }

                var ips = new List<Row>();
                string? ipsError = null;   // unreadable: the DNS answer cannot be judged
                try { ips = await Sql.Query(inst.Endpoint, SqlQueries.Config["listener_ips"]); } catch (Exception ex) { ipsError = ex.Message; }
                foreach (var l in a.Listeners)
                {
                    // The listener IPs that the new primary reports as ONLINE for this DNS name.
                    var online = ips.Where(x => x.Str("dns_name") == l.DnsName && x.Str("state_desc") == "ONLINE")
                        .Select(x => x.Str("ip_address")).ToHashSet();
                    foreach (var server in AppConfig.Current.Environment.DnsServers)
                    {
                        var ans = await DnsClient.Query(server, t.Fqdn(l.DnsName));
                        // Green when any address in the DNS answer is one of the online listener
                        // IPs; grey when those IPs could not be read.
                        var ok = ans.Addresses.Any(online.Contains);
                        AddIncident(new Incident(DateTime.UtcNow, "monitor", "DNS after failover", l.DnsName + " @ " + server, ipsError != null ? Light.Grey : ok ? Light.Green : Light.Red,
                            $"+{delay} s: {(ans.Addresses.Any() ? string.Join(", ", ans.Addresses) : ans.Error ?? ans.RCode)} (online listener IP: {ipsError ?? string.Join(", ", online)})"));
                    }

                    // Prefers an online IP, falls back to the listener's first known IP, and
                    // probes nothing if there is no IP or no port.
                    var probe = online.FirstOrDefault() ?? l.Ips.FirstOrDefault();
                    if (probe != null && l.Port > 0)
                    {
                        var (tcpOk, tcpMs, tcpError) = await Net.TcpTest(probe, l.Port);
                        AddIncident(new Incident(DateTime.UtcNow, "monitor", "listener after failover", $"{l.DnsName}:{l.Port}",
                            tcpOk ? Light.Green : Light.Red, $"+{delay} s: " + (tcpOk ? $"reachable ({tcpMs} ms)" : tcpError)));
                    }
                }

                // Two minutes after the role change: failed logins on the new primary since then
                // (states 5 and 8: missing login / wrong password).
                if (delay == 120)
                {
                    try
                    {
                        var rows = await Sql.Query(inst.Endpoint, SqlQueries.Config["failed_logins"]);
                        var since = at.ToLocalTime();
                        // Log dates are compared against the role-change time converted to local
                        // time.
                        var failed = rows.Where(x => x.Date("LogDate") is { } d && d > since).ToList();
                        // Takes the State number from the error log text; only states 5 and 8
                        // count as missing login or wrong password, which makes the incident red.
                        var missing = failed.Select(x => Regex.Match(x.Str("Text") ?? "", "State:? (\\d+)").Groups[1].Value)
                            .Where(s => s is "5" or "8").ToList();
                        AddIncident(new Incident(DateTime.UtcNow, "monitor", "logins after failover", newPrimary,
                            failed.Count == 0 ? Light.Green : missing.Count > 0 ? Light.Red : Light.Yellow,
                            failed.Count == 0 ? "no failed logins since the role change"
                                : $"{failed.Count} failed login(s) since the role change ({missing.Count} missing login / wrong password)"));
                    }
                    catch (Exception ex)
                    {
                        AddIncident(new Incident(DateTime.UtcNow, "monitor", "logins after failover", newPrimary, Light.Grey, ex.Message));
                    }

                    // Which instances now name themselves the preferred backup replica.
                    var preferred = new List<string>();
                    foreach (var i in t.Instances)
                    {
                        try
                        {
                            // Each instance is queried on its own, and one that cannot be read is
                            // left out of the count instead of ending the round.
                            if ((await Sql.Query(i.Endpoint, SqlQueries.Config["preferred_backup"]))
                                .Any(x => x.Num("is_preferred") == 1 && x.Str("ag_name") == ag))
                            {
                                preferred.Add(i.Name);
                            }
                        }
                        catch { /* may be unreadable */ }
                    }

                    // Exactly one preferred replica is green; none, or several claiming
                    // preference, is red.
                    AddIncident(new Incident(DateTime.UtcNow, "monitor", "backup after failover", ag,
                        preferred.Count == 1 ? Light.Green : Light.Red,
                        preferred.Count == 0 ? "no replica is preferred for backups"
                            : "preferred backup replica: " + string.Join(", ", preferred)));
                }
            }
            catch (Exception ex)
            {
                // A failure in one round is logged as a grey incident, and the remaining delays
                // still run.
                AddIncident(new Incident(DateTime.UtcNow, "monitor", "post-failover check", ag, Light.Grey, ex.Message));
            }
        }
    }

    // ------------------------------------------------------------------ AlwaysOn_health Extended Events session

    private static async Task ReadXe(InstanceInfo i)
    {
        // The first poll after a start or reset reads only the last 24 hours; later polls continue
        // from the newest event already seen.
        var since = XeSince.GetOrAdd(i.Name, DateTime.UtcNow.AddHours(-24)); // first poll: last day only
        try
        {
            // The watermark goes in as the @since parameter, so only newer events are returned.
            var rows = await Sql.Query(i.Endpoint, XeQuery, new Dictionary<string, object?> { ["since"] = since });
            var newest = since;
            foreach (var r in rows)
            {
                var inc = XeIncident(i.Name, r.Str("event_name") ?? "", r.Str("event_data") ?? "");
                if (inc == null)
                {
                    continue;
                }

                if (inc.Time > newest)
                {
                    newest = inc.Time;
                }

                // Events can repeat across polls with equal timestamps; AddIncident removes such
                // duplicates.
                AddIncident(inc);
            }

            // Stored only after the whole batch succeeds, so a failed poll keeps the old watermark
            // and reads the same window next time.
            XeSince[i.Name] = newest;
            Mark("alwayson_health", null);
        }
        catch (Exception ex)
        {
            Mark("alwayson_health", i.Name + ": " + ex.Message);
        }
    }

    internal static Incident? XeIncident(string instance, string name, string xml)
    {
        System.Xml.Linq.XElement e;
        // Event XML that cannot be parsed produces no incident and does not move the watermark.
        try { e = System.Xml.Linq.XElement.Parse(xml); }
        catch { return null; }

        // The event timestamp is read as UTC; if it is missing or cannot be read, the current time
        // is used.
        var at = DateTime.TryParse(e.Attribute("timestamp")?.Value, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.UtcNow;
        string? Text(string n)
        {
            var d = e.Elements("data").FirstOrDefault(x => x.Attribute("name")?.Value == n);
            var txt = d?.Element("text")?.Value;
            // Prefers an element's text form, its named value, and falls back to the raw value
            // when the text is empty.
            return string.IsNullOrEmpty(txt) ? d?.Element("value")?.Value : txt;
        }

        switch (name)
        {
            case "availability_replica_state_change":
            {
                var state = Text("current_state") ?? "";
                return new Incident(at, instance, "replica state", Text("availability_group_name") + ": " + Text("availability_replica_name"),
                    state.Contains("RESOLVING") ? Light.Red : Light.Yellow, Text("previous_state") + " → " + state);
            }
            case "availability_group_lease_expired":
                return new Incident(at, instance, "lease expired", Text("availability_group_name") ?? instance, Light.Red,
                    "The lease between the AG and the cluster expired (error 19407) – the primary went offline.");
            case "error_reported":
            {
                var number = Text("error_number") ?? "";
                return new Incident(at, instance, "error " + number, instance,
                    number is "19407" or "35205" or "41131" ? Light.Red : Light.Yellow, (Text("message") ?? "").Trim());
            }
            case "availability_replica_automatic_failover_validation":
                return new Incident(at, instance, "automatic failover validation",
                    Text("availability_group_name") + ": " + Text("availability_replica_name"), Light.Yellow,
                    $"forced quorum {Text("forced_quorum")}, joined and synchronized {Text("joined_and_synchronized")}, previous primary or automatic failover target {Text("previous_primary_or_automatic_failover_target")}");
            case "alwayson_ddl_executed":
                return new Incident(at, instance, "AG DDL", instance, Light.Yellow, (Text("statement") ?? "").Trim());
            default:
                // Event names outside the ones the query selects produce no incident.
                return null;
        }
    }

    /// <summary>A WSFC event (extracted by the node sampler) as an incident (fixed catalogue).</summary>
    internal static Incident? ClusterIncident(JsonNode? e)
    {
        // A missing id becomes 0, which ends up as a yellow "cluster event 0".
        var id = (int)(JsonX.D(e, "id") ?? 0);
        var at = Checks.Fmt.Date(JsonX.S(e, "time")) ?? DateTime.UtcNow;
        // These seven ids are red; all others, including the named DNS registration ids 1119 and
        // 1196, are yellow.
        var light = id is 1069 or 1135 or 1146 or 1177 or 1205 or 1254 or 1564 ? Light.Red : Light.Yellow;
        var what = id switch
        {
            1135 => "node removed",
            1177 => "quorum lost",
            1146 => "RHS crashed",
            1069 => "resource failed",
            1205 => "group failed",
            1254 => "failover threshold",
            1564 => "witness unreachable",
            1119 or 1196 => "DNS registration",
            _ => "cluster event " + id
        };

        var msg = JsonX.S(e, "message") ?? "";
        // The node name serves as both source and target. Messages longer than 400 characters are
        // cut to 400 plus an ellipsis.
        return new Incident(at, JsonX.S(e, "node") ?? "", what, JsonX.S(e, "node") ?? "", light,
            $"{id}: {(msg.Length > 400 ? msg[..400] + "…" : msg)}");
    }

    // ------------------------------------------------------------------ performance loop

    private static async Task PerfLoop(CancellationToken ct)
    {
        // Starts 3 s after the health loop, which fills Topology.Current that this loop depends
        // on.
        await Delay(3, ct);
        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            var t = Topology.Current;
            // Without a topology yet, the pass only waits and samples nothing.
            if (t != null)
            {
                // One timestamp for the whole pass, so the samples of all instances line up at the
                // same point.
                var now = Clock.Now;
                string? error = null;
                await Task.WhenAll(t.Instances.Select(async i =>
                {
                    try
                    {
                        // Performance counters (AG, replica flow control, views) + wait statistics + thread pool in one roundtrip.
                        var rs = await Sql.QueryAll(i.Endpoint, Perf.CounterQuery, null, null, 30);
                        // Missing result sets are replaced by empty lists, and a missing third set
                        // by null, so an incomplete reply still gives partial samples.
                        foreach (var kv in Perf.FromCounters(i.Name, now, rs.ElementAtOrDefault(0) ?? new(),
                            rs.ElementAtOrDefault(1) ?? new(), rs.ElementAtOrDefault(2)?.FirstOrDefault()))
                        {
                            Perf.Add(kv.Key, i.Name, now, kv.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the last failing instance is kept for the collector state.
                        error = i.Name + ": " + ex.Message;
                    }
                }));

                // Queues measured on the primary (the secondary does not know the primary's end LSN).
                foreach (var p in t.Ags.Select(a => t.Primary(a.Name)).Where(p => p != null).Distinct().Cast<InstanceInfo>())
                {
                    try
                    {
                        var rows = await Sql.Query(p.Endpoint, Perf.QueueQuery, null, null, 30);
                        foreach (var r in rows)
                        {
                            foreach (var (m, v) in Perf.FromQueues(r))
                            {
                                // Queue series are scoped per database and replica, as "database @
                                // replica".
                                Perf.Add(m, r.Str("database_name") + " @ " + r.Str("replica_server_name"), now, v);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        error = p.Name + ": " + ex.Message;
                    }
                }

                // Performance counters (OS/SQL) from the node inventory (only once a new sample has been gathered).
                var node = NodeSampler.Latest;
                // Node counters are added only when the sampler has produced a new sample, so a
                // slower node sampler does not repeat the same values.
                if (node != null && NodeSampler.LatestAt != _lastNodeSample)
                {
                    _lastNodeSample = NodeSampler.LatestAt;
                    if (JsonX.Get(node, "nodes") is JsonObject nodes)
                    {
                        foreach (var (n, nj) in nodes)
                        {
                            // Nodes whose sample is not marked ok are skipped instead of adding
                            // empty values.
                            if (JsonX.B(nj, "ok") == true)
                            {
                                foreach (var kv in Perf.FromNode(nj))
                                {
                                    Perf.Add(kv.Key, n, now, kv.Value);
                                }
                            }
                        }
                    }
                }

                Mark("performance", error);
                Emit("perf", PerfView(false));
                MonitorLog.Track("performance", PerfChecks());
            }

            // Same timing rule as the health loop: the interval minus the pass duration, with at
            // least 1 s.
            var wait = AppConfig.Current.Intervals.PerfSeconds - (DateTime.UtcNow - started).TotalSeconds;
            await Delay(Math.Max(1, wait), ct);
        }
    }

    /// <summary>
    /// LatestAt of the node sample last turned into series; the default 0 means none has been used
    /// yet.
    /// </summary>
    private static long _lastNodeSample;

    // ------------------------------------------------------------------ misc loop (every N minutes, extra facts)

    public static async Task RunMisc()
    {
        // Public so a pass can also be triggered outside the loop; it throws on failure and leaves
        // the marking to the caller.
        var t = await Topology.Get();
        var queries = MiscQueryNames.ToDictionary(k => k, k => SqlQueries.Config[k]);
        var facts = new Facts { Topo = t, Targets = AppConfig.Current.Targets };
        // Every instance is collected in parallel, then stored by name.
        foreach (var i in await Task.WhenAll(t.Instances.Select(i => Collector.CollectInstance(i, queries))))
        {
            facts.Sql[i.Name] = i;
        }

        var list = new List<CheckResult>();
        list.AddRange(Checks.BackupChecks.Run(facts));
        // AG and login checks are filtered to MiscIds; the backup checks go in unfiltered.
        list.AddRange(Checks.AgChecks.Run(facts).Where(c => MiscIds.Contains(c.Id)));
        list.AddRange(Checks.LoginChecks.Run(facts).Where(c => MiscIds.Contains(c.Id)));
        var cfg = ConfigCheck.Last;
        if (cfg != null)
        {
            // Logic shared with the configuration check: taken from its last result.
            list.AddRange(cfg.Checks.Where(c => FromConfigIds.Contains(c.Id) && c.State != Light.Grey)
                .Select(c => c with { Detail = (c.Detail + $" (from the configuration check of {cfg.FinishedAt.ToLocalTime():yyyy-MM-dd HH:mm})").Trim() }));
        }

        lock (Gate)
        {
            _misc = list;
            _miscAt = DateTime.UtcNow;
        }

        Emit("misc", MiscView());
        MonitorLog.Track("misc", list);
    }

    private static async Task MiscLoop(CancellationToken ct)
    {
        // Waits 20 s first, after the other loops have had time to build the topology.
        await Delay(20, ct);
        while (!ct.IsCancellationRequested)
        {
            if (Topology.Current != null)
            {
                try
                {
                    await RunMisc();
                    Mark("misc", null);
                }
                catch (Exception ex)
                {
                    Mark("misc", ex.Message);
                }
            }

            // Without a topology, retries in 10 s; otherwise waits MiscMinutes, with no
            // subtraction for the pass duration.
            await Delay(Topology.Current == null ? 10 : AppConfig.Current.Intervals.MiscMinutes * 60, ct);
        }
    }

    /// <summary>
    /// Swallows cancellation so a stopped loop leaves through its while condition instead of
    /// faulting.
    /// </summary>
    private static async Task Delay(double seconds, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
        }
        catch (TaskCanceledException)
        {
        }
    }
}
