namespace SqlClusterMonitor.Tests;

/// <summary>The rules the jobs rest on: counter deltas, sustained states, confirmation, diffs and phases.</summary>
public class RuleTests
{
    static CheckResult Check(string id, Light state, string phases = "ABC", string target = "T") =>
        new() { Id = id, Area = "ag", Title = id, State = state, Target = target, Phases = phases };

    static Row R(params (string K, object? V)[] cells) { var r = new Row(); foreach (var (k, v) in cells) r[k] = v; return r; }

    [Fact]
    public void Counter_rates_need_two_batches_and_a_reset_is_unknown()
    {
        List<Row> Batch(double tx) =>
            [R(("object_name", "SQLServer:Databases"), ("counter_name", "Transactions/sec"), ("instance_name", "_Total"), ("cntr_value", tx), ("cntr_type", 272696576))];
        List<Row> Waits(double n, double ms) => [R(("wait_type", "WRITELOG"), ("waiting_tasks_count", n), ("wait_time_ms", ms))];
        var workers = R(("active_workers", 50), ("max_workers", 200));

        var first = Perf.FromCounters("rules", 0, Batch(1000), Waits(10, 100), workers);
        Assert.Null(first["tps"]);
        Assert.Equal(25, first["workers_pct"]);
        var second = Perf.FromCounters("rules", 10_000, Batch(1500), Waits(30, 500), workers);
        Assert.Equal(50, second["tps"]);
        Assert.Equal(20, second["writelog_ms"]);
        var reset = Perf.FromCounters("rules", 20_000, Batch(10), Waits(30, 500), workers);
        Assert.Null(reset["tps"]);
        Assert.Equal(0, reset["writelog_ms"]);
    }

    [Fact]
    public void Queue_rpo_is_zero_only_for_a_synchronized_synchronous_replica()
    {
        var q = R(("availability_mode_desc", "SYNCHRONOUS_COMMIT"), ("synchronization_state_desc", "SYNCHRONIZING"),
            ("est_data_loss_s", -3), ("redo_queue_size", 100), ("redo_rate", 50));
        Assert.Equal(0, Perf.FromQueues(q)["est_data_loss_s"]);
        Assert.Equal(2, Perf.FromQueues(q)["est_redo_s"]);
        q["est_data_loss_s"] = 12;
        Assert.Equal(12, Perf.FromQueues(q)["est_data_loss_s"]);
        q["synchronization_state_desc"] = "SYNCHRONIZED";
        Assert.Equal(0, Perf.FromQueues(q)["est_data_loss_s"]);
    }

    [Fact]
    public void Sustained_state_needs_three_bad_readings()
    {
        var m = Perf.Catalog(new TargetSettings()).Single(x => x.Key == "cpu_pct");
        List<Point> P(params double?[] v) => v.Select((x, i) => new Point(i, x)).ToList();
        Assert.Equal(Light.Red, Perf.Sustained(m, P(90, 95, 99)));
        Assert.Equal(Light.Yellow, Perf.Sustained(m, P(90, 75, 99)));
        Assert.Equal(Light.Yellow, Perf.Sustained(m, P(10, 10, 99)));
        Assert.Equal(Light.Green, Perf.Sustained(m, P(99, 99, 10)));
        Assert.Equal(Light.Grey, Perf.Sustained(m, P(null, null)));
    }

    [Fact]
    public void Red_is_confirmed_by_the_next_sample_but_for_quorum_primary_and_incidents()
    {
        List<CheckResult> now = [Check("H-04", Light.Red), Check("H-10", Light.Red)];
        var first = Live.Confirm(now, []);
        Assert.Equal([Light.Yellow, Light.Red], first.Select(c => c.State));
        Assert.Contains("confirmed at the next one", first[0].Detail);
        Assert.Equal([Light.Red, Light.Red], Live.Confirm(now, now).Select(c => c.State));
    }

    [Fact]
    public void Diff_reports_changes_new_and_gone_checks_but_not_greys()
    {
        List<CheckResult> before = [Check("AG-01", Light.Green), Check("AG-02", Light.Red), Check("AG-03", Light.Grey), Check("AG-04", Light.Yellow)];
        List<CheckResult> after = [Check("AG-01", Light.Red), Check("AG-05", Light.Green), Check("AG-06", Light.Grey), Check("AG-04", Light.Yellow)];
        var d = ConfigCheck.Diff(before, after).ToDictionary(c => c.Id);
        Assert.Equal(["AG-01", "AG-05", "AG-02"], d.Keys);
        Assert.Equal((Light.Green, Light.Red), (d["AG-01"].Before, d["AG-01"].After));
        Assert.Null(d["AG-05"].Before);
        Assert.Null(d["AG-02"].After);
    }

    [Fact]
    public void A_check_of_another_phase_is_grey_and_keeps_its_result_in_the_detail()
    {
        var c = ConfigCheck.ApplyPhase([Check("CLU-01", Light.Red, "BC"), Check("CLU-02", Light.Red, "ABC")], "A");
        Assert.Equal([Light.Grey, Light.Red], c.Select(x => x.State));
        Assert.Equal("Phase B (post-installation) check – not scored in phase A. Current result: red.", c[0].Detail);
    }

    [Fact]
    public void Informational_red_counts_as_yellow()
    {
        Assert.Equal(Light.Yellow, Lights.Worst([Check("X", Light.Red) with { Informational = true }, Check("Y", Light.Green)]));
        Assert.Equal(Light.Red, Lights.Worst([Check("X", Light.Red), Check("Y", Light.Grey)]));
    }

    [Fact]
    public void Report_names_the_entry_point_and_the_availability_groups()
    {
        var topo = new Topology
        {
            Entry = new SqlEndpoint("SQL01", "10.0.0.1", 1433, ""), EntryServerName = "SQL01",
            Ags = [new AgInfo("AG1", "SQL01", ["SQL01", "SQL02"], [])],
        };
        var md = Report.Markdown(new ConfigRun { Phase = "B", Topology = topo.View(), Checks = [Check("AG-01", Light.Red)] });
        Assert.Contains("| Entry point | `10.0.0.1,1433` (SQL01) |", md);
        Assert.Contains("| Availability groups | AG1 (primary SQL01) |", md);
        Assert.Contains("🔴 **AG-01 AG-01**", md);
    }
}
