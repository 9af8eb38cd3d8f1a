/*
 * Runs backup-related health checks over facts collected from the instances of a SQL Server
 * availability-group topology and returns the list gathered by a Results collector tagged
 * "backup". Each check reads named result sets either from one instance (the AG's primary, or
 * `primary`) or pooled from all instances via f.All. It then adds rows rated Green, Yellow, Red or
 * Grey. Values computed early are reused further down: `primary` and `dbs` feed BKP-05, BKP-08,
 * BKP-15 and BKP-16, and the filtered `jobs` list feeds BKP-04 and BKP-09. Trunc shortens long
 * texts, and Get pulls one configuration option per instance.
 */
namespace SqlClusterMonitor.Core.Checks;

public static class BackupChecks
{
    public static List<CheckResult> Run(Facts f)
    {
        var R = new Results("backup");
        var t = f.Topo;
        // Falls back to the first connected instance when no overall primary is known, so checks
        // that read the database list still have a source.
        var primary = f.Primary() ?? f.Connected.FirstOrDefault();

        foreach (var ag in t.Ags)
        {
            // The AG row is read from that AG's own primary, and AGs whose primary or row is
            // unavailable are skipped by the next line.
            var row = f.Primary(ag.Name)?.Rows("ags")?.FirstOrDefault(x => x.Str("name") == ag.Name);
            if (row is null) continue;
            var pref = row.Str("automated_backup_preference_desc") ?? "";
            // SECONDARY_ONLY with no connected secondary leaves the preferred replica false everywhere:
            // jobs stop or fail until someone changes the preference.
            bool noSec = pref == "SECONDARY_ONLY"
                && !(f.Primary(ag.Name)?.Rows("replica_states")?.Any(x => x.Str("ag_name") == ag.Name
                    && x.Str("role_desc") == "SECONDARY" && x.Str("connected_state_desc") == "CONNECTED") ?? false);
            // Red only when the preference is SECONDARY_ONLY and no secondary of this AG reports
            // CONNECTED; any other preference is Green here.
            R.Add("BKP-01", "Backup preference", pref == "SECONDARY_ONLY" && noSec ? Light.Red : Light.Green,
                ag.Name, pref,
                "matches the backup jobs",
                pref == "SECONDARY_ONLY" && noSec ? "No connected secondary – with SECONDARY_ONLY no replica is preferred, backups stop." : null,
                "2.1", null, "BC", true);
        }

        // BKP-02: exactly one replica is now the preferred one.
        var pb = f.All("preferred_backup").ToList();
        // Runs only when at least one instance returned preferred_backup rows and the topology
        // contains an AG.
        if (pb.Count > 0 && t.HasAg)
        {
            // Every distinct database name reported by any instance is judged once.
            foreach (var db in pb.SelectMany(x => x.Item2.Select(r => r.Str("name"))).Distinct())
            {
                // Collects the names of the instances whose row for this database has is_preferred
                // = 1.
                var yes = pb.Where(x => x.Item2.Any(r => r.Str("name") == db && r.Num("is_preferred") == 1)).Select(x => x.Item1.Name).ToList();
                // One preferred replica is Green. None while some instance is disconnected is
                // Grey, because the missing replica might be the one. None with all connected is
                // Red, and two or more is Yellow: for example, three replicas where two report
                // is_preferred = 1.
                R.Add("BKP-02", "Exactly one preferred backup replica",
                    yes.Count == 1 ? Light.Green : yes.Count == 0 && !f.Sql.Values.All(i => i.Connected) ? Light.Grey : yes.Count == 0 ? Light.Red : Light.Yellow, db ?? "", yes.Count == 0 ? "none" : Fmt.Join(yes), "one replica",
                    yes.Count > 1 ? "Replicas see different states (split view) or the preference is PRIMARY on several." : yes.Count == 0 && !f.Sql.Values.All(i => i.Connected) ? "Not all replicas readable." : null, "2.1", null, "BC", false);
            }
        }

        // BKP-03: every replica can take the backup.
        var jobs = f.All("jobs").Select(x => (x.Item1, list: x.Item2.Where(s => (s.Str("command") ?? "").Contains("BACKUP", StringComparison.OrdinalIgnoreCase)
            || (s.Str("command") ?? "").Contains("DatabaseBackup", StringComparison.OrdinalIgnoreCase)).ToList())).ToList();
        // Each entry pairs an instance with its job steps whose command mentions BACKUP or
        // DatabaseBackup, compared case-insensitively; an instance whose list is empty has no such
        // step.
        if (jobs.Count > 0)
        {
            // Instances without a backup step; `all` is true when at least one instance has a
            // step.
            var without = jobs.Where(x => x.list.Count == 0).Select(x => x.Item1.Name).ToList();
            var all = jobs.Any(x => x.list.Count > 0);
            // Green when no instance lacks a step. Red when some lack one while others have one: A
            // with two steps and B with none gives "No backup job on B". Yellow when no instance
            // has any step at all. The value counts distinct job names per instance, not steps.
            R.Add("BKP-03", "Backup jobs on every replica",
                without.Count == 0 ? Light.Green : all ? Light.Red : Light.Yellow,
                t.Ags.FirstOrDefault()?.Name ?? t.EntryServerName,
                Fmt.Join(jobs.Select(x => $"{x.Item1.Name}: {x.list.Select(s => s.Str("job_name")).Distinct().Count()} job(s)")),
                "identical backup jobs on all replicas",
                without.Count > 0 && all ? "No backup job on " + Fmt.Join(without) + " – no backups after a failover to it." : !all ? "No SQL Agent backup job – backups by another tool? See the backup history below." : null,
                "2.1", null, "BC", false);

            // Jobs that ignore the preference.
            var rogue = jobs.SelectMany(x => x.list.Where(s => !(s.Str("command") ?? "").Contains("fn_hadr_backup_is_preferred_replica", StringComparison.OrdinalIgnoreCase)
                && !(s.Str("command") ?? "").Contains("DatabaseBackup", StringComparison.OrdinalIgnoreCase)).Select(s => x.Item1.Name + ": " + s.Str("job_name"))).Distinct().ToList();
            // `rogue` holds steps whose command mentions neither
            // fn_hadr_backup_is_preferred_replica nor DatabaseBackup, so DatabaseBackup steps
            // count as honouring the preference; at most ten are shown.
            if (t.HasAg && jobs.Any(x => x.list.Count > 0))
                R.Add("BKP-04", "Backup jobs respect the preferred replica", rogue.Count == 0 ? Light.Green : Light.Yellow,
                    t.Ags.First().Name, rogue.Count == 0 ? "all jobs" : Fmt.Join(rogue.Take(10)),
                    "sys.fn_hadr_backup_is_preferred_replica / Ola Hallengren DatabaseBackup",
                    rogue.Count > 0 ? "These jobs back up regardless of the preference (or fail on secondaries)." : null,
                    "2.1", null, "BC", false);
        }

        // BKP-05/06: age of the last full/log backup, from the backup history (all replicas' records of shared storage).
        var backups = f.All("last_backups").SelectMany(x => x.Item2.Select(row => (srv: x.Item1.Name, db: row.Str("database_name") ?? "", type: row.Str("type") ?? "", last: row.Date("last_finish")))).ToList();
        var dbs = primary?.Rows("databases");
        // Age checks need the primary's database list and at least one instance that returned
        // last_backups.
        if (dbs is not null && f.All("last_backups").Any())
        {
            foreach (var d in dbs.Where(d => d.Str("name") != "tempdb" && d.Str("state_desc") == "ONLINE"))
            {
                string db = d.Str("name")!;
                // System databases are judged per replica by BKP-07 instead.
                if (db is "master" or "model" or "msdb") continue;
                // The maximum runs over every instance's records, so a backup taken on any replica
                // counts. With no full backup the Max of the empty nullable sequence is null, the
                // age becomes double.MaxValue and the result is Red.
                var full = backups.Where(x => x.db == db && x.type == "D").Select(x => x.last).Max();
                // The age is in days despite the variable name. With FullBackupMaxDays = 7, a full
                // backup from 10 days ago is within 2 × 7 and rates Yellow.
                double hFull = full.HasValue ? (DateTime.Now - full.Value).TotalDays : double.MaxValue;
                R.Add("BKP-05", "Last full backup", hFull <= f.Targets.FullBackupMaxDays ? Light.Green : hFull <= 2 * f.Targets.FullBackupMaxDays ? Light.Yellow : Light.Red,
                    db, Fmt.Age(full?.ToUniversalTime()), $"≤ {f.Targets.FullBackupMaxDays} days (any replica)", null, "2.2", null, "C", false);
                // Databases in SIMPLE recovery take no log backups, so BKP-06 is not raised for
                // them.
                if (d.Str("recovery_model_desc") != "SIMPLE")
                {
                    var log = backups.Where(x => x.db == db && x.type == "L").Select(x => x.last).Max();
                    double hLog = log.HasValue ? (DateTime.Now - log.Value).TotalMinutes : double.MaxValue;
                    // Yellow extends to four times the target: with 15 minutes, a log backup 45
                    // minutes old is Yellow and one 70 minutes old is Red.
                    R.Add("BKP-06", "Last log backup", hLog <= f.Targets.LogBackupMaxMinutes ? Light.Green : hLog <= 4 * f.Targets.LogBackupMaxMinutes ? Light.Yellow : Light.Red,
                        db, Fmt.Age(log?.ToUniversalTime()), $"≤ {f.Targets.LogBackupMaxMinutes} min (any replica)",
                        !log.HasValue ? "No log backup – the log grows without limit and point-in-time restore is impossible." : null, "2.2", null, "C", false);
                }
            }
        }

        // BKP-07: system databases, replica-local – take them on every replica (msdb always available locally).
        foreach (var i in f.Connected.Where(i => i.Rows("last_backups") is not null))
            foreach (var sys in new[] { "master", "msdb" })
            {
                // Uses only this instance's own history, unlike BKP-05, with fixed limits of 7 and
                // 14 days.
                var last = i.Rows("last_backups")!.Where(x => x.Str("database_name") == sys && x.Str("type") == "D").Select(x => x.Date("last_finish")).Max();
                double h = last.HasValue ? (DateTime.Now - last.Value).TotalDays : double.MaxValue;
                R.Add("BKP-07", "System database backup on every replica", h <= 7 ? Light.Green : h <= 14 ? Light.Yellow : Light.Red,
                    i.Name + ": " + sys, Fmt.Age(last?.ToUniversalTime()), "≤ 7 days on each replica", "System databases are replica-local.", "2.2", null, "C", false);
            }

        // BKP-08: log_reuse_wait LOG_BACKUP – the log is waiting for a backup.
        foreach (var d in dbs?.Where(d => d.Str("log_reuse_wait_desc") == "LOG_BACKUP") ?? [])
        {
            // Log statistics come from the same instance as `dbs`, matched by database name.
            var ls = primary?.Rows("log_stats")?.FirstOrDefault(x => x.Str("name") == d.Str("name"));
            // The active share of the log is computed only when the total size is above zero: 900
            // MB active of 1000 MB gives 90 %. Otherwise pct is null, `pct > 80` is false and the
            // result stays Yellow.
            double? pct = ls?.Num("total_log_size_mb") > 0 ? 100 * (ls!.Num("active_log_size_mb") ?? 0) / ls.Num("total_log_size_mb")!.Value : null;
            R.Add("BKP-08", "Log waits for a log backup", pct > 80 ? Light.Red : Light.Yellow, d.Str("name") ?? "",
                pct.HasValue ? $"LOG_BACKUP, {pct:0} % of the log active" : "LOG_BACKUP", "log backups keep the active log small",
                pct > 80 ? "The log will fill up – run a log backup on the preferred replica now." : null, "2.2", null, "C", false);
        }

        // BKP-09: results of the backup jobs (Ola's CommandLog, or the jobs' last run).
        foreach (var (i, outs) in f.All("job_outcomes"))
            foreach (var o in outs.Where(o => (jobs.FirstOrDefault(x => x.Item1 == i).Item2 ?? []).Select(s => s.Str("job_name")).ToHashSet().Contains(o.Str("job_name")) && o.Num("run_status") == 0 && (o.Date("last_run") ?? DateTime.MinValue) > DateTime.Now.AddDays(-1)))
                R.Add("BKP-09", "Backup job succeeded", Light.Red, i.Name + ": " + o.Str("job_name"), "failed", "succeeded",
                    $"{o.Date("last_run"):yyyy-MM-dd HH:mm}: {Trunc(o.Str("message"), 300)}", "2.2", null, "C", false);

        // ---- Backup sets, evaluated across ALL instances (the log chain lives on shared storage). ----
        var hist = f.All("backups").SelectMany(x => x.Item2.Select(row => (srv: x.Item1.Name, row))).ToList();
        // `hist` pools every instance's backup-set rows, tagged with the server that reported
        // them.
        if (hist.Count > 0)
        {
            var these = hist.Select(h => (h.srv, path: h.row.Str("physical_device_name") ?? "", dev: h.row.Num("device_type"))).ToList();
            // A path counts as local when it has a drive-letter form such as "D:\Backup\x.bak" and
            // device_type is null or 2; UNC paths like "\\host\share" do not.
            var local = these.Where(d => d.path.Length > 2 && d.path[1] == ':' && (d.dev == null || d.dev == 2)).ToList();
            int srvs = these.Select(d => d.srv).Distinct().Count();
            // Local targets are Red when backup history comes from more than one server, otherwise
            // Yellow. The value lists up to eight distinct entries: the drive root for local
            // paths, the share host for UNC paths, or the first 40 characters.
            R.Add("BKP-10", "Backup target reachable from all replicas", local.Count == 0 ? Light.Green : srvs > 1 ? Light.Red : Light.Yellow,
                t.Ags.FirstOrDefault()?.Name ?? t.EntryServerName,
                Fmt.Join(these.Select(d => d.path.Length > 2 && d.path[1] == ':' ? d.srv + ": local " + d.path[..3] : d.path.StartsWith(@"\\") ? d.srv + @": \\" + d.path.TrimStart('\\').Split('\\')[0] : d.srv + ": " + Trunc(d.path, 40)).Distinct().Take(8)),
                "UNC share / URL / appliance, same for all replicas",
                local.Count > 0 ? (srvs > 1 ? "The log chain is spread over local disks of different nodes." : "Local disk: lost together with the node, and other replicas cannot reach it after a failover.") : null, "2.3", null, "BC", false);

            // Keeps sets finished in the last seven days; a null finish date compares false and
            // drops out.
            var recent = hist.Where(h => h.row.Date("backup_finish_date") > DateTime.Now.AddDays(-7)).ToList();
            if (recent.Count > 0)
            {
                // Comparing with true counts a null checksum flag as a backup without checksum.
                int withcs = recent.Count(h => h.row.Bool("has_backup_checksums") == true);
                R.Add("BKP-11", "Backups with checksum", withcs == recent.Count ? Light.Green : withcs == 0 ? Light.Red : Light.Yellow, t.Ags.FirstOrDefault()?.Name ?? t.EntryServerName,
                    $"{withcs} of {recent.Count} backup(s) in 7 days", "all", null, "2.4",
                    withcs == recent.Count ? null : "EXEC sp_configure 'backup checksum default', 1; RECONFIGURE;", "C", false);
                // Damaged sets only produce a Red row; when none are found, BKP-12 adds nothing.
                var damaged = recent.Where(h => h.row.Bool("is_damaged") == true).ToList();
                if (damaged.Count > 0)
                    R.Add("BKP-12", "No damaged backups", Light.Red, t.Ags.FirstOrDefault()?.Name ?? t.EntryServerName,
                        Fmt.Join(damaged.Select(h => h.srv + ": " + h.row.Str("database_name"))), "none", null, "2.4", null, "C", false);
            }

            // BKP-13: log chain continuous.
            foreach (var grp in hist.Where(h => h.row.Str("type") == "L").GroupBy(h => h.row.Str("database_guid") ?? h.row.Str("database_name")))
            {
                // Log sets are grouped per database_guid, or per name when the guid is null. Sets
                // recorded by several instances are collapsed by first_lsn and ordered
                // numerically.
                var logs = grp.Select(h => h.row).GroupBy(x => x.Str("first_lsn")).Select(x => x.First()).OrderBy(x => x.Num("first_lsn")).ToList();
                int gaps = 0;
                // A gap is any set whose first_lsn differs from the previous set's last_lsn:
                // last_lsn 500 followed by first_lsn 500 is continuous, while 520 counts one gap.
                for (int i = 1; i < logs.Count; i++) if (logs[i].Num("first_lsn") != logs[i - 1].Num("last_lsn")) gaps++;
                string db = logs.FirstOrDefault()?.Str("database_name") ?? "";
                R.Add("BKP-13", "Continuous log chain (35 days, all replicas)", gaps == 0 ? Light.Green : Light.Red, db, gaps > 0 ? $"{gaps} gap(s)" : $"{logs.Count} log backup(s), continuous",
                    "no gaps", gaps > 0 ? "Point-in-time restore is impossible across a gap (missing files of another replica, or deleted history)." : null, "2.5", null, "C", false);
            }
        }
        // One row per instance that has the option; only a value_in_use of "1" is Green.
        foreach (var c in Get(f, "backup compression default"))
            R.Add("BKP-14", "Backup compression default", c.value == "1" ? Light.Green : Light.Yellow, c.srv, c.value == "1" ? "on" : "off", "on",
                null, "2.4", null, "ABC", true);

        // BKP-15: CHECKDB history.
        foreach (var d in dbs?.Where(d => d.Str("name") != "tempdb" && d.Str("state_desc") == "ONLINE") ?? [])
        {
            // A date with a year before 1901 is treated as no successful CHECKDB, which then rates
            // Red like a missing date.
            var chk = d.Date("last_good_checkdb"); if (chk is { Year: < 1901 }) chk = null;
            double h = chk.HasValue ? (DateTime.Now - chk.Value).TotalDays : double.MaxValue;
            R.Add("BKP-15", "Last successful CHECKDB", h <= 7 ? Light.Green : h <= 14 ? Light.Yellow : Light.Red, primary!.Name + ": " + d.Str("name"),
                Fmt.Age(chk?.ToUniversalTime()), "≤ 7 days", "CHECKDB on a secondary does not check the primary's files.", "2.4", null, "C", false);
        }

        // BKP-16: TDE certificate backed up (private key too).
        foreach (var k in primary?.Rows("tde")?.Where(k => k.Str("certificate_name") != null) ?? [])
        {
            // The certificate is matched on the primary by thumbprint. A missing certificate or a
            // null private-key backup date rates Red with "never".
            var cert = primary!.Rows("certificates")?.FirstOrDefault(c => c.Str("thumbprint") == k.Str("thumbprint"));
            var last = cert?.Date("pvt_key_last_backup_date");
            R.Add("BKP-16", "TDE certificate backed up", last.HasValue ? Light.Green : Light.Red, k.Str("certificate_name") ?? "",
                last.HasValue ? $"{last:yyyy-MM-dd}" : "never", "backup of certificate and private key",
                last.HasValue ? null : "Without the certificate the database and its backups cannot be restored elsewhere.", "2.4",
                last.HasValue ? null : $"BACKUP CERTIFICATE [{k.Str("certificate_name")}] TO FILE = '…' WITH PRIVATE KEY (FILE = '…', ENCRYPTION BY PASSWORD = '…');", "C", false);
        }

        // BKP-17: restore tests (msdb.dbo.restorehistory).
        if (f.All("restores").Any())
        {
            // Runs only when some instance returned a restores result set; empty rows across all
            // of them give Yellow, otherwise the latest restore_date is shown.
            var res = f.All("restores").SelectMany(x => x.Item2).ToList();
            R.Add("BKP-17", "Restore test in the last 90 days", res.Count > 0 ? Light.Green : Light.Yellow, t.Ags.FirstOrDefault()?.Name ?? t.EntryServerName,
                res.Count > 0 ? $"{res.Count} restore(s), last {res.Max(x => x.Date("restore_date")):yyyy-MM-dd}" : "none on these instances", "regular restore tests",
                res.Count == 0 ? "Restore tests may run on another server – otherwise the backups are unproven." : null, "2.4", null, "C", true);
        }
        return R.List;
    }

    /// <summary>
    /// Cuts to n characters plus an ellipsis, so "abcdef" with n = 3 becomes "abc…"; null or
    /// shorter strings come back unchanged.
    /// </summary>
    private static string? Trunc(string? s, int n) => s is not null && s.Length > n ? s[..n] + "…" : s;

    /// <summary>
    /// Yields (instance name, value_in_use) for each instance whose configurations contain the
    /// option, skipping instances where it is absent.
    /// </summary>
    private static IEnumerable<(string srv, string? value)> Get(this Facts f, string option) =>
        f.All("configurations").Select(x => (x.Item1.Name, value: x.Item2.FirstOrDefault(c => c.Str("name") == option)?.Str("value_in_use"))).Where(x => x.value is not null);
}
