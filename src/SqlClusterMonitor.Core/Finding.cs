namespace SqlClusterMonitor.Core;

/// <summary>Traffic-light value.</summary>
public enum Light { Green, Yellow, Red, Grey }

/// <summary>The four objectives.</summary>
public enum Objective { Config, Health, Performance, Misc }

/// <summary>Severity of a finding.</summary>
public enum Severity { Ok, Info, Unknown, Warn, Crit }
