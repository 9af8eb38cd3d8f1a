/*
 * Compares server logins across availability group replicas and rates each instance's login
 * security, turning query rows already gathered in Facts into traffic-light CheckResults collected
 * by one Results object. Run picks a reference instance and checks every other connected instance
 * against it for login presence, SQL login SIDs, password hashes, disabled state, default
 * databases, role membership and explicit permissions; CompareSet does the generic set difference
 * for the last two. It then looks for users in AG databases that have no login with the same SID.
 * A second pass rates each connected instance's own security settings. A null query result yields
 * a grey entry carrying the instance's reason instead of a verdict.
 */
using System.Text.RegularExpressions;

namespace SqlClusterMonitor.Core.Checks;

/// <summary>
/// The login set itself must be identical on every AG instance, otherwise an application fails with
/// error 18456 right after a failover.
/// (Cluster nodes and the listener are not server logins, the service accounts NT SERVICE\ are local
/// on every instance.)
/// </summary>
public static class LoginChecks
{
    /// <summary>
    /// Decides whether a login takes part in cross-replica comparison: names starting with "NT "
    /// (any case), "##", "BUILTIN\" or ending in "$" are dropped, and only rows whose type is one
    /// of the five listed codes are kept. A null name counts as empty, so it passes the name tests
    /// and is then judged by type alone.
    /// </summary>
    private static bool Compared(Row l)
    {
        var name = l.Str("name") ?? "";
        return !name.StartsWith("NT ", StringComparison.OrdinalIgnoreCase)
               && !name.StartsWith("##")              // ##MS_*## certificate accounts
               && !name.StartsWith("BUILTIN\\", StringComparison.OrdinalIgnoreCase)
               && !name.EndsWith("$")                  // machine accounts
               && l.Str("type") is "S" or "U" or "G" or "E" or "X";
    }

