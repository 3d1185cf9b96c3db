// Part of the SQL Server stand-in (stubs/SqlServer), which plays MS SQL Server with the datalogger
// database for the service on machines that have none: its settings, read from sqlserver.json.
namespace SqlServerStandIn;

public sealed class SqlServerSettings
{
    /// <summary>TCP port; 0 takes a free one.</summary>
    public int Port { get; set; } = 14330;
    public string ProductVersion { get; set; } = "16.0.1000.6";
    public string Login { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Database { get; set; } = "datalogger";
    /// <summary>The login's roles in the database: dldb_reader, dldb_writer, db_owner.</summary>
    public List<string> Roles { get; set; } = new();
    public int DbVersionMajor { get; set; }
    public int DbVersionMinor { get; set; }
    /// <summary>
    /// Where stored rows go, one &lt;procedure name&gt;.jsonl file per procedure, and the public part of
    /// the TLS certificate (tls-certificate.pem).
    /// </summary>
    public string DataFolder { get; set; } = "data";

    public bool HasRole(string role) => Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
}
