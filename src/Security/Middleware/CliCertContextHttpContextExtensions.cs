/*
 * Reads the client-certificate context that the middleware stores in HttpContext.Items under a
 * fixed key.
 */
using Microsoft.AspNetCore.Http;

namespace CdbIngestService.Security.Middleware;

public static class CliCertContextHttpContextExtensions
{
	public const string CliCertContextItemKey = "__CliCertContext";

	public static CliCertContext? GetCliCertContext(this HttpContext context)
	{
		if (context.Items.TryGetValue(CliCertContextItemKey, out var raw))
		{
			// Returns null if the item holds some other type.
			return raw as CliCertContext;
		}

		return null;
	}
}
