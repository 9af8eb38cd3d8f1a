namespace SqlClusterMonitor.Core;

using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

/// <summary>The monitoring log.  Check results are written as plain or JSON lines to a rotating
/// file, with local time and its offset.  Each line is also published as a <c>log</c> event and
/// can optionally go to the Windows event log.  Format, file, rotation, minimum level, objectives
/// and the event log come from the log settings.</summary>
public static class MonitorLog
{
    /// <summary>Event Viewer source the events are written under, in the 'Application' log.</summary>
    public const string EventSource = "SQL Cluster Monitor";

    static readonly object Gate = new();
    /// <summary>
    /// Objective → check key → last severity, and whether that state got a line (Reported). Read
    /// and written only under Gate.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, (Severity State, bool Reported)>> Known = new();
    static DateTime? _lastWrite;
    static long _written;
    static string? _lastError;
    static string? _eventLogError;
    /// <summary>
    /// MinValue makes the first Heartbeat call write at once.
    /// </summary>
    static DateTime _lastHeartbeat = DateTime.MinValue;

    // Seams so a test can write into a scratch directory with a controlled clock.
    internal static Func<LogSettings> Settings = () => AppConfig.Current.Log;
    internal static Func<string> Folder = () => AppConfig.LogDir;
    internal static Func<DateTimeOffset> Now = () => DateTimeOffset.Now;
    internal static Action SaveSettings = AppConfig.Save;
    static readonly UTF8Encoding Utf8 = new(false);

    public static string FilePath => Path.Combine(Folder(), Settings().FileName);

    public static Severity FromLight(Light l, bool informational = false) => l switch
    {
        Light.Red when informational => Severity.Warn,
        Light.Red => Severity.Crit,
        Light.Yellow => Severity.Warn,
        Light.Grey => Severity.Unknown,
        _ => Severity.Ok,
    };

    public static string Keyword(Severity s) => s switch
    {
        Severity.Ok => "OK", Severity.Info => "INFO", Severity.Unknown => "UNKNOWN",
        Severity.Warn => "WARN", _ => "CRIT",
    };

    /// <summary>
    /// Order used against the minimum level: Ok 0, Info 1, Warn and Unknown 2, Crit 3.
    /// </summary>
    static int Rank(Severity s) => s switch
    {
        Severity.Ok => 0, Severity.Info => 1, Severity.Crit => 3, _ => 2,
    };

    /// <summary>
    /// "info" → 1, "crit" → 3; any other string, "warn" included, → 2.
    /// </summary>
    static int Threshold(LogSettings s) => s.MinLevel switch { "info" => 1, "crit" => 3, _ => 2 };

    /// <summary>Monitoring log on or off.  The switch itself is logged: the 'off' line before
    /// logging stops, the 'on' line once it has started again.</summary>
    public static void SetEnabled(bool on)
    {
        var s = Settings();
        if (s.Enabled == on) return;
        // Written while Enabled is still true, so the off line itself reaches the file.
        if (!on) Write(new(Now(), Severity.Info, "app", "LOG", Environment.MachineName,
            "monitoring log switched off", null, null, null, Topology.Current?.ClusterName));
        // Same lock that Apply holds while copying fields into this object.
        lock (s) s.Enabled = on;
        SaveSettings();
        if (on)
        {
            // First check after 'on' never announces "no longer reported".
            Reset();
            Write(new(Now(), Severity.Info, "app", "LOG", Environment.MachineName,
                "monitoring log switched on", null, null, null, Topology.Current?.ClusterName));
        }
    }

    /// <summary>Apply saved log settings to the live ones, in place.  Enabled switches through
    /// SetEnabled so the transitions are logged.</summary>
    public static void Apply(LogSettings n)
    {
        var current = Settings();
        lock (current)
        {
            // Only public fields are copied; a setting kept as a property would not be applied
            // here.
            foreach (var f in typeof(LogSettings).GetFields())
                if (f.Name != "Enabled") f.SetValue(current, f.GetValue(n));
        }
        // A new target name gets a fresh try (and one fresh error line, should it still fail).
        lock (Gate) _eventLogError = null;
        // SetEnabled saves on its own, so each path saves exactly once.
        if (current.Enabled != n.Enabled) SetEnabled(n.Enabled);
        else SaveSettings();
    }

    /// <summary>The log and its rotated generations (.1 …) — file name, length, last written (UTC),
    /// whether it is the current log.</summary>
    public static List<object> Files()
    {
        var path = FilePath;
        var list = new List<object>();
        // Generation 0 may be missing and is skipped. Listing stops at the first missing rotated
        // generation, so any generation after a gap is not listed.
        for (var g = 0; ; g++)
        {
            var f = new FileInfo(g == 0 ? path : $"{path}.{g}");
            if (f.Exists) list.Add(new { name = f.Name, size = f.Length, updatedUtc = f.LastWriteTimeUtc, current = g == 0 });
            else if (g > 0) break;
        }
        return list;
    }

