/*
 * Record tying a name, host and instance name to one SqlEndpoint.
 */
namespace SqlClusterMonitor.Core;

public sealed record InstanceInfo(string Name, string Host, string InstanceName, SqlEndpoint Endpoint);
