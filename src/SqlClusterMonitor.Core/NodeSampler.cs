/*
 * Keeps one background PowerShell process running node-sampler.ps1 for the current topology and
 * collects what it prints. Ensure starts or restarts it when the nodes, sampling interval or
 * Windows settings change. OnLine stores each JSON line as the latest snapshot and queues that
 * line's events, and DrainEvents hands the queued events out. Gate guards all shared fields, and
 * Stop clears the snapshot along with the process.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SqlClusterMonitor.Core;

/// <summary>
/// Long-lived PowerShell that samples OS/disk counters from every node and emits
/// one JSON line per round.
/// </summary>
public static class NodeSampler
{
    private static readonly object Gate = new();
    private static readonly List<JsonNode> PendingEvents = new();
    private static Process? _proc;
    private static string? _key;
    private static JsonNode? _latest;
    private static long _latestAt;
    private static string? _error;
    private static long _startedAt;

    public static JsonNode? Latest { get { lock (Gate) return _latest; } }
    public static long LatestAt { get { lock (Gate) return _latestAt; } }
    /// <summary>
    /// Reports whether the process is alive, the last update time (null before any line), the last
    /// error, and ok and error for each node in the latest snapshot's nodes object.
    /// </summary>
    public static object Status()
    {
        lock (Gate)
            return new
            {
                Running = _proc is { HasExited: false },
                Updated = _latestAt == 0 ? (long?)null : _latestAt,
                Error = _error,
                Nodes = JsonX.Get(_latest, "nodes") is JsonObject o ? o.Select(x => new
                {
                    Name = x.Key, Ok = JsonX.B(x.Value, "ok"), Error = JsonX.S(x.Value, "error"),
                }).ToList() : null,
            };
    }

    public static void Ensure(Topology t)
    {
        if (t.Nodes.Count == 0) return;
        WindowsSettings w = AppConfig.Current.Windows;
        string hosts = string.Join(",", t.Nodes.Select(n => n.Name + "=" + (n.Address ?? n.Name)));
        // Samples at the shorter of the perf and health intervals but never under 5 seconds, e.g.
        // 15 and 30 give 15, while 2 and 30 give 5.
        int interval = Math.Max(5, Math.Min(AppConfig.Current.Intervals.PerfSeconds,
                                            AppConfig.Current.Intervals.HealthSeconds));
        // A change in hosts, interval, protocol, user or password changes this key and forces a
        // restart.
        string key = $"{hosts}|{interval}|{w.Protocol}|{w.User}|{w.Password.GetHashCode()}";
        lock (Gate)
        {
            if (_proc is { HasExited: false } && key == _key) return;
            // A process that exited under an unchanged key is not relaunched until 30 seconds
            // after its start, so a failing script restarts at most about every 30 seconds.
            if (_proc is { HasExited: true } && key == _key && Clock.Now - _startedAt < 30000) return;
        }
        // Called outside the lock because Stop takes Gate itself.
        Stop();
        ProcessStartInfo psi = PowerShell.StartInfo("node-sampler.ps1", new[]
        {
            "-Nodes", hosts, "-IntervalSeconds", interval.ToString(),
            "-Protocol", w.Protocol,
            "-EventsEvery", Math.Max(1, 60 / interval).ToString(),
        }, w.Env());
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => OnLine(e.Data);
        // Only the newest non-empty stderr line is kept; the exit handler sets a message only when
        // no error is recorded.
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (Gate) _error = e.Data.Trim(); };
        p.Exited += (_, _) => { lock (Gate) _error ??= $"node sampler ended (exit code {SafeExitCode(p)})"; };
        p.Start();
        ChildProcesses.Track(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        lock (Gate) { _proc = p; _key = key; _error = null; _startedAt = Clock.Now; }
    }

    private static int? SafeExitCode(Process p) { try { return p.ExitCode; } catch { return null; } }

    private static void OnLine(string? line)
    {
        // Lines not starting with '{' are ignored, and lines that fail to parse are dropped by the
        // catch.
        if (string.IsNullOrWhiteSpace(line) || !line.TrimStart().StartsWith('{')) return;
        try
        {
            JsonNode j = JsonNode.Parse(line)!;
            lock (Gate)
            {
                _latest = j;
                _latestAt = Clock.Now;
                if (JsonX.A(j, "events") is { } ev)
                    foreach (JsonNode e in ev) PendingEvents.Add(e!.DeepClone());
                // The queue keeps at most the newest 1000 events and drops the oldest.
                if (PendingEvents.Count > 1000) PendingEvents.RemoveRange(0, PendingEvents.Count - 1000);
            }
        }
        catch { }
    }

    /// <summary>Events received from the sampler since the last drain.</summary>
    public static List<JsonNode> DrainEvents()
    {
        lock (Gate)
        {
            // Copying and clearing under one lock means each event is returned by only one drain.
            var copy = PendingEvents.ToList();
            PendingEvents.Clear();
            return copy;
        }
    }

    public static void Stop()
    {
        Process? p;
        lock (Gate)
        {
            // State is cleared under the lock, but the kill runs outside it so output handlers
            // that take Gate are not held up.
            p = _proc; _proc = null; _key = null; _latest = null; _latestAt = 0;
        }
        if (p == null) return;
        // Kill(true) ends the whole process tree; exceptions, such as the process exiting in the
        // meantime, are ignored.
        try { if (!p.HasExited) p.Kill(true); } catch { }
        p.Dispose();
    }
}
