# Long-lived node sampler: every -IntervalSeconds one JSON line with per-node counters (CIM perf classes),
# the cluster health view (root\MSCluster, first node that answers) and, every -EventsEvery rounds, new
# FailoverClustering error/warning events of each node's System log. Never writes to stderr.
param([AllowEmptyString()][string]$Nodes = '', [int]$IntervalSeconds = 15,
      [AllowEmptyString()][string]$Protocol = 'Default', [int]$EventsEvery = 4)
[Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)
$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; $WarningPreference = 'SilentlyContinue'
try { Remove-TypeData System.Array } catch { }   # 5.1: arrays would serialize as {"value":...,"Count":...}
$cred = $null
if ($env:WIN_USER) {
    $pw = [Security.SecureString]::new(); foreach ($ch in "$env:WIN_PASSWORD".ToCharArray()) { $pw.AppendChar($ch) }
    $cred = [PSCredential]::new($env:WIN_USER, $pw)
}
function M($e) { ("$($e.Exception.Message)" -replace '\s+', ' ').Trim() }
function Sess($c) {
    $p = @{ ComputerName = $c; OperationTimeoutSec = 30 }
    if ($cred) { $p.Credential = $cred }
    $dcom = New-CimSessionOption -Impersonation Impersonate -PacketPrivacy
    switch ($Protocol) {
        'Dcom'  { return New-CimSession @p -SessionOption $dcom }
        'Wsman' { return New-CimSession @p }
        default { try { return New-CimSession @p } catch { return New-CimSession @p -SessionOption $dcom } }
    }
}
function G($s, $c, $f = '', $ns = 'root\cimv2') {
    $p = @{ CimSession = $s; Namespace = $ns; ClassName = $c; OperationTimeoutSec = 30 }
    if ($f) { $p.Filter = $f }
    @(Get-CimInstance @p)
}
function D($a, $b) { ($a - $b + 4294967296) % 4294967296 }   # delta of a raw counter, 32-bit wrap
function Max($v, $none) { $v = @($v | Where-Object { $null -ne $_ }); if ($v.Count) { ($v | Measure-Object -Maximum).Maximum } else { $none } }

# Counters of one node. CPU and NICs from the formatted classes; TCP retransmits and disk latency as deltas of
# the raw counters since the previous round (the formatted Avg. Disk sec/* are whole seconds, i.e. 0).
function Perf($n, $s) {
    $o = [ordered]@{ ok = $true; cpuPct = (G $s Win32_PerfFormattedData_PerfOS_Processor "Name='_Total'" | Select-Object -First 1).PercentProcessorTime }
    $nic = G $s Win32_PerfFormattedData_Tcpip_NetworkInterface
    $o.netUtilPct = Max ($nic | Where-Object { $_.CurrentBandwidth -gt 0 } | ForEach-Object { $_.BytesTotalPersec * 800.0 / $_.CurrentBandwidth }) $null
    $o.netBytesPerSec = Max ($nic | ForEach-Object { [double]$_.BytesTotalPersec }) $null
    $o.netOutputQueue = Max ($nic | ForEach-Object { [double]$_.OutputQueueLength }) $null
    $t = G $s Win32_PerfRawData_Tcpip_TCPv4 | Select-Object -First 1
    $c = @{ r = [double]$t.SegmentsRetransmittedPersec; t = [double]$t.SegmentsSentPersec; d = @{} }
    foreach ($v in (G $s Win32_PerfRawData_PerfDisk_LogicalDisk "Name<>'_Total'")) {
        $c.d[$v.Name] = [double[]]($v.AvgDisksecPerRead, $v.AvgDisksecPerRead_Base, $v.AvgDisksecPerWrite, $v.AvgDisksecPerWrite_Base, $v.Frequency_PerfTime)
    }
    $p = $prev[$n]; $prev[$n] = $c
    $o.retransPct = $o.diskWriteMsMax = $o.diskReadMsMax = $null
    if ($p) {
        $sent = D $c.t $p.t; $o.retransPct = if ($sent) { 100.0 * (D $c.r $p.r) / $sent } else { 0 }
        $rd = @(); $wr = @()
        foreach ($k in $c.d.Keys) {
            $a = $c.d[$k]; $b = $p.d[$k]
            if (-not $b -or $a[4] -le 0) { continue }
            $x = D $a[1] $b[1]; if ($x) { $rd += 1000.0 * (D $a[0] $b[0]) / $a[4] / $x }
            $x = D $a[3] $b[3]; if ($x) { $wr += 1000.0 * (D $a[2] $b[2]) / $a[4] / $x }
        }
        $o.diskReadMsMax = Max $rd 0; $o.diskWriteMsMax = Max $wr 0
    }
    $o
}

