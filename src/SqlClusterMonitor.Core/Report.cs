/*
 * Renders a finished ConfigRun as one Markdown document. The sections, in order, are a header
 * table drawn from the run and its topology JSON, per-area counts, changes against a previous run,
 * red and yellow findings grouped by area, a full table per area and any collection errors.
 * Areas.All sets the area order in every section, and areas with no checks are left out of the
 * per-area sections. Table values pass through Cell for escaping. Icon gives each Light the emoji
 * used throughout, with any unmatched value shown as the white circle.
 */
using System.Text;
using System.Text.Json;

namespace SqlClusterMonitor.Core;

/// <summary>Report rendering as Markdown.</summary>
public static class Report
{
    /// <summary>
    /// Phase codes mapped to header labels; the header falls back to the raw code when a phase is
    /// not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> PhaseNames = new()
    {
        ["A"] = "A – pre-installation",
        ["B"] = "B – post-installation",
        ["C"] = "C – re-check / drift",
    };

    public static string Icon(Light l) => l switch
    {
        Light.Green => "🟢",
        Light.Yellow => "🟡",
        Light.Red => "🔴",
        _ => "⚪",
    };

    /// <summary>
    /// A pipe would end the cell, so it is escaped. Carriage returns are dropped and newlines
    /// become &lt;br&gt; so a multi-line value stays in one table row. Null or empty input gives an
    /// empty cell.
    /// </summary>
    private static string Cell(string? s) =>
        string.IsNullOrEmpty(s) ? "" : s.Replace("|", "\\|").Replace("\r", "").Replace("\n", "<br>");

