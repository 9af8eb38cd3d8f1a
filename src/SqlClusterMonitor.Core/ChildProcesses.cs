using System.Diagnostics;

namespace SqlClusterMonitor.Core;

/// <summary>The helper processes the monitor started: those still running end when the monitor ends.</summary>
public static class ChildProcesses
{
    private static readonly List<Process> Running = new();

    static ChildProcesses() => AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();

    public static void Track(Process p)
    {
        lock (Running) { Running.RemoveAll(x => { try { return x.HasExited; } catch { return true; } }); Running.Add(p); }
    }

    private static void KillAll()
    {
        lock (Running)
        {
            foreach (var p in Running) try { if (!p.HasExited) p.Kill(true); } catch { }
            Running.Clear();
        }
    }
}