# The camelCase cluster view read by HealthChecks.Run.
function Cluster($s) {
    $ns = 'root\MSCluster'
    $cl = G $s MSCluster_Cluster '' $ns | Select-Object -First 1
    if (-not $cl) { throw 'MSCluster_Cluster returned nothing' }
    $q = $null
    try { $q = Get-CimAssociatedInstance -InputObject $cl -Association MSCluster_ClusterToQuorumResource -CimSession $s -OperationTimeoutSec 30 | Select-Object -First 1 } catch { }
    [ordered]@{
        nodes      = @(G $s MSCluster_Node '' $ns | ForEach-Object { [ordered]@{ name = $_.Name; state = $_.State; dynamicWeight = $_.DynamicWeight; nodeWeight = $_.NodeWeight } })
        resources  = @(G $s MSCluster_Resource '' $ns | ForEach-Object { [ordered]@{ name = $_.Name; type = $_.Type; state = $_.State; ownerNode = $_.OwnerNode; ownerGroup = $_.OwnerGroup } })
        networks   = @(G $s MSCluster_Network '' $ns | ForEach-Object { [ordered]@{ name = $_.Name; state = $_.State; role = $_.Role } })
        interfaces = @(G $s MSCluster_NetworkInterface '' $ns | ForEach-Object { [ordered]@{ name = $_.Name; node = $_.SystemName; state = $_.State } })
        quorum     = [ordered]@{ type = $q.Type; name = $q.Name; state = $q.State }
        witnessDynamicWeight = $cl.WitnessDynamicWeight
    }
}

$list = @(foreach ($p in ($Nodes -split ',')) {
    $k, $v = $p -split '=', 2
    if ($k.Trim()) { [pscustomobject]@{ Name = $k.Trim(); Addr = $(if ("$v".Trim()) { "$v".Trim() } else { $k.Trim() }) } }
})
$sess = @{}; $retry = @{}; $why = @{}; $prev = @{}; $since = @{}; $seen = @{}; $round = 0
$EventsEvery = [Math]::Max(1, $EventsEvery)
while ($true) {
    $t0 = Get-Date
    $line = $null
    try {
        $nd = [ordered]@{}
        foreach ($x in $list) {
            $n = $x.Name
            try {
                if (-not $sess[$n]) {
                    if ($round -lt $retry[$n]) { throw $why[$n] }   # unreachable: retry about once a minute
                    try { $sess[$n] = Sess $x.Addr } catch { $retry[$n] = $round + $EventsEvery; $why[$n] = M $_; throw }
                }
                $nd[$n] = Perf $n $sess[$n]
            } catch {
                $nd[$n] = [ordered]@{ ok = $false; error = M $_ }
                if ($sess[$n]) { try { Remove-CimSession $sess[$n] } catch { }; $sess.Remove($n); $prev.Remove($n) }
            }
        }
        $line = [ordered]@{ at = $t0.ToUniversalTime().ToString('o'); nodes = $nd; cluster = $null }
        $ce = @()
        foreach ($x in $list) {
            if (-not $sess[$x.Name]) { continue }
            try { $line.cluster = Cluster $sess[$x.Name]; break } catch { $ce += "$($x.Name): $(M $_)" }
        }
        if (-not $line.cluster) { $line.clusterError = if ($ce) { $ce -join '; ' } else { 'no node reachable' } }
        $ev = [Collections.ArrayList]::new()
        if ($round % $EventsEvery -eq 0) {
            foreach ($x in $list) {
                $n = $x.Name
                if (-not $sess[$n]) { continue }
                try {
                    if (-not $since[$n]) { $since[$n] = (Get-Date).AddHours(-24) }
                    $f = "Logfile='System' AND SourceName='Microsoft-Windows-FailoverClustering' AND EventType<3 AND TimeGenerated>='" +
                         $since[$n].ToUniversalTime().ToString('yyyyMMddHHmmss.ffffff') + "+000'"
                    $got = @(G $sess[$n] Win32_NTLogEvent $f | Sort-Object TimeGenerated, RecordNumber)
                    foreach ($e in $got) {
                        if (@($seen[$n]) -contains $e.RecordNumber) { continue }
                        [void]$ev.Add([ordered]@{ id = [int]$e.EventCode; time = $e.TimeGenerated.ToUniversalTime().ToString('o'); node = $n; message = "$($e.Message)".Trim() })
                    }
                    if ($got.Count) {   # next window starts at the newest event; the ones of that second are already sent
                        $since[$n] = $got[-1].TimeGenerated
                        $seen[$n] = @($got | Where-Object { $_.TimeGenerated -eq $since[$n] } | ForEach-Object { $_.RecordNumber })
                    }
                } catch { $nd[$n].eventsError = M $_ }
            }
        }
        $line.events = @($ev)
    } catch { }
    if ($line) { [Console]::Out.WriteLine((ConvertTo-Json -InputObject $line -Compress -Depth 10)); [Console]::Out.Flush() }
    $round++
    $ms = $IntervalSeconds * 1000 - ((Get-Date) - $t0).TotalMilliseconds
    if ($ms -gt 0) { Start-Sleep -Milliseconds ([int]$ms) }
}
