namespace SqlClusterMonitor.Core;

using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>A DNS resource record: name, type, data and time to live.</summary>
public sealed record DnsRecord(string Name, string Type, string Data, int Ttl);
