# Reads the AD side of the cluster over LDAP against -Server: CNO and listener computer objects with their ACLs,
# service accounts, MSSQLSvc SPNs, the DC clock and the listener dnsNode objects. Writes ONE line: a JSON object.
param([AllowEmptyString()][string]$Server = '', [AllowEmptyString()][string]$Cno = '',
      [AllowEmptyString()][string]$Computers = '', [AllowEmptyString()][string]$Accounts = '',
      [AllowEmptyString()][string]$DnsNames = '')
[Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)
$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'; $WarningPreference = 'SilentlyContinue'
try { Remove-TypeData System.Array } catch { }   # 5.1: arrays would serialize as {"value":...,"Count":...}
Add-Type -AssemblyName System.DirectoryServices
$SidT = [Security.Principal.SecurityIdentifier]
$ComputerClass = 'bf967a86-0de6-11d0-a285-00aa003049e2'; $DnsRecordAttr = 'e0fa1e69-9b45-11d0-afdd-00c04fd930c9'

function L([string]$s) { $s -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ } }
function M($e) { ("$($e.Exception.Message)" -replace '\s+', ' ').Trim() }
function X([string]$s) { $s -replace '\\', '\5c' -replace '\*', '\2a' -replace '\(', '\28' -replace '\)', '\29' }
function E([string]$dn) {
    $p = "LDAP://$Server/$dn"
    if ($env:WIN_USER) { [DirectoryServices.DirectoryEntry]::new($p, $env:WIN_USER, "$env:WIN_PASSWORD") }
    else { [DirectoryServices.DirectoryEntry]::new($p) }
}
function Find($base, $filter, [string[]]$props, [switch]$All) {
    $s = [DirectoryServices.DirectorySearcher]::new((E $base), $filter, $props); $s.PageSize = 500
    if ($All) { $s.FindAll() } else { $s.FindOne() }
}
function P($r, $n) { $v = $r.Properties[$n]; if ($v.Count) { $v[0] } }
function Sid($r) { [Security.Principal.SecurityIdentifier]::new([byte[]]$r.Properties['objectsid'][0], 0).Value }
function FileTime($v) { if ($v -gt 0 -and $v -lt 2650467743999999999) { [DateTime]::FromFileTimeUtc($v).ToString('o') } }
function Sam($sid) { try { $v = [string](E "<SID=$sid>").Properties['sAMAccountName'].Value } catch { $v = $null }; if ($v) { $v } else { $sid } }
function Acct($sid) { try { [Security.Principal.SecurityIdentifier]::new($sid).Translate([Security.Principal.NTAccount]).Value } catch { Sam $sid } }
function Sd($de) {
    $de.Options.SecurityMasks = [DirectoryServices.SecurityMasks]'Owner,Dacl'
    $de.RefreshCache([string[]]'nTSecurityDescriptor'); $de.ObjectSecurity
}
function Rules($sd) { $sd.GetAccessRules($true, $true, $SidT) }
# an Everyone Deny ACE for Delete or DeleteTree ("protect from accidental deletion")
function Prot($sd) {
    [bool](@(Rules $sd | Where-Object { $_.IdentityReference.Value -eq 'S-1-1-0' -and "$($_.AccessControlType)" -eq 'Deny' -and
        ([int]$_.ActiveDirectoryRights -band 0x10040) }).Count)
}
# an Allow ACE for $sid applying to the object itself with GenericAll, or with all $mask bits for all / the $guid object type
function Has($sd, $sid, [int]$mask, $guid) {
    if (-not $sid) { return $false }
    [bool](@(Rules $sd | Where-Object { $m = [int]$_.ActiveDirectoryRights
        $_.IdentityReference.Value -eq $sid -and "$($_.AccessControlType)" -eq 'Allow' -and -not ([int]$_.PropagationFlags -band 2) -and
        (($m -band 0xF01FF) -eq 0xF01FF -or (($m -band $mask) -eq $mask -and ($_.ObjectType -eq [guid]::Empty -or "$($_.ObjectType)" -eq $guid))) }).Count)
}

$o = [ordered]@{ ok = $false; errors = [ordered]@{} }
try {
    $root = E 'RootDSE'; $dom = [string]$root.Properties['defaultNamingContext'].Value
    $a = [DateTime]::UtcNow; $root.RefreshCache([string[]]'currentTime'); $b = [DateTime]::UtcNow
    $t = $root.Properties['currentTime'].Value
    if ($t -is [datetime]) { if ($t.Kind -eq 'Local') { $t = $t.ToUniversalTime() }; $t = $t.ToString('yyyyMMddHHmmss') + '.0Z' }
    $o.currentTime = [string]$t
    $o.sampledAt = $a.AddTicks(($b - $a).Ticks / 2).ToString('o')
    $o.machineAccountQuota = (E $dom).Properties['ms-DS-MachineAccountQuota'].Value   # needs an authenticated read
    $o.ok = $true
} catch {
    $o.errors.connect = M $_
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject $o -Compress -Depth 10)); [Console]::Out.Flush(); exit 0
}
$fqdn = $dom -replace '^DC=' -replace ',DC=', '.'

