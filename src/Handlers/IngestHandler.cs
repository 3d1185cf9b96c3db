/*
 * Accepts device data posts: the whole body is read into memory, the sending device family is
 * found by test-parsing the body as SOAP XML and then JSON, and the HTTPS and client-certificate
 * rules for that family are enforced. Only after all checks pass are the raw bytes queued with
 * connection details and a receive time. The reply then depends on the family: JSON for
 * WifiSensor, plain text for SOAP and ULogger payloads, and an empty body otherwise. Rejections
 * carry only a status code: 411, 413, 400 or 401.
 */
using CdbIngestService.Configuration;
using CdbIngestService.Converters;
using CdbIngestService.Helpers;
using CdbIngestService.Hosting;
using CdbIngestService.Infrastructure;
using CdbIngestService.Logging;
using CdbIngestService.Security.Certs;
using CdbIngestService.Security.Middleware;
using CdbIngestService.Services;
using CdbIngestService.Workers;
using DataProcCommon.Converters.Common;
using DataProcCommon.Converters.ULogger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using EvranixIotConsumerCommon.Model.Message;
using static System.Net.Mime.MediaTypeNames;

namespace CdbIngestService.Handlers;

public class IngestHandler
{
    /// <summary>
    /// The JSON form goes to WifiSensor senders, the text form to SOAP and ULogger senders.
    /// </summary>
    private const string DATA_RECEIVED_TEXT_RESPONSE = "Data received.";
    private const string DATA_RECEIVED_JSON_RESPONSE_FOR_WIFISENSORS = "{\"Result\":true,\"Message\":\"Data received.\"}";

    /// <summary>
    /// Order matters: the family must be decoded before any HTTPS check, because the required-HTTPS
    /// flag and the trusted CA are chosen per family.
    /// </summary>
    public static async Task HandleAsync(
        HttpContext ctx,
        IngestQueue ingestQueue,
        Statistics statistics,
        CertsContainer certsContainer,
        IOptions<IngestServiceOptions> ingestServiceOptions,
        IOptions<HttpServerOptions> httpServerOptions,
        ILogger<IngestHandler> logger,
        IDeduplicatedLogger<IngestWorker> deduplicatedLogger)
    {
        // *** Body buffer allocate according to HTTP request header content-length
        if (ctx.Request.ContentLength == null)
        {
            // Without a Content-Length the buffer size is unknown, so chunked bodies are refused
            // with 411.
            ctx.Response.StatusCode = (int)HttpStatusCode.LengthRequired;
            return;
        }
        long contLen = ctx.Request.ContentLength.Value;

        long? maxBodySize = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()?.MaxRequestBodySize;
        // The limit is the server's per-request body limit, capped at the largest array size; with
        // no server limit only that cap applies. With a 30,000,000-byte limit, a Content-Length of
        // 30,000,001 gets 413.
        if (contLen < 0 || contLen > Math.Min(maxBodySize ?? Array.MaxLength, Array.MaxLength))
        {
            ctx.Response.StatusCode = (int)HttpStatusCode.RequestEntityTooLarge;
            return;
        }

        byte[] buffer = new byte[contLen];

        // ReadExactlyAsync fills the whole buffer and throws if the stream ends before
        // Content-Length bytes arrive.
        await ctx.Request.Body.ReadExactlyAsync(buffer);

        (bool devSerieFromPayloadSupportsHttps, CertsContainer.SslDevSerie devSerieFromPayload) devSerInfo;
        try
        {
            devSerInfo = DecodeDevSerie(buffer);
        }
        catch(Exception e)
        {
            // Identical errors are logged at most once per SuppressDuplicateErrorsForMinutes
            // window, with the payload included for inspection.
            deduplicatedLogger.LogErrorDeduplicated(
                "Failed to decode dev serie from payload:\r\n" +
                "payload:\r\n" + LogHelper.GetPayloadStrForLog(buffer),
                TimeSpan.FromMinutes(ingestServiceOptions.Value.SuppressDuplicateErrorsForMinutes),
                e);
            ctx.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            return;
        }
        // Only payloads that decode as HTTPS-capable are checked; SOAP payloads skip both the
        // HTTPS requirement and client certificate validation.
        if(devSerInfo.devSerieFromPayloadSupportsHttps)
        {
            switch (devSerInfo.devSerieFromPayload)
            {
                case CertsContainer.SslDevSerie.WebSensor2:
                    if (httpServerOptions.Value.HttpsRequiredWS2 && !ctx.Request.IsHttps)
                    {
                        ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        return;
                    }
                    break;
                case CertsContainer.SslDevSerie.WifiSensor:
                    if (httpServerOptions.Value.HttpsRequiredWifiSens && !ctx.Request.IsHttps)
                    {
                        ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        return;
                    }

                    break;
                case CertsContainer.SslDevSerie.ULogger:
                    if (httpServerOptions.Value.HttpsRequiredULogger && !ctx.Request.IsHttps)
                    {
                        ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        return;
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }
            // The certificate is checked only on HTTPS and when validation is not disabled; the CA
            // that validated it must match, by SHA-256 thumbprint, the CA trusted for this family,
            // otherwise the request gets 401.
            if (ctx.Request.IsHttps && httpServerOptions.Value.DisableCliCertValidation == false)
            {
                CliCertContext? clientCert = ctx.GetCliCertContext();
                if (clientCert == null)
                {
                    ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    return;
                }
                else
                {
                    string? validationCrtThumbprintTrusted = certsContainer.GetTrustedCliCertCaThumbprintSha256ByDevSerie(devSerInfo.devSerieFromPayload);
                    if (validationCrtThumbprintTrusted != clientCert.MatchedTrustedCaThumbprintSha256)
                    {
                        ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        return;
                    }
                }
            }
        }
        // Addresses are recorded as the connection reports them, without IPv4-mapped
        // normalization.
        string? localIp = ctx.Connection.LocalIpAddress?.ToString();
        int localPort = ctx.Connection.LocalPort;
        string? remoteIp = ctx.Connection.RemoteIpAddress?.ToString();

        // Checked first so the body is decoded to text only when debug logging is on.
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug($"Content from IP {remoteIp}:" + Encoding.UTF8.GetString(buffer));
        }

        // The raw bytes are queued rather than the decode result, and the received-request counter
        // is bumped only after the enqueue returns.
        await ingestQueue.WriteAsync(new IngestQueue.Item(buffer, localIp, localPort, remoteIp, DateTime.UtcNow));
        statistics.IncReceivedRequests();

        string? responseStr = null;
        // A JSON WebSensor2 payload matches neither branch and gets an empty 200 reply.
        if(devSerInfo.devSerieFromPayloadSupportsHttps &&
           devSerInfo.devSerieFromPayload == CertsContainer.SslDevSerie.WifiSensor)
        {
            ctx.Response.ContentType = "application/json";
            responseStr = DATA_RECEIVED_JSON_RESPONSE_FOR_WIFISENSORS;
        }
        else
        if(devSerInfo.devSerieFromPayloadSupportsHttps == false || 
           (
               devSerInfo.devSerieFromPayloadSupportsHttps &&
               devSerInfo.devSerieFromPayload == CertsContainer.SslDevSerie.ULogger
           ))
        {
            responseStr = DATA_RECEIVED_TEXT_RESPONSE;
        }
        
        ctx.Response.StatusCode = (int)HttpStatusCode.OK;
        if(responseStr != null)
        {
            // Content-Length is the UTF-8 byte count, e.g. 14 for "Data received.".
            ctx.Response.ContentLength = Encoding.UTF8.GetByteCount(responseStr);
            await ctx.Response.WriteAsync(responseStr, Encoding.UTF8, ctx.RequestAborted);
        }
        else
        {
            ctx.Response.ContentLength = 0;
        }
    }

