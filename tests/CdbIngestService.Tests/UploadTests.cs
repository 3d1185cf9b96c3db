using System.Net;
using System.Text.Json;
using static CdbIngestService.Tests.TestDatabase;

namespace CdbIngestService.Tests;

/// <summary>
/// Uploads through the running service into the SQL Server stand-in, read back from the rows it
/// stored. HttpsRequiredWS2 is off so that JsonType 5 can come over plain HTTP; one retry, and no
/// suppression of repeated event log entries.
/// </summary>
public sealed class UploadTests : IClassFixture<UploadTests.DatabaseService>
{
    public sealed class DatabaseService : IDisposable
    {
        public TestDatabase Database { get; } = new();
        public ServiceProcess Service { get; }

        /// <summary>
        /// Settings keys with a colon reach the service as environment variables, with the colon
        /// turned into a double underscore.
        /// </summary>
        public DatabaseService() => Service = new ServiceProcess(Database, new() { ["HttpsRequiredWS2"] = "0" }, new()
        {
            ["IngestService:RetryCountLimit"] = "1",
            ["IngestService:SuppressDuplicateErrorsForMinutes"] = "0"
        });

        public void Dispose()
        {
            // The service is stopped before the database it writes to.
            Service.Dispose();
            Database.Dispose();
        }
    }

    private readonly DatabaseService _db;

    public UploadTests(DatabaseService db) => _db = db;

    /// <summary>
    /// Asserts both the status and the whole answer body, so a changed acknowledgement text fails
    /// the test.
    /// </summary>
    private async Task<string> PostAsync(string path, string body, string expectedAnswer, HttpStatusCode expectedStatus = HttpStatusCode.OK)
    {
        var response = await _db.Service.Http.PostAsync(path, new StringContent(body));
        Assert.Equal(expectedStatus, response.StatusCode);
        string answer = await response.Content.ReadAsStringAsync();
        Assert.Equal(expectedAnswer, answer);
        return answer;
    }

    private Task<JsonElement> RowAsync(string procedure, int serial) => _db.Database.RowAsync(procedure, serial);

    /// <summary>
    /// Every data procedure lives under the dldb_writer prefix.
    /// </summary>
    private List<JsonElement> Rows(string procedure) => _db.Database.Rows("dldb_writer." + procedure);

