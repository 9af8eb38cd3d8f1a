namespace SqlClusterMonitor.Core;

/// <summary>One port probe's outcome: the probed target, address and port, what the port
/// is for, whether the connect succeeded, the elapsed milliseconds and the error text
/// (empty on success).</summary>
public sealed record TcpResult(string Target, string Address, int Port, string Purpose, bool Ok, long Ms, string Error);
