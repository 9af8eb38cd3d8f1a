using System.Text.Json.Nodes;
using SqlClusterMonitor.Core.Checks;

namespace SqlClusterMonitor.Tests;

/// <summary>The checks' branches over facts built here: an unreachable instance, a thin quorum, services seen only
/// from the node, an AD-detached cluster.</summary>
public class CheckTests
{
    static Facts OneReplica(string nodeJson)
    {
        var ep = new SqlEndpoint("SQL01", "10.0.0.1", 1433, "");
        var f = new Facts
        {
            Topo = new Topology
            {
                Entry = ep, EntryServerName = "SQL01", ClusterName = "SQLCLU01",
                Instances = [new InstanceInfo("SQL01", "SQL01", "", ep)], Nodes = [new NodeInfo("SQL01", "10.0.0.1")],
                Ags = [new AgInfo("AG1", "SQL01", ["SQL01"], [])],
            },
        };
        f.Sql["SQL01"] = new InstanceFacts { Name = "SQL01", Error = "Login failed for user 'monitor'." };
        f.Nodes["SQL01"] = JsonNode.Parse(nodeJson)!;
        return f;
    }

    static CheckResult One(List<CheckResult> all, string id, string target) => Assert.Single(all, c => c.Id == id && c.Target == target);

    [Fact]
    public void Health_of_an_unreachable_instance_and_a_quorum_without_margin()
    {
        var f = OneReplica("{}");
        var cluster = JsonNode.Parse("""
            {"nodes":[{"name":"SQL01","state":0,"nodeWeight":1},{"name":"SQL03","state":1,"nodeWeight":1}],
             "quorum":{"type":"File Share Witness","name":"FSW","state":2},"witnessDynamicWeight":1}
            """)!;
        var h = ConfigCheck.ApplyPhase(HealthChecks.Run(f.Topo, f.Sql, cluster, []), "C");
        Assert.Equal((Light.Red, "Login failed for user 'monitor'."), (One(h, "H-01", "SQL01").State, One(h, "H-01", "SQL01").Value));
        Assert.Equal((Light.Grey, "No SQL Server instance readable – the AG state is unknown."), (One(h, "H-02", "AG1").State, One(h, "H-02", "AG1").Detail));
        Assert.Equal(Light.Yellow, One(h, "H-11", "SQL03").State);
        Assert.Equal((Light.Yellow, "0 vote(s)"), (One(h, "H-12", "SQLCLU01").State, One(h, "H-12", "SQLCLU01").Value));
        Assert.Equal(Light.Green, One(h, "H-13", "FSW").State);
    }

    [Fact]
    public void Services_fall_back_to_the_node_and_flag_system_accounts_power_saving_and_dynamic_ports()
    {
        var f = OneReplica("""
            {"errors":{"registry":"Access is denied."},
             "services":[{"name":"MSSQLSERVER","startName":"CORP\\sqlsvc","startMode":"Manual","state":"Running"},
                         {"name":"SQLSERVERAGENT","startName":"LocalSystem","startMode":"Auto","state":"Running"},
                         {"name":"ClusSvc","startMode":"Auto","state":"Running"}],
             "power":{"planGuid":"{A1841308-3541-4FAB-BC81-F71556F20B4A}","planName":"Power saver"}}
            """);
        var s = ServiceChecks.Run(f);
        Assert.Equal(Light.Red, One(s, "SVC-10", "AG1").State);
        Assert.Equal((Light.Red, "SQL Server: Manual, Agent: Automatic"), (One(s, "SVC-15", "SQL01").State, One(s, "SVC-15", "SQL01").Value));
        Assert.Equal(Light.Green, One(s, "SVC-16", "SQL01").State);
        Assert.Equal(Light.Red, One(s, "SVC-25", "SQL01").State);
        Assert.Equal((Light.Grey, "Access is denied."), (One(s, "SVC-35", "SQL01").State, One(s, "SVC-35", "SQL01").Detail));

        f.Nodes["SQL01"] = JsonNode.Parse("""{"registry":{"rebootPending":[],"sqlInstances":[{"name":"MSSQLSERVER","tcpEnabled":1,"tcpPort":"1433","tcpDynamicPorts":"0"}]}}""")!;
        s = ServiceChecks.Run(f);
        Assert.Equal((Light.Yellow, "TCP port 1433, dynamic ports 0"), (One(s, "SVC-30", "SQL01").State, One(s, "SVC-30", "SQL01").Value));
        Assert.Equal(Light.Green, One(s, "SVC-35", "SQL01").State);
    }

    [Fact]
    public void An_ad_detached_cluster_has_no_listener_computer_object_to_miss()
    {
        var f = OneReplica("""{"cluster":{"resources":[{"Type":"Network Name","PrivateProperties":{"Name":"SQLCLU01","ObjectGUID":""}}]}}""");
        f.Topo.Ags[0] = f.Topo.Ags[0] with { Listeners = [new ListenerInfo("AG1", "AGL1", 1433, [])] };
        f.Ad = JsonNode.Parse("""{"ok":true,"vcos":[{"name":"AGL1","exists":false}]}""");
        var ad = AdChecks.Run(f);
        Assert.Equal(Light.Yellow, One(ad, "AD-01", "SQLCLU01").State);
        Assert.Equal(Light.Grey, One(ad, "AD-05", "AGL1").State);
    }
}