    /// <summary>
    /// The service stores sample dates in local time, so the expected text is made from UTC the
    /// same way and the test holds in any time zone.
    /// </summary>
    private static string Local(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff");

    [Fact]
    public async Task Soap_TxHxFamily_StoredByTxHxCompleteSample()
    {
        // Four different SOAP operations, all stored by the same procedure.
        await PostAsync("/soap", Payloads.Flat("InsertTx5xxSample", 1001,
            "<temp>21.5</temp><relHum>45.2</relHum><compQuant>9.1</compQuant><pressure>1013.2</pressure><tempU>C</tempU>" +
            "<compType>Dew point</compType><pressureU>hPa</pressureU><alarms>no,hi,lo,no</alarms>"), "Data received.");
        await PostAsync("/soap", Payloads.Flat("InsertHx2xxSample", 1002,
            "<temp>19</temp><tempU>C</tempU><compType>n/a</compType><pressureU>n/a</pressureU><alarms>lo,no,no,no</alarms>" +
            "<re1>1</re1><re2>0</re2><in1>1</in1><in2>0</in2><in3>1</in3>"), "Data received.");
        await PostAsync("/soap", Payloads.Flat("InsertHx2xxCO2Sample", 1003,
            "<temp>23</temp><relHum>30</relHum><tempU>C</tempU><compType>n/a</compType><co2>850</co2>" +
            "<lev1>1</lev1><lev2>0</lev2><lev3>1</lev3><re1>0</re1><re2>1</re2><alarms>no,no,no,hi</alarms>"), "Data received.");
        await PostAsync("/soap", Payloads.Flat("InsertTx5xxCO2Sample", 1004,
            "<temp>23</temp><relHum>-9999</relHum><tempU>F</tempU><compType>n/a</compType><co2>-9998</co2><lev1>0</lev1><lev2>1</lev2>"), "Data received.");

        // Alarm flags are one bit per position in the alarms list: "no,hi,lo,no" puts hi at
        // position 2 (0x02) and lo at position 3 (0x04).
        AssertRow(await RowAsync("procInsertTxHxCompleteSample", 1001), ("sens_code", 4131), ("interval", 60), ("has_t", true),
            ("has_rh", true), ("has_cv", true), ("has_p", true), ("has_bin_inputs", false), ("temp_unit_code", "C"),
            ("comp_quant_code", "Dew point"), ("press_unit_code", "hPa"), ("value_t", 21.5), ("value_p", 1013.2),
            ("alarms_lo", "0x04"), ("alarms_hi", "0x02"), ("key_src_type", 2), ("last_sample_from_ip", "127.0.0.1"));
        // "lo,no,no,no" gives alarms_lo 0x01; with no co2 element, value_co2 is stored as 0.
        AssertRow(await RowAsync("procInsertTxHxCompleteSample", 1002), ("has_rh", false), ("has_cv", false), ("has_p", false),
            ("has_bin_inputs", true), ("rel_1", true), ("rel_2", false), ("bin_in_or_lev_1", true), ("bin_in_or_lev_2", false),
            ("bin_in_or_lev_3", true), ("alarms_lo", "0x01"), ("value_co2", 0));
        // No pressureU element is sent, and press_unit_code reads "-".
        AssertRow(await RowAsync("procInsertTxHxCompleteSample", 1003), ("value_co2", 850), ("has_p", false), ("press_unit_code", "-"),
            ("bin_in_or_lev_1", true), ("bin_in_or_lev_3", true), ("rel_2", true), ("alarms_hi", "0x08"));
        // relHum -9999 clears has_rh, while co2 -9998 is stored unchanged.
        AssertRow(await RowAsync("procInsertTxHxCompleteSample", 1004), ("has_rh", false), ("value_co2", -9998), ("temp_unit_code", "F"),
            ("bin_in_or_lev_2", true), ("rel_1", false), ("rel_2", false));
    }

    [Fact]
    public async Task Soap_P85xxAndP8xxx_StoredByP85xxCompleteSample()
    {
        await PostAsync("/wifisensor", Payloads.Flat("InsertP85xxSample", 2001,
            "<tempU>C</tempU><temp1>20.5</temp1><temp2>-3.25</temp2><temp4>7</temp4><alarms>lo,no,no,hi</alarms>"), "Data received.");
        await PostAsync("/wifisensor", Payloads.Channels("InsertP8xxxSample", 2002,
            "<c1><q>T</q><u>C</u><v>21.0</v><a>hi</a></c1><c2><q>RH</q><u>%</u><v>40</v><a>lo</a></c2><c3><q>T</q><u>C</u><v>1</v><e>0</e></c3>"), "Data received.");

        // temp3 and temp5 are absent, so their channels are marked off and value_ch3 stays 0.
        // Alarm "lo" at position 1 gives 0x01 and "hi" at position 4 gives 0x08.
        AssertRow(await RowAsync("procInsertP85xxCompleteSample", 2001), ("has_ch1", true), ("has_ch2", true), ("has_ch3", false),
            ("has_ch4", true), ("has_ch5", false), ("q_code_ch1", "P8xTemp"), ("u_code_ch4", "C"), ("value_ch2", -3.25),
            ("value_ch3", 0), ("value_ch4", 7), ("alarms_lo", "0x01"), ("alarms_hi", "0x08"));
        // Channel 3 carries e 0 and is stored as absent, with quantity "n/a".
        AssertRow(await RowAsync("procInsertP85xxCompleteSample", 2002), ("sens_code", 2520), ("interval", 120), ("has_ch1", true),
            ("has_ch2", true), ("has_ch3", false), ("q_code_ch2", "RH"), ("u_code_ch2", "%"), ("q_code_ch3", "n/a"),
            ("value_ch1", 21), ("alarms_hi", "0x01"), ("alarms_lo", "0x02"));
    }

    [Fact]
    public async Task Soap_P4020s_StagesActiveChannelsThenStoresSoapMs()
    {
        // Channel 3 has r 0 and is left out, so only two channels reach the row.
        await PostAsync("/ingest", Payloads.Channels("InsertP4020sSample", 3001,
            "<c1><n>Temp</n><u>C</u><p>1</p><v>22.5</v><m>3</m><s>0</s><a1>1</a1><a2>0</a2><r>1</r></c1>" +
            "<c2><n>Press</n><u>bar</u><p>2</p><v>Error12</v><m>1</m><s>1</s><a1>0</a1><a2>1</a2><r>1</r></c2>" +
            "<c3><n>Off</n><u>V</u><p>0</p><v>5</v><r>0</r></c3>",
            "<time>2026-12-14T09:30:00</time><out>1</out>"), "Data received.");

        var row = await RowAsync("procInsertSoapMs", 3001);
        // a1 on channel 1 sets bit 0 of alarms_1 (0x0001); a2 on channel 2 sets bit 1 of alarms_2
        // (0x0002).
        AssertRow(row, ("name", "Hall"), ("code", 2520), ("sample_date", "2026-12-14T09:30:00.000"), ("alarm_out", true),
            ("alarms_1", "0x0001"), ("alarms_2", "0x0002"), ("interval", 120));
        var channels = row.GetProperty("channels").EnumerateArray().ToList();
        Assert.Equal(2, channels.Count);
        AssertRow(channels[0], ("new_sample", true), ("phys_chan_number", 1), ("description", "Temp"), ("value", 22.5),
            ("decimal_places", 1), ("mod_class", 3), ("alarm_1", true));
        // The value "Error12" is stored as -1000000012. Only the first channel is flagged as a new
        // sample.
        AssertRow(channels[1], ("new_sample", false), ("phys_chan_number", 2), ("value", -1000000012.0), ("state", true), ("alarm_2", true));
    }

    [Fact]
    public async Task Soap_P2520_StagesChannelsThenStoresDynSens()
    {
        // Channels are sent out of order, c2 and then c i="1", and are stored sorted by channel
        // number.
        await PostAsync("/ingest", Payloads.Channels("InsertP2520Sample", 4001,
            "<c2><n>Door</n><u></u><p>0</p><v>1</v><b0>closed</b0><b1>open</b1><a>lo</a></c2>" +
            "<c i=\"1\"><n>Temp</n><u>C</u><p>1</p><v>21.5</v><a>hi</a><f>0</f></c>"), "Data received.");

        var row = await RowAsync("procInsertDynSens", 4001);
        AssertRow(row, ("sens_code", 2520), ("interval", 120), ("src_name", $"SOAP server at 127.0.0.1:{_db.Service.Port}"));
        var channels = row.GetProperty("channels").EnumerateArray().ToList();
        AssertRow(channels[0], ("new_sample", true), ("phys_chan_number", 1), ("name", "Temp"), ("is_binary", false),
            ("value", 21.5), ("alarm_hi", true), ("alarm_lo", false));
        AssertRow(channels[1], ("new_sample", false), ("phys_chan_number", 2), ("is_binary", true), ("bin_desc_0", "closed"),
            ("bin_desc_1", "open"), ("state", true), ("alarm_lo", true));
    }

    [Fact]
    public async Task WifiSensorJson_AnsweredAsJson_StoredWithAlarmBytesAndSwappedFlags()
    {
        // The serial number travels as a string. The channel with En 0 is dropped, which leaves
        // two channels.
        await PostAsync("/wifisensor", Payloads.WifiLike(2, "5001",
            """{"Nr":1,"En":1,"Quant":"Temperature","Val":"41B00000","Unit":"C","Dec":1,"Alarm":[1,0]},""" +
            """{"Nr":3,"En":1,"Quant":"Humidity","Val":"FF810003","Unit":"%","Dec":1,"Alarm":[0,1]},""" +
            """{"Nr":2,"En":0,"Quant":"Off","Val":"00000000","Unit":"","Dec":0,"Alarm":[1,1]}"""),
            "{\"Result\":true,\"Message\":\"Data received.\"}");

        var row = await RowAsync("procInsertOnlineWifiSens", 5001);
        // Alarm [1,0] on channel 1 sets bit 0 of alarms_1 (0x01); [0,1] on channel 3 sets bit 2 of
        // alarms_2 (0x04).
        AssertRow(row, ("code", 5101), ("interval", 600), ("sample_date", Local(new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc))),
            ("alarms_1", "0x01"), ("alarms_2", "0x04"), ("flags", "0x0201"), ("flagsMask", "0x0100"));
        var channels = row.GetProperty("channels").EnumerateArray().ToList();
        Assert.Equal(2, channels.Count);
        AssertRow(channels[0], ("new_sample", true), ("phys_chan_number", 1), ("quantity_name", "Temperature"), ("value", 22),
            ("id_generic_data_type", 1), ("decimal_places", 1));
        AssertRow(channels[1], ("new_sample", false), ("phys_chan_number", 3), ("value", -1000000003), ("alarm_2", true));
    }

