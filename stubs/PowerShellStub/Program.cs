// Stand-in for Windows PowerShell 5.1 (powershell.exe -File <script> ...) and the Windows machines its helper
// scripts reach (cluster nodes, domain controller, DNS server): prints what src/ps/<script> prints for its
// arguments, from the "windows" key of the scenario (env SCM_SCENARIO, else stubs/scenario.json).
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var ic = StringComparison.OrdinalIgnoreCase;
var fi = Array.FindIndex(args, x => x.Equals("-File", ic));
var file = fi >= 0 && fi + 1 < args.Length ? args[fi + 1] : "";
if (!File.Exists(file))
{
    Console.Error.WriteLine($"The argument '{file}' to the -File parameter does not exist. Provide the path to an existing '.ps1' file as an argument to the -File parameter.");
    return 1;
}
var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
// Arguments after the script are taken strictly as name and value pairs, with leading dashes
// dropped. A switch given without a value therefore shifts every later pair, and a positional
// argument is read as a name. PowerShell binds switches and positional arguments to the script's
// parameters.
for (var i = fi + 2; i + 1 < args.Length; i += 2) p[args[i].TrimStart('-')] = args[i + 1];
string P(string k) => p.GetValueOrDefault(k) ?? "";
List<string> L(string k) => P(k).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

