namespace SqlClusterMonitor.Core;

/// <summary>
/// The named T-SQL queries of the configuration check (every key runs on every instance), the health loop and the
/// misc loop. Each works on a primary, a secondary and a non-HADR instance (SQL Server 2016 SP2 and later): the
/// HADR views then return no rows. Numbers stay numeric, sids/thumbprints varbinary, dates datetime; see ref/queries.md.
/// </summary>
public static class SqlQueries
{
    public static readonly IReadOnlyDictionary<string, string> Config = new Dictionary<string, string>
    {
        ["server"] = @"
SELECT COALESCE(@@SERVERNAME, CAST(SERVERPROPERTY('ServerName') AS nvarchar(128))) AS server_name,
       CAST(SERVERPROPERTY('IsHadrEnabled') AS int) AS is_hadr_enabled,
       CAST(SERVERPROPERTY('HadrManagerStatus') AS int) AS hadr_manager_status,
       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS product_version,
       CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS int) AS windows_auth_only,
       CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(128)) AS physical_name,
       DEFAULT_DOMAIN() AS netbios_domain;",

        ["dns_domain"] = @"
DECLARE @d nvarchar(255);
EXEC master.dbo.xp_regread N'HKEY_LOCAL_MACHINE', N'SYSTEM\CurrentControlSet\Services\Tcpip\Parameters', N'Domain', @d OUTPUT;
SELECT @d AS dns_domain;",

        // read_write_routing_url exists from SQL Server 2019 on
        ["replicas"] = @"
DECLARE @rw nvarchar(100) = CASE WHEN COL_LENGTH('sys.availability_replicas', 'read_write_routing_url') IS NULL
    THEN N'CAST(NULL AS nvarchar(256))' ELSE N'ar.read_write_routing_url' END;
EXEC (N'SELECT ag.name AS ag_name, ar.replica_server_name, ar.endpoint_url, ar.read_only_routing_url, ' + @rw + N' AS read_write_routing_url,
       ar.availability_mode_desc, ar.failover_mode_desc, ar.secondary_role_allow_connections_desc, ar.backup_priority, ar.session_timeout
FROM sys.availability_replicas AS ar JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id
WHERE ag.is_distributed = 0;');",

        // A secondary sees only its own replica: the cluster's primary_replica then supplies the PRIMARY row.
        ["replica_states"] = @"
SELECT ag.name AS ag_name, ar.replica_server_name, rs.role_desc, rs.connected_state_desc, rs.operational_state_desc,
       rs.synchronization_health_desc, ar.failover_mode_desc, rs.last_connect_error_number,
       rs.last_connect_error_description, rs.last_connect_error_timestamp
FROM sys.dm_hadr_availability_replica_states AS rs
JOIN sys.availability_replicas AS ar ON ar.replica_id = rs.replica_id
JOIN sys.availability_groups AS ag ON ag.group_id = rs.group_id
UNION ALL
SELECT ag.name, gs.primary_replica COLLATE DATABASE_DEFAULT, N'PRIMARY', NULL, NULL, NULL, pr.failover_mode_desc, NULL, NULL, NULL
FROM sys.dm_hadr_availability_group_states AS gs
JOIN sys.availability_groups AS ag ON ag.group_id = gs.group_id
LEFT JOIN sys.availability_replicas AS pr ON pr.group_id = gs.group_id AND pr.replica_server_name = gs.primary_replica COLLATE DATABASE_DEFAULT
WHERE gs.primary_replica IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM sys.dm_hadr_availability_replica_states AS x WHERE x.group_id = gs.group_id AND x.role = 1);",

        ["listeners"] = @"
SELECT ag.name AS ag_name, l.dns_name, l.port, l.is_conformant
FROM sys.availability_group_listeners AS l JOIN sys.availability_groups AS ag ON ag.group_id = l.group_id;",

        ["listener_ips"] = @"
SELECT l.dns_name, ip.ip_address, ip.state_desc, ip.network_subnet_ip, ip.is_dhcp
FROM sys.availability_group_listener_ip_addresses AS ip JOIN sys.availability_group_listeners AS l ON l.listener_id = ip.listener_id;",

        ["cluster_members"] = @"
SELECT member_name, member_type_desc, number_of_quorum_votes FROM sys.dm_hadr_cluster_members;",

        ["instance_node_map"] = @"
SELECT DISTINCT node_name FROM sys.dm_hadr_instance_node_map;",

        ["cluster"] = @"
