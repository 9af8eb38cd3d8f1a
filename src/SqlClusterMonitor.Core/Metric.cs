/*
 * Immutable records: metric descriptions, and points pairing a long with an optional double.
 */
namespace SqlClusterMonitor.Core;

/// <summary>
/// Decimals is 1 when the caller leaves it out.
/// </summary>
public sealed record Metric(string Key, string Title, string Unit, string Scope, string Group,
    double? Warn, double? Sick, string? Doc, int Decimals = 1);

public sealed record Point(long T, double? V);
