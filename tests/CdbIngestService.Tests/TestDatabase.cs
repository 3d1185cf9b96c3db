using System.Text.Json;
using SqlServerStandIn;

namespace CdbIngestService.Tests;

/// <summary>
/// The SQL Server stand-in started in-process on a free port, with the login the tests' registry
/// names, and the rows it stores.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("cdbingest-data-").FullName;
    public TdsServer Sql { get; }
    public int Port => Sql.Port;

    public TestDatabase()
    {
        Sql = new TdsServer(new SqlServerSettings
        {
            Port = 0,
            Login = ServiceProcess.DbUser,
            Password = ServiceProcess.DbPassword,
            Database = ServiceProcess.DbName,
            Roles = ["dldb_reader", "dldb_writer"],
            DbVersionMajor = 22,
            DbVersionMinor = 1,
            DataFolder = DataDir
        });
        Sql.Start();
    }

    public List<JsonElement> Rows(string procedure) =>
        ServiceProcess.ReadShared(Path.Combine(DataDir, procedure + ".jsonl")).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement).ToList();

    /// <summary>The row a dldb_writer procedure stored for this serial number, once it is there.</summary>
    public async Task<JsonElement> RowAsync(string procedure, int serial)
    {
        JsonElement? row = null;
        Assert.True(await ServiceProcess.WaitUntilAsync(() => (row = Rows("dldb_writer." + procedure).Cast<JsonElement?>()
            .FirstOrDefault(r => r!.Value.GetProperty("serial_number").GetInt32() == serial)) != null), $"No {procedure} row for {serial}.");
        return row!.Value;
    }

    /// <summary>Each named column holds the value, compared as JSON.</summary>
    public static void AssertRow(JsonElement row, params (string name, object? value)[] expected)
    {
        foreach (var (name, value) in expected)
        {
            var actual = row.GetProperty(name);
            Assert.True(JsonSerializer.Serialize(value) == actual.GetRawText(), $"{name}: expected {JsonSerializer.Serialize(value)}, stored {actual.GetRawText()}");
        }
    }

    public void Dispose() => Sql.Dispose();
}