    [Fact]
    public async Task WebSensor2Json_AnsweredEmpty_StoredWithBinaryChannel()
    {
        // JsonType 5 gets an empty 200 answer, where JsonType 2 got a JSON one.
        await PostAsync("/ingest", Payloads.WifiLike(5, "6001",
            """{"Nr":2,"En":1,"Quant":"Contact","Val":"3F800000","BinDesc":["on","off"],"Alarm":[1,0]},""" +
            """{"Nr":1,"En":1,"Quant":"Temperature","Val":"41B00000","Unit":"C","Dec":1,"Alarm":[0,1]}""", reg: 1, mask: 3), "");

        var row = await RowAsync("procInsertOnlineWS2", 6001);
        // reg 1 is stored as flags 0x0100 and mask 3 as 0x0300: each value moves into the high
        // byte.
        AssertRow(row, ("alarms_1", "0x02"), ("alarms_2", "0x01"), ("flags", "0x0100"), ("flagsMask", "0x0300"));
        var channels = row.GetProperty("channels").EnumerateArray().ToList();
        AssertRow(channels[0], ("phys_chan_number", 1), ("id_generic_data_type", 1), ("data_unit", "C"), ("value", 22), ("state", false));
        // The two BinDesc entries are stored in reverse order: "on","off" becomes bin_desc_0 "off"
        // and bin_desc_1 "on".
        AssertRow(channels[1], ("phys_chan_number", 2), ("id_generic_data_type", 2), ("bin_desc_0", "off"), ("bin_desc_1", "on"),
            ("value", 0), ("state", true), ("alarm_1", true));
    }

