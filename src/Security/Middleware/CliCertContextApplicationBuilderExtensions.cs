/*
 * Adds the client-certificate middleware; as an IMiddleware it must also be registered in
 * dependency injection.
 */
using Microsoft.AspNetCore.Builder;

namespace CdbIngestService.Security.Middleware;

public static class CliCertContextApplicationBuilderExtensions
{
	public static IApplicationBuilder UseCliCertContext(this IApplicationBuilder app)
	{
		return app.UseMiddleware<CliCertContextMiddleware>();
	}
}