var path = Environment.GetEnvironmentVariable("SCM_SCENARIO") is { Length: > 0 } e ? e : Path.Combine(AppContext.BaseDirectory, "../../scenario.json");
// Time tokens {now}, {now-2h}, {gt:now-3d} (units s, m, h, d), UTC: ISO text, or generalized time with gt:.
var now = DateTime.UtcNow;
var text = Regex.Replace(File.ReadAllText(path), @"\{(gt:)?now(?:([+-]\d+)([smhd]))?\}", m =>
    now.AddSeconds(m.Groups[2].Success ? int.Parse(m.Groups[2].Value) * m.Groups[3].Value switch { "s" => 1, "m" => 60, "h" => 3600, _ => 86400 } : 0)
       .ToString(m.Groups[1].Success ? "yyyyMMddHHmmss'.0Z'" : "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
var w = JsonNode.Parse(text)!["windows"]!;
var opt = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
void Out(JsonNode n) { Console.Out.WriteLine(n.ToJsonString(opt)); Console.Out.Flush(); }
JsonArray Arr(JsonNode? n) => n as JsonArray ?? [];
// A node by its name (short or FQDN) or its address.
JsonNode? Node(string c) => w["nodes"]!.AsObject().FirstOrDefault(x => x.Key.Equals(c.Split('.')[0], ic) || (string?)x.Value!["address"] == c).Value;
const string Unreachable = "The RPC server is unavailable.";

switch (Path.GetFileName(file).ToLowerInvariant())
{
    case "collect-node.ps1":
        var node = Node(P("ComputerName"));
        if (node is null) { Console.Error.WriteLine($"Cannot open a CIM session to {P("ComputerName")}: {Unreachable}"); return 1; }
        foreach (var s in L("Sections"))
            Out(node["errors"]?[s] is { } er ? new JsonObject { ["section"] = s, ["error"] = er.DeepClone() }
                : (node[s] ?? (s == "cluster" ? w["cluster"] : null)) is { } d ? new JsonObject { ["section"] = s, ["data"] = d.DeepClone() }
                : new JsonObject { ["section"] = s, ["error"] = $"unknown section '{s}'" });
        return 0;

    case "collect-dnsserver.ps1":
        Out(new JsonArray(L("Servers").Select(s =>
        {
            if (w["dnsServers"]?[s] is not JsonObject x) return new JsonObject { ["server"] = s, ["ok"] = false, ["errors"] = new JsonObject { ["connect"] = Unreachable } };
            var o = new JsonObject { ["server"] = s };
            foreach (var (k, v) in x) o[k] = v?.DeepClone();
            o.Remove("records");
            if (!string.Equals((string?)o["zone"]?["name"], P("Zone"), ic)) { o.Remove("zone"); o["errors"]!["zone"] = $"zone {P("Zone")} not hosted on this server"; }
            else o["records"] = new JsonArray(L("Names").SelectMany(n =>
            {
                var rs = Arr(x["records"]).Where(r => ((string?)r!["name"] ?? "").Split('.')[0].Equals(n, ic)).Select(r => r!.DeepClone()).ToList();
                return rs.Count > 0 ? rs : [new JsonObject { ["name"] = n.Contains('.') ? n : $"{n}.{P("Zone")}", ["error"] = "no A record" }];
            }).ToArray());
            return (JsonNode)o;
        }).ToArray()));
        return 0;

    case "collect-ad.ps1":
        var ad = w["ad"]!.DeepClone().AsObject();
        if (P("Cno") == "") ad.Remove("cno");
        // One entry per name asked for, the name verbatim; one the directory lacks does not exist.
        JsonArray Pick(string key, string id, string arg) => new(L(arg).Select(v =>
        {
            var o = Arr(ad[key]).FirstOrDefault(x => string.Equals((string?)x![id], v, ic))?.DeepClone() as JsonObject ?? new JsonObject { ["exists"] = false };
            o[id] = v;
            return (JsonNode)o;
        }).ToArray());
        (ad["vcos"], ad["accounts"], ad["dnsRecords"]) = (Pick("vcos", "name", "Computers"), Pick("accounts", "account", "Accounts"), Pick("dnsRecords", "name", "DnsNames"));
        Out(ad);
        return 0;

    case "node-sampler.ps1":
        var nodes = L("Nodes").Select(x => x.Split('=', 2)).ToList();
        var every = Math.Max(1, int.Parse(P("EventsEvery")));
        // The camelCase health view of the cluster section (as HealthChecks.FromFacts builds it).
        var c = w["cluster"];
        var view = new JsonObject { ["quorum"] = c?["quorum"]?.DeepClone(), ["witnessDynamicWeight"] = c?["cluster"]?["WitnessDynamicWeight"]?.DeepClone() };
        foreach (var k in new[] { "nodes", "resources", "networks", "interfaces" })
            view[k] = new JsonArray(Arr(c?[k]).Select(x => (JsonNode)new JsonObject(x!.AsObject().Where(q => q.Key != "PrivateProperties")
                .Select(q => KeyValuePair.Create(q.Key == "SystemName" ? "node" : char.ToLower(q.Key[0]) + q.Key[1..], q.Value?.DeepClone())))).ToArray());
        // Events of the given nodes, each sent once, in the first event round after its time (a future time sends it later).
        var events = Arr(w["events"]).Where(x => nodes.Any(n => n[0].Equals((string?)x!["node"], ic))).Select(x => x!.DeepClone()).ToList();
        for (var round = 0; ; round++)
        {
            var line = new JsonObject
            {
                ["at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["nodes"] = new JsonObject(nodes.Select(n => KeyValuePair.Create<string, JsonNode?>(n[0],
                    Node(n[^1])?["counters"]?.DeepClone() ?? new JsonObject { ["ok"] = false, ["error"] = Unreachable }))),
                ["cluster"] = view.DeepClone(),
            };
            var due = round % every == 0 ? events.Where(x => DateTime.Parse((string)x["time"]!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) <= DateTime.UtcNow).ToList() : [];
            events.RemoveAll(due.Contains);
            line["events"] = new JsonArray(due.ToArray());
            Out(line);
            Thread.Sleep(int.Parse(P("IntervalSeconds")) * 1000);
        }

    // Any other script is not run but fails with exit code 1, where PowerShell would run the
    // script file.
    default:
        Console.Error.WriteLine($"{file}: this script has no stand-in output");
        return 1;
}
