using System.Net;
using System.Text.Json;
using CdbIngestService.Infrastructure;

namespace CdbIngestService.Tests;

/// <summary>
/// The service started from appsettings.json and the registry stand-in, with no database up.
/// </summary>
public sealed class ServiceStartTests : IClassFixture<ServiceStartTests.NoDatabaseService>
{
    /// <summary>
    /// xUnit builds this once for the class and disposes it after the last test, so every test
    /// talks to the same process. Output and the /diag counters therefore build up across tests, in
    /// whatever order they run.
    /// </summary>
    public sealed class NoDatabaseService : IDisposable
    {
        public ServiceProcess Service { get; } = new();

        public void Dispose() => Service.Dispose();
    }

    private readonly ServiceProcess _service;

    public ServiceStartTests(NoDatabaseService fixture) => _service = fixture.Service;

    [Fact]
    public async Task Test_AnswersTheOptionsBoundFromTheRegistry()
    {
        // The constructor only waits for the ports to take connections, so the startup line may
        // still be on its way and is polled for here.
        Assert.True(await ServiceProcess.WaitUntilAsync(() => _service.Output.Contains("Service started...")));
        using var json = JsonDocument.Parse(await _service.Http.GetStringAsync("/test"));

        var http = json.RootElement.GetProperty("httpServerOptions");
        Assert.Equal(_service.Port, http.GetProperty("port").GetInt32());
        // The registry's HttpServer key holds only Port here, so no TLS port is bound.
        Assert.Equal(JsonValueKind.Null, http.GetProperty("portSsl").ValueKind);
        // The password is stored XOR-encoded and reaches the connection string decoded.
        string conStr = json.RootElement.GetProperty("storeServiceOptions").GetProperty("dbConStr").GetString()!;
        // Contains rather than Equal, because the connection string also carries the server and
        // other keywords.
        Assert.Contains($"Database={ServiceProcess.DbName};User Id={ServiceProcess.DbUser};Password={ServiceProcess.DbPassword};", conStr);
    }

    [Fact]
    public async Task Diag_ReportsTheDatabaseUnreachable()
    {
        var response = await _service.Http.GetAsync("/diag");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/html", response.Content.Headers.ContentType!.MediaType);
        string page = await response.Content.ReadAsStringAsync();
        Assert.Contains("<li class=\"failed\">Failed: Server unreachable.</li>", page);
        // With no connection there is no version to show, so the page prints a question mark.
        Assert.Contains("<dt>Database version:</dt>\n<dd>?</dd>", page.Replace("\r", ""));
    }

    [Fact]
    public async Task Ingest_RefusesRequestsThatFailTheChecks()
    {
        // The body waits for "100 Continue", which a refused request never gets.
        var chunked = new HttpRequestMessage(HttpMethod.Post, "/ingest") { Content = new StringContent("{}") };
        // Chunked transfer sends no Content-Length, which the service answers with 411 from the
        // headers alone.
        chunked.Headers.TransferEncodingChunked = true;
        chunked.Headers.ExpectContinue = true;
        Assert.Equal(HttpStatusCode.LengthRequired, (await _service.Http.SendAsync(chunked)).StatusCode);

        // A body of 65537 bytes is one byte over 64 KiB, and its Content-Length alone is enough
        // for 413.
        var tooLarge = new HttpRequestMessage(HttpMethod.Post, "/ingest") { Content = new StringContent(new string(' ', 64 * 1024 + 1)) };
        tooLarge.Headers.ExpectContinue = true;
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await _service.Http.SendAsync(tooLarge)).StatusCode);

        // HttpsRequiredWS2 is on by default: a newer web sensor may not upload over plain HTTP.
        var ws2 = await _service.Http.PostAsync("/ingest", new StringContent(Payloads.WifiLike(5, "1", "")));
        Assert.Equal(HttpStatusCode.Unauthorized, ws2.StatusCode);

        // Neither SOAP nor JSON: 400, logged once within the deduplication window.
        for (int i = 0; i < 2; i++)
        {
            // Sent twice so that the log can show whether the second refusal is suppressed.
            var unknown = await _service.Http.PostAsync("/soap", new StringContent("<unknown>payload</unknown>"));
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        }
        Assert.True(await ServiceProcess.WaitUntilAsync(() => _service.Output.Contains("Failed to decode dev serie from payload")));
        // A duplicate log line would come after the first, so this waits a little longer before
        // counting matches.
        await Task.Delay(500);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(_service.Output, "<unknown>payload</unknown>"));
        // None of the refused requests above counts as received.
        Assert.Contains("<dt>Received requests:</dt>\n<dd>0</dd>", (await _service.Http.GetStringAsync("/diag")).Replace("\r", ""));
    }
}

/// <summary>
/// These tests need no service process or database.
/// </summary>
public sealed class IngestQueueTests
{
    [Fact]
    public void RetrySchedule_RisesStepByStep()
    {
        var item = new IngestQueue.Item([1], "127.0.0.1", 80, "127.0.0.1", DateTime.UtcNow);
        // One expected delay for each call to IncRetryCount, in seconds.
        var expected = new[] { 5, 10, 30, 60, 120, 180 };

        foreach (int seconds in expected)
        {
            // The time is taken just before the call, and half a second each way covers the time
            // the call itself takes.
            var before = DateTimeOffset.UtcNow;
            item.IncRetryCount();
            var delay = item.NextAttemptUtc - before;
            Assert.InRange(delay.TotalSeconds, seconds - 0.5, seconds + 0.5);
        }
        Assert.Equal(expected.Length, item.RetryCount);
    }

    [Fact]
    public async Task FullQueue_DropsTheOldestUpload_AndCountsItFailed()
    {
        var statistics = new Services.Statistics();
        // With a limit of 2, the third write has to push out the first item.
        var queue = new IngestQueue(Microsoft.Extensions.Options.Options.Create(new Configuration.IngestServiceOptions { RequestsInQueueLimit = 2 }), statistics);

        foreach (byte payload in new byte[] { 1, 2, 3 })
        {
            // Writing payload 3 drops payload 1, and the statistics count that drop as one failed
            // sample.
            await queue.WriteAsync(new IngestQueue.Item([payload], "127.0.0.1", 80, "127.0.0.1", DateTime.UtcNow));
        }

        Assert.Equal(2, queue.Count);
        Assert.Equal(1, statistics.FailedStoreSamples);
        // The items that are left come out oldest first, 2 then 3.
        Assert.Equal(2, (await queue.ReadAsync())!.Payload[0]);
        Assert.Equal(3, (await queue.ReadAsync())!.Payload[0]);
    }
}
