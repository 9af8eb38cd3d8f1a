/*
 * Record grouping a name, primary, replica names and ListenerInfo entries; its equality compares
 * the lists by reference.
 */
using System.Collections.Generic;

namespace SqlClusterMonitor.Core;

public sealed record AgInfo(string Name, string Primary, List<string> Replicas, List<ListenerInfo> Listeners);
