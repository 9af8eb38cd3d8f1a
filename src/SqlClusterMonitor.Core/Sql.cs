using Microsoft.Data.SqlClient;

namespace SqlClusterMonitor.Core;

/// <summary>T-SQL against one instance, with the configured login (Windows or SQL) and encryption.</summary>
public static class Sql
{
    private static string ConnectionString(SqlEndpoint ep, string? database)
    {
        var cfg = AppConfig.Current.Sql;
        var b = new SqlConnectionStringBuilder
        {
            DataSource = ep.DataSource,
            ApplicationName = "SQL Cluster Monitor",
            ConnectTimeout = 10,
            Encrypt = cfg.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = cfg.TrustServerCertificate,
        };
        // With no database given, the login's default database is used.
        if (!string.IsNullOrEmpty(database)) b.InitialCatalog = database;
        // An empty user means Windows authentication. Otherwise a SQL login is used, with the
        // password passed through AppConfig.Plain.
        if (string.IsNullOrEmpty(cfg.User)) b.IntegratedSecurity = true;
        else { b.UserID = cfg.User; b.Password = AppConfig.Plain("Sql.Password", cfg.Password); }
        return b.ConnectionString;
    }

    /// <summary>The first result set that has columns; DBNull becomes null, other values keep their CLR type.</summary>
    public static async Task<List<Row>> Query(SqlEndpoint endpoint, string sql,
        IReadOnlyDictionary<string, object?>? parameters = null, string? database = null, int timeoutSeconds = 15) =>
        (await QueryAll(endpoint, sql, parameters, database, timeoutSeconds)).FirstOrDefault() ?? new();

    /// <summary>Every result set that has columns, in order, empty ones included.</summary>
    public static async Task<List<List<Row>>> QueryAll(SqlEndpoint endpoint, string sql,
        IReadOnlyDictionary<string, object?>? parameters = null, string? database = null, int timeoutSeconds = 15)
    {
        await using var cn = new SqlConnection(ConnectionString(endpoint, database));
        await cn.OpenAsync();
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = timeoutSeconds };
        foreach (var (k, v) in parameters ?? new Dictionary<string, object?>())
            cmd.Parameters.AddWithValue("@" + k, v ?? DBNull.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var sets = new List<List<Row>>();
        do
        {
            // Statements such as DECLARE or INSERT produce sets without columns. "continue" jumps
            // to the while condition, so the reader still advances to the next result.
            if (r.FieldCount == 0) continue;
            var rows = new List<Row>();
            while (await r.ReadAsync())
            {
                var row = new Row();
                for (var c = 0; c < r.FieldCount; c++) row[r.GetName(c)] = r.IsDBNull(c) ? null : r.GetValue(c);
                rows.Add(row);
            }
            sets.Add(rows);
        } while (await r.NextResultAsync());
        return sets;
    }

    /// <summary>
    /// Clears every connection pool in the process, so the next open builds new physical
    /// connections.
    /// </summary>
    public static void ResetPools() => SqlConnection.ClearAllPools();
}
