/*
 * Grades DNS health around SQL Server availability groups and their Windows cluster, turning one
 * collected Facts snapshot into green, yellow, red or grey CheckResults. Run goes through
 * listeners, cluster network name resources, DNS query answers, replica URLs, DNS server zones and
 * node NIC settings in a fixed order. The first two passes fill the shared multiSubnet set and
 * registerAllIps map, and the later DNS-06 and DNS-14 grading reads them, so those passes must
 * stay first. InSubnet decides whether an address falls inside a cluster network from its address
 * and mask.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core.Checks;

public static class DnsChecks
{
    /// <summary>
    /// Every check is added through a Results collector tagged "dns", and its List is returned at
    /// the end. No check stops the run; missing data yields a grey result or a skipped entity.
    /// </summary>
    public static List<CheckResult> Run(Facts f)
    {
        var res = new Results("dns");
        var topo = f.Topo;
        var cluster = f.Cluster;
        // These are the distinct servers that appear in the DNS query results; the list is only
        // used to decide whether DNS-05 goes grey.
        var dnsServers = f.Dns.Select(d => d.Server).Distinct().ToList();
        // Holds AG names with at least one listener whose IPs span more than one subnet. DNS-04
        // and DNS-14 read it later.
        var multiSubnet = new HashSet<string>();

        foreach (var ag in topo.Ags)
        {
            // When no primary is known, the first connected instance answers the listener queries
            // instead.
            var primary = f.Primary(ag.Name) ?? f.Connected.FirstOrDefault();
            var l = primary?.Rows("listeners")?.Where(l => l.Str("ag_name") == ag.Name).ToList();
            // A null list means no instance or no readable listeners rowset, which gives grey. An
            // empty list means the rows were read but none belong to this AG, which gives yellow.
            if (l is null)
            {
                res.Grey("DNS-01", "AG listener", ag.Name, primary?.Why("listeners") ?? "no connection", "2.1", "BC");
                continue;
            }
            res.Add("DNS-01", "AG listener", l.Count > 0 ? Light.Green : Light.Yellow,
                ag.Name, l.Count > 0 ? Fmt.Join(l.Select(l => $"{l.Str("dns_name")}:{l.Num("port")}")) : "none",
                "listener with fixed port", l.Count > 0 ? null : "Without listener every failover requires a client change.",
                "2.1", null, "BC");

            foreach (var r in l)
            {
                var name = r.Str("dns_name") ?? "";
                var conf = r.Bool("is_conformant");
                // A missing is_conformant value is graded red, the same as false.
                res.Add("DNS-02", "Listener IP configuration conformant", conf == true ? Light.Green : Light.Red,
                    name, conf == true ? "yes" : "no", "yes",
                    conf == true ? null : "The IP configuration was changed in the cluster in a way T-SQL cannot represent.", "2.1", null, "BC");

                var ips = primary?.Rows("listener_ips")?.Where(x => x.Str("dns_name") == name).ToList() ?? [];
                // This counts distinct subnet strings, so a missing subnet value counts as one
                // more subnet.
                var subnets = ips.Select(x => x.Str("network_subnet_ip")).Distinct().Count();
                if (subnets > 1) multiSubnet.Add(ag.Name);
                var dhcp = ips.Any(x => x.Bool("is_dhcp") == true);
                var online = ips.Count(x => x.Str("state_desc") == "ONLINE");
                // Precedence: no IPs, or none online, is red; DHCP across several subnets is red;
                // DHCP alone is yellow; otherwise green. For example, two static IPs in two
                // subnets with one ONLINE is green.
                var sev = ips.Count == 0 ? Light.Red : online == 0 ? Light.Red : dhcp && subnets > 1 ? Light.Red : dhcp ? Light.Yellow : Light.Green;
                res.Add("DNS-03", "Listener IP addresses", sev,
                    name, Fmt.Join(ips.Select(x => $"{x.Str("ip_address")} ({x.Str("state_desc")}{(x.Bool("is_dhcp") == true ? ", DHCP" : "")})")),
                    "one static IP per subnet, the primary's online",
                    online == 0 ? "No listener IP is online." : dhcp ? "DHCP listeners are only supported in single-subnet AGs and not recommended." : null,
                    "2.1", null, "BC");
            }
        }

        // Keyed case-insensitively by listener DNS name. The value is null when the resource has
        // no RegisterAllProvidersIP property.
        var registerAllIps = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in topo.Ags.SelectMany(a => a.Listeners))
        {
            // Finds the cluster "Network Name" resource whose private DnsName property equals the
            // listener name, ignoring case.
            var nameResource = Cim.Resources(cluster, "Network Name").FirstOrDefault(x => string.Equals(JsonX.S(Cim.Private(x), "DnsName"), l.DnsName, StringComparison.OrdinalIgnoreCase));
            if (nameResource is null) { res.Grey("DNS-04", "RegisterAllProvidersIP / HostRecordTTL", l.DnsName, cluster is null ? "cluster API not readable" : "network name resource not found", "2.2", "BC"); continue; }
            var p = Cim.Private(nameResource);
            var all = JsonX.D(p, "RegisterAllProvidersIP");
            var ttl = JsonX.D(p, "HostRecordTTL");
            registerAllIps[l.DnsName] = all;
            var multi = multiSubnet.Contains(l.Ag);
            // Only multi-subnet listeners are graded. A null ttl makes "ttl <= 300" false and so
            // falls to red. For example, RegisterAllProvidersIP 0 with TTL 1200 is red, and with
            // TTL 300 it is yellow.
            var (sev, msg) = !multi ? (Light.Green, "Single-subnet listener: informational.")
                : all == 1 ? (Light.Green, "All listener IPs are registered – every client must use MultiSubnetFailover=True.")
                : ttl <= 300 ? (Light.Yellow, "Legacy-client configuration: only the online IP is registered, short TTL.")
                : (Light.Red, "Only the online IP is registered and clients cache it for the full TTL after a failover.");
            res.Add("DNS-04", "RegisterAllProvidersIP / HostRecordTTL", sev, l.DnsName,
                $"RegisterAllProvidersIP {Fmt.N(all)}, HostRecordTTL {Fmt.N(ttl)} s",
                multi ? "1 with MultiSubnetFailover clients, or 0 with TTL ≤ 300 s" : "–",
                msg, "2.2", sev == Light.Red
                    ? $"Get-ClusterResource '{JsonX.S(nameResource, "Name")}' | Set-ClusterParameter HostRecordTTL 300   # then take the network name offline/online"
                    : null, "BC", !multi);
        }

        // Only a grey result is added here; the later loops still run and simply find no answers.
        if (dnsServers.Count == 0)
            res.Grey("DNS-05", "Name resolution", topo.ClusterName ?? "cluster", "no DNS server configured or found on the nodes", "2.3", "ABC");

        foreach (var l in topo.Ags.SelectMany(a => a.Listeners))
        {
            // Names are lowercased because DNS result names are compared with ==, which is
            // case-sensitive.
            var fqdn = topo.Fqdn(l.DnsName).ToLowerInvariant();
            var a = f.Dns.Where(d => d.Type == "A" && d.Name == fqdn).ToList();
            // Listeners that were never queried produce no DNS-05, DNS-06 or DNS-18 result.
            if (a.Count == 0) continue;
            var failed = a.Where(a => !a.Addresses.Any()).ToList();
            res.Add("DNS-05", "Listener resolves on every DNS server", failed.Count == 0 ? Light.Green : Light.Red, fqdn,
                Fmt.Join(a.Select(a => $"{a.Server}: " + (a.Addresses.Any() ? string.Join("/", a.Addresses) : a.Error ?? a.RCode))),
                "resolves on all servers", failed.Count > 0 ? "Clients using these DNS servers cannot connect." : null, "2.3", null, "BC");

            var gotIps = a.SelectMany(a => a.Addresses).Distinct().ToList();
            // These are the listener IPs that the AG's primary reports ONLINE. The list is empty
            // when the primary or its listener_ips rows are unavailable.
            var onlineIps = l.Ips.Where(ip => f.Primary(l.Ag)?.Rows("listener_ips")?.Any(x => x.Str("ip_address") == ip && x.Str("state_desc") == "ONLINE") == true).ToList();
            // Only an exact value of 1 found by DNS-04 counts. A null or missing entry is treated
            // like 0.
            var sameAll = registerAllIps.TryGetValue(l.DnsName, out var registerAll) && registerAll == 1;
            var stale = gotIps.Except(l.Ips).ToList();
            string? msg = null;
            var sev = gotIps.Count == 0 ? Light.Red
                : sameAll ? (l.Ips.All(gotIps.Contains) && stale.Count == 0 ? Light.Green : stale.Count > 0 ? Light.Yellow : Light.Red)
                : (onlineIps.Count > 0 && !onlineIps.Any(gotIps.Contains) ? Light.Red : stale.Count > 0 ? Light.Yellow : Light.Green);
            // The stale-address message wins over the red message when both conditions hold.
            if (stale.Count > 0) msg = "Addresses that are not listener IPs: " + Fmt.Join(stale) + " (stale or manually created records).";
            else if (sev == Light.Red && gotIps.Count > 0) msg = "DNS does not return the online listener IP – stale record after failover?";
            res.Add("DNS-06", "Listener A records match the listener IPs", sev, fqdn,
                Fmt.Join(gotIps), sameAll ? "all listener IPs: " + Fmt.Join(l.Ips) : "the online IP: " + Fmt.Join(onlineIps), msg, "2.3", null, "BC");

            // Collects the TTLs of every A record from every server; the largest one is reported.
            var ttlMin = a.SelectMany(a => a.Records.Where(x => x.Type == "A").Select(x => x.Ttl)).ToList();
            if (ttlMin.Count > 0) res.Add("DNS-18", "TTL returned by DNS", Light.Green, fqdn, $"{ttlMin.Max()} s", "≤ HostRecordTTL",
                "Remaining TTL as cached by the DNS server.", "2.3", null, "BC", info: true);
        }

        // Groups A-record answers for the same name across servers. Names that only one server
        // answered are skipped.
        foreach (var g in f.Dns.Where(d => d.Type == "A").GroupBy(d => d.Name))
        {
            if (g.Count() < 2) continue;
            // Addresses are sorted before joining so that differing record order is not counted as
            // a mismatch.
            var sets = g.Select(a => string.Join(",", a.Addresses.OrderBy(x => x))).Distinct().ToList();
            var isListener = topo.Ags.SelectMany(a => a.Listeners).Any(l => topo.Fqdn(l.DnsName).Equals(g.Key, StringComparison.OrdinalIgnoreCase));
            res.Add("DNS-07", "Same answer on all DNS servers", sets.Count == 1 ? Light.Green : isListener ? Light.Red : Light.Yellow, g.Key,
                Fmt.Join(g.Select(a => $"{a.Server}: " + (a.Addresses.Any() ? string.Join("/", a.Addresses) : a.Error ?? a.RCode))),
                "identical", sets.Count == 1 ? null : "AD-integrated zone replication or forwarders broken (or within the replication interval after a change).", "2.3", null, "ABC");
        }

        // This runs only when the topology knows a cluster name; no advice text is attached.
        if (topo.ClusterName is { } cn)
        {
            var fqdn = topo.Fqdn(cn).ToLowerInvariant();
            var a = f.Dns.Where(d => d.Type == "A" && d.Name == fqdn).ToList();
            if (a.Count > 0) res.Add("DNS-08", "Cluster name resolves", a.All(a => a.Addresses.Any()) ? Light.Green : Light.Red, fqdn,
                Fmt.Join(a.Select(a => $"{a.Server}: " + (a.Addresses.Any() ? string.Join("/", a.Addresses) : a.Error ?? a.RCode))), "resolves on all servers", null, "2.3", null, "ABC");
        }

        // Cluster networks from CIM. When this list is empty, DNS-09 treats every resolved IP as a
        // client IP and DNS-16 is skipped.
        var nets = JsonX.A(cluster, "networks").ToList();
        foreach (var n in topo.Nodes)
        {
            var fqdn = topo.Fqdn(n.Name).ToLowerInvariant();
            var a = f.Dns.Where(d => d.Type == "A" && d.Name == fqdn).ToList();
            if (a.Count == 0) continue;
            var resolved = a.SelectMany(a => a.Addresses).Distinct().ToList();
            if (resolved.Count == 0) { res.Add("DNS-09", "Node name resolves to the client IP", Light.Red, fqdn, "does not resolve", "client network IP", null, "2.3", null, "ABC"); continue; }
            // An IP counts as non-client unless some network whose Role has bit value 2 set
            // contains it. None non-client is green, some is yellow, all is red.
            var client = nets.Count == 0 ? [] : resolved.Where(ip => !nets.Any(x => (((int?)JsonX.D(x, "Role") ?? 0) & 2) == 2 && InSubnet(ip, JsonX.S(x, "Address"), JsonX.S(x, "AddressMask")))).ToList();
            res.Add("DNS-09", "Node name resolves to the client IP", client.Count == 0 ? Light.Green : client.Count < resolved.Count ? Light.Yellow : Light.Red,
                fqdn, Fmt.Join(resolved), "only IPs of client networks", client.Count > 0 ? "Not in a client network: " + Fmt.Join(client) + " – disable DNS registration on heartbeat / storage NICs." : null, "2.3", null, "ABC");
        }

        foreach (var n in topo.Nodes.Where(n => n.Address is not null))
        {
            // PTR answers are matched by the reverse-lookup name built from the node's address.
            var a = f.Dns.Where(d => d.Type == "PTR" && d.Name == DnsClient.ReverseName(n.Address!)).ToList();
            if (a.Count == 0) continue;
            var data = a.SelectMany(a => a.Records.Where(x => x.Type == "PTR").Select(x => x.Data.ToLowerInvariant())).Distinct().ToList();
            // host only compares the first label, while ok requires the full lowercased FQDN. That
            // lets a right host name from another zone be told apart from a wrong host.
            var host = data.Any(x => x.Split('.')[0].Equals(n.Name, StringComparison.OrdinalIgnoreCase));
            var expect = topo.Fqdn(n.Name).ToLowerInvariant();
            var ok = data.Contains(expect);
            // No PTR data is yellow, a different host is red, and a full match is green. A
            // host-only match is green when no domain is known and yellow otherwise.
            res.Add("DNS-10", "Reverse lookup (PTR) of the node IP", data.Count == 0 ? Light.Yellow : !host ? Light.Red : ok || topo.Domain is null ? Light.Green : Light.Yellow,
                n.Name + " (" + n.Address + ")", data.Count == 0 ? "no PTR record" : Fmt.Join(data), expect,
                data.Count > 0 && !host ? "The PTR record points to another name." : host && !ok && topo.Domain is not null ? "Host name matches, but not in the cluster domain – the answer comes from another zone (no reverse zone for this subnet on the DNS server, query forwarded)." : null,
                "2.3", null, "ABC");
        }

        // Collects endpoint and read-only routing URLs from every instance's replicas rows. Empty
        // URLs and duplicate (kind, URL, server) tuples are dropped.
        foreach (var (kind, url, who) in f.All("replicas").SelectMany(x => x.Item2).SelectMany(x => new[] { ("endpoint_url", x.Str("endpoint_url"), x.Str("replica_server_name")), ("read_only_routing_url", x.Str("read_only_routing_url"), x.Str("replica_server_name")) })
            .Where(x => !string.IsNullOrEmpty(x.Item2)).Distinct().ToList())
        {
            var rawHost = Fmt.Host(url!);
            // The trailing dot is stripped for lookups, but rawHost keeps it so an absolute
            // single-label name can be reported.
            var host = rawHost.TrimEnd('.');
            if (host.Length == 0) continue;
            var check = kind == "endpoint_url" ? "DNS-11" : "DNS-12";
            var title = kind == "endpoint_url" ? "Endpoint URL host resolvable (FQDN)" : "Read-only routing URL host resolvable";
            // An IP-literal host is always yellow, and no DNS lookup is graded for it.
            if (IPAddress.TryParse(host, out _))
            { res.Add(check, title, Light.Yellow, who + ": " + url, "IP address", "FQDN", "IP addresses work but break when an address changes; certificates and Kerberos need names.", "2.3", null, "BC"); continue; }
            var fqdn = topo.Fqdn(host).ToLowerInvariant();
            var a = f.Dns.Where(d => d.Type == "A" && d.Name == fqdn).ToList();
            // ok is null when no server was queried for the name, true when every server returned
            // addresses, and false otherwise.
            bool? ok = a.Count == 0 ? null : a.All(a => a.Addresses.Any());
            // A failed lookup outranks a short name. An unchecked FQDN stays grey.
            var sev = ok == false ? Light.Red : !host.Contains('.') ? Light.Yellow : ok == true ? Light.Green : Light.Grey;
            var shortWithDot = rawHost.EndsWith('.');
            // A corrective ALTER statement is only offered for endpoint URLs with a short host
            // when the cluster domain is known.
            res.Add(check, title, sev, who + ": " + url, ok is null ? "not checked" : ok == true ? "resolves" : "does not resolve on all servers", "FQDN, resolvable everywhere", !host.Contains('.') ? (shortWithDot ? $"Short name with a trailing dot (\"{rawHost}\") – an absolute single-label name, it does not resolve via DNS; use the FQDN {topo.Fqdn(host).ToLowerInvariant()}." : "Short name – resolves only via the DNS suffix search list of the client / partner.") : null,
                "2.3", !host.Contains('.') && topo.Domain is not null && kind == "endpoint_url" ? $"ALTER AVAILABILITY GROUP [<AG>] MODIFY REPLICA ON N'{who}' WITH (ENDPOINT_URL = N'TCP://{topo.Fqdn(host).ToLowerInvariant()}:{Fmt.Port(url)}');" : null,
                "BC");
        }

        foreach (var g in f.Dns.GroupBy(d => d.Server))
        {
            // Worst response time and the number of "timeout" errors per DNS server.
            var ms = g.Max(d => d.Ms); var miss = g.Count(d => d.Error == "timeout");
            // Any timeout, or a maximum over 500 ms, is red; over 50 ms is yellow. For example, a
            // maximum of 120 ms is yellow.
            res.Add("DNS-15", "DNS response time", miss > 0 || ms > 500 ? Light.Red : ms > 50 ? Light.Yellow : Light.Green, g.Key,
                miss > 0 ? $"{miss} timeout(s)" : $"max {ms} ms", "< 50 ms", "Measured from the monitor host.", "2.3", null, "ABC");
        }

        // When DnsServers is not a JSON array, this loop adds nothing.
        foreach (var x in (f.DnsServers as JsonArray)?.Where(x => x is not null).Select(x => x!) ?? Enumerable.Empty<JsonNode>())
        {
            var srv = JsonX.S(x, "server") ?? "";
            // An unreadable server gets one grey DNS-13, and its zone, aging and record checks are
            // skipped.
            if (JsonX.B(x, "ok") != true) { res.Grey("DNS-13", "Zone allows secure dynamic updates", srv, "DNS server not readable via CIM (root\\MicrosoftDNS): " + JsonX.S(JsonX.Get(x, "errors"), "connect"), "2.4", "ABC"); continue; }
            if (JsonX.Get(x, "zone") is not { } z) { res.Grey("DNS-13", "Zone allows secure dynamic updates", srv, JsonX.S(JsonX.Get(x, "errors"), "zone") ?? "zone " + topo.Domain + " not hosted on this server", "2.4", "ABC"); continue; }
            var allow = JsonX.D(z, "allowUpdate");
            // A missing allowUpdate value matches none of 0, 1 or 2, so it is red and shown as
            // "unknown".
            res.Add("DNS-13", "Zone allows secure dynamic updates", allow == 2 ? Light.Green : allow == 1 ? Light.Yellow : Light.Red,
                srv + ": " + JsonX.S(z, "name"), allow == 2 ? "secure only" : allow == 1 ? "nonsecure and secure" : allow == 0 ? "none" : "unknown", "secure only",
                allow == 0 ? "The cluster cannot register or update its records." : null, "2.4", null, "ABC");
            // The intervals are summed in hours, with missing values as 0, and compared with 168 h
            // (7 days). For example, 168 + 168 = 336 is green, while 24 + 24 = 48 is red.
            var aging = JsonX.B(z, "aging"); var nor = (JsonX.D(z, "noRefreshInterval") ?? 0) + (JsonX.D(z, "refreshInterval") ?? 0);
            res.Add("DNS-17", "Zone aging / scavenging", aging == true ? (nor >= 168 ? Light.Green : Light.Red) : Light.Yellow, srv + ": " + JsonX.S(z, "name"),
                aging == true ? $"aging on, no-refresh + refresh = {nor} h, scavenging interval {JsonX.D(x, "scavengingInterval")} h" : "aging off", "aging on, no-refresh + refresh ≥ 7 days",
                aging == true && nor < 168 ? "Records may be scavenged faster than the cluster refreshes them (every 24 h)." : aging != true ? "Stale records are never removed." : null, "2.4", null, "ABC", aging != true);
            foreach (var r in JsonX.A(x, "records"))
            {
                if (JsonX.S(r, "error") is { } e) { res.Grey("DNS-14", "Listener record dynamic", JsonX.S(r, "name") ?? "", e, "2.4", "BC"); continue; }
                var name = JsonX.S(r, "name") ?? "";
                var st = JsonX.B(r, "static") == true;
                // The record is tied to a listener by a case-insensitive FQDN match. A record with
                // no owner is yellow when static.
                var owner = topo.Ags.SelectMany(a => a.Listeners).FirstOrDefault(l => topo.Fqdn(l.DnsName).Equals(name, StringComparison.OrdinalIgnoreCase));
                var inAg = owner is not null && multiSubnet.Contains(owner.Ag);
                var sameAll = owner is not null && registerAllIps.TryGetValue(owner.DnsName, out var registerAll) && registerAll == 1;
                // A static record is red only for a multi-subnet listener whose
                // RegisterAllProvidersIP is not exactly 1.
                res.Add("DNS-14", "Record is dynamic (owned by the cluster)", !st ? Light.Green : inAg && !sameAll ? Light.Red : Light.Yellow,
                    $"{srv}: {name} → {JsonX.S(r, "ip")}", st ? "static" : "dynamic", "dynamic",
                    st ? "Static records are not updated on failover; delete them and let the cluster re-register." : null, "2.4", null, "BC");
            }
        }

        foreach (var (n, node) in f.Nodes)
        {
            // Nodes without collected network data are skipped, and so is every node when the
            // cluster networks are unknown.
            if (JsonX.Get(node, "network") is not { } net || nets.Count == 0) continue;
            var ips = JsonX.A(net, "ipAddresses").ToList();
            // A NIC with DNS registration enabled is flagged when any of its addresses lies in a
            // cluster network whose Role is exactly 1 or exactly 0. It is listed as its alias plus
            // its addresses.
            var reg = JsonX.A(net, "dnsClient").Where(d => JsonX.B(d, "register") == true)
                .Select(d => { var idx = JsonX.D(d, "interfaceIndex"); var addrs = ips.Where(ip => JsonX.D(ip, "interfaceIndex") == idx).Select(ip => JsonX.S(ip, "ip") ?? "").ToList(); return addrs.Any(a => nets.Any(x => ((int?)JsonX.D(x, "Role") ?? 0) == 1 && InSubnet(a, JsonX.S(x, "Address"), JsonX.S(x, "AddressMask")))) || addrs.Any(a => nets.Any(x => ((int?)JsonX.D(x, "Role") ?? 0) == 0 && InSubnet(a, JsonX.S(x, "Address"), JsonX.S(x, "AddressMask")))) ? JsonX.S(d, "interfaceAlias") + " (" + Fmt.Join(addrs) + ")" : null; })
                .Where(x => x is not null).ToList();
            res.Add("DNS-16", "DNS registration only on client NICs", reg.Count == 0 ? Light.Green : Light.Yellow, n,
                reg.Count == 0 ? "ok" : Fmt.Join(reg), "no registration on heartbeat / storage NICs",
                reg.Count > 0 ? "These NICs register their address in DNS – clients may resolve the node to a non-client IP." : null, "2.3", null, "ABC");
        }
        return res.List;
    }

    /// <summary>
    /// Returns true when ip and network agree on every bit that mask keeps.
    /// </summary>
    internal static bool InSubnet(string ip, string network, string mask)
    {
        // Any unparsable argument makes the result false instead of throwing.
        if (!IPAddress.TryParse(ip, out var a) || !IPAddress.TryParse(network, out var n) || !IPAddress.TryParse(mask, out var m)) return false;
        var ab = a.GetAddressBytes(); var nb = n.GetAddressBytes(); var mb = m.GetAddressBytes();
        // Mixed IPv4 and IPv6 inputs, or a mask of the other family, differ in byte length and
        // give false.
        if (ab.Length != nb.Length || nb.Length != mb.Length) return false;
        for (var i = 0; i < ab.Length; i++) if ((ab[i] & mb[i]) != (nb[i] & mb[i])) return false;
        return true;
    }
}
