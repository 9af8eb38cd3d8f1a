namespace SqlClusterMonitor.Core;

/// <summary>PLACEHOLDER – being written.</summary>
public static class SqlQueries
{
    public static readonly IReadOnlyDictionary<string, string> Config = new Dictionary<string, string>
    {
        ["server"] = "SELECT 1",
    };
}
