/*
 * Turns SQL Server counter rows, availability-replica queue rows and node JSON samples into named
 * metric values, keeps a short time series per metric and scope, and colours values against the
 * thresholds in the catalog. FromCounters stores each instance's raw batch in Prev so the next
 * call can turn cumulative counters into per-second rates and average waits. Add appends readings
 * to History and trims them by the configured history window. Both dictionaries share the Gate
 * lock, and Reset clears them together. StateOf grades a single reading, and Sustained grades the
 * latest readings of a series.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core;

public static class Perf
{
    /// <summary>One agent pass per instance: AG-related performance counters, the relevant wait stats and worker-thread usage.</summary>
    public const string CounterQuery =
        "\n" +
        "SELECT RTRIM(object_name) AS object_name, RTRIM(counter_name) AS counter_name, RTRIM(instance_name) AS instance_name, cntr_value, cntr_type\n" +
        "FROM sys.dm_os_performance_counters\n" +
        "WHERE object_name LIKE N'%:Database Replica%' OR object_name LIKE N'%:Availability Replica%'\n" +
        "   OR (object_name LIKE N'%:Databases%' AND counter_name IN (N'Transactions/sec', N'Write Transactions/sec', N'Log Bytes Flushed/sec', N'Percent Log Used'))\n" +
        "   OR (object_name LIKE N'%:SQL Statistics%' AND counter_name = N'Batch Requests/sec');\n" +
        "SELECT wait_type, waiting_tasks_count, wait_time_ms FROM sys.dm_os_wait_stats\n" +
        "WHERE wait_type IN (N'HADR_SYNC_COMMIT', N'WRITELOG', N'HADR_GROUP_COMMIT', N'HADR_DATABASE_FLOW_CONTROL', N'HADR_TRANSPORT_FLOW_CONTROL', N'THREADPOOL');\n" +
        "SELECT SUM(s.active_workers_count) AS active_workers, MAX(si.max_workers_count) AS max_workers\n" +
        "FROM sys.dm_os_schedulers AS s CROSS JOIN sys.dm_os_sys_info AS si WHERE s.status = N'VISIBLE ONLINE';";

    /// <summary>The secondary replicas' database queues, with the estimated data loss against the primary's last commit.</summary>
    public const string QueueQuery =
        "\n" +
        "SELECT ag.name AS ag_name, ar.replica_server_name, ar.availability_mode_desc, DB_NAME(drs.database_id) AS database_name,\n" +
        "       drs.is_primary_replica, drs.synchronization_state_desc, drs.log_send_queue_size, drs.log_send_rate,\n" +
        "       drs.redo_queue_size, drs.redo_rate, drs.secondary_lag_seconds, drs.last_commit_time,\n" +
        "       DATEDIFF(second, drs.last_commit_time, p.last_commit_time) AS est_data_loss_s\n" +
        "FROM sys.dm_hadr_database_replica_states AS drs\n" +
        "JOIN sys.availability_replicas AS ar ON ar.replica_id = drs.replica_id\n" +
        "JOIN sys.availability_groups AS ag ON ag.group_id = drs.group_id\n" +
        "LEFT JOIN sys.dm_hadr_database_replica_states AS p ON p.group_database_id = drs.group_database_id AND p.is_primary_replica = 1\n" +
        "WHERE drs.is_primary_replica = 0";

    /// <summary>
    /// Builds a fresh array on each call so RPO and RTO thresholds follow the current targets: with
    /// RpoSeconds 30, estimated data loss warns above 15 s and is sick above 30 s, and secondary
    /// lag warns above a fixed 5 s. Where both limits are 0, as for flow control, StateOf turns any
    /// positive reading red.
    /// </summary>
    public static IReadOnlyList<Metric> Catalog(TargetSettings tg) => new Metric[]
    {
        new("tps",               "Transactions/sec", "/s", "instance", "Workload", null, null, "Transactions/sec", 1),
        new("write_tps",         "Write transactions/sec", "/s", "instance", "Workload", null, null, "Write Transactions/sec", 1),
        new("batch_rps",         "Batch requests/sec", "/s", "instance", "Workload", null, null, "Batch Requests/sec", 1),
        new("log_flush_kbs",     "Log generation", "KB/s", "instance", "Workload", null, null, "Log Bytes Flushed/sec", 1),
        new("log_used_pct",      "Percent log used (max database)", "%", "instance", "Workload", 50, 80, "Percent Log Used", 1),
        new("sync_commit_ms",    "Avg. sync commit delay", "ms", "instance", "Synchronous commit", 2, 10, "Avg. sync commit delay", 2),
        new("mirrored_tps",      "Mirrored write transactions/sec", "/s", "instance", "Synchronous commit", null, null, "Mirrored Write Transactions/sec", 1),
        new("hadr_sync_commit_ms", "Avg. HADR_SYNC_COMMIT wait", "ms", "instance", "Synchronous commit", 2, 10, "HADR_SYNC_COMMIT", 2),
        new("writelog_ms",       "Avg. WRITELOG wait", "ms", "instance", "Synchronous commit", 5, 20, "WRITELOG", 2),
        new("bytes_sent_kbs",    "Bytes sent to replicas", "KB/s", "instance", "Log transport", null, null, "Bytes Sent to Replica/sec", 1),
        new("flow_control_ps",   "Flow control/sec", "/s", "instance", "Log transport", 0, 0, "Flow Control/sec", 2),
        new("flow_control_ms",   "Flow control time", "ms/s", "instance", "Log transport", 0.5, 100, "Flow Control Time (ms/sec)", 1),
        new("resent_ps",         "Resent messages/sec", "/s", "instance", "Log transport", 0, 0, "Resent Messages/sec", 2),
        new("log_send_queue_kb", "Log send queue", "KB", "database", "Log transport", 1024, 102400, "log_send_queue_size", 0),
        new("log_send_rate_kbs", "Log send rate", "KB/s", "database", "Log transport", null, null, "log_send_rate", 1),
        new("est_data_loss_s",   "Estimated data loss (RPO)", "s", "database", "RPO / RTO", tg.RpoSeconds * 0.5, tg.RpoSeconds, "Estimated data loss", 1),
        new("redo_queue_kb",     "Redo queue", "KB", "database", "Redo", null, null, "redo_queue_size", 0),
        new("redo_rate_kbs",     "Redo rate", "KB/s", "database", "Redo", null, null, "redo_rate", 1),
        new("est_redo_s",        "Estimated redo time (RTO)", "s", "database", "RPO / RTO", tg.RtoSeconds * 0.5, tg.RtoSeconds, "Estimated redo time", 1),
        new("secondary_lag_s",   "Secondary lag", "s", "database", "RPO / RTO", 5, tg.RpoSeconds, "secondary_lag_seconds", 1),
        new("redo_blocked_ps",   "Redo blocked/sec", "/s", "instance", "Redo", 0, 0, "Redo blocked/sec", 2),
        new("redone_kbs",        "Redone bytes/sec", "KB/s", "instance", "Redo", null, null, "Redone Bytes/sec", 1),
        new("workers_pct",       "Worker threads in use", "%", "instance", "Resources", 70, 90, "Worker threads in use", 1),
        new("cpu_pct",           "CPU", "%", "node", "Nodes", 70, 85, @"Processor(_Total)\% Processor Time", 1),
        new("net_util_pct",      "Network utilisation (max NIC)", "%", "node", "Nodes", 50, 80, "Bytes Sent to Replica/sec", 1),
        new("net_kbs",           "Network throughput", "KB/s", "node", "Nodes", null, null, "Bytes Sent to Replica/sec", 0),
        new("retrans_pct",       "TCP retransmits", "%", "node", "Nodes", 0.5, 2, @"TCPv4\Segments Retransmitted/sec", 2),
        new("net_queue",         "NIC output queue", "", "node", "Nodes", 1, 2, "Output Queue Length", 0),
        new("disk_write_ms",     "Disk write latency (max volume)", "ms", "node", "Nodes", 5, 20, "Log disk latency on the secondary", 2),
        new("disk_read_ms",      "Disk read latency (max volume)", "ms", "node", "Nodes", 10, 25, "Data disk latency on the secondary", 2),
    };

    /// <summary>
    /// Guards both History and Prev, so readers and writers on different threads never see a
    /// dictionary mid-update.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Keys join the metric name and scope with "|", so one metric keeps a separate series per
    /// instance, database or node.
    /// </summary>
    static readonly Dictionary<string, List<Point>> History = new();   // "key|scope", capped by age

    /// <summary>
    /// Clears both stores under one lock, so no caller sees history without rate state or the
    /// reverse.
    /// </summary>
    public static void Reset() { lock (Gate) { History.Clear(); Prev.Clear(); } }

    public static void Add(string metric, string scope, long t, double? v)
    {
        var k = metric + "|" + scope;
        lock (Gate)
        {
            if (!History.TryGetValue(k, out var list)) History[k] = list = new List<Point>();
            // Null, NaN and infinite values are kept as null points, so gaps stay visible in the
            // series instead of being dropped; finite values are rounded to 3 decimals.
            list.Add(new Point(t, v is { } d && double.IsFinite(d) ? Math.Round(d, 3) : null));
            // The cutoff is measured from the new point's own timestamp in milliseconds, not from
            // the clock: with HistoryMinutes 60, points older than t − 3,600,000 are removed. Only
            // the series being written is trimmed, so a series that stops receiving points keeps
            // its old points.
            var keepFrom = t - AppConfig.Current.Intervals.HistoryMinutes * 60_000L;
            list.RemoveAll(p => p.T < keepFrom);
        }
    }

    public static Dictionary<string, List<Point>> Snapshot()
    {
        // Copies every list so callers can iterate without holding the lock while Add keeps
        // running.
        lock (Gate) return History.ToDictionary(x => x.Key, x => x.Value.ToList());
    }

    /// <summary>Threshold semaphore: grey without a value or thresholds, red above the sick limit, yellow above the warn limit, else green.</summary>
    public static Light StateOf(Metric m, double? v)
    {
        // With no value, or no thresholds at all, the metric cannot be graded.
        if (v == null) return Light.Grey;
        if (m.Warn == null && m.Sick == null) return Light.Grey;
        // Comparisons are strict, so hitting a limit exactly does not cross it: with warn 2 and
        // sick 10, a reading of 10 is yellow and 2 is green. A metric with only one limit is
        // graded on that limit alone.
        if (m.Sick != null && v > m.Sick) return Light.Red;
        if (m.Warn != null && v > m.Warn) return Light.Yellow;
        return Light.Green;
    }

    /// <summary>Sustained state: red or yellow only when the last N readings all are; a bad last reading alone gives yellow.</summary>
    public static Light Sustained(Metric m, IReadOnlyList<Point> points, int n = 3)
    {
        // Null readings are skipped before the last n are taken, so gaps do not shorten or break
        // the window.
        var states = points.Where(p => p.V != null).TakeLast(n).Select(p => StateOf(m, p.V)).ToList();
        if (states.Count == 0) return Light.Grey;
        if (m.Warn == null && m.Sick == null) return Light.Grey;
        // Red and sustained yellow need a full window, so fewer than n valued readings never give
        // red. With n = 3, [Red, Red, Red] is red, [Red, Yellow, Red] is yellow, [Green, Green,
        // Red] is yellow because the last reading is bad, and [Red, Red, Green] is green.
        if (states.Count == n && states.All(s => s == Light.Red)) return Light.Red;
        if (states.Count == n && states.All(s => s is Light.Red or Light.Yellow)) return Light.Yellow;
        return states[^1] == Light.Green ? Light.Green : Light.Yellow;
    }

    // Previous counter batch per instance, for rate calculations.
    static readonly Dictionary<string, (long T, Dictionary<string, double> V)> Prev = new();

    /// <summary>Turns one agent pass (cooked counters + raw wait stats) into metric values. Counter deltas on the first
    /// sample and on counter resets come out null - "unknown" - instead of a bogus negative rate.</summary>
    public static Dictionary<string, double?> FromCounters(string instance, long t, List<Row> counters, List<Row> waits, Row? workers)
    {
        // Keeps only the part of object_name after the last colon, dropping the server-specific
        // prefix, so "SQLServer:Databases" gives keys such as "Databases|Transactions/sec|_Total"
        // that match the lookups below.
        string K(Row r) => $"{(r.Str("object_name") ?? "").Split(':')[^1]}|{r.Str("counter_name")}|{r.Str("instance_name")}";
        var raw = new Dictionary<string, double>();
        // A repeated key keeps the last row's value, and a null counter value is stored as 0.
        foreach (var r in counters) raw[K(r)] = r.Num("cntr_value") ?? 0;
        foreach (var r in waits)
        {
            raw["wait|" + r.Str("wait_type") + "|count"] = r.Num("waiting_tasks_count") ?? 0;
            raw["wait|" + r.Str("wait_type") + "|ms"] = r.Num("wait_time_ms") ?? 0;
        }
        // sys.dm_os_performance_counters type 272696576 = cumulative per-second counters.
        var perfCounters = new HashSet<string>(counters.Where(r => r.Num("cntr_type") == 272696576).Select(K));
        foreach (var k in raw.Keys.Where(k => k.StartsWith("wait|"))) perfCounters.Add(k);   // wait totals are cumulative too

        (long T, Dictionary<string, double> V) prev;
        // Reading the old batch and storing the new one happen under one lock, so each batch is
        // the baseline for exactly the next call. On an instance's first call prev stays default
        // and its V is null.
        lock (Gate) { Prev.TryGetValue(instance, out prev); Prev[instance] = (t, raw); }
        // The elapsed time is in seconds; on the first sample it is 0, which makes every Delta
        // below null.
        var dt = prev.V == null ? 0 : (t - prev.T) / 1000.0;
        // A delta only counts if the key was present in both batches. Negative delta = counter reset.
        double? Delta(string k) => prev.V != null && dt > 0 && raw.TryGetValue(k, out var cur) && prev.V.TryGetValue(k, out var old) && cur >= old ? cur - old : null;
        // Turns a counter difference into a per-second rate, for example 1000 → 1600 over 2000 ms
        // gives 300/s.
        double? Rate(string k) => Delta(k) is { } d ? d / dt : null;
        double? AvgWait(string type)
        {
            // With no new waits in the interval the average is 0 ms rather than unknown; a missing
            // or reset count gives null.
            var n = Delta("wait|" + type + "|count"); if (n is not > 0) return n switch { 0 => 0, _ => null };
            // For example, 40 new waits totalling 200 ms give an average of 5 ms.
            var ms = Delta("wait|" + type + "|ms"); return ms is { } d ? d / (double)n! : null;
        }

        // Byte counters are divided by 1024 to give KB/s. Percent Log Used is a current value
        // rather than a cumulative one, so it is taken as the maximum over user databases,
        // excluding _Total and the resource database; with no such rows Max gives null.
        var d = new Dictionary<string, double?>
        {
            ["tps"] = Rate(@"Databases|Transactions/sec|_Total"),
            ["write_tps"] = Rate(@"Databases|Write Transactions/sec|_Total"),
            ["batch_rps"] = Rate(@"SQL Statistics|Batch Requests/sec|"),
            ["log_flush_kbs"] = Rate(@"Databases|Log Bytes Flushed/sec|_Total") is { } lf ? lf / 1024 : null,
            ["log_used_pct"] = counters.Where(r => r.Str("counter_name") == "Percent Log Used" && r.Str("instance_name") is not ("_Total" or "mssqlsystemresource")).Select(r => r.Num("cntr_value")).Max(),
            ["mirrored_tps"] = Rate(@"Database Replica|Mirrored Write Transactions/sec|_Total"),
            ["bytes_sent_kbs"] = Rate(@"Availability Replica|Bytes Sent to Replica/sec|_Total") is { } bs ? bs / 1024 : null,
            ["flow_control_ps"] = Rate(@"Availability Replica|Flow Control/sec|_Total"),
            ["flow_control_ms"] = Rate(@"Availability Replica|Flow Control Time (ms/sec)|_Total"),
            ["resent_ps"] = Rate(@"Availability Replica|Resent Messages/sec|_Total"),
            ["redo_blocked_ps"] = Rate(@"Database Replica|Redo blocked/sec|_Total"),
            ["redone_kbs"] = Rate(@"Database Replica|Redone Bytes/sec|_Total") is { } rd ? rd / 1024 : null,
        };
        // Average synchronous-commit delay = delta(Transaction Delay) / delta(Mirrored Write Transactions).
        var dTd = Delta(@"Database Replica|Transaction Delay|_Total"); var dMw = Delta(@"Database Replica|Mirrored Write Transactions/sec|_Total");
        // For example, a Transaction Delay delta of 500 over 100 mirrored writes gives 5 ms. An
        // interval with no mirrored writes gives 0, and a missing or reset counter gives null.
        d["sync_commit_ms"] = dTd is { } a && dMw is > 0 ? a / dMw : dMw is 0 ? 0 : null;
        d["hadr_sync_commit_ms"] = AvgWait("HADR_SYNC_COMMIT");
        d["writelog_ms"] = AvgWait("WRITELOG");
        var wmax = workers?.Num("max_workers");
        // The key is added only when the maximum worker count is positive, so with no usable row
        // workers_pct is absent rather than null. For example, 150 active of 600 maximum gives
        // 25%.
        if (wmax is > 0) d["workers_pct"] = 100.0 * (workers!.Num("active_workers") ?? 0) / (double)wmax!;
        return d;
    }

    /// <summary>Database-level metric values from the replica queue view.</summary>
    public static Dictionary<string, double?> FromQueues(Row q)
    {
        // Queue and rate values are passed through as the view reports them, with no unit
        // conversion.
        var rate = q.Num("redo_rate"); var sendRate = q.Num("log_send_rate");
        var sendQueue = q.Num("log_send_queue_size"); var redoQ = q.Num("redo_queue_size");
        var d = new Dictionary<string, double?>
        {
            ["log_send_queue_kb"] = sendQueue, ["log_send_rate_kbs"] = sendRate,
            ["redo_queue_kb"] = redoQ, ["redo_rate_kbs"] = rate,
            ["est_redo_s"] = redoQ == 0 ? 0 : (redoQ is { } rqq && rate is > 0 ? rqq / rate.Value : null),
        };
        // A synchronized synchronous-commit replica loses nothing; otherwise the last-commit difference to the
        // primary (never negative), or unknown.
        var synced = q.Str("availability_mode_desc") == "SYNCHRONOUS_COMMIT" && q.Str("synchronization_state_desc") == "SYNCHRONIZED";
        // Clamping at 0 covers a secondary whose last commit time is later than the primary's,
        // which would give a negative difference.
        var resolvedRpo = synced ? 0 : q.Num("est_data_loss_s") is { } v ? Math.Max(0, v) : (double?)null;
        d["est_data_loss_s"] = resolvedRpo;
        // Secondary lag is passed through unchanged, including null.
        d["secondary_lag_s"] = q.Num("secondary_lag_seconds");
        return d;
    }

    /// <summary>Node-level metric values from a node sample.</summary>
    public static Dictionary<string, double?> FromNode(JsonNode n) => new()
    {
        ["cpu_pct"] = JsonX.D(n, "cpuPct"),
        ["net_util_pct"] = JsonX.D(n, "netUtilPct"),
        ["net_kbs"] = JsonX.D(n, "netBytesPerSec") is { } d ? d / 1024 : null,
        ["retrans_pct"] = JsonX.D(n, "retransPct"),
        ["net_queue"] = JsonX.D(n, "netOutputQueue"),
        ["disk_write_ms"] = JsonX.D(n, "diskWriteMsMax"),
        ["disk_read_ms"] = JsonX.D(n, "diskReadMsMax"),
    };
}
