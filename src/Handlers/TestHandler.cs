/*
 * Handles a diagnostic request by writing one log record at each log level and then replying with
 * the current store-service and HTTP-server option values as JSON.
 */
using CdbIngestService.Hosting;
using CdbIngestService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;

namespace CdbIngestService.Handlers
{
    public class TestHandler
    {
        public static async Task HandleAsync(
            HttpContext ctx,
            IOptions<StoreServiceOptions> storeServiceOptions,
            IOptions<HttpServerOptions> httpServerOptions,
            ILogger<TestHandler> logger)
        {
            // Test logging in the current service-logging approach
            logger.LogInformation("Test of log record \"information\"");
            logger.LogWarning("Test of log record \"warning\"");
            logger.LogError("Test of log record \"error\"");
            logger.LogCritical("Test of log record \"critical\"");
            // Debug and trace records appear only where the configured minimum log level lets them
            // through.
            logger.LogDebug("Test of log record \"debug\"");
            logger.LogTrace("Test of log record \"trace\"");

            // The anonymous object's property names become the JSON keys storeServiceOptions and
            // httpServerOptions.
            await ctx.Response.WriteAsJsonAsync(new { storeServiceOptions = storeServiceOptions.Value, httpServerOptions= httpServerOptions.Value });
        }
    }
}
