/*
 * Record pairing a name with an address string; equality compares both values.
 */
namespace SqlClusterMonitor.Core;

public sealed record NodeInfo(string Name, string Address);