    [Fact]
    public async Task ULoggerArray_StoredWithConvertedFlagsAndPowerModeInterval()
    {
        // AState 0xC1: IDI1, PowerMode (bit 6) and IDI7 (bit 7); the mask keeps only the supported bits.
        await PostAsync("/ingest",
            """[1,6,0,0,0,0,7001,0,9001,"30D6F8A0",0,60,600,0,100,65535,193,0,0,0,0,""" +
            """[[1,0,"Temperature","41B00000","C",1,[1,0]],[2,1,"Door",["closed","open"],1,[0,1]],[3,0,"Humidity","FF810007","%",1,[0,0]]]]""",
            "Data received.");

        var row = await RowAsync("procInsertOnlineULogger", 7001);
        // The sample time is seconds counted from 2000-01-01 UTC. AState 193 (0xC1) ends up in the
        // high byte of flags as 0xC100.
        AssertRow(row, ("code", 9001), ("interval", 60), ("BufferedModeMaxMessagesCnt", 100),
            ("sample_date", Local(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(0x30D6F8A0))),
            ("flags", "0xC100"), ("flagsMask", "0x100F"), ("alarms_1", "0x01"), ("alarms_2", "0x02"));
        var channels = row.GetProperty("channels").EnumerateArray().ToList();
        // A binary channel carries its two descriptions in place of a value string.
        AssertRow(channels[1], ("id_generic_data_type", 2), ("bin_desc_0", "closed"), ("bin_desc_1", "open"), ("state", true));
        AssertRow(channels[2], ("value", -1000000007), ("data_unit", "%"));
    }