    /// <summary>Markdown report of the run.</summary>
    public static string Markdown(ConfigRun run)
    {
        // Topology may already be a JsonElement; anything else is serialized with the shared
        // options so the header can read it by property name either way.
        var topo = run.Topology is JsonElement j ? j : JsonSerializer.SerializeToElement(run.Topology, Json.Options);
        var sb = new StringBuilder();

        sb.AppendLine("# SQL Cluster Monitor – configuration check");
        sb.AppendLine();
        sb.AppendLine("| | |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Result | {Icon(run.Overall)} **{run.Overall.ToString().ToLowerInvariant()}** |");
        // Start time is shown in local time, and duration in whole seconds, so 90.4 s prints as
        // 90.
        sb.AppendLine($"| Date | {run.StartedAt.ToLocalTime():yyyy-MM-dd HH:mm} (duration {(run.FinishedAt - run.StartedAt).TotalSeconds:0} s) |");
        sb.AppendLine($"| Phase | {PhaseNames.GetValueOrDefault(run.Phase, run.Phase)} |");
        sb.AppendLine($"| Entry point | `{Str("entry")}` ({Str("serverName")}) |");
        sb.AppendLine($"| Cluster / domain | {Str("clusterName")} / {Str("domain")} |");
        // The topology lists are read only when the element is an object; GetProperty throws if an
        // entry lacks name, primary or address.
        if (topo.ValueKind == JsonValueKind.Object)
        {
            if (topo.TryGetProperty("availabilityGroups", out var ags))
                sb.AppendLine($"| Availability groups | {Cell(string.Join(", ", ags.EnumerateArray().Select(a => $"{a.GetProperty("name")} (primary {a.GetProperty("primary")})")))} |");
            if (topo.TryGetProperty("instances", out var ins))
                sb.AppendLine($"| Instances | {Cell(string.Join(", ", ins.EnumerateArray().Select(i => i.GetProperty("name").ToString())))} |");
            if (topo.TryGetProperty("nodes", out var nodes))
                sb.AppendLine($"| Nodes | {Cell(string.Join(", ", nodes.EnumerateArray().Select(n => $"{n.GetProperty("name")} ({n.GetProperty("address")})")))} |");
        }
        // Grey is counted apart as not checked and is never added to green.
        sb.AppendLine($"| Checks | {run.Checks.Count(c => c.State == Light.Red)} red, {run.Checks.Count(c => c.State == Light.Yellow)} yellow, {run.Checks.Count(c => c.State == Light.Green)} green, {run.Checks.Count(c => c.State == Light.Grey)} not checked |");

        // Local function used by the header rows above; it returns an empty string when topology
        // is not an object or lacks the key, leaving that cell blank.
        string Str(string key) => topo.ValueKind == JsonValueKind.Object && topo.TryGetProperty(key, out var v) ? v.ToString() : "";

        sb.AppendLine();
        sb.AppendLine("## Summary per area");
        sb.AppendLine();
        sb.AppendLine("| Area | State | 🔴 | 🟡 | 🟢 | ⚪ |");
        sb.AppendLine("|---|:-:|--:|--:|--:|--:|");
        // Follows Areas.All in its declared order and skips areas without checks; checks whose
        // area id is not in Areas.All do not show up in this table.
        foreach (var area in Areas.All.Where(a => run.Checks.Any(c => c.Area == a.Id)))
        {
            var cs = run.Checks.Where(c => c.Area == area.Id).ToList();
            // The area's light is Lights.Worst over that area's checks.
            sb.AppendLine($"| {area.Title} | {Icon(Lights.Worst(cs))} | {cs.Count(c => c.State == Light.Red)} | {cs.Count(c => c.State == Light.Yellow)} | {cs.Count(c => c.State == Light.Green)} | {cs.Count(c => c.State == Light.Grey)} |");
        }

        // Shown only when a previous run exists. In the table, a null Before marks a new check and
        // a null After marks one that is gone.
        if (run.PreviousId != null)
        {
            sb.AppendLine();
            sb.AppendLine($"## Changes since the previous run ({run.PreviousId})");
            sb.AppendLine();
            if (run.Changes.Count == 0)
            {
                sb.AppendLine("No changes.");
            }
            else
            {
                sb.AppendLine("| Check | Target | Before | Now |");
                sb.AppendLine("|---|---|:-:|:-:|");
                foreach (var ch in run.Changes)
                    sb.AppendLine($"| {ch.Id} {Cell(ch.Title)} | {Cell(ch.Target)} | {(ch.Before is { } b ? Icon(b) : "new")} | {(ch.After is { } a ? Icon(a) : "gone")} |");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Findings (red and yellow)");
        sb.AppendLine();
        // Sorted red first, then by area position; grouping afterwards reorders groups by area,
        // and the stable sort inside each group keeps red ahead of yellow.
        var findings = run.Checks.Where(c => c.State is Light.Red or Light.Yellow).OrderBy(c => c.State == Light.Red ? 0 : 1).ThenBy(c => AreaOrder(c.Area)).ToList();
        if (findings.Count == 0) sb.AppendLine("None.");
        foreach (var grp in findings.GroupBy(c => c.Area).OrderBy(g => AreaOrder(g.Key)))
        {
            // An area id missing from Areas.All uses the raw id as heading.
            sb.AppendLine($"### {Areas.All.FirstOrDefault(a => a.Id == grp.Key)?.Title ?? grp.Key}");
            sb.AppendLine();
            foreach (var f in grp.OrderBy(c => c.State == Light.Red ? 0 : 1))
            {
                sb.AppendLine($"- {Icon(f.State)} **{f.Id} {f.Title}** – {f.Target}");
                if (!string.IsNullOrEmpty(f.Value)) sb.AppendLine($"  - Current: {f.Value}");
                if (!string.IsNullOrEmpty(f.Expected)) sb.AppendLine($"  - Expected: {f.Expected}");
                if (!string.IsNullOrEmpty(f.Detail)) sb.AppendLine($"  - {f.Detail}");
                // Doc has the form file#section; without a '#', ElementAtOrDefault yields null and
                // the section text is empty.
                if (!string.IsNullOrEmpty(f.Doc))
                    sb.AppendLine($"  - Info: `info/{f.Doc.Split('#')[0]}` section {f.Doc.Split('#').ElementAtOrDefault(1)}");
                if (!string.IsNullOrEmpty(f.Fix))
                {
                    sb.AppendLine("  - Fix:");
                    sb.AppendLine();
                    // The fenced block and each fix line are indented four spaces so the block
                    // nests under its list item.
                    sb.AppendLine("    ```");
                    foreach (var ln in f.Fix.Split('\n')) sb.AppendLine("    " + ln);
                    sb.AppendLine("    ```");
                }
            }
            sb.AppendLine();
        }

        sb.AppendLine("## All checks");
        foreach (var area in Areas.All.Where(a => run.Checks.Any(c => c.Area == a.Id)))
        {
            sb.AppendLine();
            sb.AppendLine($"### {area.Title}");
            sb.AppendLine();
            sb.AppendLine("| | Check | Target | Current | Expected | Detail |");
            sb.AppendLine("|:-:|---|---|---|---|---|");
            foreach (var c in run.Checks.Where(c => c.Area == area.Id))
                sb.AppendLine($"| {Icon(c.State)} | {c.Id} {Cell(c.Title)} | {Cell(c.Target)} | {Cell(c.Value)} | {Cell(c.Expected)} | {Cell(c.Detail)} |");
        }

        // The errors section appears only when collection recorded at least one error.
        if (run.Errors.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Collection errors");
            sb.AppendLine();
            foreach (var e in run.Errors) sb.AppendLine($"- {Cell(e)}");
        }

        sb.AppendLine();
        sb.AppendLine("Thresholds and explanations: knowledge base `info\\` of SQL Cluster Monitor. ⚪ = not checked (permission, connectivity, other phase) – never counts as green.");

        return sb.ToString();
    }

    /// <summary>
    /// Position of the area in Areas.All; an id not found gives the default tuple, index 0, so it
    /// sorts with the first area.
    /// </summary>
    private static int AreaOrder(string id) => Areas.All.Select((a, i) => (a.Id, i)).FirstOrDefault(x => x.Id == id).i;
}
