/*
 * Enforces client-certificate checks on endpoints tagged with RequireCliCertMetadata, then exposes
 * the result to later handlers. The endpoint comes from routing, so this must run after routing;
 * before it, no endpoint is found and every request passes unchecked. Requests that fail
 * validation, or succeed without matched CA details, get 403 and never reach the next delegate.
 * Successful requests get a CliCertContext in HttpContext.Items, which GetCliCertContext reads.
 */
using static CdbIngestService.Endpoints.Endpoints;
using CdbIngestService.Hosting;
using CdbIngestService.Security.Certs;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http.Metadata;

namespace CdbIngestService.Security.Middleware;

public sealed class CliCertContextMiddleware : IMiddleware
{
	private readonly CertsContainer _certsContainer;
	private readonly ILogger<CliCertContextMiddleware> _logger;
	private readonly HttpServerOptions _httpServerOptions;

	public CliCertContextMiddleware(
		CertsContainer certsContainer,
		ILogger<CliCertContextMiddleware> logger,
		IOptions<HttpServerOptions> httpServerOptions)
	{
		_certsContainer = certsContainer;
		_logger = logger;
		_httpServerOptions = httpServerOptions.Value;
	}

	public async Task InvokeAsync(HttpContext context, RequestDelegate next)
	{
		var endpoint = context.GetEndpoint();
		var requiresCliCert = endpoint?.Metadata.GetMetadata<RequireCliCertMetadata>() != null;

		// Dev local mode used by tests: client cert validation is intentionally disabled.
		if (!requiresCliCert || !context.Request.IsHttps || _httpServerOptions.DisableCliCertValidation)
		{
			// Bypassed requests get no context item, so GetCliCertContext returns null for them.
			await next(context);
			return;
		}

		var cliCert = context.Connection.ClientCertificate;
		// Checks the presented certificate, which is null when none was sent, against the CA set
		// the certs container currently holds.
		var validation = CertsHelper.ValidateCliCert(cliCert, _certsContainer.GetTrustedCliCertCas(), false);
		if (!validation.IsValid)
		{
			if (_httpServerOptions.EnableCliCertValidationLogging)
			{
				_logger.LogWarning("Client certificate validation failed in request middleware. Error: {Error}", validation.Error);
			}

			context.Response.StatusCode = StatusCodes.Status403Forbidden;
			await context.Response.WriteAsync("Invalid client certificate.");
			return;
		}

		// Both CA fields are needed because the stored context exposes them as required non-null
		// members.
		if (validation.MatchedTrustedCa == null ||
			string.IsNullOrWhiteSpace(validation.MatchedTrustedCaThumbprintSha256))
		{
			if (_httpServerOptions.EnableCliCertValidationLogging)
			{
				_logger.LogWarning("Client certificate validation succeeded, but matched CA information is missing.");
			}

			context.Response.StatusCode = StatusCodes.Status403Forbidden;
			await context.Response.WriteAsync("Invalid client certificate.");
			return;
		}

		context.Items[CliCertContextHttpContextExtensions.CliCertContextItemKey] = new CliCertContext
		{
			CliCert = cliCert!,
			MatchedTrustedCa = validation.MatchedTrustedCa,
			MatchedTrustedCaThumbprintSha256 = validation.MatchedTrustedCaThumbprintSha256
		};

		await next(context);
	}
}
