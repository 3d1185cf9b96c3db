// Entry point of the SQL Server stand-in (stubs/SqlServer), which plays MS SQL Server with the
// datalogger database: dotnet run --project stubs/SqlServer [-- path/to/sqlserver.json]
using System.Text.Json;
using SqlServerStandIn;

string settingsPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sqlserver.json"));
var settings = JsonSerializer.Deserialize<SqlServerSettings>(File.ReadAllText(settingsPath), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })
    ?? throw new InvalidDataException($"No settings in {settingsPath}.");
// A relative data folder lies beside the settings file.
settings.DataFolder = Path.Combine(Path.GetDirectoryName(settingsPath)!, settings.DataFolder);

using var server = new TdsServer(settings);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, database '{settings.Database}', rows in {settings.DataFolder}, TLS certificate in {server.CertificateFile}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
