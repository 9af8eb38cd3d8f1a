/*
 * Starts bundled PowerShell scripts from the ps folder as hidden child processes and returns their
 * exit code, output, error text and whether they timed out. StartInfo builds the command line and
 * a cleaned environment, and Run starts the process, reads both streams, and enforces the timeout.
 */
using System.Diagnostics;
using System.Text;

namespace SqlClusterMonitor.Core;

/// <summary>Runs helper scripts (bundled in ps\ next to the executable) via PowerShell 5.1, capturing stdout/stderr.</summary>
public static class PowerShell
{
    public static string Script(string name) => Path.Combine(AppConfig.BaseDir, "ps", name);

    public static ProcessStartInfo StartInfo(string script, IEnumerable<string> args, IDictionary<string, string>? env = null)
    {
        // Output and error must be redirected for Run to read them, and both are decoded as UTF-8.
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // Arguments go into ArgumentList one by one, and the caller's arguments come after -File,
        // so they are passed to the script rather than read by powershell.exe.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", Script(script) }.Concat(args))
            psi.ArgumentList.Add(a);
        psi.Environment.Remove("PSModulePath");   // PS 5.1 must rebuild its own Windows module path - a leaked pwsh 7/Linux value breaks AD and other modules
        psi.Environment.Remove("WIN_USER"); psi.Environment.Remove("WIN_PASSWORD");   // remote-agent creds, explicit only
        // Entries supplied by the caller are applied after the removals, so a caller can pass
        // credentials explicitly or override any variable.
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        return psi;
    }

    public static async Task<(int Code, string Out, string Err, bool TimedOut)> Run(
        string script, IEnumerable<string> args, IDictionary<string, string>? env, TimeSpan timeout)
    {
        using var p = Process.Start(StartInfo(script, args, env))!;
        ChildProcesses.Track(p);
        // Both streams start reading before the wait, so a child that fills a pipe buffer cannot
        // block while nothing reads it.
        var outTask = p.StandardOutput.ReadToEndAsync(); var errTask = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(timeout);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } return (-1, await outTask, await errTask, true); }
        return (p.ExitCode, await outTask, await errTask, false);
    }
}