$cnoSid = $null
if ($Cno) {
    try {
        $r = Find $dom "(&(objectCategory=computer)(sAMAccountName=$(X $Cno)`$))" 'distinguishedName', 'userAccountControl', 'pwdLastSet', 'objectSid'
        if (-not $r) { $o.cno = [ordered]@{ exists = $false } }
        else {
            $cnoSid = Sid $r
            $c = [ordered]@{ exists = $true; enabled = -not ([int](P $r 'userAccountControl') -band 2)
                             dn = [string](P $r 'distinguishedName'); pwdLastSet = FileTime (P $r 'pwdLastSet') }
            try {
                $de = $r.GetDirectoryEntry(); $c.acl = [ordered]@{ protectedFromDeletion = Prot (Sd $de) }
                $ou = $de.Parent; $c.ou = [string]$ou.Properties['distinguishedName'].Value
                $c.ouAcl = [ordered]@{ cnoCreateComputer = Has (Sd $ou) $cnoSid 1 $ComputerClass }
            } catch { $c.aclError = M $_ }
            $o.cno = $c
        }
    } catch { $o.errors.cno = M $_ }
}

$o.vcos = @(foreach ($n in (L $Computers)) {
    $v = [ordered]@{ name = $n }
    try {
        $r = Find $dom "(&(objectCategory=computer)(sAMAccountName=$(X $n)`$))" 'distinguishedName', 'userAccountControl'
        $v.exists = [bool]$r
        if ($r) {
            $v.enabled = -not ([int](P $r 'userAccountControl') -band 2); $v.dn = [string](P $r 'distinguishedName')
            try {
                if (-not $cnoSid) { throw "cluster name object $Cno not found in AD" }
                $sd = Sd ($r.GetDirectoryEntry())
                $v.acl = [ordered]@{ cnoFullControl = Has $sd $cnoSid 0xF01FF ''; protectedFromDeletion = Prot $sd }
            } catch { $v.aclError = M $_ }
        }
    } catch { $v.error = M $_ }
    $v
})

$o.accounts = @(foreach ($n in (L $Accounts)) {
    $x = [ordered]@{ account = $n }
    try {
        $sam = ($n -split '\\')[-1] -replace '@.*$'
        $r = Find $dom "(|(sAMAccountName=$(X $sam))(userPrincipalName=$(X $n)))" 'userAccountControl', 'objectClass',
            'msDS-User-Account-Control-Computed', 'msDS-UserPasswordExpiryTimeComputed', 'msDS-GroupMSAMembership'
        $x.exists = [bool]$r
        if ($r) {
            $uac = [int](P $r 'userAccountControl')
            $x.enabled = -not ($uac -band 2)
            $x.lockedOut = [bool]([int](P $r 'msDS-User-Account-Control-Computed') -band 0x10)
            $x.gmsa = @($r.Properties['objectclass']) -contains 'msDS-GroupManagedServiceAccount'
            $x.passwordNeverExpires = [bool]($uac -band 0x10000)
            $x.passwordExpires = FileTime (P $r 'msDS-UserPasswordExpiryTimeComputed')
            $m = $r.Properties['msds-groupmsamembership']
            $x.allowedToRetrievePassword = @(if ($m.Count) {
                $sd = [DirectoryServices.ActiveDirectorySecurity]::new(); $sd.SetSecurityDescriptorBinaryForm([byte[]]$m[0])
                Rules $sd | Where-Object { "$($_.AccessControlType)" -eq 'Allow' } | ForEach-Object { Sam $_.IdentityReference.Value }
            })
        }
    } catch { $x.error = M $_ }
    $x
})

try {
    $o.sqlSpns = @(foreach ($r in (Find $dom '(servicePrincipalName=MSSQLSvc/*)' 'sAMAccountName', 'servicePrincipalName' -All)) {
        [ordered]@{ account = [string](P $r 'sAMAccountName')
                    spns = @($r.Properties['serviceprincipalname'] | Where-Object { $_ -like 'MSSQLSvc/*' }) }
    })
} catch { $o.errors.spns = M $_ }

$o.dnsRecords = @(foreach ($n in (L $DnsNames)) {
    $d = [ordered]@{ name = $n; exists = $false }
    try {
        $r = Find "DC=$fqdn,CN=MicrosoftDNS,DC=DomainDnsZones,$dom" "(&(objectClass=dnsNode)(name=$(X $n)))" 'distinguishedName'
        if ($r) {
            $sd = Sd ($r.GetDirectoryEntry()); $own = $sd.GetOwner($SidT).Value
            $d.exists = $true; $d.owner = Acct $own
            $d.cnoWrite = [bool]$cnoSid -and ($own -eq $cnoSid -or (Has $sd $cnoSid 0x20 $DnsRecordAttr))
        }
    } catch { $d.error = M $_ }
    $d
})

[Console]::Out.WriteLine((ConvertTo-Json -InputObject $o -Compress -Depth 10))
[Console]::Out.Flush()
