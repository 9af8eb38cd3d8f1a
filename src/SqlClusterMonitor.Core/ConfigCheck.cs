using SqlClusterMonitor.Core.Checks;


namespace SqlClusterMonitor.Core;

/// <summary>
/// A state change of one check between two runs; a null state means the check was absent.
/// </summary>
public sealed record CheckChange(string Key, string Id, string Title, string Target, Light? Before, Light? After);

/// <summary>
/// A full configuration check run (phase A, B or C).
/// </summary>
public sealed class ConfigRun
{
    public string Id { get; init; } = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
    public string Phase { get; init; } = "C";
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime FinishedAt { get; set; }
    public object? Topology { get; set; }
    public List<CheckResult> Checks { get; set; } = new();
    public Light Overall => Lights.Worst(Checks.Where(c => c.Area is not "health" and not "performance"));
    public List<string> Errors { get; set; } = new();
    public List<CheckChange> Changes { get; set; } = new();
    /// <summary>
    /// Id of the previous run diffed against.
    /// </summary>
    public string? PreviousId { get; set; }
    /// <summary>
    /// Path to the generated Markdown report; null when writing failed.
    /// </summary>
    public string? ReportFile { get; set; }
}

/// <summary>
/// Runs the persisted configuration checks (cluster, DNS, AD, mirroring, AG,
/// service accounts, firewall, logins, backup) and keeps the one in-flight run.
/// </summary>
public static class ConfigCheck
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static ConfigRun? _last;

    /// <summary>
    /// Progress text of the run in flight, or null when idle.
    /// </summary>
    public static string? Progress { get; private set; }
    public static bool Running => Gate.CurrentCount == 0;
    private static string ResultDir => Path.Combine(AppConfig.DataDir, "results");
    /// <summary>
    /// The most recent run, loaded from disk once per process.
    /// </summary>
    public static ConfigRun? Last => _last ??= LoadNewest();

    /// <summary>
    /// All evaluation functions over the collected facts. A function that throws
    /// yields one error result instead of losing the whole run.
    /// </summary>
    public static List<CheckResult> Evaluate(Facts f)
    {
        var all = new List<CheckResult>();
        foreach (var (area, run) in new (string, Func<Facts, List<CheckResult>>)[]
        {
            ("cluster", Checks.ClusterChecks.Run), ("dns", Checks.DnsChecks.Run),
            ("ad", Checks.AdChecks.Run), ("mirroring", Checks.MirroringChecks.Run),
            ("ag", Checks.AgChecks.Run), ("service", Checks.ServiceChecks.Run),
            ("firewall", Checks.FirewallChecks.Run), ("logins", Checks.LoginChecks.Run),
            ("backup", Checks.BackupChecks.Run),
            ("health", Checks.HealthChecks.FromFacts)
        })
        {
            try { all.AddRange(run(f)); }
            catch (Exception ex) { all.Add(new CheckResult { Id = $"{area.ToUpperInvariant()}-ERR", Area = area, Title = "Evaluation error", State = Light.Grey, Target = area, Detail = ex.Message }); }
        }
        return all;
    }

    /// <summary>
    /// Greys out checks not evaluated in the given phase, folding the current
    /// state into the detail text.
    /// </summary>
    public static List<CheckResult> ApplyPhase(IEnumerable<CheckResult> checks, string phase)
        => checks.Select(c =>
        {
            if (c.Phases.Contains(phase)) return c;
            return c with { State = Light.Grey, Detail = $"Phase {(c.Phases.Contains('B') ? "B (post-installation)" : "C (re-check)")} check – not scored in phase {phase}." + (c.State != Light.Grey ? $" Current result: {c.State.ToString().ToLowerInvariant()}." : "") };
        }).ToList();

    /// <summary>
    /// Runs a configuration check, diffs it against the previous one and persists
    /// both JSON result and Markdown report. Only one run at a time.
    /// </summary>
    public static async Task<ConfigRun> Run(string phase = "C")
    {
        if (phase is not ("A" or "B" or "C")) throw new InvalidOperationException("Phase must be A, B or C");
        if (!await Gate.WaitAsync(0)) throw new InvalidOperationException("A configuration check is already running");
        var run = new ConfigRun { Phase = phase };
        try
        {
            Live.Emit("config-progress", new { running = true, step = Progress = "Starting" });
            var facts = await Collector.Collect(p => Live.Emit("config-progress", new { running = true, step = Progress = p }));

            run.Topology = facts.Topo.View();
            run.Errors.AddRange(facts.Topo.Errors);
            run.Errors.AddRange(facts.Sql.Values.Where(i => !i.Connected).Select(i => $"{i.Name}: {i.Error}"));
            run.Errors.AddRange(facts.Nodes.Where(n => JsonX.S(JsonX.Get(n.Value, "errors"), "connect") != null).Select(n => $"{n.Key}: {JsonX.S(JsonX.Get(n.Value, "errors"), "connect")}"));

            Live.Emit("config-progress", new { running = true, step = Progress = "Evaluating" });
            run.Checks = ApplyPhase(Evaluate(facts), phase);
            run.FinishedAt = DateTime.UtcNow;

            var previous = Last;
            if (previous != null)
            {
                run.PreviousId = previous.Id;
                run.Changes = Diff(previous.Checks, run.Checks);
            }

            Directory.CreateDirectory(ResultDir);
            await File.WriteAllTextAsync(Path.Combine(ResultDir, $"config-{run.Id}.json"), Json.Serialize(run));
            try
            {
                Directory.CreateDirectory(AppConfig.ReportDir);
                run.ReportFile = Path.Combine(AppConfig.ReportDir, $"config-check-{run.Id}.md");
                await File.WriteAllTextAsync(run.ReportFile, Report.Markdown(run));
            }
            catch (Exception ex) { run.ReportFile = null; run.Errors.Add($"Report not written: {ex.Message}"); }
            await File.WriteAllTextAsync(Path.Combine(ResultDir, $"config-{run.Id}.json"), Json.Serialize(run));
            _last = run;

            Live.Emit("config-done", Summary(run));
            if (previous != null) MonitorLog.Seed("config", previous.Checks.Where(c => c.State != Light.Grey));
            MonitorLog.Track("config", run.Checks.Where(c => c.State != Light.Grey));
            MonitorLog.Event(Severity.Ok, "config", "RUN", Topology.Current?.ClusterName ?? "", $"configuration check phase {phase} finished", $"{run.Checks.Count(c => c.State == Light.Red)} red, {run.Checks.Count(c => c.State == Light.Yellow)} yellow, {run.Checks.Count(c => c.State == Light.Green)} green");
            return run;
        }
        catch (Exception ex)
        {
            run.Errors.Add(ex.Message);
            run.FinishedAt = DateTime.UtcNow;
            MonitorLog.Event(Severity.Warn, "config", "RUN", "", $"configuration check phase {phase} failed", ex.Message);
            Live.Emit("config-done", new { error = ex.Message });
            throw;
        }
        finally { Progress = null; Gate.Release(); }
    }

    /// <summary>
    /// State changes between two runs, keyed by Area + Id + Target so different
    /// availability groups or distributed AGs are tracked separately. Grey results
    /// are placeholders and ignored, but an appearing or disappearing real check
    /// is reported like any other change.
    /// </summary>
    public static List<CheckChange> Diff(List<CheckResult> before, List<CheckResult> after)
    {
        var a = before.GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.First());
        var b = after.GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.First());
        var changes = new List<CheckChange>();
        foreach (var (key, now) in b)
        {
            if (!a.TryGetValue(key, out var was)) { if (now.State != Light.Grey) changes.Add(new CheckChange(key, now.Id, now.Title, now.Target, null, now.State)); }
            else if (was.State != now.State) changes.Add(new CheckChange(key, now.Id, now.Title, now.Target, was.State, now.State));
        }
        foreach (var (key, was) in a.Where(x => !b.ContainsKey(x.Key) && x.Value.State != Light.Grey))
            changes.Add(new CheckChange(key, was.Id, was.Title, was.Target, was.State, null));
        return changes;
    }

    /// <summary>
    /// Compact per-run summary shared by the dashboard card and the history
    /// endpoint.
    /// </summary>
    public static object Summary(ConfigRun run) => new
    {
        run.Id, phase = run.Phase, run.StartedAt, finishedAt = run.FinishedAt, overall = run.Overall, run.Errors, run.ReportFile,
        lights = Lights.Summary(run.Checks, Areas.All.Select(a => a.Id).Where(id => id != "performance")),
        changes = run.Changes.Count,
        ageDays = (DateTime.UtcNow - run.FinishedAt).TotalDays,
        stale = (DateTime.UtcNow - run.FinishedAt).TotalDays > AppConfig.Current.Intervals.ConfigMaxAgeDays
    };

    /// <summary>
    /// The 50 most recent configuration check runs, newest first.
    /// </summary>
    public static List<object> History()
    {
        if (!Directory.Exists(ResultDir)) return new();
        return Directory.GetFiles(ResultDir, "config-*.json").OrderByDescending(x => x).Take(50)
            .Select(file => { try { return Summary(Json.Deserialize<ConfigRun>(File.ReadAllText(file))); } catch { return null; } })
            .Where(x => x != null).Select(x => x!).ToList();
    }

    /// <summary>
    /// Loads one run by id; null when the id is malformed or the file is gone.
    /// </summary>
    public static ConfigRun? Load(string id)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"^\d{8}-\d{6}$")) return null;
        var file = Path.Combine(ResultDir, $"config-{id}.json");
        return File.Exists(file) ? Json.Deserialize<ConfigRun>(File.ReadAllText(file)) : null;
    }

    private static ConfigRun? LoadNewest()
    {
        try
        {
            if (!Directory.Exists(ResultDir)) return null;
            var file = Directory.GetFiles(ResultDir, "config-*.json").OrderByDescending(x => x).FirstOrDefault();
            return file == null ? null : Json.Deserialize<ConfigRun>(File.ReadAllText(file));
        }
        catch { return null; }
    }
}