    /// <summary>
    /// Classifies the payload by trying parsers in order: valid SOAP XML gives (false, WebSensor2);
    /// text the helper sees as starting with '[' within 10 characters is parsed as ULogger; any
    /// other JSON type picks WifiSensor or WebSensor2. Parse results are discarded and only the
    /// family is returned.
    /// </summary>
    private static (bool devSerieFromPayloadSupportsHttps, CertsContainer.SslDevSerie devSerieFromPayload)
        DecodeDevSerie(byte[] payload)
    {
        XmlException? soapEx = null;

        // *** Try as SOAP XML first ***
        try
        {
            DeviceSoapXmlParser.Parse(payload);
            return (false, CertsContainer.SslDevSerie.WebSensor2);
        }
        catch (XmlException e)
        {
            // Only XML errors fall through to the JSON attempt; the exception is kept so that a
            // final failure reports both causes.
            soapEx = e;
        }

        try
        {
            string jsonStr = Encoding.UTF8.GetString(payload);
            if (StringHelper.StartsWithCharIgnoringLeadingWhitespaceWithinN(jsonStr, 10, '['))
            {
                // A failing ULogger parse is not retried as another JSON type; it goes straight to
                // the catch below.
                new ULoggerDataSampleJsonDecoder().Parse(jsonStr);
                return (true, CertsContainer.SslDevSerie.ULogger);
            }
            JObject? job;
            var likeType = LikeWifiSensJsonDecoderHelper.ParseType(jsonStr, out job);
            switch (likeType)
            {
                case LikeWifiSensJsonDecoderHelper.DataWifi1_0ReceivedJsonType.WinExpress_Generic0x0150:
                    return (true, CertsContainer.SslDevSerie.WifiSensor);
                case LikeWifiSensJsonDecoderHelper.DataWifi1_0ReceivedJsonType.WinExpress_Generic0x0151:
                    return (true, CertsContainer.SslDevSerie.WebSensor2);
                default:
                    throw new InvalidDataException($"Wifi like payload arrived, but unknown json type ({likeType}): " + jsonStr);
            }
        }
        catch (Exception e)
        {
            // Every JSON-side failure, including an unknown type, is wrapped together with the
            // saved XML error, and HandleAsync answers it with 400.
            throw new AggregateException("Processing sample failed.",
                new Exception("Procesing JSON failed.", e),
                new Exception("Parsing XML failed.", soapEx));
        }
    }
}
