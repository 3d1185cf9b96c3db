/*
 * Runs the service's HTTPS listener against certificates built at run time. The fixture makes
 * three throwaway CAs, each issuing one client certificate, plus a self-signed localhost server
 * certificate. It writes two of the CAs and the server certificate to a temp directory, then
 * starts one service that every test in the class shares through xUnit's class fixture. Each test
 * posts a JSON upload with no certificate or with one of the three, then checks the status, the
 * body and the stored row. The test that turns client-certificate validation off starts a second
 * service on its own port, sharing the same directory and database.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CdbIngestService.Tests;

/// <summary>
/// Newer web sensor uploads over the service's HTTPS listener with client certificates. The
/// registry sets PortSsl and a CA for WebSensor2 and one for WiFi sensors; the certificates are made
/// here.
/// </summary>
public sealed class HttpsTests : IClassFixture<HttpsTests.HttpsService>
{
    public sealed class HttpsService : IDisposable
    {
        public TestDatabase Database { get; } = new();
        public X509Certificate2 Ws2Client { get; }
        public X509Certificate2 WifiClient { get; }
        public X509Certificate2 UnknownClient { get; }
        /// <summary>
        /// Picked before the service starts, because it is both the PortSsl registry value and the
        /// port the HTTPS client dials.
        /// </summary>
        public int PortSsl { get; } = ServiceProcess.FreePort();
        public ServiceProcess Service { get; }
        /// <summary>
        /// A field initializer, so the directory exists before the constructor body writes into it;
        /// Start only passes paths to these files, so they must all be written before it is called.
        /// </summary>
        private readonly string _certificateDir = Directory.CreateTempSubdirectory("cdbingest-certs-").FullName;

        public HttpsService()
        {
            var (ws2Ca, ws2Client) = CaWithClient("WebSensor2 test CA");
            var (wifiCa, wifiClient) = CaWithClient("WiFi sensor test CA");
            (_, UnknownClient) = CaWithClient("Unknown test CA");
            (Ws2Client, WifiClient) = (ws2Client, wifiClient);

            // The key lives only for the constructor; the PKCS#12 export below carries the private
            // key into server.pfx.
            using var serverKey = RSA.Create(2048);
            var serverRequest = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var server = serverRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            File.WriteAllText(Path.Combine(_certificateDir, "ws2-ca.pem"), ws2Ca.ExportCertificatePem());
            File.WriteAllBytes(Path.Combine(_certificateDir, "wifi-ca.cer"), wifiCa.Export(X509ContentType.Cert));
            // The export password must match Kestrel:Certificates:Default:Password in Start, or
            // the server certificate cannot be loaded.
            File.WriteAllBytes(Path.Combine(_certificateDir, "server.pfx"), server.Export(X509ContentType.Pfx, "server-secret"));
            // The shared service validates client certificates; only the last test starts one with
            // validation off.
            Service = Start(disableCliCertValidation: false, PortSsl);
        }

        /// <summary>The service with HTTPS on portSsl: PEM and DER CA files, a PKCS#12 server certificate.</summary>
        public ServiceProcess Start(bool disableCliCertValidation, int portSsl) => new(Database,
            new()
            {
                ["PortSsl"] = portSsl,
                ["CaCertWS2"] = Path.Combine(_certificateDir, "ws2-ca.pem"),
                ["CaCertWifiSens"] = Path.Combine(_certificateDir, "wifi-ca.cer"),
                ["HttpsRequiredULogger"] = "1"
            },
            new()
            {
                ["Kestrel:Certificates:Default:Path"] = Path.Combine(_certificateDir, "server.pfx"),
                ["Kestrel:Certificates:Default:Password"] = "server-secret",
                ["HttpServer:DisableCliCertValidation"] = disableCliCertValidation.ToString()
            });

        /// <summary>
        /// Makes a CA and one client certificate signed by it. The client's validity (10 days) must
        /// end before the CA's (30 days), since CertificateRequest.Create rejects a notAfter later
        /// than the issuer's. The serial is the fixed bytes 1, 2, 3, 4.
        /// </summary>
        private static (X509Certificate2 ca, X509Certificate2 client) CaWithClient(string name)
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest($"CN={name}", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path length limit, and the next line lets it
            // sign certificates; both extensions are critical.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

            using var clientKey = RSA.Create(2048);
            var clientRequest = new CertificateRequest($"CN=device of {name}", clientKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var client = clientRequest.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10), [1, 2, 3, 4]);
            using var clientWithKey = client.CopyWithPrivateKey(clientKey);
            // Round-tripping through PKCS#12 gives a certificate whose private key comes from the
            // export, so it stays usable after clientKey and clientWithKey are disposed at the end
            // of this method.
            return (ca, X509CertificateLoader.LoadPkcs12(clientWithKey.Export(X509ContentType.Pfx), null));
        }

        public void Dispose()
        {
            // The service is stopped before its database is disposed.
            Service.Dispose();
            Database.Dispose();
        }
    }

    private readonly HttpsService _https;

    public HttpsTests(HttpsService https) => _https = https;

    /// <summary>
    /// Accepts any server certificate, because the server's is self-signed. A null
    /// clientCertificate sends none, which is the handshake the 403 test needs.
    /// </summary>
    private static async Task<(HttpStatusCode, string)> PostOverHttpsAsync(int port, string body, X509Certificate2? clientCertificate)
    {
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        if (clientCertificate != null)
        {
            handler.ClientCertificates.Add(clientCertificate);
        }
        using var client = new HttpClient(handler);
        var response = await client.PostAsync($"https://127.0.0.1:{port}/ingest", new StringContent(body));
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A JsonType 5 upload with one channel; the serial becomes Sn and is the key RowAsync looks
    /// up, so each test uses its own serial in the shared database.
    /// </summary>
    private static string Ws2Sample(int serial) => Payloads.WifiLike(5, serial.ToString(),
        """{"Nr":1,"En":1,"Quant":"Temperature","Val":"41B00000","Unit":"C","Dec":1,"Alarm":[0,1]}""");

    [Fact]
    public async Task WebSensor2_WithACertificateFromItsCa_IsAcceptedAndStored()
    {
        var (status, body) = await PostOverHttpsAsync(_https.PortSsl, Ws2Sample(9001), _https.Ws2Client);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("", body);
        var row = await _https.Database.RowAsync("procInsertOnlineWS2", 9001);
        // The source name includes the HTTPS port, so the row is tied to the upload that came over
        // the TLS listener.
        TestDatabase.AssertRow(row, ("src_name", $"SOAP server at 127.0.0.1:{_https.PortSsl}"), ("alarms_2", "0x01"));
    }

    [Fact]
    public async Task WebSensor2_WithoutOrWithAnUntrustedCertificate_Is403()
    {
        // Both a missing certificate and one from an unknown CA must produce the same 403 and the
        // same body text.
        foreach (var certificate in new[] { null, _https.UnknownClient })
        {
            var (status, body) = await PostOverHttpsAsync(_https.PortSsl, Ws2Sample(9002), certificate);

            Assert.Equal(HttpStatusCode.Forbidden, status);
            Assert.Equal("Invalid client certificate.", body);
        }
    }

    [Fact]
    public async Task WebSensor2_WithACertificateFromTheWifiSensorCa_Is401()
    {
        // A valid certificate from the wrong family's CA gives 401, not the 403 for a missing or
        // untrusted one.
        var (status, _) = await PostOverHttpsAsync(_https.PortSsl, Ws2Sample(9003), _https.WifiClient);

        Assert.Equal(HttpStatusCode.Unauthorized, status);
        // The same certificate is good for the family whose CA issued it.
        var (wifiStatus, wifiBody) = await PostOverHttpsAsync(_https.PortSsl, Payloads.WifiLike(2, "9004", ""), _https.WifiClient);
        // The WiFi sensor family (JsonType 2) answers with a JSON result body, unlike the empty
        // body a WebSensor2 upload gets.
        Assert.Equal(HttpStatusCode.OK, wifiStatus);
        Assert.Equal("{\"Result\":true,\"Message\":\"Data received.\"}", wifiBody);
    }

    [Fact]
    public async Task ULogger_OverPlainHttp_WhileHttpsRequiredULogger_Is401()
    {
        // Uses the service's plain HTTP client; because the registry sets HttpsRequiredULogger to
        // "1", this JSON array upload is refused there.
        var response = await _https.Service.Http.PostAsync("/ingest", new StringContent(
            """[1,6,0,0,0,0,9006,0,9001,"30D6F8A0",0,60,600,0,100,0,0,0,0,0,0,[]]"""));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task DisableCliCertValidation_LetsAnUploadThroughWithoutACertificate()
    {
        // A fresh port, because the shared service already holds PortSsl; the using disposes this
        // second service when the test ends.
        int portSsl = ServiceProcess.FreePort();
        using var service = _https.Start(disableCliCertValidation: true, portSsl);

        var (status, _) = await PostOverHttpsAsync(portSsl, Ws2Sample(9005), null);

        Assert.Equal(HttpStatusCode.OK, status);
        // The row goes to the fixture's database because Start passes the same Database to every
        // service it creates.
        await _https.Database.RowAsync("procInsertOnlineWS2", 9005);
    }
}
