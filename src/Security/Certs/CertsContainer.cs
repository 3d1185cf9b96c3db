using CdbIngestService.Hosting;
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;

namespace CdbIngestService.Security.Certs;

/// <summary>
/// Holds the trusted client-certificate CAs, one per device family, loaded once from the files
/// named by HttpServerOptions, and hands out the HTTPS server certificate. Relative paths start at
/// the service's base directory.
/// </summary>
public sealed class CertsContainer
{
    /// <summary>
    /// Device families that may upload over HTTPS, each with a CA of its own.
    /// </summary>
    public enum SslDevSerie
    {
        WebSensor2,
        WifiSensor,
        ULogger
    }

    private readonly IConfiguration _configuration;
    private readonly Dictionary<SslDevSerie, X509Certificate2> _trustedCas = new();
    private readonly IReadOnlyCollection<X509Certificate2> _trustedCaList;

    public CertsContainer(IConfiguration configuration, IOptions<HttpServerOptions> httpServerOptions)
    {
        _configuration = configuration;
        var options = httpServerOptions.Value;

        // A blank file name leaves that family without a CA, so its certificates never match.
        AddTrustedCa(SslDevSerie.WebSensor2, options.CaCertWS2);
        AddTrustedCa(SslDevSerie.WifiSensor, options.CaCertWifiSens);
        AddTrustedCa(SslDevSerie.ULogger, options.CaCertULogger);
        _trustedCaList = _trustedCas.Values.ToArray();
    }

    private void AddTrustedCa(SslDevSerie devSerie, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // PEM or DER.
        _trustedCas[devSerie] = X509CertificateLoader.LoadCertificateFromFile(GetFullPath(path));
    }

    private static string GetFullPath(string path) => Path.Combine(AppContext.BaseDirectory, path);

    public IReadOnlyCollection<X509Certificate2> GetTrustedCliCertCas() => _trustedCaList;

    /// <summary>
    /// Null when no CA is configured for the family.
    /// </summary>
    public string? GetTrustedCliCertCaThumbprintSha256ByDevSerie(SslDevSerie devSerie)
        => _trustedCas.TryGetValue(devSerie, out var ca) ? CertsHelper.GetCertificateThumbprintSha256(ca) : null;

    /// <summary>
    /// The PKCS#12 file and password under Kestrel:Certificates:Default, read when an HTTPS
    /// listener is configured.
    /// </summary>
    public X509Certificate2 GetServerCertificate()
    {
        var section = _configuration.GetSection("Kestrel:Certificates:Default");
        var path = section["Path"];
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("HTTPS port is configured, but Kestrel:Certificates:Default:Path is not set.");
        }

        return X509CertificateLoader.LoadPkcs12FromFile(GetFullPath(path), section["Password"]);
    }
}