    /// <summary>Last lines of the log (exactly as on disk).  A file name selects one listed by
    /// Files: the current log, or a rotated generation — nothing else under the log folder.</summary>
    public static List<LogLine> Tail(string? file, int max)
    {
        var path = FilePath;
        if (!string.IsNullOrEmpty(file))
        {
            // The log's own name, or its own name with a generation number: Files never lists
            // anything else, so neither may Tail.
            var name = Path.GetFileName(path);
            // With name "monitor.log", "monitor.log.3" passes, while "monitor.log.0",
            // "monitor.log.x" and any other name throw. The suffix must parse as an int, so it
            // cannot contain a path separator.
            if (file != name && !(file.StartsWith(name + ".")
                && int.TryParse(file[(name.Length + 1)..], out var g) && g > 0))
                throw new InvalidOperationException("Unknown log file");
            path = Path.Combine(Folder(), file);
        }
        if (!File.Exists(path)) return new();
        // The sharing flags let Write keep appending and Roll keep renaming while this read is
        // open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A larger file is read only from its last 8 MiB (8,388,608 bytes).
        var big = fs.Length > 8 * 1024 * 1024;
        if (big) fs.Seek(-8 * 1024 * 1024, SeekOrigin.End);
        using var r = new StreamReader(fs, Utf8);
        if (big) r.ReadLine();   // partial first line after the seek
        var all = new List<string>();
        while (r.ReadLine() is { } l) if (l.Length > 0) all.Add(l);
        // max is clamped to 1..20000. Blank lines are dropped and the result is newest first.
        return all.TakeLast(Math.Clamp(max, 1, 20000)).Reverse().Select(Parse).ToList();
    }

    /// <summary>Parses one stored line back into its parts — JSON or the pipe-plain layout; an
    /// unrecognised line comes back whole as the detail, so nothing is lost to the viewer.</summary>
    public static LogLine Parse(string line)
    {
        if (line.StartsWith('{'))
        {
            try
            {
                using var d = JsonDocument.Parse(line);
                // A missing key gives "". A non-string element gives its raw JSON text.
                string F(string k) => d.RootElement.TryGetProperty(k, out var e) ? e.ToString() : "";
                return new(F("time"), F("level"), F("cluster"), F("objective"), F("id"), F("target"),
                    F("title"), F("value"), F("expected"), F("detail"));
            }
            catch (JsonException) { }
        }
        // At most 10 parts, so a " | " inside the detail stays in the last field. Level is trimmed
        // because Format pads it to 7 characters.
        var p = line.Split(" | ", 10);
        if (p.Length >= 10) return new(p[0], p[1].Trim(), p[2], p[3], p[4], p[5], p[6], p[7], p[8], p[9]);
        return new("", "", "", "", "", "", "", "", "", line);
    }

    /// <summary>Forgets every known result.</summary>
    public static void Reset()
    {
        lock (Gate) Known.Clear();
    }

    /// <summary>Seed an objective before its first round without writing lines, so the first real
    /// round reports only the changes.  An objective already known is left alone.</summary>
    public static void Seed(string objective, IEnumerable<CheckResult> checks)
    {
        var level = Threshold(Settings());
        lock (Gate)
        {
            if (Known.ContainsKey(objective)) return;
            var km = Known[objective] = new();
            foreach (var r in checks)
            {
                var st = FromLight(r.State, r.Informational);
                // Reported follows the same rule as Track's log test, so a seeded deviation at the
                // level can later be closed by a recovery line.
                km[r.Key] = (st, st != Severity.Ok && Rank(st) >= level);
            }
        }
    }

