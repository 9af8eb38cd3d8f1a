namespace SqlClusterMonitor.Core;

/// <summary>
/// An area of the build (cluster configuration, performance, DNS…). Its doc is
/// the guide file that covers it, so links into the guide are built from the
/// area instead of hand-wired at every call site.
/// </summary>
public sealed record Area(string Id, string Title, string Doc, Objective Main);

public static class Areas
{
    /// <summary>
    /// Summary looks titles up in this list, so an area missing here shows its id as the header
    /// title.
    /// </summary>
    public static readonly IReadOnlyList<Area> All =
    [
        new("cluster", "Cluster configuration", "cluster configuration/cluster_configuration.md", Objective.Config),
        new("dns", "DNS configuration", "dns configuration/dns_configuration.md", Objective.Config),
        new("ad", "Active Directory", "active directory/active_directory_configuration.md", Objective.Config),
        new("mirroring", "Mirroring session", "mirroring session/mirroring_session_configuration.md", Objective.Config),
        new("ag", "Availability group", "availability group/availability_group_configuration.md", Objective.Config),
        new("service", "Service configuration", "service configuration/service_configuration.md", Objective.Config),
        new("firewall", "Firewall configuration", "firewall configuration/firewall_configuration.md", Objective.Config),
        new("logins", "SQL logins", "sql logins/sql_logins.md", Objective.Config),
        new("health", "Cluster health", "cluster health/cluster_health.md", Objective.Health),
        new("performance", "Cluster performance", "cluster performance/cluster_performance.md", Objective.Performance),
        new("backup", "Backup configuration", "backup configuration/backup_configuration.md", Objective.Misc),
    ];

    /// <summary>
    /// First throws on an unknown id, so Doc also throws rather than building a link to nowhere.
    /// Example: Doc("dns", "ttl") gives "dns configuration/dns_configuration.md#ttl".
    /// </summary>
    public static Area Get(string id) => All.First(a => a.Id == id);

    // A link is the area's doc file plus a section anchor.
    public static string Doc(string area, string section) => $"{Get(area).Doc}#{section}";
}
