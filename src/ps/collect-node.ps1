<#
.SYNOPSIS
  Collects one cluster node's facts over CIM for the configuration check (Collector.CollectNode).
  Prints one JSON line per requested section: {"section":"<name>","data":…} or {"section":"<name>","error":"…"}.
  When no CIM session can be opened: one line on stderr, no section lines, exit code 1.
.PARAMETER ComputerName  node IPv4 address or host name
.PARAMETER Protocol      Dcom | Wsman | Default (anything else = Default: WSMan, then DCOM)
.PARAMETER PortList      comma-joined TCP ports (not used to filter: FW-03 also tests endpoint ports read from SQL)
.PARAMETER Sections      comma-joined: os, services, network, power, registry, time, cluster, firewall
  Credentials: $env:WIN_USER / $env:WIN_PASSWORD when set, else the current identity.
#>
param(
    [string]$ComputerName = 'localhost',
    [AllowEmptyString()][string]$Protocol = 'Default',
    [AllowEmptyString()][string]$PortList = '',
    [AllowEmptyString()][string]$Sections = 'os,services,network,power,registry,time'
)
try { [Console]::OutputEncoding = [Text.UTF8Encoding]::new($false) } catch { }
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'

$cred = $null
if ($env:WIN_USER) {
    $pw = if ($env:WIN_PASSWORD) { ConvertTo-SecureString $env:WIN_PASSWORD -AsPlainText -Force } else { New-Object Security.SecureString }
    $cred = New-Object Management.Automation.PSCredential($env:WIN_USER, $pw)
}

function Open([string]$p) {
    $o = @{ ComputerName = $ComputerName; OperationTimeoutSec = 120 }
    if ($cred) { $o.Credential = $cred }
    # root\MSCluster over DCOM needs impersonation and packet privacy
    if ($p -eq 'Dcom') { $o.SessionOption = New-CimSessionOption -Impersonation Impersonate -PacketPrivacy }
    else { $o.SessionOption = New-CimSessionOption -Protocol Wsman }
    $x = New-CimSession @o
    try { $null = Get-CimInstance -CimSession $x -ClassName Win32_OperatingSystem -Property Caption } catch { Remove-CimSession $x; throw }
    $x
}

try {
    $s = if ($Protocol -eq 'Dcom' -or $Protocol -eq 'Wsman') { Open $Protocol } else { try { Open 'Wsman' } catch { Open 'Dcom' } }
} catch {
    [Console]::Error.WriteLine(((("Cannot open a CIM session to ${ComputerName}: " + $_.Exception.Message) -replace '\s+', ' ').Trim()))
    exit 1
}

function Cim([string]$class, [string]$ns = 'root/cimv2', [string]$filter) {
    $a = @{ CimSession = $s; Namespace = $ns; ClassName = $class }
    if ($filter) { $a.Filter = $filter }
    Get-CimInstance @a
}

# StdRegProv on HKLM; the method result, or $null when the key / value does not exist
function Reg([string]$method, [string]$key, [string]$value) {
    $a = @{ hDefKey = [uint32]2147483650; sSubKeyName = $key }
    if ($value) { $a.sValueName = $value }
    $r = Invoke-CimMethod -CimSession $s -Namespace root/default -ClassName StdRegProv -MethodName $method -Arguments $a
    if ($r.ReturnValue -eq 0) { $r } else { $null }
}

# the named properties of a CIM object, names unchanged (MSCluster_* PascalCase)
function Pick($o, [string[]]$names) {
    $h = [ordered]@{}
    foreach ($n in $names) { $h[$n] = $o.$n }
    $h
}

# the embedded PrivateProperties instance of a cluster resource as a plain object
function Flat($r) {
    $h = [ordered]@{}
    if ($r.PrivateProperties) { foreach ($p in $r.PrivateProperties.CimInstanceProperties) { $h[$p.Name] = $p.Value } }
    $h
}

function Emit([string]$name, [scriptblock]$body, [switch]$Array) {
    try {
        $d = if ($Array) { , @(& $body) } else { & $body }
        $line = [ordered]@{ section = $name; data = $d }
    } catch {
        $line = [ordered]@{ section = $name; error = ($_.Exception.Message -replace '\s+', ' ').Trim() }
    }
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject $line -Compress -Depth 10))
    [Console]::Out.Flush()
}