SELECT cluster_name, quorum_state_desc, quorum_type_desc FROM sys.dm_hadr_cluster;",

        // required_synchronized_secondaries_to_commit and cluster_type_desc exist from 2017 on; absent before (AG-05 tests ContainsKey)
        ["ags"] = @"
DECLARE @c nvarchar(100) = CASE WHEN COL_LENGTH('sys.availability_groups', 'cluster_type_desc') IS NULL
    THEN N'' ELSE N', required_synchronized_secondaries_to_commit, cluster_type_desc' END;
EXEC (N'SELECT name, failure_condition_level, health_check_timeout, db_failover, dtc_support, automated_backup_preference_desc' + @c + N'
FROM sys.availability_groups WHERE is_distributed = 0;');",

        ["ag_states"] = @"
SELECT ag.name AS ag_name, gs.primary_replica, gs.primary_recovery_health_desc, gs.synchronization_health_desc
FROM sys.dm_hadr_availability_group_states AS gs JOIN sys.availability_groups AS ag ON ag.group_id = gs.group_id;",

        ["db_replica_states"] = @"
SELECT ag.name AS ag_name, dc.database_name, ar.replica_server_name, ar.availability_mode_desc, drs.synchronization_state_desc,
       drs.is_suspended, drs.suspend_reason_desc, drs.database_state_desc, drs.is_primary_replica
FROM sys.dm_hadr_database_replica_states AS drs
JOIN sys.availability_replicas AS ar ON ar.replica_id = drs.replica_id
JOIN sys.availability_groups AS ag ON ag.group_id = drs.group_id
LEFT JOIN sys.availability_databases_cluster AS dc ON dc.group_database_id = drs.group_database_id;",

        ["db_cluster_states"] = @"
SELECT ag.name AS ag_name, ar.replica_server_name, cs.database_name, cs.is_failover_ready, cs.is_database_joined
FROM sys.dm_hadr_database_replica_cluster_states AS cs
JOIN sys.availability_replicas AS ar ON ar.replica_id = cs.replica_id
JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id;",

        ["services"] = @"
SELECT servicename, status_desc, service_account, startup_type_desc, instant_file_initialization_enabled, filename, last_startup_time
FROM sys.dm_server_services;",

        ["databases"] = @"
SELECT d.name, ag.name AS ag_name, d.replica_id, d.state_desc, d.create_date, d.recovery_model_desc,
       CAST(DATABASEPROPERTYEX(d.name, 'Updateability') AS nvarchar(60)) AS updateability, d.page_verify_option_desc,
       d.is_auto_close_on, d.owner_sid, SUSER_SNAME(d.owner_sid) AS owner_name, d.log_reuse_wait_desc,
       CAST(DATABASEPROPERTYEX(d.name, 'LastGoodCheckDbTime') AS datetime) AS last_good_checkdb
FROM sys.databases AS d
LEFT JOIN sys.availability_replicas AS ar ON ar.replica_id = d.replica_id
LEFT JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id;",

        // Databases that are not readable here (AG secondaries) are left out.
        ["log_stats"] = @"
SELECT d.name, ls.total_log_size_mb, ls.active_log_size_mb
FROM sys.databases AS d CROSS APPLY sys.dm_db_log_stats(d.database_id) AS ls
WHERE d.state = 0 AND (d.replica_id IS NULL OR sys.fn_hadr_is_primary_replica(d.name) = 1);",

        ["xe_alwayson"] = @"
SELECT CASE WHEN x.address IS NULL THEN 0 ELSE 1 END AS running, es.startup_state
FROM sys.server_event_sessions AS es LEFT JOIN sys.dm_xe_sessions AS x ON x.name = es.name COLLATE DATABASE_DEFAULT
WHERE es.name = N'AlwaysOn_health';",

        ["backups"] = @"
SELECT bs.database_name, bs.database_guid, bs.type, mf.physical_device_name, mf.device_type, bs.backup_finish_date,
       bs.has_backup_checksums, bs.is_damaged, bs.first_lsn, bs.last_lsn
FROM msdb.dbo.backupset AS bs JOIN msdb.dbo.backupmediafamily AS mf ON mf.media_set_id = bs.media_set_id
WHERE bs.backup_finish_date >= DATEADD(day, -35, GETDATE());",

        ["last_backups"] = @"
SELECT database_name, type, MAX(backup_finish_date) AS last_finish FROM msdb.dbo.backupset GROUP BY database_name, type;",

        ["jobs"] = @"
SELECT j.name AS job_name, s.command FROM msdb.dbo.sysjobs AS j LEFT JOIN msdb.dbo.sysjobsteps AS s ON s.job_id = j.job_id;",

        ["job_outcomes"] = @"
SELECT j.name AS job_name, h.run_status,
       DATETIMEFROMPARTS(h.run_date / 10000, h.run_date / 100 % 100, h.run_date % 100,
                         h.run_time / 10000, h.run_time / 100 % 100, h.run_time % 100, 0) AS last_run, h.message
FROM msdb.dbo.sysjobhistory AS h JOIN msdb.dbo.sysjobs AS j ON j.job_id = h.job_id
WHERE h.step_id = 0 AND h.run_date >= CONVERT(int, CONVERT(char(8), DATEADD(day, -2, GETDATE()), 112));",

        ["preferred_backup"] = @"
SELECT d.name, ag.name AS ag_name, sys.fn_hadr_backup_is_preferred_replica(d.name) AS is_preferred FROM sys.databases AS d
JOIN sys.availability_replicas AS ar ON ar.replica_id = d.replica_id JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id;",

        ["restores"] = @"
SELECT restore_date FROM msdb.dbo.restorehistory WHERE restore_date >= DATEADD(day, -90, GETDATE());",

        ["configurations"] = @"
SELECT name, value_in_use FROM sys.configurations;",

        ["certificates"] = @"
SELECT thumbprint, pvt_key_last_backup_date FROM master.sys.certificates;",

        ["tde"] = @"
SELECT DB_NAME(k.database_id) AS database_name, k.encryptor_thumbprint AS thumbprint, c.name AS certificate_name
FROM sys.dm_database_encryption_keys AS k LEFT JOIN master.sys.certificates AS c ON c.thumbprint = k.encryptor_thumbprint
WHERE k.database_id <> 2;",

        ["logins"] = @"
SELECT sp.name, sp.type, sp.sid, sl.password_hash, sp.is_disabled, sp.default_database_name, sp.principal_id, sl.is_policy_checked,
       CAST(LOGINPROPERTY(sp.name, 'IsLocked') AS int) AS is_locked, CAST(LOGINPROPERTY(sp.name, 'IsExpired') AS int) AS is_expired
FROM sys.server_principals AS sp LEFT JOIN sys.sql_logins AS sl ON sl.principal_id = sp.principal_id
WHERE sp.type <> 'R';",

        ["role_members"] = @"
SELECT r.name AS role_name, m.name AS member_name
FROM sys.server_role_members AS rm
JOIN sys.server_principals AS r ON r.principal_id = rm.role_principal_id
JOIN sys.server_principals AS m ON m.principal_id = rm.member_principal_id;",

        ["server_perms"] = @"
SELECT g.name AS grantee, p.state_desc, p.permission_name,
       CASE p.class
           WHEN 101 THEN (SELECT s.name COLLATE DATABASE_DEFAULT FROM sys.server_principals AS s WHERE s.principal_id = p.major_id)
           WHEN 105 THEN (SELECT e.name COLLATE DATABASE_DEFAULT FROM sys.endpoints AS e WHERE e.endpoint_id = p.major_id)
           WHEN 108 THEN (SELECT TOP (1) a.name COLLATE DATABASE_DEFAULT FROM sys.availability_replicas AS r
                          JOIN sys.availability_groups AS a ON a.group_id = r.group_id WHERE r.replica_metadata_id = p.major_id)
       END AS securable, p.class_desc
FROM sys.server_permissions AS p JOIN sys.server_principals AS g ON g.principal_id = p.grantee_principal_id;",

        // Users of the AG databases this instance is primary for; users without login and contained users are left out.
        ["ag_db_users"] = @"
DECLARE @s nvarchar(max) = N'SELECT CAST(NULL AS sysname) AS database_name, CAST(NULL AS sysname) AS user_name,
    CAST(NULL AS varbinary(85)) AS sid, CAST(NULL AS char(1)) AS type WHERE 1 = 0';
SELECT @s += N' UNION ALL SELECT N' + QUOTENAME(d.name, '''') + N', u.name COLLATE DATABASE_DEFAULT, u.sid, u.type COLLATE DATABASE_DEFAULT FROM '
    + QUOTENAME(d.name) + N'.sys.database_principals AS u WHERE u.type IN (''S'', ''U'', ''G'') AND u.sid IS NOT NULL
    AND u.authentication_type IN (1, 3) AND u.name NOT IN (''dbo'', ''guest'', ''sys'', ''INFORMATION_SCHEMA'')'
FROM sys.databases AS d WHERE d.replica_id IS NOT NULL AND d.state = 0 AND sys.fn_hadr_is_primary_replica(d.name) = 1;
EXEC (@s);",

        ["linked_servers"] = @"
SELECT name FROM sys.servers WHERE is_linked = 1;",

        ["credentials"] = @"
SELECT name FROM sys.credentials;",

        // One row per failed login: the 'Login failed for user' line prefixed with its 'Error: 18456 ... State: n.' line.
        ["failed_logins"] = @"
CREATE TABLE #e (id int IDENTITY, LogDate datetime, ProcessInfo nvarchar(100), Text nvarchar(max));
INSERT #e (LogDate, ProcessInfo, Text) EXEC sys.xp_readerrorlog 0, 1, N'Error: 18456';
INSERT #e (LogDate, ProcessInfo, Text) EXEC sys.xp_readerrorlog 0, 1, N'Login failed';
SELECT l.LogDate, CONCAT(er.Text + N' ', l.Text) AS Text
FROM #e AS l
OUTER APPLY (SELECT TOP (1) x.Text FROM #e AS x WHERE x.Text LIKE N'Error: 18456%' AND x.ProcessInfo = l.ProcessInfo
             AND x.LogDate BETWEEN DATEADD(second, -1, l.LogDate) AND l.LogDate ORDER BY x.LogDate DESC, x.id DESC) AS er
WHERE l.Text LIKE N'Login failed%' AND l.LogDate >= DATEADD(hour, -25, GETDATE());
DROP TABLE #e;",

        ["audit_level"] = @"
DECLARE @v int;
EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', N'AuditLevel', @v OUTPUT;
SELECT @v AS audit_level;",

        ["routing"] = @"
SELECT ag.name AS ag_name, ar.replica_server_name AS when_primary
FROM sys.availability_read_only_routing_lists AS rl
JOIN sys.availability_replicas AS ar ON ar.replica_id = rl.replica_id
JOIN sys.availability_groups AS ag ON ag.group_id = ar.group_id;",

        ["vlf"] = @"
SELECT d.name, v.vlf_count
FROM sys.databases AS d CROSS APPLY (SELECT COUNT(*) AS vlf_count FROM sys.dm_db_log_info(d.database_id)) AS v
WHERE d.state = 0 AND (d.replica_id IS NULL OR sys.fn_hadr_is_primary_replica(d.name) = 1);",

        ["endpoints"] = @"
SELECT e.name, e.state_desc, t.port, e.role_desc, t.ip_address, o.name AS owner_name, o.type_desc AS owner_type,
       o.is_disabled AS owner_disabled, e.connection_auth_desc, c.name AS certificate_name, c.expiry_date AS certificate_expiry,
       e.is_encryption_enabled, e.encryption_algorithm_desc
FROM sys.database_mirroring_endpoints AS e
JOIN sys.tcp_endpoints AS t ON t.endpoint_id = e.endpoint_id
LEFT JOIN sys.server_principals AS o ON o.principal_id = e.principal_id
LEFT JOIN master.sys.certificates AS c ON c.certificate_id = e.certificate_id;",

        ["endpoint_perms"] = @"
SELECT g.name AS grantee, p.permission_name, p.state_desc, g.is_disabled
FROM sys.server_permissions AS p
JOIN sys.database_mirroring_endpoints AS me ON me.endpoint_id = p.major_id
JOIN sys.server_principals AS g ON g.principal_id = p.grantee_principal_id
WHERE p.class = 105;",

        // Without CONTROL SERVER the hashes read as NULL and the result would be a false 'none'.
        ["weak_logins"] = @"
IF HAS_PERMS_BY_NAME(NULL, NULL, 'CONTROL SERVER') = 0
    THROW 50000, N'The monitor login lacks CONTROL SERVER, so password hashes cannot be read.', 1;
SELECT name FROM sys.sql_logins WHERE PWDCOMPARE(N'', password_hash) = 1 OR PWDCOMPARE(name, password_hash) = 1;",

        ["invalid_windows_logins"] = @"
DECLARE @v TABLE (sid varbinary(85), [NT Login] sysname);
INSERT @v EXEC sys.sp_validatelogins;
SELECT [NT Login] FROM @v;",

        ["connections"] = @"
SELECT local_net_address, auth_scheme, COUNT(*) AS connections FROM sys.dm_exec_connections GROUP BY local_net_address, auth_scheme;",

        ["mirroring"] = @"
SELECT DB_NAME(database_id) AS database_name, mirroring_state_desc, mirroring_role_desc, mirroring_safety_level_desc,
       mirroring_witness_state_desc
FROM sys.database_mirroring WHERE mirroring_guid IS NOT NULL;",
    };
}
