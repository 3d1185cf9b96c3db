/*
 * Checks the service's logging by starting it with chosen settings and reading what it writes. One
 * shared service runs with MinLevel Warning, an 8000-byte file size limit, two archives and
 * rotation on startup, over a log.txt written before it starts. Tests cause records through /test
 * and a bad /ingest, then wait for them in the log files and in the event log file. Because tests
 * share the fixture and one of them forces rotation, reads span the current file and both
 * archives. DiagnosticsSwitchTests start a separate service per test, each with one Diagnostics
 * switch on.
 */
using System.Net.Sockets;
using System.Text;

namespace CdbIngestService.Tests;

/// <summary>
/// The ServiceLogger as Program.cs configures it, with MinLevel Warning, a small file size limit,
/// two retained archives and rotation on startup over a log left from a previous run.
/// </summary>
public sealed class LoggingTests : IClassFixture<LoggingTests.LoggingService>
{
    public sealed class LoggingService : IDisposable
    {
        /// <summary>
        /// prepare runs in the service directory before start, so RotateOnStartup finds an existing
        /// log.txt to archive.
        /// </summary>
        public ServiceProcess Service { get; } = new(
            settings: new()
            {
                ["Logging:ServiceLogger:MinLevel"] = "Warning",
                ["ServiceLogger:Sinks:File:FileSizeLimitBytes"] = "8000",
                ["ServiceLogger:Sinks:File:RetainedFileCount"] = "2",
                ["ServiceLogger:Sinks:File:RotateOnStartup"] = "true"
            },
            prepare: dir => File.WriteAllText(Path.Combine(dir, "log.txt"), "record of the previous run\n"));

        public void Dispose() => Service.Dispose();
    }

    private readonly ServiceProcess _service;

    public LoggingTests(LoggingService fixture) => _service = fixture.Service;

    /// <summary>
    /// Archives first, then the current file, so a record is found whichever file rotation has
    /// moved it into.
    /// </summary>
    private string AllFileLogs => string.Concat(
        new[] { "log.2.txt", "log.1.txt", "log.txt" }.Select(f => ServiceProcess.ReadShared(Path.Combine(_service.Dir, f))));

    [Fact]
    public async Task Records_BelowMinLevel_AreFilteredOut()
    {
        await _service.Http.GetStringAsync("/test");

        // Waits for the critical record first; once it has arrived, the lower-level records from
        // the same request are asserted present or absent.
        Assert.True(await ServiceProcess.WaitUntilAsync(() => AllFileLogs.Contains("Test of log record \"critical\"")));
        string logs = AllFileLogs;
        Assert.Contains("Test of log record \"warning\"", logs);
        Assert.Contains("Test of log record \"error\"", logs);
        Assert.DoesNotContain("Test of log record \"information\"", logs);
        Assert.DoesNotContain("Test of log record \"debug\"", logs);
        // The startup message must be missing as well, since nothing below Warning reaches the
        // file.
        Assert.DoesNotContain("Service started...", logs);
    }

    [Fact]
    public async Task EachSink_GetsItsFormatter()
    {
        // A body that is neither SOAP nor JSON is logged as an error with its exception.
        var response = await _service.Http.PostAsync("/ingest", new StringContent("neither xml nor json"));
        Assert.Equal(400, (int)response.StatusCode);

        // The two sinks write on their own, so the test waits until the bad body shows up in both
        // the event log and the files.
        Assert.True(await ServiceProcess.WaitUntilAsync(() =>
            ServiceProcess.ReadShared(_service.EventLogFile).Contains("neither xml nor json") && AllFileLogs.Contains("neither xml nor json")));

        // SimpleText: "time | LEVEL | category | message", then the exception without stack trace.
        Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \| ERROR \| CdbIngestService\.Workers\.IngestWorker \| Failed to decode dev serie from payload:", AllFileLogs);
        Assert.Contains("System.AggregateException: Processing sample failed.", AllFileLogs);

        // EventLog formatter to the event log: entry type, source, event id 256, category 1, then
        // the message with its metadata and the exception text.
        string eventLine = ServiceProcess.ReadShared(_service.EventLogFile).Split('\n').Single(l => l.Contains("neither xml nor json"));
        // Tab-separated as the event log writer lays a line out: time, entry type, source,
        // instance id, category, message.
        Assert.Contains("\tError\tDldbSoapSrv\t256\t1\tFailed to decode dev serie from payload:", eventLine);
        Assert.Contains("\\nLevel: ERROR\\nCategory: CdbIngestService.Workers.IngestWorker\\nEventId: 0\\nException:\\nSystem.AggregateException", eventLine);
    }