$impl = @{
    os = {
        $cs = @(Cim Win32_ComputerSystem)[0]; $o = @(Cim Win32_OperatingSystem)[0]
        [ordered]@{
            domain = $cs.Domain; manufacturer = $cs.Manufacturer; model = $cs.Model
            caption = $o.Caption; build = [string]$o.BuildNumber
            ubr = (Reg GetDWORDValue 'SOFTWARE\Microsoft\Windows NT\CurrentVersion' 'UBR').uValue
        }
    }

    # services: array of {name, displayName, startName, startMode ("Auto"|"Manual"|"Disabled"|"Boot"|"System"),
    # state ("Running"|"Stopped"|…)}. Read by AD-08 (name, startName) and ServiceChecks: SVC-15/SVC-10 fallback
    # (MSSQLSERVER, MSSQL$X, SQLSERVERAGENT, SQLAgent$X), SVC-16 (ClusSvc), SVC-17 (SQLBrowser).
    services = {
        foreach ($v in Cim Win32_Service) {
            [ordered]@{ name = $v.Name; displayName = $v.DisplayName; startName = $v.StartName; startMode = $v.StartMode; state = $v.State }
        }
    }

    network = {
        $o = @{ CimSession = $s }
        [ordered]@{
            profiles    = @(Get-NetConnectionProfile @o | ForEach-Object {
                    [ordered]@{ interfaceAlias = $_.InterfaceAlias; interfaceIndex = [int]$_.InterfaceIndex; category = [int]$_.NetworkCategory } })
            dnsServers  = @(Get-DnsClientServerAddress @o -AddressFamily IPv4 | ForEach-Object {
                    [ordered]@{ interfaceIndex = [int]$_.InterfaceIndex; interfaceAlias = $_.InterfaceAlias; servers = @($_.ServerAddresses | ForEach-Object { [string]$_ }) } })
            ipAddresses = @(Get-NetIPAddress @o -AddressFamily IPv4 | ForEach-Object {
                    [ordered]@{ interfaceIndex = [int]$_.InterfaceIndex; interfaceAlias = $_.InterfaceAlias; ip = [string]$_.IPAddress; prefixLength = [int]$_.PrefixLength } })
            dnsClient   = @(Get-DnsClient @o | ForEach-Object {
                    [ordered]@{ interfaceIndex = [int]$_.InterfaceIndex; interfaceAlias = $_.InterfaceAlias; register = [bool]$_.RegisterThisConnectionsAddress } })
        }
    }

    # power: {planGuid: lower-case GUID without braces, planName: str} of the active Win32_PowerPlan. Read by SVC-25.
    power = {
        $p = @(Cim Win32_PowerPlan 'root/cimv2/power' 'IsActive = TRUE')[0]
        if (-not $p) { throw 'no active power plan' }
        [ordered]@{ planGuid = ([string]$p.InstanceID -replace '^.*\{([^}]*)\}.*$', '$1').ToLowerInvariant(); planName = $p.ElementName }
    }

    # registry: {rebootPending: [str] (empty = none; "Component Based Servicing", "Windows Update", "File rename operations"),
    #   sqlInstances: [{name: "MSSQLSERVER" | instance name, id: "MSSQL16.MSSQLSERVER", tcpEnabled: num|null (…\Tcp Enabled),
    #   tcpPort: str, tcpDynamicPorts: str ("" = none; …\Tcp\IPAll), startupParameters: [str] (…\Parameters SQLArg0…n)}]}.
    # Read by SVC-30 (tcpEnabled, tcpPort, tcpDynamicPorts), SVC-31 (startupParameters), SVC-35 (rebootPending).
    registry = {
        $pending = @()
        if (Reg EnumKey 'SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') { $pending += 'Component Based Servicing' }
        if (Reg EnumKey 'SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') { $pending += 'Windows Update' }
        if (@((Reg GetMultiStringValue 'SYSTEM\CurrentControlSet\Control\Session Manager' 'PendingFileRenameOperations').sValue | Where-Object { $_ }).Count) { $pending += 'File rename operations' }
        $root = 'SOFTWARE\Microsoft\Microsoft SQL Server'
        $sql = @(foreach ($n in @((Reg EnumValues "$root\Instance Names\SQL").sNames | Where-Object { $_ })) {
                $id = [string](Reg GetStringValue "$root\Instance Names\SQL" $n).sValue
                $k = "$root\$id\MSSQLServer"
                $argNames = @((Reg EnumValues "$k\Parameters").sNames | Where-Object { $_ -match '^SQLArg\d+$' } | Sort-Object { [int]($_ -replace '\D') })
                [ordered]@{
                    name = $n; id = $id
                    tcpEnabled = (Reg GetDWORDValue "$k\SuperSocketNetLib\Tcp" 'Enabled').uValue
                    tcpPort = [string](Reg GetStringValue "$k\SuperSocketNetLib\Tcp\IPAll" 'TcpPort').sValue
                    tcpDynamicPorts = [string](Reg GetStringValue "$k\SuperSocketNetLib\Tcp\IPAll" 'TcpDynamicPorts').sValue
                    startupParameters = @($argNames | ForEach-Object { [string](Reg GetStringValue "$k\Parameters" $_).sValue })
                }
            })
        [ordered]@{ rebootPending = $pending; sqlInstances = $sql }
    }

    time = {
        $t0 = [DateTime]::UtcNow; $u = @(Cim Win32_UTCTime)[0]; $t1 = [DateTime]::UtcNow
        $k = 'SYSTEM\CurrentControlSet\Services\W32Time'
        [ordered]@{
            utc = [DateTime]::new([int]$u.Year, [int]$u.Month, [int]$u.Day, [int]$u.Hour, [int]$u.Minute, [int]$u.Second, [DateTimeKind]::Utc).ToString('o')
            sampledAt = $t0.AddTicks([long](($t1 - $t0).Ticks / 2)).ToString('o')
            w32timeType = (Reg GetStringValue "$k\Parameters" 'Type').sValue
            ntpServer = (Reg GetStringValue "$k\Parameters" 'NtpServer').sValue
            vmicProviderEnabled = (Reg GetDWORDValue "$k\TimeProviders\VMICTimeProvider" 'Enabled').uValue
        }
    }

    cluster = {
        $ns = 'root/MSCluster'
        $c = @(Cim MSCluster_Cluster $ns)[0]
        if (-not $c) { throw 'MSCluster_Cluster not readable' }
        $res = @(Cim MSCluster_Resource $ns)
        $q = @(Cim MSCluster_ClusterToQuorumResource $ns)[0]
        $qr = if ($q) { $res | Where-Object { $_.Name -eq $q.PartComponent.Name } | Select-Object -First 1 }
        [ordered]@{
            cluster = Pick $c 'Name', 'QuorumType', 'DynamicQuorumEnabled', 'SameSubnetDelay', 'SameSubnetThreshold', 'CrossSubnetDelay',
                'CrossSubnetThreshold', 'RouteHistoryLength', 'QuarantineThreshold', 'QuarantineDuration', 'ClusterLogLevel', 'ClusterLogSize', 'WitnessDynamicWeight'
            nodes = @(Cim MSCluster_Node $ns | ForEach-Object { Pick $_ 'Name', 'State', 'NodeWeight', 'DynamicWeight' })
            resources = @(foreach ($r in $res) { $h = Pick $r 'Name', 'Type', 'State', 'OwnerNode', 'OwnerGroup'; $h.PrivateProperties = Flat $r; $h })
            networks = @(Cim MSCluster_Network $ns | ForEach-Object { Pick $_ 'Name', 'Role', 'State', 'Address', 'AddressMask' })
            interfaces = @(Cim MSCluster_NetworkInterface $ns | ForEach-Object { Pick $_ 'Name', 'SystemName', 'State' })
            groups = @(Cim MSCluster_ResourceGroup $ns | ForEach-Object { Pick $_ 'Name', 'State', 'AutoFailbackType', 'FailoverThreshold', 'FailoverPeriod' })
            groupResources = @(Cim MSCluster_ResourceGroupToResource $ns | ForEach-Object { [ordered]@{ group = $_.GroupComponent.Name; resource = $_.PartComponent.Name } })
            possibleOwners = @(Cim MSCluster_ResourceToPossibleOwner $ns | ForEach-Object { [ordered]@{ resource = $_.GroupComponent.Name; node = $_.PartComponent.Name } })
            quorum = [ordered]@{ type = $qr.Type; name = $qr.Name; state = $qr.State; PrivateProperties = $(if ($qr) { Flat $qr }) }
        }
    }

    firewall = {
        $o = @{ CimSession = $s; PolicyStore = 'ActiveStore' }
        # filters share the InstanceID of their rule: one query each instead of one per rule
        $ports = @{}; foreach ($p in Get-NetFirewallPortFilter @o -All) { $ports[$p.InstanceID] = $p }
        $apps = @{}; foreach ($a in Get-NetFirewallApplicationFilter @o -All) { $apps[$a.InstanceID] = $a }
        [ordered]@{
            profiles = @(Get-NetFirewallProfile @o | ForEach-Object { [ordered]@{ name = [string]$_.Name; enabled = $_.Enabled.ToString() } })
            rules = @(foreach ($r in Get-NetFirewallRule @o -Enabled True -Direction Inbound -Action Allow) {
                    $pf = $ports[$r.InstanceID]
                    $proto = switch ([string]$pf.Protocol) { '6' { 'TCP' } '17' { 'UDP' } '' { 'Any' } default { $_ } }
                    if ($proto -notin 'TCP', 'UDP', 'Any') { continue }
                    [ordered]@{
                        name = $r.DisplayName; enabled = $r.Enabled.ToString(); direction = $r.Direction.ToString(); action = $r.Action.ToString()
                        profile = $r.Profile.ToString(); protocol = $proto
                        localPort = @($pf.LocalPort | ForEach-Object { [string]$_ })
                        program = $(if ($apps[$r.InstanceID]) { [string]$apps[$r.InstanceID].Program } else { 'Any' })
                    }
                })
        }
    }
}

foreach ($sec in @($Sections -split '[,\s]+' | Where-Object { $_ })) {
    if ($impl.ContainsKey($sec)) { Emit $sec $impl[$sec] -Array:($sec -eq 'services') }
    else { Emit $sec { throw "unknown section '$sec'" } }
}
Remove-CimSession $s -ErrorAction SilentlyContinue
exit 0
