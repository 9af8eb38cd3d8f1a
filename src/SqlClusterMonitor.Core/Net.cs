/*
 * Resolves host names to IPv4 addresses and probes whether monitored SQL Server hosts can be
 * reached. Resolve looks first in the configured address map, then in a five-minute cache, then
 * asks each configured DNS server through the hand-built UDP client DnsClient, and finally asks
 * the system resolver. Every outcome is cached under the host name, including a failure stored as
 * null. DnsClient builds one query packet, sends it up to twice if it times out, and decodes
 * answer records, following compressed names. TcpTest and BrowserPort probe a TCP port and ask the
 * SQL Browser on UDP 1434 for a named instance's port.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core;

public record DnsAnswer(
    string Server, string Name, string Type, string RCode,
    List<DnsRecord> Records, long Ms, string? Error)
{
    /// <summary>
    /// A response counts as successful only when no transport error was recorded and the server
    /// returned rcode 0, so an NXDOMAIN reply with no error is still not Ok.
    /// </summary>
    public bool Ok => Error == null && RCode == "NOERROR";
    public IEnumerable<string> Addresses =>
        Records.Where(r => r.Type is "A" or "AAAA").Select(r => r.Data);
}

/// <summary>Raw DNS/UDP client (one query, one server).</summary>
public static class DnsClient
{
    /// <summary>
    /// Indexed by the 4-bit RCODE from the header; Parse renders codes past REFUSED as their
    /// number.
    /// </summary>
    private static readonly string[] RCodes =
        { "NOERROR", "FORMERR", "SERVFAIL", "NXDOMAIN", "NOTIMP", "REFUSED" };
    /// <summary>
    /// Record types this client can request; Parse also searches it in reverse to turn a numeric
    /// type back into its name, e.g. 28 into AAAA.
    /// </summary>
    private static readonly Dictionary<string, ushort> Types = new()
        { ["A"] = 1, ["CNAME"] = 5, ["PTR"] = 12, ["AAAA"] = 28, ["SRV"] = 33 };

    public static async Task<DnsAnswer> Query(string server, string name, string type = "A", int timeoutMs = 2000)
    {
        var sw = Stopwatch.StartNew();
        // Random transaction id in 1..65534; Parse rejects any reply whose first two bytes don't
        // match it.
        ushort id = (ushort)Random.Shared.Next(1, 65535);
        // A type name missing from Types throws KeyNotFoundException here, before the try block.
        var q = BuildQuery(id, name, Types[type]);
        // Both attempts send the same packet and id; only a receive timeout retries, and any other
        // exception returns at once with its message.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Connect(IPAddress.Parse(server), 53);
                await udp.SendAsync(q);
                using var cts = new CancellationTokenSource(timeoutMs);
                var r = await udp.ReceiveAsync(cts.Token);
                var (rc, recs) = Parse(r.Buffer, id);
                return new DnsAnswer(server, name, type, rc, recs, sw.ElapsedMilliseconds, null);
            }
            catch (OperationCanceledException) { /* retry once */ }
            catch (Exception ex)
            {
                return new DnsAnswer(server, name, type, "", new(), sw.ElapsedMilliseconds, ex.Message);
            }
        }
        // Reached only after both attempts timed out, so Ms covers both waits, roughly twice
        // timeoutMs.
        return new DnsAnswer(server, name, type, "", new(), sw.ElapsedMilliseconds, "timeout");
    }

    public static string ReverseName(string ip) => string.Join('.', ip.Split('.').Reverse()) + ".in-addr.arpa";

    internal static byte[] BuildQuery(ushort id, string name, ushort qtype)
    {
        // 12-byte header: the id big-endian, flags 0x0100 (recursion desired), one question, and
        // zero answer, authority and additional counts.
        var b = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        // Each label becomes a length byte plus its ASCII bytes, e.g. db01.corp gives 4 'db01' 4
        // 'corp' 0; a trailing dot is dropped first.
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            b.Add((byte)bytes.Length);
            b.AddRange(bytes);
        }
        b.Add(0);
        // QTYPE big-endian, then QCLASS 1 (IN).
        b.AddRange(new byte[] { (byte)(qtype >> 8), (byte)qtype, 0, 1 });
        return b.ToArray();
    }

    internal static (string RCode, List<DnsRecord> Records) Parse(byte[] m, ushort id)
    {
        // Replies shorter than the header or carrying another id throw, and Query turns that into
        // an error answer.
        if (m.Length < 12 || ((m[0] << 8) | m[1]) != id) throw new InvalidDataException("invalid DNS response");
        int rcode = m[3] & 0x0F;
        int qd = (m[4] << 8) | m[5], an = (m[6] << 8) | m[7];
        int p = 12;
        // Skips each echoed question: its name, then its 2-byte type and 2-byte class.
        for (int i = 0; i < qd; i++) { ReadName(m, ref p); p += 4; }
        var records = new List<DnsRecord>();
        for (int i = 0; i < an; i++)
        {
            string name = ReadName(m, ref p);
            // Fixed fields after the name: type (2), class (2, ignored), TTL (4) and RDLENGTH (2),
            // ten bytes in all before RDATA.
            int type = (m[p] << 8) | m[p + 1];
            int ttl = (m[p + 4] << 24) | (m[p + 5] << 16) | (m[p + 6] << 8) | m[p + 7];
            int rdl = (m[p + 8] << 8) | m[p + 9];
            p += 10;
            // ReadName may move p through RDATA, so the start is kept to skip exactly rdl bytes
            // afterwards.
            int next = p;
            // A and AAAA are decoded only when the length matches; CNAME and PTR give a name and
            // SRV gives 'port target'; other types yield null and are dropped.
            string? data = type switch
            {
                1 when rdl == 4 => new IPAddress(m.AsSpan(p, 4)).ToString(),
                28 when rdl == 16 => new IPAddress(m.AsSpan(p, 16)).ToString(),
                5 or 12 => ReadName(m, ref p),
                33 => Srv(m, p),
                _ => null,
            };
            p = next + rdl;
            // A type number with no name in Types is kept as its number in text.
            string t = Types.FirstOrDefault(x => x.Value == type).Key ?? type.ToString();
            if (data != null) records.Add(new DnsRecord(name, t, data, ttl));
        }
        return (rcode < RCodes.Length ? RCodes[rcode] : rcode.ToString(), records);
    }

    private static string Srv(byte[] m, int pos)
    {
        // SRV RDATA is priority (2), weight (2), port (2) and target; priority and weight are
        // skipped, so port 1433 to host sql1 gives '1433 sql1'.
        int port = (m[pos + 4] << 8) | m[pos + 5];
        int p = pos + 6;
        return $"{port} {ReadName(m, ref p)}";
    }

    /// <summary>
    /// Reads a possibly compressed name and moves pos past the name's bytes in the record, never
    /// past a pointed-to target.
    /// </summary>
    private static string ReadName(byte[] m, ref int pos)
    {
        var parts = new List<string>();
        bool jumped = false;
        int p = pos;
        // Stops after 64 labels or pointer hops, which ends a pointer loop.
        for (int guard = 0; guard < 64; guard++)
        {
            int len = m[p];
            if (len == 0) { p++; break; }
            // A length byte with its top two bits set marks a 14-bit offset pointer, e.g. C0 0C
            // points to byte 12, the first question's name.
            if ((len & 0xC0) == 0xC0)
            {
                int ptr = ((len & 0x3F) << 8) | m[p + 1];
                // Only the first pointer sets the caller's position, just after its two bytes;
                // later hops move only the local cursor.
                if (!jumped) pos = p + 2;
                jumped = true;
                p = ptr;
                continue;
            }
            parts.Add(Encoding.ASCII.GetString(m, p + 1, len));
            p += len + 1;
        }
        if (!jumped) pos = p;
        return string.Join('.', parts);
    }
}

