namespace SqlClusterMonitor.Core;

/// <summary>
/// One scored observation. Every reading on the monitor and in the logs is
/// one of these: what was seen (<see cref="Value"/>), what was wanted
/// (<see cref="Expected"/>), why this light (<see cref="Detail"/>), and where
/// to learn more (<see cref="Doc"/>).
/// </summary>
public sealed record CheckResult
{
    /// <summary>Stable id, e.g. "SQL01.service.state".</summary>
    public required string Id { get; init; }

    /// <summary>Area id: cluster, dns, ad, mirroring, ag, service, …</summary>
    public required string Area { get; init; }

    public required string Title { get; init; }
    /// <summary>
    /// Stored as scored. An informational red stays red here and in Summary's counts; only
    /// Lights.Worst demotes it to yellow.
    /// </summary>
    public required Light State { get; init; }

    /// <summary>The object the reading is about — a host, a listener, an account…</summary>
    public string Target { get; init; } = "";

    /// <summary>What the monitor found.</summary>
    public string? Value { get; init; }

    /// <summary>What the guide requires. Null when there is no hard requirement.</summary>
    public string? Expected { get; init; }

    /// <summary>Why this light, in one sentence.</summary>
    public string? Detail { get; init; }

    /// <summary>Link into the guide docs (file#section).</summary>
    public string? Doc { get; init; }

    /// <summary>The guide's sentence for the fix, quoted when there is one.</summary>
    public string? Fix { get; init; }

    /// <summary>(A|B|C?) applicability from the signoff.</summary>
    public string Phases { get; init; } = "ABC";

    /// <summary>informational: shown, never counts worse than yellow.</summary>
    public bool Informational { get; init; }

    /// <summary>Stable key for dedup.</summary>
    public string Key => $"{Id}|{Target}";
}