    /// <summary>Compares a round of checks with the last known results.  First sight is the
    /// baseline: only a deviation that reaches the minimum level is written.  A changed result is
    /// written when it reaches the level; otherwise a recovery or a drop below the level is
    /// written as OK if the previous result was reported (or the level is info).  A reported
    /// check that disappears logs 'no longer reported'.  Each returned entry is also written.
    /// Objectives whose logging is switched off write nothing.</summary>
    public static List<LogEntry> Track(string objective, IEnumerable<CheckResult> checks)
    {
        var settings = Settings();
        var entries = new List<LogEntry>();
        // Returns before touching Known, so a switched-off objective keeps its last known states.
        if (!settings.Enabled || !settings.Logs(objective)) return entries;
        var level = Threshold(settings);
        var cluster = Topology.Current?.ClusterName;
        lock (Gate)
        {
            if (!Known.TryGetValue(objective, out var km)) Known[objective] = km = new();
            var seen = new HashSet<string>();
            foreach (var r in checks)
            {
                if (!seen.Add(r.Key)) continue;   // duplicate keys count once
                var now = FromLight(r.State, r.Informational);
                var log = Rank(now) >= level && now != Severity.Ok;
                var added = entries.Count;
                if (!km.TryGetValue(r.Key, out var prev))
                {
                    // First sight is the baseline: ok rows never appear, only deviations do.
                    if (log) entries.Add(Entry(now, r, null));
                }
                else if (prev.State != now)
                {
                    if (log) entries.Add(Entry(now, r, "was " + Keyword(prev.State)));
                    else if (prev.Reported || level <= 1)
                        entries.Add(Entry(Severity.Ok, r,
                            now == Severity.Ok ? "recovered, was " + Keyword(prev.State)
                                : "below the log level now (" + Keyword(now) + "), was " + Keyword(prev.State)));
                }
                // Reported becomes the log flag whenever this round wrote a line; a recovery or
                // below-level line makes it false. With no line, it stays true only if the state
                // is unchanged. Example: Warn reported, then Warn again → still reported.
                km[r.Key] = (now, entries.Count > added ? log : prev.Reported && now == prev.State);
            }
            // A check that disappears: a reported one is closed with a line.
            foreach (var k in km.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                var p = km[k];
                if (p.Reported)
                {
                    // The key is split at its first '|' into id and target; a key without '|'
                    // gives an empty target.
                    var q = k.Split('|', 2);
                    entries.Add(new(Now(), Severity.Ok, objective, q[0], q.ElementAtOrDefault(1) ?? "",
                        "", null, null, "no longer reported, was " + Keyword(p.State), cluster));
                }
                // Every vanished key is forgotten, reported or not, so its return counts as first
                // sight.
                km.Remove(k);
            }
        }
        // Written after the lock is left; Write takes Gate itself, only around the file.
        foreach (var e in entries) Write(e);
        return entries;

        LogEntry Entry(Severity lv, CheckResult c, string? change) => new(Now(), lv, objective, c.Id, c.Target,
            c.Title, c.Value, c.Expected,
            string.Join(" – ", new[] { change, c.Detail }.Where(x => !string.IsNullOrWhiteSpace(x))), cluster);
    }

    /// <summary>One of the monitor's own events.  OK and Info events are always written; any
    /// other level only when it reaches the log's minimum level.</summary>
    public static void Event(Severity level, string objective, string id, string target, string title, string? detail = null)
    {
        var s = Settings();
        if (!s.Enabled || !s.Logs(objective)) return;
        if (level > Severity.Info && Rank(level) < Threshold(s)) return;
        Write(new LogEntry(Now(), level, objective, id, target, title, null, null, detail, Topology.Current?.ClusterName));
    }

    /// <summary>A heartbeat line every HeartbeatMinutes (0 — off) so a quiet file still proves the
    /// monitor is alive; the summary is built lazily, only at that time.</summary>
    public static void Heartbeat(Func<string> summary)
    {
        var s = Settings();
        if (!s.Enabled || s.HeartbeatMinutes <= 0) return;
        lock (Gate)
        {
            // The check and the stamp share one lock, so concurrent callers produce one heartbeat.
            // The interval uses the real UTC clock, not the Now seam.
            if (DateTime.UtcNow - _lastHeartbeat < TimeSpan.FromMinutes(s.HeartbeatMinutes)) return;
            _lastHeartbeat = DateTime.UtcNow;
        }
        Write(new(Now(), Severity.Info, "app", "HEARTBEAT", Environment.MachineName,
            "monitor running", summary(), null, null, Topology.Current?.ClusterName));
    }

    /// <summary>The current state of the log.</summary>
    public static object Status()
    {
        var s = Settings(); var path = FilePath;
        lock (Gate) return new
        {
            enabled = s.Enabled, file = path, exists = File.Exists(path),
            sizeBytes = File.Exists(path) ? new FileInfo(path).Length : 0L,
            lastWriteUtc = _lastWrite, writtenThisRun = _written, error = _lastError,
            eventLog = s.EventLog, eventLogError = _eventLogError,
        };
    }

    /// <summary>Replacement → kept one line: server and notes are free text.</summary>
    static string Clean(string? s) => (s ?? "").Replace("\r", " ").Replace("\n", " ").Replace("|", "/").Trim();

