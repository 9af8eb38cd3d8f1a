# Reads the DNS server side of the cluster names via CIM root\MicrosoftDNS: zone settings, scavenging and
# the A records of -Names on every server of -Servers. Writes ONE line: a JSON array, one object per server.
param([AllowEmptyString()][string]$Servers = '', [AllowEmptyString()][string]$Zone = '',
      [AllowEmptyString()][string]$Names = '', [AllowEmptyString()][string]$Protocol = 'Default')
[Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)
$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; $WarningPreference = 'SilentlyContinue'
try { Remove-TypeData System.Array } catch { }   # 5.1: arrays would serialize as {"value":...,"Count":...}
$cred = $null
if ($env:WIN_USER) {
    $pw = [Security.SecureString]::new(); foreach ($ch in "$env:WIN_PASSWORD".ToCharArray()) { $pw.AppendChar($ch) }
    $cred = [PSCredential]::new($env:WIN_USER, $pw)
}
function L([string]$s) { $s -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ } }
function M($e) { ("$($e.Exception.Message)" -replace '\s+', ' ').Trim() }
function Q([string]$s) { $s -replace "'", "\'" }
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
function G($s, $c, $f = '') {
    $p = @{ CimSession = $s; Namespace = 'root\MicrosoftDNS'; ClassName = $c; OperationTimeoutSec = 60 }
    if ($f) { $p.Filter = $f }
    @(Get-CimInstance @p)
}

$out = foreach ($srv in (L $Servers)) {
    $r = [ordered]@{ server = $srv; ok = $false; errors = [ordered]@{} }
    $s = $null
    try {
        $s = Sess $srv
        $r.scavengingInterval = (G $s MicrosoftDNS_Server | Select-Object -First 1).ScavengingInterval
        $r.ok = $true
    } catch { $r.errors.connect = M $_ }
    if ($r.ok) {
        try {
            $z = G $s MicrosoftDNS_Zone "Name='$(Q $Zone)'" | Select-Object -First 1
            if ($z) {
                $r.zone = [ordered]@{ name = $z.Name; allowUpdate = $z.AllowUpdate; aging = $z.Aging
                                      noRefreshInterval = $z.NoRefreshInterval; refreshInterval = $z.RefreshInterval }
            } else { $r.errors.zone = "zone $Zone not hosted on this server" }
        } catch { $r.errors.zone = M $_ }
        if ($r.zone) {
            $r.records = @(foreach ($n in (L $Names)) {
                $f = if ($n.Contains('.')) { $n } else { "$n.$Zone" }
                try {
                    $a = @(G $s MicrosoftDNS_AType "ContainerName='$(Q $Zone)' AND OwnerName='$(Q $f)'")
                    if (-not $a.Count) { [ordered]@{ name = $f; error = 'no A record' } }
                    foreach ($x in $a) { [ordered]@{ name = $f; ip = $x.IPAddress; static = ($x.Timestamp -eq 0) } }
                } catch { [ordered]@{ name = $f; error = M $_ } }
            })
        }
    }
    if ($s) { try { Remove-CimSession $s } catch { } }
    $r
}
[Console]::Out.WriteLine((ConvertTo-Json -InputObject @($out) -Compress -Depth 10))
[Console]::Out.Flush()
