namespace SqlClusterMonitor.Core;

/// <summary>
/// One incident from any source.
/// </summary>
public sealed record Incident(DateTime Time, string Source, string Kind, string Target, Light Severity, string Text);
