using System.Text.Json;

namespace SqlClusterMonitor.Core;

/// <summary>The monitor's settings: config.json in the data folder, defaults where it is absent.</summary>
public sealed class AppConfig
{
    /// <summary>Next to the executable: the bundled ps/ and info/.</summary>
    public static string BaseDir => AppContext.BaseDirectory;

    /// <summary>config.json, results/, reports/ and logs/: SQLCLUSTERMONITOR_DATA when set, else the executable's folder.</summary>
    public static string DataDir { get; set; } = System.Environment.GetEnvironmentVariable("SQLCLUSTERMONITOR_DATA") is { Length: > 0 } d ? Path.GetFullPath(d) : BaseDir;
    public static string ReportDir => Path.Combine(DataDir, "reports");
    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string InfoDir => Path.Combine(BaseDir, "info");
    private static string FilePath => Path.Combine(DataDir, "config.json");

    /// <summary>The file's form: <see cref="Json.Options"/> with the public fields of <see cref="LogSettings"/>.</summary>
    public static readonly JsonSerializerOptions FileOptions = new(Json.Options) { IncludeFields = true, WriteIndented = true };

    private static AppConfig? _current;
    /// <summary>
    /// Loaded on first access and then kept, so later edits to config.json are not reread. A
    /// missing file, or one holding only null, gives all defaults.
    /// </summary>
    public static AppConfig Current => _current ??= File.Exists(FilePath)
        ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), FileOptions) ?? new() : new();

    public SqlSettings Sql { get; set; } = new();
    public EnvironmentSettings Environment { get; set; } = new();
    public WindowsSettings Windows { get; set; } = new();
    public IntervalSettings Intervals { get; set; } = new();
    public TargetSettings Targets { get; set; } = new();
    public LogSettings Log { get; set; } = new();

    public static void Save()
    {
        // The data folder may be one named by SQLCLUSTERMONITOR_DATA that does not exist yet.
        // Creating a folder that already exists does nothing.
        Directory.CreateDirectory(DataDir);
        // Save writes Current. If nothing has read the settings yet, this first loads the file or
        // the defaults and writes them back.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, FileOptions));
    }

    /// <summary>A stored password in clear text: Secret's protected form is unprotected; one that cannot be
    /// is recorded in <see cref="Secret.Problems"/> and gives an empty password; a plain one is flagged.</summary>
    public static string Plain(string label, string? stored)
    {
        // An unset password returns "" before Secret is consulted, so it is neither flagged as
        // plain text nor recorded as a problem.
        if (string.IsNullOrEmpty(stored)) return "";
        // A plain value is still used as is; only the flag records that one was found.
        if (!Secret.IsProtected(stored)) { Secret.PlainTextFound = true; return stored; }
        // A password that cannot be unprotected does not throw here: the caller gets "" and the
        // failure stays in Secret.Problems under this label.
        try { return Secret.Unprotect(stored); }
        catch (Exception ex) { Secret.Problem(label, ex.Message); return ""; }
    }
}

/// <summary>The entry point: a server (or address) with an optional named instance and port, and the login.</summary>
public sealed class SqlSettings
{
    public string Server { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public int Port { get; set; } = 1433;
    /// <summary>A SQL login; empty for Windows authentication.</summary>
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; }
}

/// <summary>What the network does not tell: DNS servers, fixed addresses ("ip[,port]" per host), extra
/// instances ("name[,port]") and the domain controller.</summary>
public sealed class EnvironmentSettings
{
    public List<string> DnsServers { get; set; } = new();
    /// <summary>
    /// The setter copies whatever dictionary it is given into a case-insensitive one, so host
    /// lookups ignore case also after deserialization.
    /// </summary>
    public Dictionary<string, string> Addresses { get; set => field = new(value, StringComparer.OrdinalIgnoreCase); } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Instances { get; set; } = new();
    public string DomainController { get; set; } = "";
    /// <summary>
    /// A configured domain controller wins over the DNS list. With both empty this is null.
    /// </summary>
    public string? EffectiveDc => DomainController is { Length: > 0 } dc ? dc : DnsServers.FirstOrDefault();
}

/// <summary>How the helper scripts reach the Windows machines.</summary>
public sealed class WindowsSettings
{
    /// <summary>CIM session protocol: Default, Dcom or Wsman.</summary>
    public string Protocol { get; set; } = "Default";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>WIN_USER / WIN_PASSWORD for the scripts, only when a user is set.</summary>
    public Dictionary<string, string>? Env() => string.IsNullOrEmpty(User) ? null
        : new() { ["WIN_USER"] = User, ["WIN_PASSWORD"] = AppConfig.Plain("Windows.Password", Password) };
}

public sealed class IntervalSettings
{
    public int HealthSeconds { get; set; } = 15;
    public int PerfSeconds { get; set; } = 15;
    public int MiscMinutes { get; set; } = 15;
    public int HistoryMinutes { get; set; } = 60;
    public int ConfigMaxAgeDays { get; set; } = 30;
}

/// <summary>The recovery and backup targets the checks measure against.</summary>
public sealed class TargetSettings
{
    public int RpoSeconds { get; set; } = 30;
    public int RtoSeconds { get; set; } = 60;
    public int FullBackupMaxDays { get; set; } = 7;
    public int LogBackupMaxMinutes { get; set; } = 60;
}

/// <summary>The monitoring log. Public fields: <see cref="MonitorLog.Apply"/> copies them.</summary>
public sealed class LogSettings
{
    /// <summary>
    /// These are fields, not properties: only FileOptions.IncludeFields makes the serializer read
    /// and write them. Without it config.json would drop them and the defaults would always apply.
    /// </summary>
    public bool Enabled = true;
    public string FileName = "monitor.log";
    /// <summary>plain or json.</summary>
    public string Format = "plain";
    /// <summary>info, warn or crit.</summary>
    public string MinLevel = "warn";
    public int MaxSizeMb = 10;
    public int MaxFiles = 5;
    public bool Daily;
    public int HeartbeatMinutes = 60;
    public bool EventLog;
    /// <summary>
    /// Read by Logs for "config", "health", "performance" and "misc". Any other objective name logs
    /// regardless of these flags.
    /// </summary>
    public bool Config = true;
    public bool Health = true;
    public bool Performance = true;
    public bool Misc = true;

    /// <summary>Whether an objective writes; the monitor's own events ("app") always do.</summary>
    public bool Logs(string objective) => objective switch
    {
        "config" => Config, "health" => Health, "performance" => Performance, "misc" => Misc, _ => true,
    };
}
