/*
 * Record holding an Ag name, DNS name, port and a list of IP strings.
 */
using System.Collections.Generic;

namespace SqlClusterMonitor.Core;

public sealed record ListenerInfo(string Ag, string DnsName, int Port, List<string> Ips);
