/*
 * Configures Kestrel from the bound server and workaround options. It sets the request body limit
 * and the host header override, then listens on the plain HTTP port on the IPv4 wildcard address,
 * and also on the IPv6 wildcard when the OS supports IPv6. When an HTTPS port is configured, it
 * adds the same pair of endpoints with TLS. Each of those endpoints takes its server certificate
 * from CertsContainer through ConfigureHttpsOptions.
 */
using CdbIngestService.Security.Certs;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace CdbIngestService.Hosting;

public sealed class ConfigureKestrelOptions(
      CertsContainer certsContainer,
      IConfiguration configuration,
      ILogger<ConfigureKestrelOptions> logger,
      IOptions<KestrelWorkaroundsOptions> kestrelWorkaroundsOptions,
      IOptions<HttpServerOptions> httpServerOptions
    ) : IConfigureOptions<KestrelServerOptions>
{
  private readonly CertsContainer _certsContainer = certsContainer;
  private readonly IConfiguration _configuration = configuration;
  private readonly ILogger<ConfigureKestrelOptions> _logger = logger;
  /// <summary>
  /// Both option objects are read once through .Value at construction, so later changes to the
  /// configuration do not reach this instance.
  /// </summary>
  private readonly KestrelWorkaroundsOptions _kestrelWorkaroundsOptions = kestrelWorkaroundsOptions.Value;
  private readonly HttpServerOptions _httpServerOptions = httpServerOptions.Value;

  public void Configure(KestrelServerOptions options)
  {
    options.Limits.MaxRequestBodySize = _httpServerOptions.MaxRequestBodySize;
    options.AllowHostHeaderOverride = _kestrelWorkaroundsOptions.AllowHostHeaderOverride;

    options.Listen(IPAddress.Any, _httpServerOptions.Port);

    if (Socket.OSSupportsIPv6)
      options.Listen(IPAddress.IPv6Any, _httpServerOptions.Port);

    // Without PortSsl, only the plain HTTP endpoints exist and the method stops after logging a
    // warning.
    if (!_httpServerOptions.PortSsl.HasValue)
    {
      _logger.LogWarning(
        "HTTPS port is not configured. The service will run, but HTTPS listening is disabled.");
      return;
    }

    options.Listen(IPAddress.Any, _httpServerOptions.PortSsl.Value, listenOptions =>
    {
      // Each HTTPS endpoint gets its own options object, so ConfigureHttpsOptions runs once for
      // each one.
      listenOptions.UseHttps(httpsOptions =>
      {
        ConfigureHttpsOptions(httpsOptions);
      });
    });

    if (Socket.OSSupportsIPv6)
    {
      options.Listen(IPAddress.IPv6Any, _httpServerOptions.PortSsl.Value, listenOptions =>
      {
        listenOptions.UseHttps(httpsOptions =>
        {
          ConfigureHttpsOptions(httpsOptions);
        });
      });
    }
  }

  private void ConfigureHttpsOptions(HttpsConnectionAdapterOptions httpsOptions)
  {
    httpsOptions.ServerCertificate = _certsContainer.GetServerCertificate();
    // Protocols are limited to TLS 1.2 and 1.3 on every HTTPS endpoint.
    httpsOptions.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

    // With validation disabled, the handshake does not ask for a client certificate. Otherwise a
    // client may present a certificate or none, and any certificate presented is accepted at the
    // handshake.
    if (_httpServerOptions.DisableCliCertValidation)
    {
      httpsOptions.ClientCertificateMode = ClientCertificateMode.NoCertificate;
    }
    else
    {
      httpsOptions.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
      httpsOptions.AllowAnyClientCertificate();
    }
  }
}
