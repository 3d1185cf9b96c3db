/*
 * Holds the HTTP server settings. Port defaults to 80, a null PortSsl turns off HTTPS listening,
 * and MaxRequestBodySize is fixed at 65536 bytes with no setter, so configuration cannot change
 * it.
 */
namespace CdbIngestService.Hosting;

public class HttpServerOptions
{
  public int Port { get; set; } = 80;
  public int? PortSsl { get; set; }
  public bool HttpsRequiredWS2 { get; set; } = true;
  public string? CaCertWS2 { get; set; }
  public string? CaCertWifiSens { get; set; }
  public string? CaCertULogger { get; set; }
  public bool HttpsRequiredWifiSens { get; set; }
  public bool HttpsRequiredULogger { get; set; }
  public int MaxRequestBodySize => 65536;
  public bool DisableCliCertValidation { get; set; }
  public bool EnableCliCertValidationLogging { get; set; }
}
