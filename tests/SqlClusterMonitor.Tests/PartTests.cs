using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Tests;

/// <summary>The monitoring log's tracking, rotation and parsing, the node agent merge and the DNS wire format.</summary>
public class PartTests
{
    static CheckResult Check(string id, Light state) => new() { Id = id, Area = "health", Title = id, State = state, Target = "SQL01" };

    static T WithLog<T>(LogSettings s, Func<string, T> body)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (settings, folder, save) = (MonitorLog.Settings, MonitorLog.Folder, MonitorLog.SaveSettings);
        (MonitorLog.Settings, MonitorLog.Folder, MonitorLog.SaveSettings) = (() => s, () => dir, () => { });
        MonitorLog.Reset();
        try { return body(dir); }
        finally { (MonitorLog.Settings, MonitorLog.Folder, MonitorLog.SaveSettings) = (settings, folder, save); MonitorLog.Reset(); }
    }

    [Fact]
    public void Track_writes_deviations_changes_recoveries_and_disappearances()
    {
        var lines = WithLog(new LogSettings(), dir =>
        {
            Assert.Equal(["X-02"], MonitorLog.Track("health", [Check("X-01", Light.Green), Check("X-02", Light.Red)]).Select(e => e.Id));
            var changed = MonitorLog.Track("health", [Check("X-01", Light.Yellow), Check("X-02", Light.Green), Check("X-03", Light.Green)]);
            Assert.Equal(["X-01 Warn was OK", "X-02 Ok recovered, was CRIT"], changed.Select(e => $"{e.Id} {e.Level} {e.Detail}"));
            Assert.Equal(["X-01 no longer reported, was WARN"], MonitorLog.Track("health", [Check("X-03", Light.Green)]).Select(e => $"{e.Id} {e.Detail}"));
            return MonitorLog.Tail(null, 10);
        });
        Assert.Equal(["OK X-01", "OK X-02", "WARN X-01", "CRIT X-02"], lines.Select(l => $"{l.Level} {l.Id}"));
        Assert.Equal("SQL01", lines[3].Target);
    }

    [Fact]
    public void An_objective_switched_off_and_levels_below_the_minimum_write_nothing()
    {
        var s = new LogSettings { Health = false, MinLevel = "crit" };
        WithLog(s, _ =>
        {
            Assert.Empty(MonitorLog.Track("health", [Check("X-01", Light.Red)]));
            Assert.Empty(MonitorLog.Track("misc", [Check("X-01", Light.Yellow)]));
            Assert.Single(MonitorLog.Track("misc", [Check("X-01", Light.Red)]));
            Assert.Throws<InvalidOperationException>(() => MonitorLog.Tail("../config.json", 5));
            return 0;
        });
    }

    [Fact]
    public void Roll_shifts_generations_by_size_and_day_and_sweeps_the_rest()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "monitor.log");
        var s = new LogSettings { MaxSizeMb = 1, MaxFiles = 2 };
        foreach (var g in new[] { "", ".1", ".2", ".3" }) File.WriteAllText(path + g, g);
        MonitorLog.Roll(path, 10, s);
        Assert.True(File.Exists(path));
        File.WriteAllBytes(path, new byte[1024 * 1024]);
        MonitorLog.Roll(path, 10, s);
        Assert.False(File.Exists(path));
        Assert.Equal(1024 * 1024, new FileInfo(path + ".1").Length);
        Assert.Equal(".1", File.ReadAllText(path + ".2"));
        Assert.False(File.Exists(path + ".3"));
        File.WriteAllText(path, "old");
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-1));
        MonitorLog.Roll(path, 10, new LogSettings { MaxFiles = 2, Daily = true });
        Assert.Equal("old", File.ReadAllText(path + ".1"));
    }

    [Fact]
    public void Parse_reads_plain_and_json_lines_and_keeps_anything_else_whole()
    {
        var e = new LogEntry(DateTimeOffset.Now, Severity.Crit, "health", "H-04", "SQL02", "Replica state", "DISCONNECTED", "CONNECTED", "a | b", "SQLCLU01");
        foreach (var format in new[] { "plain", "json" })
        {
            var l = MonitorLog.Parse(MonitorLog.Format(e, format));
            Assert.Equal(("CRIT", "SQLCLU01", "H-04", "SQL02", "DISCONNECTED"), (l.Level, l.Cluster, l.Id, l.Target, l.Value));
            Assert.Equal(format == "json" ? "a | b" : "a / b", l.Detail);
        }
        Assert.Equal("free text", MonitorLog.Parse("free text").Detail);
    }

    [Fact]
    public void Node_output_fills_only_the_requested_sections_and_connect_only_without_data()
    {
        var doc = Collector.MergeNodeOutput("SQL01", "WARNING: x\n{\"section\":\"os\",\"data\":{\"domain\":\"corp\"}}\n{\"section\":\"power\",\"error\":\"Access is denied.\"}\nnot json {",
            "exit code 0", "os,services,power");
        Assert.Equal("corp", doc.Get("os").S("domain"));
        var errors = doc.Get("errors")!.AsObject();
        Assert.Equal(["power", "services"], errors.Select(x => x.Key).Order());
        Assert.Equal("Access is denied.", errors["power"]!.ToString());
        Assert.True(doc.B("ok"));
        var none = Collector.MergeNodeOutput("SQL02", "", "WinRM cannot complete the operation", "cluster");
        Assert.Equal(["cluster", "connect"], none.Get("errors")!.AsObject().Select(x => x.Key).Order());
        Assert.False(none.B("ok"));
        Assert.Equal("old", Collector.MergeNodeOutput("SQL03", "{\"node\":\"old\"}", "", "os").S("node"));
    }

    [Fact]
    public void Dns_answers_follow_compression_pointers_and_reject_foreign_ids()
    {
        var q = DnsClient.BuildQuery(0x1234, "agl1.corp.example.com", 1);
        var m = q.ToList();
        m[2] = 0x81; m[3] = 0x80; m[7] = 2;   // response, no error, two answers
        m.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 1, 44, 0, 4, 127, 0, 0, 20 });
        m.AddRange(new byte[] { 0xC0, 12, 0, 5, 0, 1, 0, 0, 0, 60, 0, 2, 0xC0, 17 });
        var (rcode, records) = DnsClient.Parse(m.ToArray(), 0x1234);
        Assert.Equal("NOERROR", rcode);
        Assert.Equal(["agl1.corp.example.com A 127.0.0.20 300", "agl1.corp.example.com CNAME corp.example.com 60"], records.Select(r => $"{r.Name} {r.Type} {r.Data} {r.Ttl}"));
        m[3] = 0x83;
        Assert.Equal("NXDOMAIN", DnsClient.Parse(m.ToArray(), 0x1234).RCode);
        Assert.Throws<InvalidDataException>(() => DnsClient.Parse(m.ToArray(), 0x4321));
    }
}