    /// <summary>
    /// Results are added in a fixed order: LOG-01 to LOG-07 per non-reference instance, LOG-08 per
    /// instance, then LOG-09 to LOG-18 per instance.
    /// </summary>
    public static List<CheckResult> Run(Facts f)
    {
        var r = new Results("logins");
        var t = f.Topo;
        // Reference choice falls through three steps: the primary replica, else the connected
        // instance named like the topology's entry server, else the first connected instance; it
        // stays null only when nothing is connected.
        var reference = f.Primary() ?? f.Connected.FirstOrDefault(i => i.Name == t.EntryServerName) ?? f.Connected.FirstOrDefault();

        // --- per-instance login checks (BC) ---
        // Comparison target: without an AG the reference is the entry server, not the first node
        var agUsers = f.Primary()?.Rows("ag_db_users") ?? new List<Row>();

        // cluster node/resource prefixes ("NODE01\...", "AGLISTENER\...") are not server logins
        var nodes = t.Nodes.Select(n => n.Name + "\\").Concat(t.Instances.Select(i => i.Host + "\\")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Local function that adds a second filter to Compared, also dropping names beginning with
        // any cluster node name or instance host followed by a backslash, compared
        // case-insensitively.
        bool SqlLogin(Row l) => Compared(l) && !nodes.Any(n => (l.Str("name") ?? "").StartsWith(n, StringComparison.OrdinalIgnoreCase));

        var refLogins = reference?.Rows("logins")?.Where(SqlLogin).ToList();

        // Both conditions are needed: a connected reference whose logins query failed falls into
        // the else branch exactly like having no reference at all.
        if (reference != null && refLogins != null)
        {
            // Compared by reference, so the reference instance itself never gets LOG-01 to LOG-07
            // entries.
            foreach (var inst in f.Connected.Where(i => i != reference))
            {
                var logins = inst.Rows("logins");
                // An instance whose logins could not be read gets only a grey LOG-01; the continue
                // skips its LOG-02 to LOG-07 as well.
                if (logins == null) { r.Grey("LOG-01", "Logins exist on every replica", inst.Name, inst.Why("logins"), "2.1", "BC"); continue; }

                // Lookup is case-insensitive and maps a null name to the empty string, matching
                // how the reference names are looked up below.
                var byName = logins.ToDictionary(l => l.Str("name") ?? "", StringComparer.OrdinalIgnoreCase);

                // comparison by name (SIDs of local Windows accounts can differ per instance)
                var missing = refLogins.Where(l => !byName.ContainsKey(l.Str("name") ?? "")).ToList();
                // A missing login is escalated when its SID matches a user in an AG database on
                // the primary. Example: 3 missing, 1 of them mapped to an AG user, gives red; 3
                // missing with none mapped gives yellow.
                var agMissing = missing.Where(l => agUsers.Any(u => u.Str("sid") == l.Str("sid"))).ToList();
                r.Add("LOG-01", "Logins exist on every replica",
                    agMissing.Count > 0 ? Light.Red : missing.Count > 0 ? Light.Yellow : Light.Green, inst.Name,
                    missing.Count == 0 ? $"{refLogins.Count} login(s) compared with {reference.Name}" : "missing: " + Fmt.Join(missing.Take(15).Select(l => l.Str("name"))) + (missing.Count > 15 ? $" (+{missing.Count - 15})" : ""),
                    "all logins of " + reference.Name,
                    agMissing.Count > 0 ? "Used by AG databases: " + Fmt.Join(agMissing.Select(l => l.Str("name"))) + " – these users cannot log in after a failover (18456 state 5)." : null,
                    "2.1", missing.Count > 0
                        ? $"Copy-DbaLogin -Source {reference.Name} -Destination {inst.Name} -Login {string.Join(",", missing.Take(15).Select(l => l.Str("name")))}"
                        : null,
                    scope: "BC");

                // SID mismatch = orphaned users after failover (sp_change_users_login problem)
                var common = refLogins.Where(l => l.Str("type") == "S" && byName.ContainsKey(l.Str("name") ?? "")).ToList();
                // Only SQL logins (type "S") present on both instances are compared, by the SID
                // string exactly as returned; any difference is red.
                var sidBad = common.Where(l => byName[l.Str("name")].Str("sid") != l.Str("sid")).ToList();
                r.Add("LOG-02", "SQL login SIDs identical",
                    sidBad.Count == 0 ? Light.Green : Light.Red, inst.Name,
                    sidBad.Count == 0 ? $"{common.Count} SQL login(s)" : Fmt.Join(sidBad.Select(l => l.Str("name"))),
                    "same SID as on " + reference.Name,
                    sidBad.Count > 0 ? "Database users map by SID – orphaned users after a failover (error 916 / 4060)." : null,
                    "2.1", sidBad.Count > 0 ? "Drop the login on the secondary and re-create it with SID = 0x… (and the password hash) from the primary" : null, scope: "BC");

                // password hash mismatch (only when both instances expose it)
                var refHashes = common.Where(l => l.Str("password_hash") != null && byName[l.Str("name")].Str("password_hash") != null);
                // Hashes are compared only for logins where both sides return a non-null hash.
                // With no common SQL logins the check is green with zero compared; with common
                // logins but no readable pair it turns grey.
                if (refHashes.Any() || common.Count == 0)
                {
                    // refHashes is a deferred query, so it is evaluated again here and for the
                    // count in the message.
                    var pwBad = refHashes.Where(l => byName[l.Str("name")].Str("password_hash") != l.Str("password_hash")).ToList();
                    r.Add("LOG-03", "SQL login passwords identical",
                        pwBad.Count == 0 ? Light.Green : Light.Red, inst.Name,
                        pwBad.Count == 0 ? $"{refHashes.Count()} password hash(es) compared" : Fmt.Join(pwBad.Select(l => l.Str("name"))),
                        "same password hash",
                        pwBad.Count > 0 ? "The application fails after a failover with 18456 state 8." : null,
                        "2.1", null, scope: "BC");
                }
                else
                    r.Grey("LOG-03", "SQL login passwords identical", inst.Name, "password hashes not readable (needs CONTROL SERVER)", "2.1", "BC");

                // disabled-state mismatch
                var enabledDiff = refLogins.Where(l => byName.TryGetValue(l.Str("name") ?? "", out var o) && o.Bool("is_disabled") != l.Bool("is_disabled")).ToList();
                r.Add("LOG-04", "Login enabled / disabled state identical",
                    enabledDiff.Count == 0 ? Light.Green : Light.Red, inst.Name,
                    enabledDiff.Count == 0 ? "identical" : Fmt.Join(enabledDiff.Select(l => l.Str("name") + " (" + (l.Bool("is_disabled") == true ? "disabled" : "enabled") + " on " + reference.Name + ")")),
                    "identical", null, "2.1", null, scope: "BC");

                // default database exists (error 4064)
                var dbs = inst.Rows("databases")?.Select(d => d.Str("name") ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
                // LOG-05 is written only when a problem exists, so a healthy instance has no
                // LOG-05 entry at all. It tests the instance's own logins through Compared, not
                // SqlLogin, so node-prefixed logins are still checked.
                if (dbs != null)
                {
                    // Logins with a null default database are skipped by the property pattern; the
                    // lookup ignores case.
                    var badDefault = logins.Where(Compared).Where(l => l.Str("default_database_name") is { } d && !dbs.Contains(d)).ToList();
                    if (badDefault.Count > 0)
                        r.Add("LOG-05", "Default database exists", Light.Red, inst.Name,
                            Fmt.Join(badDefault.Select(l => l.Str("name") + " → " + l.Str("default_database_name"))),
                            "existing database", "Login fails with error 4064 / state 40.", "2.1", scope: "BC");
                }

                // server role membership
                CompareSet(r, "LOG-06", "Server role membership identical", reference, inst, "role_members",
                    x => x.Str("role_name") + ": " + x.Str("member_name"),
                    filter: x => !(x.Str("member_name") ?? "").StartsWith("NT ", StringComparison.OrdinalIgnoreCase)
                                 && !(x.Str("member_name") ?? "").EndsWith("$") && x.Str("member_name") != "sa" && !nodes.Any(n => (x.Str("member_name") ?? "").StartsWith(n, StringComparison.OrdinalIgnoreCase)));

                // explicit server permissions
                CompareSet(r, "LOG-07", "Server permissions identical", reference, inst, "server_perms",
                    x => $"{x.Str("grantee")}: {x.Str("state_desc")} {x.Str("permission_name")} {x.Str("securable")}".Trim(),
                    filter: x => !(x.Str("grantee") ?? "").StartsWith("##") && !(x.Str("grantee") ?? "").StartsWith("NT ", StringComparison.OrdinalIgnoreCase)
                                 && !(x.Str("grantee") ?? "").EndsWith("$") && x.Str("class_desc") != "ENDPOINT" && !nodes.Any(n => (x.Str("grantee") ?? "").StartsWith(n, StringComparison.OrdinalIgnoreCase)));
            }

            // orphaned users in AG DBs (per instance)
            foreach (var inst in f.Connected)
            {
                // Runs on every connected instance, including the reference, and is skipped when
                // its logins are unreadable or there are no AG users to map.
                var sids = inst.Rows("logins")?.Select(l => l.Str("sid")).ToHashSet();
                if (sids == null || agUsers.Count == 0) continue;
                var orphans = agUsers.Where(u => !sids.Contains(u.Str("sid"))).ToList();
                // Unmapped SQL users make the result red; unmapped Windows users alone give
                // yellow, since a group login may still admit them.
                var sqlOrphans = orphans.Where(u => u.Str("type") == "S").ToList();
                r.Add("LOG-08", "No orphaned users in AG databases",
                    sqlOrphans.Count > 0 ? Light.Red : orphans.Count > 0 ? Light.Yellow : Light.Green, inst.Name,
                    orphans.Count == 0 ? $"{agUsers.Count} user(s) mapped" : Fmt.Join(orphans.Take(15).Select(u => u.Str("database_name") + "." + u.Str("user_name"))),
                    "a login for every user",
                    orphans.Count > sqlOrphans.Count ? "Windows users without a login may get access through a Windows group login." : null,
                    "2.1", null, scope: "BC");
            }
        }
        else
        {
            // Only one grey LOG-01 is reported, against the entry server name, with the
            // reference's reason or "no connection" when there is no reference.
            r.Grey("LOG-01", "Logins exist on every replica", t.EntryServerName, reference?.Why("logins") ?? "no connection", "2.1", "BC");
        }

        // --- per-instance security checks (ABC) ---
        foreach (var inst in f.Connected)
        {
            var perms = inst.Rows("server_perms");
            var roles = inst.Rows("role_members");

            // LOG-09 permissions of the SYSTEM account – the AG resource DLL runs as NT AUTHORITY\SYSTEM.
            // Either sysadmin or an explicit HADR/connect/monitor set (MS minimum for availability_groups_cluster resource).
            if (perms != null && roles != null && inst.One("server")?.Num("is_hadr_enabled") == 1)
            {
                // Sysadmin membership of SYSTEM satisfies the check outright and makes the list of
                // missing permissions empty.
                bool sysadmin = roles.Any(m => m.Str("role_name") == "sysadmin" && m.Str("member_name") == @"NT AUTHORITY\SYSTEM");
                var needed = new[] { "CONNECT SQL", "ALTER ANY AVAILABILITY GROUP", "VIEW SERVER STATE" };
                // StartsWith("GRANT") accepts both plain grants and grants with grant option;
                // denied entries are ignored.
                var have = perms.Where(p => p.Str("grantee") == @"NT AUTHORITY\SYSTEM" && (p.Str("state_desc") ?? "").StartsWith("GRANT"))
                                .Select(p => p.Str("permission_name")).ToHashSet();
                var missingPerms = sysadmin ? new List<string>() : needed.Where(n => !have.Contains(n)).ToList();
                r.Add("LOG-09", "Permissions of NT AUTHORITY\\SYSTEM",
                    missingPerms.Count == 0 ? Light.Green : Light.Red, inst.Name,
                    sysadmin ? "sysadmin" : missingPerms.Count == 0 ? "complete" : "missing " + Fmt.Join(missingPerms),
                    Fmt.Join(needed), missingPerms.Count > 0 ? "The cluster resource DLL connects as SYSTEM for health detection and failover (error 41131)." : null,
                    "2.2", missingPerms.Count > 0 ? "GRANT " + string.Join(", ", missingPerms) + " TO [NT AUTHORITY\\SYSTEM];" : null, "ABC");
            }

            var logins = inst.Rows("logins");
            if (logins != null)
            {
                // The sa login is found by principal_id 1 rather than by name, so a renamed sa is
                // still found; its actual name is reused by LOG-14 and LOG-18.
                var sa = logins.FirstOrDefault(l => l.Num("principal_id") == 1);
                if (sa != null)
                    r.Add("LOG-10", "sa login disabled",
                        sa.Bool("is_disabled") == true ? Light.Green : Light.Yellow, inst.Name,
                        sa.Str("name") + ": " + (sa.Bool("is_disabled") == true ? "disabled" : "enabled"), "disabled (and renamed)",
                        null, "2.3", sa.Bool("is_disabled") == true ? null : $"ALTER LOGIN [{sa.Str("name")}] DISABLE;", "ABC");

                var weak = inst.Rows("weak_logins");
                // A null weak_logins result means the query could not run, which turns grey; an
                // empty list is green.
                if (weak != null)
                    r.Add("LOG-11", "No blank or trivial passwords",
                        weak.Count == 0 ? Light.Green : Light.Red, inst.Name,
                        weak.Count == 0 ? "none" : Fmt.Join(weak.Select(w => w.Str("name"))), "none",
                        weak.Count > 0 ? "Password empty or equal to the login name (hash comparison only)." : null,
                        "2.3", scope: "ABC");
                else
                    r.Grey("LOG-11", "No blank or trivial passwords", inst.Name, "PWDCOMPARE needs CONTROL SERVER: " + inst.Why("weak_logins"), "2.3", "ABC");

                // SQL logins with CHECK_POLICY off are flagged, except certificate accounts and sa
                // when it is disabled; an enabled sa without policy still counts.
                var nopolicy = logins.Where(l => l.Str("type") == "S" && l.Bool("is_policy_checked") == false && (l.Num("principal_id") != 1 || l.Bool("is_disabled") != true) && !(l.Str("name") ?? "").StartsWith("##")).ToList();
                r.Add("LOG-12", "Password policy enforced for SQL logins",
                    nopolicy.Count == 0 ? Light.Green : Light.Yellow, inst.Name,
                    nopolicy.Count == 0 ? "enforced" : "CHECK_POLICY = OFF: " + Fmt.Join(nopolicy.Select(l => l.Str("name"))),
                    "CHECK_POLICY = ON", null, "2.3", scope: "ABC");

                // Written only when at least one login is locked or expired; a login that is both
                // is labelled "locked".
                var lockedExpired = logins.Where(l => l.Num("is_locked") == 1 || l.Num("is_expired") == 1).ToList();
                if (lockedExpired.Count > 0)
                    r.Add("LOG-13", "No locked or expired SQL logins", Light.Red, inst.Name,
                        Fmt.Join(lockedExpired.Select(l => l.Str("name") + " (" + (l.Num("is_locked") == 1 ? "locked" : "expired") + ")")), "none", null, "2.3", scope: "ABC");

                if (roles != null)
                {
                    // Service accounts, SYSTEM and the sa login (by its current name) are not
                    // counted. Example: 7 remaining members give yellow, 11 give red, and
                    // BUILTIN\Administrators among them is red whatever the count.
                    var sysadmins = roles.Where(m => m.Str("role_name") == "sysadmin").Select(m => m.Str("member_name") ?? "")
                                         .Where(m => !m.StartsWith("NT SERVICE\\", StringComparison.OrdinalIgnoreCase) && m != @"NT AUTHORITY\SYSTEM" && m != sa?.Str("name")).ToList();
                    bool builtinAdmins = sysadmins.Any(a => a.Equals(@"BUILTIN\Administrators", StringComparison.OrdinalIgnoreCase));
                    r.Add("LOG-14", "Members of sysadmin",
                        builtinAdmins || sysadmins.Count > 10 ? Light.Red : sysadmins.Count > 5 ? Light.Yellow : Light.Green, inst.Name,
                        $"{sysadmins.Count}: {Fmt.Join(sysadmins.Take(12))}", "≤ 5 named accounts / groups, no BUILTIN\\Administrators", null, "2.3", scope: "ABC");
                }

                var orphan = inst.Rows("invalid_windows_logins");
                if (orphan != null)
                    r.Add("LOG-15", "Windows logins exist in AD",
                        orphan.Count == 0 ? Light.Green : Light.Yellow, inst.Name,
                        orphan.Count == 0 ? "all valid" : Fmt.Join(orphan.Select(x => (x.Str("NT Login") ?? x.Values.FirstOrDefault()?.ToString()))), "none orphaned",
                        orphan.Count > 0 ? "Logins of deleted AD accounts / groups – clean-up candidates." : null, "2.3", scope: "ABC");

                // Auditing of failed logins
                var auditLvl = inst.One("audit_level")?.Num("audit_level");
                // Level 2 or 3 is green; 0, 1 or any other value is yellow, and a missing
                // audit_level row adds nothing.
                if (inst.One("audit_level") != null)
                    r.Add("LOG-16", "Login auditing of failed logins",
                        auditLvl is 2 or 3 ? Light.Green : Light.Yellow, inst.Name,
                        auditLvl switch { 0 => "none", 1 => "successful only", 2 => "failed", 3 => "all", _ => "unknown" },
                        "failed logins (2) or all (3)", null, "2.3", scope: "ABC", missing: true);

                // Authentication mode identical across replicas
                var mode = inst.One("server")?.Num("windows_auth_only");
                // Fires only when the connected instances that report a mode disagree; then every
                // such instance gets a red entry showing its own mode. Example: two Windows-only
                // replicas and one mixed replica produce three red entries.
                if (mode != null && f.Connected.Count() > 1 && f.Connected.Select(x => x.One("server")?.Num("windows_auth_only")).OfType<double>().Distinct().Count() > 1)
                    r.Add("LOG-17", "Authentication mode identical", Light.Red, inst.Name,
                        mode == 1 ? "Windows only" : "mixed", "identical on all replicas",
                        "SQL logins fail after a failover.", "2.3", scope: "ABC");

                // Failed login attempts in the last 24 h (errorlog, requires VIEW SERVER STATE)
                var failed = inst.Rows("failed_logins");
                if (failed != null)
                {
                    var since = DateTime.Now.AddHours(-24);
                    // Rows without a parseable LogDate are dropped; the window uses local time.
                    var last24 = failed.Where(x => x.Date("LogDate") is { } d && d > since).ToList();
                    int lastHour = last24.Count(x => x.Date("LogDate") is { } d && d > DateTime.Now.AddHours(-1));
                    // Counts lines containing the sa name in single quotes, falling back to "sa"
                    // when no sa row was found.
                    int saFailed = last24.Count(x => (x.Str("Text") ?? "").Contains("'" + (sa?.Str("name") ?? "sa") + "'"));
                    // Extracts the quoted user name after "user" in each log text, groups
                    // identical names and keeps the five most frequent as "name (count)".
                    var topUsers = last24.Select(x => Regex.Match(x.Str("Text") ?? "", @"user '([^']*)'").Groups[1].Value)
                                         .Where(u => u.Length > 0).GroupBy(u => u).OrderByDescending(g => g.Count()).Take(5)
                                         .Select(g => $"{g.Key} ({g.Count()})");
                    // Red above 100 failures in the last hour or above 20 against sa; green below
                    // 10 in the last hour with at most 100 in 24 h; otherwise yellow. Example: 5
                    // in the last hour and 150 in 24 h gives yellow.
                    r.Add("LOG-18", "Failed logins (last 24 h)",
                          lastHour > 100 || saFailed > 20 ? Light.Red : lastHour < 10 && last24.Count <= 100 ? Light.Green : Light.Yellow,
                          inst.Name,
                          $"{last24.Count} in 24 h, {lastHour} in the last hour", "< 10 per hour",
                          last24.Count > 0 ? "Top: " + Fmt.Join(topUsers) : null, "2.4", scope: "ABC", missing: last24.Count < 100);
                }
            }
        }
        return r.List;
    }

    /// <summary>
    /// Applies the filter and key to both instances' rows of one query, builds case-insensitive
    /// sets, and reports entries missing on the other instance or extra there. Any difference is
    /// yellow; up to 8 of each kind are listed.
    /// </summary>
    private static void CompareSet(Results r, string id, string title, InstanceFacts reference, InstanceFacts other, string query, Func<Row, string> key, Func<Row, bool> filter)
    {
        var a = reference.Rows(query);
        var b = other.Rows(query);
        // When both sides are unreadable, the reference's reason is shown.
        if (a == null || b == null) { r.Grey(id, title, other.Name, (a == null ? reference : other).Why(query), "2.1", "BC"); return; }
        var setA = a.Where(filter).Select(key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var setB = b.Where(filter).Select(key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = setA.Except(setB).OrderBy(x => x).ToList();
        var extra = setB.Except(setA).OrderBy(x => x).ToList();
        r.Add(id, title, missing.Count + extra.Count == 0 ? Light.Green : Light.Yellow, other.Name,
            missing.Count + extra.Count == 0 ? $"{setA.Count} entr{(setA.Count == 1 ? "y" : "ies")}, identical"
                                             : Fmt.Join(missing.Take(8).Select(x => "missing: " + x).Concat(extra.Take(8).Select(x => "extra: " + x))),
            "identical to " + reference.Name, null, "2.1", scope: "BC");
    }
}
