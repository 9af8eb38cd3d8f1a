namespace SqlClusterMonitor.Core;

/// <summary>
/// The traffic light used everywhere. Red means the guide's rule is broken;
/// yellow means "worth a look". Red is never a judgement call the reader makes.
/// </summary>
public static class Lights
{
    /// <summary>
    /// Grey and any unlisted value rank 0, so they lose to every real light.
    /// </summary>
    static int Rank(Light l) => l switch
    {
        Light.Red => 3,
        Light.Yellow => 2,
        Light.Green => 1,
        _ => 0,
    };

    /// <summary>Worst light across a set; informational checks never exceed yellow.</summary>
    public static Light Worst(IEnumerable<CheckResult> checks)
    {
        // Starting at Grey means an empty set scores Grey, not Green.
        var worst = Light.Grey;
        foreach (var c in checks)
        {
            // An informational red is capped at yellow, so it can never turn an area red.
            var l = c.Informational && c.State == Light.Red ? Light.Yellow : c.State;
            if (Rank(l) > Rank(worst)) worst = l;
        }
        return worst;
    }

    /// <summary>
    /// An empty or omitted argument list also gives Grey.
    /// </summary>
    public static Light Worst(params Light[] lights)
    {
        var worst = Light.Grey;
        foreach (var l in lights)
            if (Rank(l) > Rank(worst)) worst = l;
        return worst;
    }

    /// <summary>Per-area summary rows for a header (area id, title, worst light, counts).</summary>
    public static object Summary(IEnumerable<CheckResult> checks, IEnumerable<string>? areaIds = null)
    {
        var all = checks.ToList();
        // With explicit ids, an area with no checks still gets a Grey row with zero counts.
        // Without them, rows follow the order in which areas first appear.
        var ids = areaIds?.ToList() ?? all.Select(c => c.Area).Distinct().ToList();
        return ids.Select(id =>
        {
            var cs = all.Where(c => c.Area == id).ToList();
            // The counts use the raw State, so an informational red adds to Red while the row's
            // State shows yellow.
            return new
            {
                Area = id,
                Title = Areas.All.FirstOrDefault(a => a.Id == id)?.Title ?? id,
                State = Worst(cs),
                Green = cs.Count(c => c.State == Light.Green),
                Yellow = cs.Count(c => c.State == Light.Yellow),
                Red = cs.Count(c => c.State == Light.Red),
                Grey = cs.Count(c => c.State == Light.Grey),
            };
        }).ToList();
    }
}
