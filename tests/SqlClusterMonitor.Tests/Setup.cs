using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SqlClusterMonitor.Tests;

/// <summary>Before any test: the monitor's data folder is a scratch folder holding the stand-in run's settings.</summary>
static class Setup
{
    /// <summary>
    /// Source() is this file's compile-time path; the first ".." drops Setup.cs, so three reach the
    /// repository root.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(Source(), "../../.."));

    static string Source([CallerFilePath] string path = "") => path;

    /// <summary>
    /// Runs once when the assembly loads, before any test reads AppConfig.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        AppConfig.DataDir = Directory.CreateTempSubdirectory("scm-").FullName;
        var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs/config.json")))!;
        cfg["intervals"] = new JsonObject { ["healthSeconds"] = 2, ["perfSeconds"] = 2 };
        File.WriteAllText(Path.Combine(AppConfig.DataDir, "config.json"), cfg.ToJsonString());
    }
}