/// <summary>Name resolution and TCP/port-1434 probing.</summary>
public static class Net
{
    /// <summary>
    /// Keyed by host without regard to case; holds the resolved address, or null after a failed
    /// lookup, with the Clock time it was stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string? Ip, long At)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static void ClearCache() => Cache.Clear();

    public static async Task<string?> Resolve(string host, string? domain = null)
    {
        if (string.IsNullOrWhiteSpace(host)) return null;
        var env = AppConfig.Current.Environment;
        // Address map entries take priority over DNS, matched by the full name or by its first
        // label; only the text before a comma is the address, and the rest is the port read by
        // PortOverride.
        if (env.Addresses.TryGetValue(host, out string? fixedIp) ||
            env.Addresses.TryGetValue(host.Split('.')[0], out fixedIp))
            return fixedIp.Split(',')[0].Trim();
        if (IPAddress.TryParse(host, out _)) return host;
        // Cached results, failed ones included, are reused for 300000 ms, i.e. five minutes.
        if (Cache.TryGetValue(host, out var c) && Clock.Now - c.At < 300000) return c.Ip;

        string? ip = null;
        var names = new List<string> { host };
        // A bare name with a domain is tried qualified first, e.g. sql1 with corp.local queries
        // sql1.corp.local and then sql1.
        if (!host.Contains('.') && !string.IsNullOrEmpty(domain)) names.Insert(0, $"{host}.{domain}");

        // Configured DNS servers first, then the system resolver
        foreach (var server in env.DnsServers)
        {
            foreach (var n in names)
            {
                // Query defaults to an A lookup, so only IPv4 addresses come from the configured
                // servers.
                var ans = await DnsClient.Query(server, n);
                ip = ans.Addresses.FirstOrDefault();
                if (ip != null) break;
            }
            if (ip != null) break;
        }
        if (ip == null)
        {
            try
            {
                using var cts = new CancellationTokenSource(3000);
                // The system resolver is asked only for IPv4 and only with the unqualified host;
                // any failure or the 3-second timeout leaves ip null.
                var addrs = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, cts.Token);
                ip = addrs.FirstOrDefault()?.ToString();
            }
            catch { }
        }
        // Stored under the host string as given, whether the lookup succeeded or not.
        Cache[host] = (ip, Clock.Now);
        return ip;
    }

    /// <summary>Port override like "10.0.0.5,1555" in the configured address mapping.</summary>
    public static int? PortOverride(string host)
    {
        var env = AppConfig.Current.Environment;
        if ((env.Addresses.TryGetValue(host, out var v) ||
             env.Addresses.TryGetValue(host.Split('.')[0], out v)) &&
            v.Split(',') is { Length: > 1 } parts && int.TryParse(parts[1], out int port))
            return port;
        return null;
    }

    /// <summary>
    /// Measures only whether a connection is made, and the socket is closed right away. A canceled
    /// connect reports 'timeout'; other failures report their message.
    /// </summary>
    public static async Task<(bool Ok, long Ms, string? Error)> TcpTest(string address, int port, int timeoutMs = 3000)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            await tcp.ConnectAsync(address, port, cts.Token);
            return (true, sw.ElapsedMilliseconds, null);
        }
        catch (OperationCanceledException) { return (false, sw.ElapsedMilliseconds, "timeout"); }
        catch (Exception ex) { return (false, sw.ElapsedMilliseconds, ex.Message); }
    }

    /// <summary>Resolve a named instance's TCP port via the SQL Browser (UDP 1434).</summary>
    public static async Task<int?> BrowserPort(string address, string instance, int timeoutMs = 2000)
    {
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Connect(IPAddress.Parse(address), 1434);
            // The request is the byte 0x04, then the instance name in ASCII, then a zero byte.
            await udp.SendAsync(new byte[] { 0x04 }.Concat(Encoding.ASCII.GetBytes(instance)).Concat(new byte[] { 0 })
                .ToArray());
            using var cts = new CancellationTokenSource(timeoutMs);
            var r = await udp.ReceiveAsync(cts.Token);
            // The first three reply bytes are skipped; the rest is a semicolon-separated key and
            // value list, and the value after the 'tcp' key is the port, e.g. ';tcp;1455;' gives
            // 1455.
            var parts = Encoding.ASCII.GetString(r.Buffer, 3, r.Buffer.Length - 3).Split(';');
            int i = Array.FindIndex(parts, p => p.Equals("tcp", StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < parts.Length && int.TryParse(parts[i + 1], out int port) ? port : null;
        }
        catch { return null; }
    }
}
