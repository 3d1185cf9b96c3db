using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CdbIngestService.Tests;

/// <summary>
/// Runs the built service as a user starts it (README): its own process, appsettings.json from the
/// build output, the registry and event log stand-ins pointed at a temporary folder, and further
/// settings through environment variables.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    public const string DbUser = "dldb_ingest";
    public const string DbPassword = "Ingest#2026!";
    public const string DbName = "datalogger";

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Dir { get; }
    public int Port { get; }
    public HttpClient Http { get; }
    public string LogFile => Path.Combine(Dir, "log.txt");
    public string EventLogFile => Path.Combine(Dir, "eventlog.txt");

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <param name="database">The SQL Server stand-in; null points the service at a free port, where no database is up.</param>
    /// <param name="httpServer">Further values of the registry's HttpServer key.</param>
    /// <param name="settings">Configuration keys (Section:Key) over appsettings.json.</param>
    /// <param name="prepare">Lays files into the service's folder before it starts.</param>
    /// <param name="trustDatabase">Whether the service trusts the database's TLS certificate.</param>
    public ServiceProcess(TestDatabase? database = null, Dictionary<string, object>? httpServer = null,
        Dictionary<string, string>? settings = null, string dbPassword = DbPassword, Action<string>? prepare = null,
        bool trustDatabase = true)
    {
        Dir = Directory.CreateTempSubdirectory("cdbingest-").FullName;
        prepare?.Invoke(Dir);
        Port = FreePort();

        var httpKey = new Dictionary<string, object> { ["Port"] = Port };
        foreach (var (key, value) in httpServer ?? new())
        {
            httpKey[key] = value;
        }
        const string baseKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\PeldaZo\DldbSoapServer\";
        var registry = new Dictionary<string, object>
        {
            [baseKey + "DbConnPars"] = new Dictionary<string, object>
            {
                ["Server"] = $"127.0.0.1,{database?.Port ?? FreePort()}",
                ["OSAuthent"] = "No",
                ["User_Name"] = DbUser,
                // The registry keeps the password XOR-ed with 0xBA, byte by byte in Latin-1.
                ["Password"] = new string(dbPassword.Select(c => (char)(c ^ 0xBA)).ToArray()),
                ["Database"] = DbName
            },
            [baseKey + "HttpServer"] = httpKey
        };
        File.WriteAllText(Path.Combine(Dir, "registry.json"), JsonSerializer.Serialize(registry));

        var start = new ProcessStartInfo("dotnet", $"\"{ServiceDll}\"")
        {
            WorkingDirectory = Dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.Environment["REGISTRY_FILE"] = Path.Combine(Dir, "registry.json");
        start.Environment["EVENTLOG_FILE"] = EventLogFile;
        start.Environment["DOTNET_SYSTEM_NET_DISABLEIPV6"] = "1";
        start.Environment["ServiceLogger__Sinks__File__Path"] = LogFile;
        if (database != null && trustDatabase)
        {
            start.Environment["SSL_CERT_FILE"] = database.Sql.CertificateFile;
        }
        foreach (var (key, value) in settings ?? new())
        {
            start.Environment[key.Replace(":", "__")] = value;
        }

        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += OnOutput;
        _process.ErrorDataReceived += OnOutput;
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}"), Timeout = TimeSpan.FromSeconds(30) };
        var ports = httpKey.TryGetValue("PortSsl", out var portSsl) ? new[] { Port, (int)portSsl } : [Port];
        if (!WaitUntilAsync(() => ports.All(IsListening), 60).Result)
        {
            Dispose();
            throw new InvalidOperationException("The service did not start:\n" + Output);
        }
    }

    private void OnOutput(object sender, DataReceivedEventArgs e)
    {
        if (e.Data == null)
        {
            return;
        }
        lock (_output)
        {
            _output.AppendLine(e.Data);
        }
    }

    /// <summary>
    /// The service is up once its ports take connections; a process that ended never is.
    /// </summary>
    private bool IsListening(int port)
    {
        if (_process.HasExited)
        {
            throw new InvalidOperationException("The service ended:\n" + Output);
        }
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// The service's build output beside this test build: src/bin/(configuration)/net10.0.
    /// </summary>
    private static string ServiceDll
    {
        get
        {
            var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string configuration = baseDir.Parent!.Name;
            var dir = baseDir;
            while (!File.Exists(Path.Combine(dir!.FullName, "src", "CdbIngestService.csproj")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "src", "bin", configuration, "net10.0", "CdbIngestService.dll");
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Waits until the condition holds, polling; false when it still does not after the timeout.
    /// </summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
            {
                return false;
            }
            await Task.Delay(100);
        }
        return true;
    }

    public static string ReadShared(string path)
    {
        if (!File.Exists(path))
        {
            return string.Empty;
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    public void Dispose()
    {
        Http.Dispose();
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                _process.WaitForExit(10000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        _process.Dispose();
    }
}
