/*
 * Holds the validated client certificate and the trusted CA it chained to, stored per request by
 * the middleware.
 */
using System.Security.Cryptography.X509Certificates;

namespace CdbIngestService.Security.Middleware;

public sealed class CliCertContext
{
	public required X509Certificate2 CliCert { get; init; }
	public required X509Certificate2 MatchedTrustedCa { get; init; }
	public required string MatchedTrustedCaThumbprintSha256 { get; init; }
}
