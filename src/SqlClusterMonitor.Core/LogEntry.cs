namespace SqlClusterMonitor.Core;

/// <summary>
/// One persisted fact: a check result or an event, with the cluster it came from.
/// </summary>
public sealed record LogEntry(
    DateTimeOffset Time,
    Severity Level,
    string Objective,
    string Id,
    string Target,
    string Title,
    string? Value = null,
    string? Expected = null,
    string? Detail = null,
    string? Cluster = null);
