// Stands in for the SQL Server instances of a cluster: one TDS endpoint per instance of the scenario file, on that
// instance's loopback address, plus the other ports the cluster has open (mirroring endpoints, AG listener), which
// only accept connections. The scenario file is read again whenever its modification time changes.
// Time tokens ({now}, {now-90m}; units s m h d): a value that is just a token is that moment at each request (UTC);
// a token inside a longer text (XE event XML, error-log lines) is fixed when the file is (re)loaded, so an event
// keeps its timestamp across polls and appears once.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SqlServerStub;

static class Program
{
    static async Task Main(string[] args)
    {
        var scenario = new Scenario(Path.GetFullPath(args.FirstOrDefault() ?? "stubs/scenario.json"));
        var root = scenario.Root;
        var tasks = new List<Task>();
        foreach (var (name, inst) in root["instances"]!.AsObject())
            tasks.Add(Listen((string)inst!["address"]!, c => new TdsSession(c, name, scenario).Run()));
        foreach (var a in root["listen"]?.AsArray() ?? [])
            tasks.Add(Listen((string)a!, Hold));
        await Task.WhenAll(tasks);
    }

    static async Task Listen(string address, Func<TcpClient, Task> serve)
    {
        var l = new TcpListener(IPEndPoint.Parse(address));
        l.Start();
        Console.WriteLine("listening on " + address);
        while (true)
        {
            var c = await l.AcceptTcpClientAsync();
            _ = Task.Run(async () => { using (c) try { await serve(c); } catch (IOException) { /* peer gone */ } catch (Exception ex) { Console.Error.WriteLine(ex.Message); } });
        }
    }

    /// <summary>A port that only accepts: keeps the connection until the peer closes it, at most 30 s.</summary>
    static async Task Hold(TcpClient c)
    {
        using var cts = new CancellationTokenSource(30_000);
        var buf = new byte[512];
        while (await c.GetStream().ReadAsync(buf, cts.Token) > 0) { }
    }
}

/// <summary>One result set: column names and rows of CLR values (string, long, double, bool, DateTime, byte[], null).</summary>
sealed record ResultSet(string[] Columns, object?[][] Rows);

/// <summary>The scenario file, re-read when it changes; answers a batch with the first matching entry's result sets.</summary>
sealed class Scenario(string path)
{
    JsonObject _root = new();
    DateTime _mtime;
    static DateTime _loaded = DateTime.UtcNow;

    public JsonObject Root
    {
        get
        {
            lock (this)
            {
                var t = File.GetLastWriteTimeUtc(path);
                if (t == _mtime) return _root;
                try { _root = JsonNode.Parse(File.ReadAllText(path))!.AsObject(); _mtime = t; _loaded = DateTime.UtcNow; }
                catch (Exception ex) when (_mtime != default) { Console.Error.WriteLine("scenario not reloaded: " + ex.Message); }
                return _root;
            }
        }
    }

    public (string User, string Password) Login => ((string?)Root["login"]?["user"] ?? "", (string?)Root["login"]?["password"] ?? "");

    /// <summary>The result sets of the first entry (the instance's own, then "common") whose fragment occurs in the SQL; null when none does.</summary>
    public List<ResultSet>? Answer(string instance, string sql)
    {
        var r = Root;
        var e = (r["instances"]?[instance]?["answers"]?.AsArray() ?? []).Concat(r["common"]?.AsArray() ?? [])
            .FirstOrDefault(e => sql.Contains((string)e!["match"]!, StringComparison.OrdinalIgnoreCase));
        return e == null ? null : (e["results"]?.AsArray() ?? []).Select(Set).ToList();
    }

    /// <summary>A result set is an array of row objects, or {"columns":[…],"rows":[[…]|{…},…]} (rows may be absent).</summary>
    static ResultSet Set(JsonNode? n)
    {
        var objRows = n as JsonArray ?? n?["rows"]?.AsArray() ?? [];
        var cols = ((n as JsonObject)?["columns"]?.AsArray().Select(c => (string)c!) ?? objRows.OfType<JsonObject>().SelectMany(o => o.Select(p => p.Key)))
            .Distinct().ToArray();
        var rows = objRows.Select(row => row is JsonArray a
            ? cols.Select((_, i) => Value(i < a.Count ? a[i] : null)).ToArray()
            : cols.Select(c => Value(row?[c])).ToArray()).ToArray();
        return new(cols, rows);
    }

    static readonly Regex Token = new(@"\{now(?:([+-]\d+)([smhd]))?\}");
    static readonly Regex Hex = new("^0x(?:[0-9A-Fa-f]{2})*$");

    static DateTime Time(Match m, DateTime now) => m.Groups[1].Success
        ? now + int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * m.Groups[2].Value switch
            { "s" => TimeSpan.FromSeconds(1), "m" => TimeSpan.FromMinutes(1), "h" => TimeSpan.FromHours(1), _ => TimeSpan.FromDays(1) }
        : now;

    static object? Value(JsonNode? n)
    {
        if (n is not JsonValue v) return n?.ToJsonString();
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<double>(out var d)) return d;
        var s = v.GetValue<string>();
        var m = Token.Match(s);
        if (m.Success && m.Length == s.Length) return Time(m, DateTime.UtcNow);
        if (Hex.IsMatch(s)) return Convert.FromHexString(s[2..]);
        return Token.Replace(s, x => Time(x, _loaded).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
    }
}
