namespace SqlClusterMonitor.Core;

/// <summary>One line of the monitoring log as read back from the file.</summary>
public sealed record LogLine(string Time, string Level, string Cluster, string Objective, string Id,
    string Target, string Title, string Value, string Expected, string Detail);