    /// <summary>One entry as written to the file.  JSON keeps the time zone offset, separators
    /// align the columns of a plain line.</summary>
    public static string Format(LogEntry e, string format) => format == "json"
        ? JsonSerializer.Serialize(new
        {
            time = e.Time.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture), level = Keyword(e.Level),
            cluster = e.Cluster ?? "", objective = e.Objective, id = e.Id, target = e.Target,
            title = e.Title, value = e.Value ?? "", expected = e.Expected ?? "", detail = e.Detail ?? "",
        })
        : string.Join(" | ", e.Time.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture), Keyword(e.Level).PadRight(7),
            Clean(e.Cluster), e.Objective, Clean(e.Id), Clean(e.Target), Clean(e.Title),
            Clean(e.Value), Clean(e.Expected), Clean(e.Detail));

    /// <summary>Sole place that touches the file and the transport.</summary>
    static void Write(LogEntry e)
    {
        var settings = Settings();
        // Only exactly "json" selects JSON; any other format writes the plain layout.
        var line = Format(e, settings.Format) + Environment.NewLine;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder());
                var path = FilePath;
                // Roll is told the size of this line, so the append that would cross MaxSizeMb
                // goes to a fresh file. An empty file is never rolled, so one oversize line is
                // still written.
                Roll(path, Utf8.GetByteCount(line), settings);
                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    var b = Utf8.GetBytes(line);
                    fs.Write(b, 0, b.Length);
                }
                _lastWrite = DateTime.UtcNow;
                _written++;
                // A successful write clears the previous error.
                _lastError = null;
            }
            catch (Exception ex) { _lastError = ex.Message; }
        }
        // Runs even when the file write failed. Parsing the formatted line gives listeners the
        // same shape that Tail returns.
        Live.Emit("log", Parse(line.TrimEnd()));
        if (settings.EventLog) WriteEvent(e);
    }

    /// <summary>Size and calendar-day rotation: at most MaxSizeMb per file, MaxFiles kept,
    /// anything beyond swept.</summary>
    internal static void Roll(string path, int nextBytes, LogSettings s)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists || fi.Length == 0) return;
        // MaxSizeMb 5 → 5,242,880 bytes. The long arithmetic keeps sizes above 2047 MB from
        // overflowing.
        var tooBig = fi.Length + nextBytes > s.MaxSizeMb * 1024L * 1024L;
        // Compares local calendar dates of the file's last write and of Now().
        var newDay = s.Daily && fi.LastWriteTime.Date != Now().LocalDateTime.Date;
        if (!tooBig && !newDay) return;
        // MaxFiles 3: .3 is deleted, .2 → .3, .1 → .2, then the log → .1. Moving from the highest
        // number down means nothing is overwritten.
        var oldest = $"{path}.{s.MaxFiles}";
        if (File.Exists(oldest)) File.Delete(oldest);
        for (var g = s.MaxFiles - 1; g >= 1; g--)
            if (File.Exists($"{path}.{g}")) File.Move($"{path}.{g}", $"{path}.{g + 1}", true);
        File.Move(path, path + ".1", true);
        // Anything left behind by a larger MaxFiles in an earlier setting goes too.
        for (var g = s.MaxFiles + 1; File.Exists($"{path}.{g}"); g++) File.Delete($"{path}.{g}");
    }

    /// <summary>Event ID per objective plus the severity level, recognisable in Event Viewer.</summary>
    public static int EventId(LogEntry e) => e.Objective switch
    {
        "config" => 1100, "health" => 1200, "performance" => 1300, "misc" => 1400, _ => 1000,
    } + (int)e.Level;

    static void WriteEvent(LogEntry e)
    {
        try
        {
            var type = e.Level switch
            {
                Severity.Unknown or Severity.Warn => EventLogEntryType.Warning,
                Severity.Crit => EventLogEntryType.Error,
                _ => EventLogEntryType.Information,
            };
            var msg = $"{Keyword(e.Level)} {e.Objective} {e.Id} – {e.Title}\r\nTarget: {e.Target}\r\nCluster: {e.Cluster}\r\n" +
                $"Value: {e.Value}\r\nExpected: {e.Expected}\r\nDetail: {e.Detail}";
            // Throws when the source is not registered and cannot be created; the catch keeps the
            // message for Status.
            EventLog.WriteEntry(EventSource, msg, type, EventId(e));
            lock (Gate) _eventLogError = null;
        }
        catch (Exception ex)
        {
            lock (Gate)
                _eventLogError = ex.Message + " – register the source once as administrator: " +
                    "New-EventLog -LogName Application -Source \"" + EventSource + "\"";
        }
    }
}
