namespace SqlClusterMonitor.Core;

/// <summary>Entry point of an SQL instance: physical node address + optional port/instance.</summary>
public sealed record SqlEndpoint(string Name, string Address, int Port, string InstanceName)
{
    /// <summary>Data source for Microsoft.Data.SqlClient.</summary>
    public string DataSource => !string.IsNullOrEmpty(InstanceName) && Port <= 0
        ? $"{Address}\\{InstanceName}"
        : $"{Address},{(Port > 0 ? Port : 1433)}";

    /// <summary>
    /// Only the display name is returned; DataSource holds the address, port or instance.
    /// </summary>
    public override string ToString() => Name;
}