    [Fact]
    public async Task WorkerFailures_CountedAndWrittenToTheDatabaseEventLog()
    {
        // Passes the handler (JsonType 2) but not the decoder: no serial number.
        await PostAsync("/ingest", """{"JsonType":2,"Kind":5101}""", "{\"Result\":true,\"Message\":\"Data received.\"}");
        // Parses, but a WebSensor2 channel numbered 9 cannot be stored: retried once, then failed.
        await PostAsync("/ingest", Payloads.WifiLike(5, "8001",
            """{"Nr":9,"En":1,"Quant":"T","Val":"41B00000","Unit":"C","Dec":1,"Alarm":[0,0]}"""), "");

        // Events go through a separate procedure prefix from the data rows.
        string eventFile = Path.Combine(_db.Database.DataDir, "dldb_restricted_writer.procInsertEvent.jsonl");
        // Up to 30 seconds, to leave time for the one retry before the second failure is logged.
        Assert.True(await ServiceProcess.WaitUntilAsync(() => ServiceProcess.ReadShared(eventFile).Contains("must be in range 1..8"), 30));
        var events = ServiceProcess.ReadShared(eventFile).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        // One event for each failed upload: the parse failure and the storing failure after its
        // retry.
        Assert.Equal(2, events.Count);
        Assert.All(events, e => AssertRow(e, ("id_event_level", 3), ("id_event_type", 4), ("id_user", null), ("origin", null)));
        // The first event's description holds the raw payload that could not be decoded.
        Assert.Contains("{\"JsonType\":2,\"Kind\":5101}", events[0].GetProperty("description").GetString());
        Assert.DoesNotContain(Rows("procInsertOnlineWS2"), r => r.GetProperty("serial_number").GetInt32() == 8001);

        string diag = (await _db.Service.Http.GetStringAsync("/diag")).Replace("\r", "");
        // Each counter reads 1 because the other tests in this class only send uploads that
        // succeed.
        Assert.Contains("<dt>Failed to parse requests</dt>\n<dd>1</dd>", diag);
        Assert.Contains("<dt>Failed to store samples</dt>\n<dd>1</dd>", diag);
        Assert.Contains("<dt>Max count of request in retry queue:</dt>\n<dd>1</dd>", diag);
    }

    [Fact]
    public async Task Diag_ShowsEveryDatabaseCheckPassed()
    {
        string diag = (await _db.Service.Http.GetStringAsync("/diag")).Replace("\r", "");

        Assert.Contains("<dt>Database version:</dt>\n<dd>22.1</dd>", diag);
        Assert.Contains("<li class=\"passed\">OK Connection to database established</li>", diag);
        Assert.Contains("<li class=\"passed\">OK Used database account has sufficient rights </li>", diag);
        Assert.Contains("<li class=\"passed\">OK The database is verified and supported by this version of service.</li>", diag);
        Assert.DoesNotContain("class=\"failed\">Failed", diag);
    }

    [Theory]
    [InlineData("not the password", true, "Failed: Bad username or password.")]
    [InlineData(ServiceProcess.DbPassword, false, "Failed: Server unreachable.")]
    public async Task Diag_ShowsWhyTheDatabaseRefusesTheService(string password, bool trustDatabase, string failure)
    {
        // A second service against the same database. Without trust, SSL_CERT_FILE is not set, the
        // TLS handshake fails, and the page reports the server as unreachable rather than naming
        // the login.
        using var service = new ServiceProcess(_db.Database, dbPassword: password, trustDatabase: trustDatabase);

        string diag = await service.Http.GetStringAsync("/diag");

        Assert.Contains($"<li class=\"failed\">{failure}</li>", diag);
    }
}
