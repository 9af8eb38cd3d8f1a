/*
 * Evaluates each instance's database-mirroring endpoint from collected facts and turns the
 * findings into traffic-light results, MIR-01 to MIR-13. The first loop records a Grey or Red
 * result when endpoint data is absent, and otherwise keeps the instance and its first endpoint row
 * in eps. The later checks for authentication, CONNECT grants, certificate expiry and encryption
 * compare across the replicas in eps. The remaining checks read replica settings, TCP probes,
 * replica connection states and legacy mirroring rows. All results collect in one Results object,
 * and its list is returned.
 */
using SqlClusterMonitor.Core;

namespace SqlClusterMonitor.Core.Checks;

/// <summary>Chapter 2 – database mirroring / availability-group endpoint.</summary>
public static class MirroringChecks
{
    public static List<CheckResult> Run(Facts f)
    {
        var r = new Results("mirroring");
        Topology t = f.Topo;
        // Holds only instances that reported at least one endpoint, so the cross-replica sections
        // after the loop never see instances with missing or empty endpoint data.
        var eps = new List<(InstanceFacts i, Row e)>();

        foreach (InstanceFacts i in f.Sql.Values)
        {
            List<Row>? endpoints = i.Rows("endpoints");
            // A null row set means the endpoint facts were not collected, so the result is Grey
            // with the reason from Why. An empty list means no endpoint exists, which is Red.
            if (endpoints is null) { r.Grey("MIR-01", "Database mirroring endpoint", i.Name,
                i.Why("endpoints"), "2.1", "ABC"); continue; }
            if (endpoints.Count == 0)
            { r.Add("MIR-01", "Database mirroring endpoint", Light.Red, i.Name, "none",
                "one endpoint, STARTED", "The instance cannot send or receive the AG log stream.",
                "2.1", "CREATE ENDPOINT [Hadr_endpoint] STATE = STARTED AS TCP (LISTENER_PORT = 5022) FOR DATABASE_MIRRORING (ROLE = ALL, AUTHENTICATION = WINDOWS NEGOTIATE, ENCRYPTION = REQUIRED ALGORITHM AES);", "ABC");
              continue; }

            // Only the first endpoint row is assessed; any further rows for the same instance are
            // ignored.
            Row e = endpoints[0];
            eps.Add((i, e));
            // A missing state becomes an empty string, which is not STARTED and so gives Red plus
            // an ALTER ENDPOINT fix.
            string state = e.Str("state_desc") ?? "";
            r.Add("MIR-01", "Database mirroring endpoint", state == "STARTED" ? Light.Green : Light.Red,
                i.Name, $"{e.Str("name")}: {state}, port {e.Num("port")}", "STARTED",
                null, "2.1", state == "STARTED" ? null : $"ALTER ENDPOINT [{e.Str("name")}] STATE = STARTED;", "ABC");

            string role = e.Str("role_desc") ?? "";
            // ALL or PARTNER is Green; any other role, including a missing one, is Red.
            r.Add("MIR-02", "Endpoint role", role is "ALL" or "PARTNER" ? Light.Green : Light.Red, i.Name, role, "ALL",
                null, "2.1", null, "ABC");

            // endpoint URL port must match the endpoint port
            foreach (Row replica in f.All("replicas").SelectMany(x => x.Rows).Where(x =>
                         string.Equals(x.Str("replica_server_name"), i.Name, StringComparison.OrdinalIgnoreCase))
                         .GroupBy(x => x.Str("endpoint_url")).Select(g => g.First()))
            {
                // The replica rows come from every instance, are filtered to this server name
                // case-insensitively, and are deduplicated by endpoint URL. This keeps a URL
                // reported by several instances from producing duplicate results.
                string? u = replica.Str("endpoint_url");
                // A missing endpoint port is compared as -1. For example, a URL ending in port
                // 5023 against an endpoint port of 5022 gives Red.
                int port = Fmt.Port(u);

                r.Add("MIR-03", "Endpoint URL port matches the endpoint",
                    port == (int)(e.Num("port") ?? -1) ? Light.Green : Light.Red,
                    $"{i.Name} ({replica.Str("ag_name")})", u!, $"port {e.Num("port")}",
                    port != (int)(e.Num("port") ?? -1) ? "Partners connect to a closed port." : null,
                    "2.1", null, "BC");
            }

            // the listener should accept connections on all addresses
            string? ip = e.Str("ip_address");
            if (!string.IsNullOrEmpty(ip) && ip != "0.0.0.0")
                r.Add("MIR-04", "Endpoint listens on all addresses", Light.Yellow, i.Name,
                    "bound to " + ip, "all addresses",
                    "A bound endpoint only accepts connections on this IP – it must be the address in the endpoint URL.",
                    "2.1", null, "ABC", bp: true);

            string owner = e.Str("owner_name") ?? "";
            string ownerType = e.Str("owner_type") ?? "";
            // Only an explicit true counts as disabled; a null value is treated as enabled.
            bool disabled = e.Bool("owner_disabled") == true;
            string? svc = i.Rows("services")?.FirstOrDefault(s => (s.Str("servicename") ?? "")
                .StartsWith("SQL Server (", StringComparison.OrdinalIgnoreCase))?.Str("service_account");

            // A disabled owner is Red unless it is sa. sa or any SQL login is Green, and every
            // other owner is Yellow.
            Light ownerLight = disabled && owner != "sa" ? Light.Red
                : owner == "sa" || ownerType == "SQL_LOGIN" ? Light.Green
                : string.Equals(owner, svc, StringComparison.OrdinalIgnoreCase) ? Light.Yellow
                : Light.Yellow;

            r.Add("MIR-05", "Endpoint owner", ownerLight, i.Name, owner + (disabled ? " (disabled)" : ""), "sa",
                ownerLight == Light.Green ? null : "If the owner login is dropped or disabled the endpoint can fail after a restart.",
                "2.1", ownerLight == Light.Green ? null : $"ALTER AUTHORIZATION ON ENDPOINT::[{e.Str("name")}] TO [sa];", "ABC");
              }

        // uniform authentication
        if (eps.Count > 1)
        {
            // One distinct description means all replicas match. For example, "WINDOWS NTLM"
            // everywhere gives Yellow through ntlmOnly, while "WINDOWS NEGOTIATE" on one replica
            // and "WINDOWS KERBEROS" on another gives Red.
            List<string> auths = eps.Select(x => x.e.Str("connection_auth_desc") ?? "").Distinct().ToList();
            bool ntlmOnly = auths.Any(a => a.Contains("NTLM") && !a.Contains("NEGOTIATE"));
            // The result is filed under the first availability group's name, or under "replicas"
            // when the topology has none.
            r.Add("MIR-06", "Same endpoint authentication on all replicas",
                auths.Count == 1 ? ntlmOnly ? Light.Yellow : Light.Green : Light.Red,
                t.Ags.FirstOrDefault()?.Name ?? "replicas",
                Fmt.Join(eps.Select(x => x.i.Name + ": " + x.e.Str("connection_auth_desc"))),
                "identical (NEGOTIATE / KERBEROS / CERTIFICATE)", null, "2.2", null, "ABC");

            // Maps each endpoint instance to the account its partners are expected to connect as.
            // The key lookup ignores case, which matches the name comparisons below.
            Dictionary<string, string?> svc = eps.ToDictionary(x => x.i.Name, x => ServiceAccount(x.i, t),
                StringComparer.OrdinalIgnoreCase);

            foreach ((InstanceFacts i, Row e) in eps)
            {
                List<Row>? perms = i.Rows("endpoint_perms");
                if (perms is null) { r.Grey("MIR-07", "CONNECT on the endpoint for partner accounts", i.Name, i.Why("endpoint_perms"), "2.2", "ABC"); continue; }
                // Endpoints that use certificate authentication without Windows are skipped,
                // because the check only looks at grants to Windows service accounts.
                if ((e.Str("connection_auth_desc") ?? "").Contains("CERTIFICATE") &&
                    !(e.Str("connection_auth_desc") ?? "").Contains("WINDOWS")) continue;
                string? own = svc[i.Name];
                // Partner accounts are the known service accounts of other instances that differ
                // from this instance's own account. For example, if A and C run as DOM\sqlA and B
                // runs as DOM\sqlB, then A's partner list is only DOM\sqlB.
                List<string> partner = svc.Where(a => !a.Key.Equals(i.Name, StringComparison.OrdinalIgnoreCase) && a.Value != null
                                             && !a.Value!.Equals(own, StringComparison.OrdinalIgnoreCase))
                                           .Select(a => a.Value!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Only CONNECT rows in a GRANT state that are not disabled count as granted.
                List<string> granted = perms.Where(p => p.Str("permission_name") == "CONNECT"
                        && p.Str("state_desc") is "GRANT" or "GRANT_WITH_GRANT_OPTION" && p.Bool("is_disabled") != true)
                    .Select(p => p.Str("grantee") ?? "").ToList();
                // Names are compared ignoring case, so a grant to dom\sqlb covers the partner
                // account DOM\sqlB.
                List<string> missing = partner.Where(n => !granted.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();

                // The suggested script has one line per missing account: it creates the Windows
                // login and grants CONNECT on this endpoint.
                r.Add("MIR-07", "CONNECT on the endpoint for partner accounts",
                    missing.Count == 0 ? Light.Green : Light.Red, i.Name,
                    granted.Count > 0 ? "granted to " + Fmt.Join(granted) : "no grants",
                    partner.Count == 0 ? "not needed (same account everywhere)" : Fmt.Join(partner),
                    missing.Count > 0
                        ? "Missing: " + Fmt.Join(missing) + " – connections from these replicas are rejected (error 1418 / 35206)."
                        : null, "2.2",
                    missing.Count > 0
                        ? string.Join("\n", missing.Select(m =>
                            $"CREATE LOGIN [{m}] FROM WINDOWS;  GRANT CONNECT ON ENDPOINT::[{e.Str("name")}] TO [{m}];"))
                        : null, "ABC");
            }
        }

        // certificate expiry
        foreach ((InstanceFacts i, Row e) in eps.Where(x => x.e.Date("certificate_expiry") != null))
        {
            // Days remaining are counted against UTC now. 45 days gives Yellow, and an already
            // expired certificate gives a negative count, which is also Yellow.
            DateTime exp = e.Date("certificate_expiry")!.Value;
            double days = (exp - DateTime.UtcNow).TotalDays;
            r.Add("MIR-09", "Endpoint certificate expiry", days > 90 ? Light.Green : Light.Yellow, i.Name,
                $"{e.Str("certificate_name")}: {days:0} days", "> 90 days",
                days <= 90 ? "SQL Server does not enforce the expiry for endpoints, but renewal must be planned (verify for your version)." : null,
                "2.2", null, "ABC");
        }

        // encryption
        if (eps.Count > 0)
        {
            // A missing algorithm becomes "NONE", and only an explicit true counts as encryption
            // enabled.
            List<(string Name, bool Enc, string Alg)> list = eps.Select(x => (x.i.Name,
                x.e.Bool("is_encryption_enabled") == true, x.e.Str("encryption_algorithm_desc") ?? "NONE")).ToList();
            bool weak = list.Any(x => x.Enc && x.Alg == "RC4");
            bool mixed = list.Select(x => x.Enc).Distinct().Count() > 1;
            // The result is Red when encryption differs between replicas or an encrypted endpoint
            // uses exactly RC4. It is Green only when every endpoint is encrypted and no algorithm
            // contains RC4. Otherwise it is Yellow, for example when encryption is disabled on all
            // endpoints or a mixed algorithm such as one containing both AES and RC4 is used.
            Light el = weak || mixed ? Light.Red : !list.Any(x => !x.Enc) && !list.Any(x => x.Alg.Contains("RC4")) ? Light.Green : Light.Yellow;
            r.Add("MIR-08", "Endpoint encryption", el,
                t.Ags.FirstOrDefault()?.Name ?? t.EntryServerName,
                Fmt.Join(list.Select(x => x.Name + ": " + (x.Enc ? x.Alg : "disabled"))),
                "enabled with AES on all replicas",
                mixed ? "Encryption differs between replicas – the handshake can fail." : weak ? "RC4 is deprecated." : null,
                "2.3", el == Light.Green ? null :
                "ALTER ENDPOINT [Hadr_endpoint] FOR DATABASE_MIRRORING (ENCRYPTION = REQUIRED ALGORITHM AES);", "ABC");
        }

        // session timeout per replica
        List<Row>? timeouts = f.Primary()?.Rows("replicas") ?? f.Connected.FirstOrDefault()?.Rows("replicas") ?? new List<Row>();
        // Replica rows come from the primary, falling back to the first connected instance, or to
        // no rows at all. A timeout of 10 s or more is Green, 5 to 9 s is Yellow, and below 5 s is
        // Red; for example, 8 gives Yellow.
        foreach (Row a in timeouts)
        {
            double? to = a.Num("session_timeout");
            if (to != null)
                r.Add("MIR-10", "Session timeout", to >= 10 ? Light.Green : to >= 5 ? Light.Yellow : Light.Red,
                    a.Str("replica_server_name") + " (" + a.Str("ag_name") + ")",
                    $"{to} s", "≥ 10 s", to < 10 ? "Low values cause false disconnects on busy or virtualised systems." : null,
                    "2.3", null, "BC");
        }

        // reachability on the endpoint port
        foreach (TcpResult tcp in f.Tcp.Where(x => x.Purpose == "endpoint"))
            r.Add("MIR-11", "Endpoint port reachable from the monitor host",
                tcp.Ok ? Light.Green : Light.Red, tcp.Target,
                tcp.Ok ? $"{tcp.Address}:{tcp.Port} open ({tcp.Ms} ms)" : $"{tcp.Address}:{tcp.Port}: {tcp.Error}",
                "open", "Replica-to-replica reachability is shown by the connection state below (node-to-node tests need PowerShell remoting).",
                "2.4", ac: "ABC");

        // connection error between replicas, per replica_states
        foreach ((InstanceFacts i, List<Row> states) in f.All("replica_states"))
            foreach (Row s in states.Where(x => (x.Num("last_connect_error_number") ?? 0) > 0))
            {
                // Only rows with a positive last error number reach this point.
                DateTime? ts = s.Date("last_connect_error_timestamp");
                bool ok = s.Str("connected_state_desc") == "CONNECTED";
                // The age is measured against the monitor host's local clock. A replica that is
                // connected now is Yellow if the error is under 24 hours old and Green otherwise;
                // a replica that is not connected is Red.
                bool recent = ts != null && (DateTime.Now - ts.Value).TotalHours < 24;
                r.Add("MIR-12", "Last connection error between replicas", ok ? recent ? Light.Yellow : Light.Green : Light.Red,
                    s.Str("replica_server_name") + " (seen from " + i.Name + ")",
                    $"{s.Num("last_connect_error_number")}: {s.Str("last_connect_error_description")}",
                    "no recent error",
                    $"at {ts:yyyy-MM-dd HH:mm} (server time), now {s.Str("connected_state_desc")}",
                    "2.4", null, "BC", bp: ok);
            }

        // legacy database mirroring
        foreach ((InstanceFacts i, List<Row> mm) in f.All("mirroring"))
        {
            if (mm.Count == 0) continue;
            foreach (Row m in mm)
            {
                string state = m.Str("mirroring_state_desc") ?? "";
                // Every legacy session is reported at least Yellow: SYNCHRONIZED and SYNCHRONIZING
                // are Yellow, and any other state is Red.
                r.Add("MIR-13", "Legacy database mirroring session",
                    state == "SYNCHRONIZED" ? Light.Yellow : state == "SYNCHRONIZING" ? Light.Yellow : Light.Red,
                    i.Name + ": " + m.Str("database_name"),
                    $"{m.Str("mirroring_role_desc")}, {state}, safety {m.Str("mirroring_safety_level_desc")}, witness {m.Str("mirroring_witness_state_desc") ?? "none"}",
                    "migrated to an availability group",
                    "Database mirroring is deprecated since SQL Server 2012.", "2.5", null, "ABC");
            }
        }

        // The results come back in check order, grouped by section rather than by instance.
        return r.List;
    }

    /// <summary>
    /// Returns the service account unchanged when it is a domain account. For any other account it
    /// builds the machine account of the host, for example CORP\NODE2$ for domain CORP and host
    /// NODE2. It returns null when no service row, NetBIOS domain or host is known.
    /// </summary>
    private static string? ServiceAccount(InstanceFacts i, Topology t)
    {
        string? acc = i.Rows("services")?.FirstOrDefault(s => (s.Str("servicename") ?? "")
            .StartsWith("SQL Server (", StringComparison.OrdinalIgnoreCase))?.Str("service_account");
        if (acc is null) return null;
        if (Collector.IsDomainAccount(acc)) return acc;
        // gMSA, MSA or a local account – use the machine account of the own domain
        string? host = i.One("server")?.Str("physical_name") ?? t.Instance(i.Name)?.Host;
        // The host comes from the server row's physical name first, then from the topology entry
        // for the instance.
        return t.NetbiosDomain != null && host != null ? t.NetbiosDomain + "\\" + host + "$" : null;
    }
}
