/*
 * Evaluates Active Directory health for a SQL Server cluster from facts that were already
 * collected, and turns each finding into a check result. It reads the LDAP collector output
 * (`f.Ad`), the cluster's Network Name resources, the Windows and SQL service rows, the endpoint
 * permissions, the connection counts on the primary replica, and the per-node time facts. The
 * `ldapOk` and `detached` flags are computed once and gate several later sections. The `engines`
 * list built for the service-account check is reused to work out SPN owners, so that section must
 * run before the SPN section. Where data is absent, most checks emit a grey result instead of a
 * verdict, and all results are collected in one `Results` accumulator.
 */
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core.Checks;

/// <summary>
/// Active Directory checks: cluster name object (2.1), listener computer objects (2.2),
/// SQL service accounts (2.3), SPNs and Kerberos (2.4), time sources and DNS records (2.5).
/// </summary>
public static class AdChecks
{
    public static List<CheckResult> Run(Facts f)
    {
        // Every section below, and `SpnCheck`, appends to this single accumulator, and its list is
        // returned at the end.
        var r = new Results("ad");
        var t = f.Topo;
        var ad = f.Ad;

        // The LDAP reads (CNO/VCO/SPNs).
        bool ldapOk = ad?.B("ok") == true;
        // When the collector produced nothing, this fallback text becomes the reason shown in
        // every LDAP-dependent grey result.
        string ldapError = ad?.Get("errors")?.S("connect") ?? "AD collector did not run";
        // The CNO resource is the Network Name resource whose private Name property equals the
        // cluster name, compared case-insensitively.
        var resources = Cim.Resources(f.Cluster, "Network Name");
        var cnoResource = resources.FirstOrDefault(x =>
            Cim.Private(x)?.S("Name") is { } n && n.Equals(t.ClusterName, StringComparison.OrdinalIgnoreCase));
        // A cluster counts as detached only when its CNO resource exists but has an empty
        // ObjectGUID. If no resource matched, `detached` stays false and the LDAP checks decide.
        bool detached = cnoResource != null
            && string.IsNullOrEmpty(Cim.Private(cnoResource)?.S("ObjectGUID"));

        // --- AD-01/02/03 CNO ------------------------------------------------------------ 2.1 --
        if (t.ClusterName == null)
            r.Grey("AD-01", "Cluster name object (CNO)", "cluster", "no cluster found", "2.1", "ABC");
        else if (detached)
            r.Add("AD-01", "Cluster name object (CNO)", Light.Yellow, t.ClusterName,
                "AD-detached cluster (DNS administrative access point)",
                "AD-attached cluster with CNO",
                "Supported for availability groups, but the listener has no AD object: no Kerberos "
                + "authentication via the listener (NTLM only), no AD-based access point. Fine for "
                + "test / workgroup scenarios – document it for production.", "2.1", null, "ABC", true);
        else if (!ldapOk)
            r.Grey("AD-01", "Cluster name object (CNO)", t.ClusterName, "LDAP not readable: "
                + ldapError, "2.1", "ABC");
        else if (ad!.Get("cno") is not { } cno)
            r.Grey("AD-01", "Cluster name object (CNO)", t.ClusterName,
                ad.Get("errors")?.S("cno") ?? "not collected", "2.1", "ABC");
        else if (cno.B("exists") != true)
            r.Add("AD-01", "Cluster name object (CNO)", Light.Red, t.ClusterName, "missing",
                "exists, enabled", "Without the CNO the cluster cannot authenticate, create "
                + "listeners or update DNS.", "2.1", "Restore the object from the AD recycle bin, "
                + "then Repair-ClusterNameAccount", "ABC");
        else
        {
            // The distinguished name serves as the AD-01 detail and is also interpolated into the
            // AD-02 remediation command.
            string? dn = cno.S("dn");
            var enabled = cno.B("enabled") == true;
            r.Add("AD-01", "Cluster name object (CNO)", enabled ? Light.Green : Light.Red, t.ClusterName,
                enabled ? "exists, enabled" : "disabled", "exists, enabled", dn, "2.1");
            // AD-02 is emitted only when the collector reported the flag; a missing ACL section
            // skips it without a grey result.
            if (cno.Get("acl")?.B("protectedFromDeletion") is { } prot)
                r.Add("AD-02", "CNO protected from accidental deletion",
                    prot ? Light.Green : Light.Yellow, t.ClusterName, prot ? "yes" : "no", "yes",
                    null, "2.1",
                    prot ? null : $"Set-ADObject '{dn}' -ProtectedFromAccidentalDeletion $true");
            // AD-03 is skipped when pwdLastSet is absent or does not parse as a date.
            if (Fmt.Date(cno.S("pwdLastSet")) is { } pwd)
            {
                // An age below 30 days is green, 30 to 90 days is yellow, and above 90 is red. For
                // example, 45 days is yellow, exactly 90 is still yellow, and 95 is red with the
                // repair hint.
                double age = (DateTime.UtcNow - pwd).TotalDays;
                r.Add("AD-03", "CNO password age", age < 30 ? Light.Green : age <= 90 ? Light.Yellow : Light.Red,
                    t.ClusterName, $"{age:0} days", "< 30 days (renewed by the cluster)",
                    age > 90 ? "The cluster could not renew the CNO password – Repair-ClusterNameAccount."
                        : null, "2.1");
            }
            // Whether the CNO may create computer objects in its OU – otherwise new listeners must
            // be pre-staged, or their creation fails with access denied.
            if (cno.Get("ouAcl")?.B("cnoCreateComputer") is { } createComputer)
            {
                // This list drives the severity when the CNO lacks the create right.
                var vcos = JsonX.A(ad, "vcos").ToList();
                // Pre-staged means at least one VCO entry exists and every entry reports
                // exists=true. An empty list therefore counts as not pre-staged, which makes a
                // missing create right red.
                bool prestaged = vcos.Count > 0
                    && vcos.All(v => v.B("exists") == true);
                // Because the ternary binds loosest, the machine account quota is appended only in
                // the "no" branch. When the CNO may create objects, the detail is null.
                r.Add("AD-04", "CNO may create computer objects in its OU",
                    createComputer ? Light.Green : prestaged ? Light.Yellow : Light.Red,
                    cno.S("ou") ?? t.ClusterName, createComputer ? "yes" : "no",
                    "Create Computer objects for the CNO (or pre-staged VCOs)",
                    createComputer ? null
                        : (prestaged
                              ? "Existing listeners are pre-staged; new listeners need pre-staging too. "
                              : "Listener creation will fail. ")
                          + $"ms-DS-MachineAccountQuota = {ad.D("machineAccountQuota")}.", "2.1");
            }
        }

        // --- AD-05/06/07 VCOs ------------------------------------------------------------ 2.2 --
        foreach (var l in t.Ags.SelectMany(a => a.Listeners))
        {
            // The guards run in this order: LDAP failure, then a detached cluster, then a missing
            // or failed VCO entry. Each one emits a grey AD-05 and skips the ACL checks for that
            // listener.
            if (!ldapOk)
            {
                r.Grey("AD-05", "Listener computer object (VCO)", l.DnsName, "LDAP not readable: "
                    + ldapError, "2.2", "BC");
                continue;
            }
            if (detached)
            {
                r.Grey("AD-05", "Listener computer object (VCO)", l.DnsName,
                    "AD-detached cluster – listeners have no computer object", "2.2", "BC");
                continue;
            }
            // The VCO entry is matched to the listener by DNS name, case-insensitively; `vcos` is
            // re-enumerated for every listener.
            var vco = JsonX.A(ad, "vcos").FirstOrDefault(x =>
                string.Equals(x.S("name"), l.DnsName, StringComparison.OrdinalIgnoreCase));
            // An entry that carries an error string is reported with that error, just as an absent
            // entry is reported as not collected.
            if (vco is null || vco.S("error") != null)
            {
                r.Grey("AD-05", "Listener computer object (VCO)", l.DnsName,
                    (vco?.S("error")) ?? "not collected", "2.2", "BC");
                continue;
            }
            if (vco.B("exists") != true)
            {
                r.Add("AD-05", "Listener computer object (VCO)", Light.Red, l.DnsName, "missing",
                    "exists, enabled", "The listener network name will fail at its next restart.",
                    "2.2", null, "BC");
                continue;
            }
            string? dn = vco.S("dn");
            bool vEnabled = vco.B("enabled") == true;
            r.Add("AD-05", "Listener computer object (VCO)", vEnabled ? Light.Green : Light.Red, l.DnsName,
                vEnabled ? "exists, enabled" : "disabled", "exists, enabled", dn, "2.2", null, "BC");
            // AD-06 and AD-07 need the ACL section. If only aclError is present, just AD-06 is
            // greyed, and AD-07 produces no result.
            if (vco.Get("acl") is { } acl)
            {
                // A missing cnoFullControl flag counts as "no" here, and the same holds for
                // protectedFromDeletion below. AD-02 behaves differently: it is skipped when its
                // flag is missing.
                var fc = acl.B("cnoFullControl") == true;
                r.Add("AD-06", "CNO has Full Control on the VCO",
                    fc ? Light.Green : Light.Red, l.DnsName, fc ? "yes" : "no", "yes",
                    fc ? null
                        : "The cluster cannot reset the VCO password or update its attributes.",
                    "2.2", null, "BC");
                var prot = acl.B("protectedFromDeletion") == true;
                r.Add("AD-07", "VCO protected from accidental deletion",
                    prot ? Light.Green : Light.Yellow, l.DnsName, prot ? "yes" : "no", "yes",
                    null, "2.2",
                    prot ? null : $"Set-ADObject '{dn}' -ProtectedFromAccidentalDeletion $true", "BC");
            }
            else if (vco.S("aclError") is { } aclError)
                r.Grey("AD-06", "CNO has Full Control on the VCO", l.DnsName, aclError, "2.2", "BC");
        }

        // --- AD-08/09/10 service accounts ------------------------------------------------ 2.3 --
        // Every SQL Server engine of the cluster, whether SQL facts were collected for it or only
        // its logon account was found on the node.
        var engines = f.All("services")
            .Select(x => (x.Item1, svc: x.Item2.FirstOrDefault(s =>
                (s.Str("servicename") ?? "").StartsWith("SQL Server (", StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.svc != null)
            .ToList();
        // The default instance runs as MSSQLSERVER, named instances as MSSQL$<name>.
        foreach (var i in t.Instances.Where(i => engines.All(e => e.Item1.Name != i.Name)))
        {
            // The service name is derived from the instance name; for example, an empty
            // InstanceName gives `MSSQLSERVER`, and "PROD" gives `MSSQL$PROD`.
            string svcName = i.InstanceName.Length == 0 ? "MSSQLSERVER" : "MSSQL$" + i.InstanceName;
            // The Windows service on the instance's host is matched by exact, case-sensitive name,
            // and its logon account is read from startName.
            var logonAccount = JsonX.A(f.Node(i.Host), "services")
                .FirstOrDefault(s => s.S("name") == svcName)?.S("startName");
            // A synthetic row is shaped like a SQL services row, so the code below treats it the
            // same way. If no SQL facts exist for the instance, a bare `InstanceFacts` carrying
            // only the name stands in for them.
            if (logonAccount != null)
                engines.Add((f.Sql.GetValueOrDefault(i.Name) ?? new InstanceFacts { Name = i.Name },
                    new Row { ["servicename"] = "SQL Server (" + svcName + ")",
                              ["service_account"] = logonAccount }));
        }
        // AD-08 is emitted only when at least one engine was found, either from SQL facts or from
        // the node's services.
        if (engines.Count > 0)
        {
            // A missing account becomes "", which counts as a value of its own in the distinct
            // count.
            var accounts = engines.Select(e => e.svc.Str("service_account") ?? "").ToList();
            var localAccounts = engines.Where(e => !Collector.IsDomainAccount(e.svc.Str("service_account") ?? ""))
                                       .ToList();
            // Accounts are counted case-insensitively, so DOM\sql and dom\SQL count as one account
            // and give green.
            int distinct = accounts.Distinct(StringComparer.OrdinalIgnoreCase).Count();
            Light state;
            string? detail = null;
            // With several engines and any local or virtual account, the result is yellow when
            // some endpoint permission grantee ends in "$", meaning a computer-account login
            // exists; otherwise it is red.
            if (localAccounts.Count > 0 && engines.Count > 1)
            {
                bool compAccounts = f.All("endpoint_perms")
                    .SelectMany(x => x.Item2).Any(p => (p.Str("grantee") ?? "").EndsWith("$"));
                state = compAccounts ? Light.Yellow : Light.Red;
                detail = "Virtual / local accounts authenticate as the computer account: "
                    + Fmt.Join(localAccounts.Select(l => $"{l.Item1.Name}: {l.Item2.Str("service_account")}"))
                    + (compAccounts
                        ? " – endpoint logins for computer accounts exist." : " – no endpoint logins for DOMAIN\\NODE$ found.");
            }
            else if (localAccounts.Count > 0)
            {
                // A lone engine on a local account is only yellow, because no replica needs to
                // authenticate to it yet.
                state = Light.Yellow;
                detail = "Single instance with a virtual / local account – use a domain account or "
                    + "gMSA before adding replicas.";
            }
            else
                state = distinct == 1 ? Light.Green : Light.Yellow;
            // A different account per replica does not block availability, but the endpoint rights
            // and the SPN become harder to maintain: note it, severity stays given by the
            // compatibility problems above.
            if (state != Light.Red && localAccounts.Count == 0 && distinct > 1)
                detail = "Different domain accounts per replica – endpoint logins needed, listener "
                    + "SPN can only be on one account.";
            // The check is attributed to the first availability group's name, or to the entry
            // server when no availability group exists.
            r.Add("AD-08", "SQL Server service account", state,
                t.Ags.FirstOrDefault()?.Name ?? t.EntryServerName,
                Fmt.Join(engines.Select(e => $"{e.Item1.Name}: {e.Item2.Str("service_account")}")),
                "same domain account or gMSA on all replicas", detail, "2.3");
        }

        // When LDAP is not readable, no AD-09 or AD-10 results are produced at all, not even grey
        // ones.
        foreach (var a in ldapOk ? JsonX.A(ad, "accounts") : Enumerable.Empty<JsonNode>())
        {
            var acctName = a.S("account") ?? "";
            if (a.S("error") is { } aErr)
            {
                r.Grey("AD-09", "Service account state", acctName, aErr, "2.3", "ABC");
                continue;
            }
            if (a.B("exists") != true)
            {
                r.Add("AD-09", "Service account state", Light.Red, acctName,
                    "not found in AD", "exists, enabled", null, "2.3");
                continue;
            }
            var issues = new List<string>();
            var state = Light.Green;
            // A disabled or locked-out account forces red, and each condition adds its own issue
            // text.
            if (a.B("enabled") != true) { state = Light.Red; issues.Add("disabled"); }
            if (a.B("lockedOut") == true) { state = Light.Red; issues.Add("locked out"); }
            bool gmsa = a.B("gmsa") == true;
            // Expiry is evaluated only for non-gMSA accounts that lack the never-expires flag and
            // have a parseable expiry date.
            if (!gmsa && a.B("passwordNeverExpires") != true
                      && Fmt.Date(a.S("passwordExpires")) is { } exp)
            {
                // Fewer than 7 days left, including an already expired password whose value is
                // negative, is red. Fewer than 30 days raises the state to at least yellow, so a
                // red set earlier is kept. For example, 5 days left gives red, and 20 days gives
                // yellow.
                double daysLeft = (exp - DateTime.UtcNow).TotalDays;
                if (daysLeft < 7) { state = Light.Red; issues.Add($"password expires in {daysLeft:0} days"); }
                else if (daysLeft < 30) { state = Lights.Worst(state, Light.Yellow); issues.Add($"password expires in {daysLeft:0} days"); }
            }
            // With no issues, the value shows which healthy case applies: password never expires,
            // gMSA, or plain enabled.
            r.Add("AD-09", "Service account state", state, acctName,
                issues.Count > 0 ? Fmt.Join(issues)
                    : (!gmsa && a.B("passwordNeverExpires") == true
                        ? "enabled, password never expires" : gmsa ? "gMSA, enabled" : "enabled"),
                "enabled, not locked, password not expiring", null, "2.3");
            if (gmsa)
            {
                // A gMSA password is only retrievable by principals it was granted to; a node not
                // listed directly may still get it via group membership.
                var allowed = JsonX.A(a, "allowedToRetrievePassword").Select(x => x.ToString().TrimEnd('$')).ToList();
                // Node names are compared with the allowed principals after a trailing "$" is
                // removed from the principals. A node that is not listed only yields yellow,
                // because it may still be covered through a group.
                var missing = t.Nodes.Select(n => n.Name)
                    .Where(n => !allowed.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
                r.Add("AD-10", "gMSA password retrievable by all nodes",
                    missing.Count == 0 ? Light.Green : Light.Yellow, acctName,
                    Fmt.Join(allowed), "all replica nodes (or a group with them)",
                    missing.Count > 0
                        ? $"Not listed directly: {Fmt.Join(missing)} – verify the group membership." : null,
                    "2.3");
            }
        }

        // --- AD-11/12/13 SPNs ------------------------------------------------------------ 2.4 --
        if (ldapOk && ad!.Get("sqlSpns") != null)
        {
            // DC-registered MSSQLSvc entries, flattened to (SPN, account).
            var spns = JsonX.A(ad, "sqlSpns")
                .SelectMany(x => JsonX.A(x, "spns").Select(s => (spn: s.ToString(), account: x.S("account") ?? "")))
                .ToList();
            // Account a SQL instance should be registered on: sAMAccountName of the domain account
            // the service logs on as, else the node's computer account (Managed Service Account).
            var serviceAccounts = engines.ToDictionary(
                e => e.Item1.Name,
                e => { string a = e.Item2.Str("service_account") ?? "";
                       return Collector.IsDomainAccount(a)
                           ? a.Split('\\').Last().Split('@')[0]
                           : (t.Instance(e.Item1.Name)?.Host ?? e.Item1.Name.Split('\\')[0]) + "$"; },
                StringComparer.OrdinalIgnoreCase);
            foreach (var inst in t.Instances)
            {
                // The FQDN is lowercased, so the expected SPNs use a uniform case; the matching in
                // `SpnCheck` ignores case anyway.
                string fqdn = t.Fqdn(inst.Host).ToLowerInvariant();
                var expected = new List<string>();
                // A default instance expects a port SPN, using 1433 when no port is known, plus a
                // port-less SPN. For example, port 0 gives MSSQLSvc/host.dom:1433 and
                // MSSQLSvc/host.dom.
                if (inst.InstanceName.Length == 0)
                {
                    // Default instances may also be registered without a port.
                    expected.Add($"MSSQLSvc/{fqdn}:{(inst.Endpoint.Port > 0 ? inst.Endpoint.Port : 1433)}");
                    expected.Add($"MSSQLSvc/{fqdn}");
                }
                else
                {
                    // A named instance expects a port SPN only when its port is known, and always
                    // expects the instance-name form.
                    if (inst.Endpoint.Port > 0)
                        expected.Add($"MSSQLSvc/{fqdn}:{inst.Endpoint.Port}");
                    expected.Add($"MSSQLSvc/{fqdn}:{inst.InstanceName}");
                }
                // When no service account is known for the instance, `SpnCheck` skips the
                // wrong-account test and only reports missing SPNs.
                SpnCheck(r, "AD-11", "Instance SPNs registered", inst.Name, expected, spns,
                    serviceAccounts.GetValueOrDefault(inst.Name), "ABC");
            }
            foreach (var l in t.Ags.SelectMany(a => a.Listeners))
            {
                string dns = t.Fqdn(l.DnsName).ToLowerInvariant();
                // Each listener expects both its port SPN and the port-less form.
                var expected = new List<string> { $"MSSQLSvc/{dns}:{l.Port}", $"MSSQLSvc/{dns}" };
                // Listener SPNs belong to the service account of the primary replica.
                string? ownerNode = t.Ags.First(a => a.Name == l.Ag).Primary;
                // The lookup keys on the primary's value in a dictionary of instance names. The
                // owner is therefore known only when Primary equals an engine's instance name;
                // otherwise only missing SPNs are reported.
                SpnCheck(r, "AD-12", "Listener SPNs registered", l.DnsName, expected, spns,
                    ownerNode != null && serviceAccounts.TryGetValue(ownerNode, out var oa) ? oa : null,
                    "BC");
            }
            // The same fully qualified name registered on two different accounts is the classic
            // "Cannot generate SSPI context" bug.
            var duplicates = spns.GroupBy(s => s.spn.ToLowerInvariant())
                                  .Where(g => g.Select(x => x.account)
                                               .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                                  .ToList();
            // A duplicate is an SPN, lowercased, that is held by more than one distinct account;
            // the same SPN listed twice on one account is not a duplicate. For example, one SPN on
            // both svcA and svcB gives red.
            r.Add("AD-13", "No duplicate SQL SPNs",
                duplicates.Count == 0 ? Light.Green : Light.Red, t.NetbiosDomain ?? "domain",
                duplicates.Count > 0
                    ? Fmt.Join(duplicates.Select(d => d.Key + " on " + Fmt.Join(d.Select(x => x.account))))
                    : $"{spns.Count} MSSQLSvc SPN(s), no duplicates",
                "none", duplicates.Count > 0 ? "Duplicates break Kerberos for that name completely." : null,
                "2.4", duplicates.Count > 0 ? "setspn -D <spn> <wrong account>" : null);
        }
        else
            r.Grey("AD-11", "Instance SPNs registered", t.EntryServerName,
                !ldapOk ? "LDAP not readable: " + ldapError
                        : ad?.Get("errors")?.S("spns") ?? "not collected", "2.4", "ABC");

        // --- AD-14 Kerberos vs NTLM through the listener --------------------------------- 2.4 --
        foreach (var ag in t.Ags)
        {
            // AD-14 uses only the primary replica's connection rows. Availability groups without
            // such rows or without listeners are skipped silently.
            var primary = f.Primary(ag.Name);
            var conns = primary?.Rows("connections");
            if (conns == null || ag.Listeners.Count == 0) continue;
            // A connection counts as coming through the listener when its local address is one of
            // the listener's IPs.
            var ips = ag.Listeners.SelectMany(l => l.Ips).ToHashSet();
            var viaListener = conns.Where(c => ips.Contains(c.Str("local_net_address") ?? "")).ToList();
            if (viaListener.Count == 0)
            {
                r.Add("AD-14", "Kerberos for connections via the listener", Light.Grey, ag.Name,
                    "no connections via the listener right now", "KERBEROS", null, "2.4", null, "BC");
                continue;
            }
            // Any NTLM connection gives yellow; for example, 3 NTLM out of 10 total connections is
            // reported as "3 of 10".
            double ntlm = viaListener.Where(c => c.Str("auth_scheme") == "NTLM")
                                      .Sum(c => c.Num("connections") ?? 0);
            double total = viaListener.Sum(c => c.Num("connections") ?? 0);
            r.Add("AD-14", "Kerberos for connections via the listener", ntlm == 0 ? Light.Green : Light.Yellow,
                ag.Name, Fmt.Join(viaListener.GroupBy(c => c.Str("auth_scheme"))
                    .Select(g => $"{g.Key}: {g.Sum(c => c.Num("connections") ?? 0)}")), "KERBEROS",
                ntlm > 0 ? $"{ntlm} of {total} connection(s) use NTLM – listener SPN missing or clients "
                           + "connect by IP." : null, "2.4", null, "BC");
        }

        // --- AD-15/16 time offset and hierarchy level ------------------------------------ 2.5 --
        var dcTime = ParseGeneralizedTime(ad?.S("currentTime"));
        // The baseline is the DC clock minus the collector's sampling time, so it is the DC's
        // offset from the monitor host, in seconds.
        var adSampled = Fmt.Date(ad?.S("sampledAt"));
        // Without both timestamps the baseline stays null, and node offsets are then measured
        // against the monitor host.
        double? baseline = dcTime.HasValue && adSampled.HasValue
            ? (dcTime.Value - adSampled.Value).TotalSeconds : null;
        foreach (var (node, n) in f.Nodes)
        {
            var tm = n.Get("time");
            // A node without time facts gets a grey AD-15 with its collection error, and AD-16 is
            // skipped for that node.
            if (tm == null) { r.Grey("AD-15", "Time offset to the domain controller", node, f.NodeError(node, "time") ?? "not collected", "2.5", "ABC"); continue; }
            // When either the node UTC value or its sampling time does not parse, no AD-15 result
            // is produced for that node.
            if (System.DateTime.TryParse(tm.S("utc"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var nodeUtc) && Fmt.Date(tm.S("sampledAt")) is { } tmSampled)
            {
                // This is the node's raw offset from the monitor host.
                double raw = (nodeUtc - tmSampled).TotalSeconds;
                // Subtracting the baseline turns the offset into one relative to the DC. For
                // example, if the DC is 2 s ahead of the monitor and the node is 5 s ahead, the
                // offset is 3 s, which is yellow, because green requires less than 3.
                double? offset = baseline.HasValue ? raw - baseline.Value : null;
                // When the baseline is missing, the raw offset is graded instead, and the title
                // switches to name the monitor host.
                double abs = Math.Abs(offset ?? raw);
                r.Add("AD-15", offset != null ? "Time offset to the domain controller"
                         : "Time offset to the monitor host", abs < 3 ? Light.Green : abs <= 60 ? Light.Yellow : Light.Red,
                    node, $"{offset ?? raw:+0;-0;0} s", "< 1 s (Kerberos fails > 5 min)",
                    "Measured via CIM with ±2 s precision.", "2.5");
            }
            if (tm.S("w32timeType") is { } wt)
            {
                // NT5DS is green unless the hypervisor time provider is enabled, in which case it
                // is yellow. NoSync is red, and any other type is yellow.
                bool rightType = wt.Equals("NT5DS", StringComparison.OrdinalIgnoreCase);
                var state = rightType ? (tm.D("vmicProviderEnabled") == 1 ? Light.Yellow : Light.Green)
                    : wt.Equals("NoSync", StringComparison.OrdinalIgnoreCase) ? Light.Red : Light.Yellow;
                // For the NTP type, the configured NTP server is appended to the displayed value.
                r.Add("AD-16", "Time source of the node", state, node,
                    wt + (wt.Equals("NTP", StringComparison.OrdinalIgnoreCase) ? " " + tm.S("ntpServer") : "")
                    + (tm.D("vmicProviderEnabled") == 1 ? ", hypervisor time provider enabled" : ""),
                    "NT5DS (domain hierarchy)",
                    tm.D("vmicProviderEnabled") == 1
                        ? "The VM integration time provider may override the domain time." : null, "2.5");
            }
        }

        // --- AD-17 DNS record ownership -------------------------------------------------- 2.5 --
        foreach (var record in ldapOk ? JsonX.A(ad, "dnsRecords") : Enumerable.Empty<JsonNode>())
        {
            // A record that was not found gets a grey result, because ownership cannot be judged.
            // A found record is green only when cnoWrite is true.
            if (record.B("exists") != true)
                r.Grey("AD-17", "Cluster may update the listener DNS record", record.S("name") ?? "",
                    "record object not found in DomainDnsZones (zone not AD-integrated, other "
                    + "partition or static record)", "2.5", "BC");
            else
                r.Add("AD-17", "Cluster may update the listener DNS record", record.B("cnoWrite") == true
                        ? Light.Green : Light.Red, record.S("name") ?? "", $"owner {record.S("owner")}",
                    "CNO has write access", record.B("cnoWrite") == true ? null
                        : "The record was probably created manually – the cluster cannot update it "
                        + "on failover.", "2.5", null, "BC");
        }

        // The results are returned in the order the sections appended them.
        return r.List;
    }

    /// <summary>
    /// Compares the expected SPNs for one target with the registered ones and adds a single result:
    /// red for any SPN on a wrong account, else yellow for any missing SPN, else green.
    /// </summary>
    private static void SpnCheck(Results r, string id, string title, string? target, List<string> expected,
        List<(string spn, string account)> spns, string? serviceAccount, string phases)
    {
        // Per expected SPN: the accounts it is registered on (case-insensitive).
        var found = expected.Select(e => (spn: e, accounts: spns.Where(s => s.spn.Equals(e, StringComparison.OrdinalIgnoreCase))
                                                                 .Select(s => s.account).ToList())).ToList();
        // An expected SPN is missing when no account holds it under any casing.
        var missing = found.Where(x => x.accounts.Count == 0).Select(x => x.spn).ToList();
        // An SPN counts as on the wrong account only when none of its holders matches the service
        // account, comparing with any trailing "$" removed on both sides, so NODE1 matches NODE1$.
        // An SPN that is also held by the right account is not flagged here; AD-13 reports such
        // cases as duplicates.
        var wrongAccount = serviceAccount is null ? new List<string>() : found
            .Where(x => x.accounts.Count > 0 && !x.accounts.Any(o => o.TrimEnd('$')
                .Equals(serviceAccount.TrimEnd('$'), StringComparison.OrdinalIgnoreCase)))
            .Select(x => x.spn + " on " + Fmt.Join(x.accounts)).ToList();
        // A wrong account outranks a missing SPN.
        var state = wrongAccount.Count > 0 ? Light.Red : missing.Count > 0 ? Light.Yellow : Light.Green;
        // The setspn remediation lines are generated only for missing SPNs, and only when the
        // owning account is known.
        r.Add(id, title, state, target,
            missing.Count == 0 && wrongAccount.Count == 0 ? "all registered"
                : Fmt.Join(missing.Select(m => "missing " + m)
                    .Concat(wrongAccount.Select(w => "wrong account: " + w))),
            Fmt.Join(expected) + (serviceAccount != null ? " on " + serviceAccount : ""),
            wrongAccount.Count > 0
                ? "An SPN on the wrong account breaks Kerberos (\"Cannot generate SSPI context\")."
                : missing.Count > 0 ? "Clients fall back to NTLM." : null, "2.4",
            missing.Count > 0 && serviceAccount != null
                ? string.Join("\n", missing.Select(m => $"setspn -S {m} {serviceAccount}")) : null,
            phases, false);
    }

    /// <summary>
    /// Parses a compact UTC timestamp: the fraction after the first "." and a trailing "Z" are
    /// removed, and exactly 14 digits in yyyyMMddHHmmss are expected. For example, an input of 14
    /// digits followed by ".0Z" is cut to those digits. Null or anything that does not fit yields
    /// null.
    /// </summary>
    internal static DateTime? ParseGeneralizedTime(string? s) =>
        s != null && DateTime.TryParseExact(s.Split('.')[0].TrimEnd('Z'), "yyyyMMddHHmmss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal
                | System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt) ? dt : null;
}