    [Fact]
    public async Task FileSink_RotatesBySize_KeepingRetainedArchives()
    {
        // The log found at start was archived before the first record.
        Assert.StartsWith("record of the previous run", ServiceProcess.ReadShared(Path.Combine(_service.Dir, "log.1.txt")));

        // Up to 200 requests, stopping as soon as a second archive exists; the next 60 force
        // further rolls, to show no third archive is kept.
        for (int i = 0; i < 200 && !File.Exists(Path.Combine(_service.Dir, "log.2.txt")); i++)
        {
            await _service.Http.GetStringAsync("/test");
        }
        for (int i = 0; i < 60; i++)
        {
            await _service.Http.GetStringAsync("/test");
        }

        Assert.True(File.Exists(Path.Combine(_service.Dir, "log.2.txt")));
        Assert.False(File.Exists(Path.Combine(_service.Dir, "log.3.txt")));
        foreach (var file in new[] { "log.txt", "log.1.txt", "log.2.txt" })
        {
            // Each file may exceed the 8000-byte limit by at most 1000 bytes.
            Assert.InRange(new FileInfo(Path.Combine(_service.Dir, file)).Length, 0, 8000 + 1000);
        }
    }
}

/// <summary>
/// The Diagnostics switches of appsettings.json.
/// </summary>
public sealed class DiagnosticsSwitchTests
{
    [Fact]
    public async Task LogKestrelBadRequests_LogsAMalformedRequestAsWarning()
    {
        // A service of its own, so this switch does not affect the shared fixture.
        using var service = new ServiceProcess(settings: new() { ["Diagnostics:LogKestrelBadRequests"] = "true" });

        // A raw socket, because an HTTP client would not send a malformed request line.
        using (var client = new TcpClient("127.0.0.1", service.Port))
        {
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("NOT A REQUEST LINE\r\n\r\n"));
            var buffer = new byte[1024];
            int read = await stream.ReadAsync(buffer);
            Assert.StartsWith("HTTP/1.1 400", Encoding.ASCII.GetString(buffer, 0, read));
        }

        // Waits for the exception name, then checks the warning record that comes with it.
        Assert.True(await ServiceProcess.WaitUntilAsync(() => ServiceProcess.ReadShared(service.LogFile).Contains("BadHttpRequestException")));
        Assert.Contains("| WARNING | CdbIngestService.Services.KestrelBadRequestDiagnostics | Kestrel rejected HTTP request before it reached ASP.NET Core pipeline.",
            ServiceProcess.ReadShared(service.LogFile));
    }

    [Fact]
    public async Task RunTestWorker_LogsThreeLevelsEverySecond()
    {
        using var service = new ServiceProcess(settings: new() { ["Diagnostics:RunTestWorker"] = "true" });

        // Three error lines from TestWorker show it has logged at least three times; information
        // and warning lines are then expected alongside them.
        Assert.True(await ServiceProcess.WaitUntilAsync(() =>
            ServiceProcess.ReadShared(service.LogFile).Split('\n').Count(l => l.Contains("| ERROR | TestWorker | Worker running at:")) >= 3));
        var lines = ServiceProcess.ReadShared(service.LogFile).Split('\n').Where(l => l.Contains("| TestWorker |")).ToList();
        Assert.Contains(lines, l => l.Contains("| INFORMATION | TestWorker |"));
        Assert.Contains(lines, l => l.Contains("| WARNING | TestWorker |"));
    }
}
