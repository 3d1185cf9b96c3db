using CdbIngestService.Configuration;
using CdbIngestService.Database;
using CdbIngestService.Handlers;
using CdbIngestService.Hosting;
using CdbIngestService.Infrastructure;
using CdbIngestService.Security.Certs;
using CdbIngestService.Services;
using CdbIngestService.Workers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using System;

namespace CdbIngestService.Endpoints
{
    /// <summary>
    /// Route table for the ingest service; the ingest routes share one handler and differ only by
    /// path.
    /// </summary>
    public static class Endpoints
    {
        public static IEndpointRouteBuilder MapIngestEndpoints(this IEndpointRouteBuilder endpoints)
        {
            // Client cert (mTLS) endpoints

            endpoints.MapPost("/soap", IngestHandler.HandleAsync)
                .RequireCliCert();

            // Each upload path is tagged with the client certificate marker so the TLS setup can
            // tell these routes apart from plain ones.
            endpoints.MapPost("/wifisensor", IngestHandler.HandleAsync)
                .RequireCliCert();

            endpoints.MapPost("/ingest", IngestHandler.HandleAsync)
                .RequireCliCert();
                
            // HTTP plain endpoints
            endpoints.MapGet("/diag", DiagHandler.HandleAsync);
            endpoints.MapGet("/test", TestHandler.HandleAsync);

            // Returns the same builder so further mappings can be chained.
            return endpoints;
        }
        /// <summary>
        /// Attach a client certificate requirement metadata to this endpoint.
        /// This metadata is picked up when selecting the TLS config.
        /// </summary>
        public static RouteHandlerBuilder RequireCliCert(this RouteHandlerBuilder builder)
        {
            // Adds only a marker object; enforcement happens wherever that metadata is read when
            // the TLS configuration is chosen.
            return builder.WithMetadata(new RequireCliCertMetadata());
        }

        /// <summary>
        /// Add a filter on endpoints that return 404 if not HTTPS
        /// </summary>
        public static RouteHandlerBuilder RequireHttpsOnly(this RouteHandlerBuilder builder)
        {
            // Answers 404 instead of 403 so plain HTTP callers see the route as absent.
            return builder.AddEndpointFilter(async (context, next) =>
            {
                if (!context.HttpContext.Request.IsHttps)
                {
                    // Return 404 for HTTP
                    return Results.NotFound();
                }
                return await next(context);
            });
        }

        /// <summary>
        /// Add a filter on endpoints that return 404 if HTTPS
        /// </summary>
        public static RouteHandlerBuilder RequireHttpOnly(this RouteHandlerBuilder builder)
        {
            // Mirror of the HTTPS filter: HTTPS requests get 404, so the route exists only on the
            // plain listener.
            return builder.AddEndpointFilter(async (context, next) =>
            {
                if (context.HttpContext.Request.IsHttps)
                {
                    // Return 404 for HTTPS
                    return Results.NotFound();
                }
                return await next(context);
            });
        }

        /// <summary>
        /// Limits an endpoint to one listening port; requests arriving on any other local port get
        /// 404, so the route looks absent there.
        /// </summary>
        public static RouteHandlerBuilder RequireLocalPort(this RouteHandlerBuilder builder, int requiredPort)
        {
            return builder.AddEndpointFilter(async (context, next) =>
            {
                var localPort = context.HttpContext.Connection.LocalPort;
                // Reject requests arriving on another port
                if (localPort != requiredPort)
                {
                    return Results.NotFound();
                }
                return await next(context);
            });
        }

        /// <summary>
        /// Small metadata object placed on endpoints that must require a client certificate.
        /// </summary>
        public sealed class RequireCliCertMetadata
        {
        }
    }

}
