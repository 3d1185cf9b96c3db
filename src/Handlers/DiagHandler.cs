/*
 * Serves an HTML diagnostic page for the ingest service. HandleAsync has CreateModel gather a
 * snapshot into a DiagModel: the database fragment and version, configured ports and limits,
 * runtime counters, the host's IPv4 interfaces and details of the current connection.
 * BuildFullPage then renders that model into one self-contained document with inline CSS.
 * Rendering reads only the model, so every live lookup happens before any HTML is written. Errors
 * while listing interfaces or reading connection details are caught and shown as an error line or
 * a "-" placeholder, so the page still renders.
 */
using CdbIngestService.Configuration;
using CdbIngestService.Helpers;
using CdbIngestService.Hosting;
using CdbIngestService.Infrastructure;
using CdbIngestService.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CdbIngestService.Handlers;

/// <summary>
/// The class has no fields, so every call builds its model afresh and concurrent requests share
/// nothing.
/// </summary>
public class DiagHandler
{
    /// <summary>
    /// All work is synchronous, so the finished page is wrapped with Task.FromResult rather than
    /// awaited.
    /// </summary>
    public static Task<IResult> HandleAsync(
        HttpContext ctx,
        DatabaseDiagnosticsService dbDiag,
        IOptions<HttpServerOptions> httpServerOptions,
        IOptions<IngestServiceOptions> ingestServiceOptions,
        Statistics statistics,
        IngestQueue ingestQueue)
    {
        DiagModel dm =
            CreateModel(
                ctx,
                dbDiag,
                httpServerOptions.Value,
                ingestServiceOptions.Value,
                statistics,
                ingestQueue);
        string page = BuildFullPage(dm);
        // The declared charset matches the encoding used for the body, so non-ASCII text in
        // versions or interface names displays correctly.
        return Task.FromResult<IResult>(Results.Content(page, "text/html; charset=utf-8", Encoding.UTF8));
    }

    private static DiagModel CreateModel(
            HttpContext ctx,
            DatabaseDiagnosticsService dbDiag,
            HttpServerOptions httpServerOptions,
            IngestServiceOptions ingestServiceOptions,
            Statistics statistics,
            IngestQueue ingestQueue)
    {
        // Runs one assignment and discards any exception, so one connection property that cannot
        // be read leaves its field at the "-" default without stopping the others.
        void Silently(Action action) { try { action(); } catch { } }

        // The database service returns its HTML fragment and, through the out parameter, the
        // version text shown in the header rows.
        string diagHtmlDbDiagnostics = dbDiag.GetDiagHtmlDbDiagnostics(out string dbDiagVersion);
        // On failure this yields an empty list plus a message, which BuildBody shows as a red list
        // item.
        IReadOnlyList<NetInterfaceInfo> ifaces = TryGetInterfaces(out string enumIfacesError);

        // The start time is kept in UTC and shown in server local time with the general "G"
        // format; "?" is shown when no start time has been recorded.
        string serviceStartDtStr = statistics.ServiceStartedAtUtc == null ? "?" : statistics.ServiceStartedAtUtc.Value.ToLocalTime().ToString("G");

        // The ActualRequest_* entries start as "-" so a lookup that throws below still renders a
        // dash; a lookup that returns null instead overwrites the dash, and Row then renders an
        // empty cell.
        DiagModel dm = new DiagModel()
        {
            Title = "Datalogger database SOAP Server - Diagnostic",
            ServiceVersion = AssemblyHelper.GetCurrentExeVersion(),
            DatabaseVersion = dbDiagVersion,
            SupportedDatabaseVersions = new CdbIngestServiceDbVersionManager().SupportedVersions,
            ScriptGenerationTime = DateTime.Now,
            ProcessingThreadCount = ingestServiceOptions.DegreeOfParallelism,
            RetryCountLimit = ingestServiceOptions.RetryCountLimit,
            RequestsInQueueLimit = ingestServiceOptions.RequestsInQueueLimit,
            Port = httpServerOptions.Port,
            PortSsl = httpServerOptions.PortSsl,
            ServiceStartDtStr = serviceStartDtStr,
            ReceivedRequests = statistics.ReceivedRequests,
            StoredSamples = statistics.StoredSamples,
            FailedStoreSamples = statistics.FailedStoreSamples,
            FailedParseRequests = statistics.FailedParseRequests,
            MaxRequestInQueue = statistics.MaxRequestInQueue,
            CurrentRequestInQueue = ingestQueue.Count,
            MaxRequestInRetryQueue = statistics.MaxRequestInRetryQueue,
            Interfaces = ifaces,
            EnumInterfacesError = enumIfacesError,
            DatabaseDiagnosticsHtml = diagHtmlDbDiagnostics,
            ActualRequest_IsHttps = "-",
            ActualRequest_LocalPort = "-",
            ActualRequest_LocalIpAddress = "-",
            ActualRequest_RemoteIpAddress = "-",
            ActualRequest_NetworkInterfaceName = "-",
            ActualRequest_Url = "-"
        };
        Silently(() => { dm.ActualRequest_IsHttps = (ctx.Request.IsHttps ? "yes" : "no"); });
        Silently(() => { dm.ActualRequest_LocalPort = ctx.Connection.LocalPort.ToString(); });
        // The local address is normalized once and reused for both the address row and the
        // interface-name lookup; if normalizing throws, it stays null and both rows end up empty.
        IPAddress? localIp = null;
        try
        { localIp = NormalizeIpAddress(ctx.Connection.LocalIpAddress); }
        catch { }
        Silently(() => { dm.ActualRequest_LocalIpAddress = localIp?.ToString(); });
        Silently(() => { dm.ActualRequest_RemoteIpAddress = NormalizeIpAddress(ctx.Connection.RemoteIpAddress)?.ToString(); });
        Silently(() => { dm.ActualRequest_NetworkInterfaceName = GetNetworkInterfaceName(localIp); });
        Silently(() => { dm.ActualRequest_Url = ctx.Request.GetEncodedUrl(); });

        return dm;
    }

    /// <summary>
    /// Lists every IPv4 unicast address of every host interface as its own entry, so an interface
    /// with two IPv4 addresses gives two entries and one with only IPv6 gives none. An interface
    /// whose IP properties cannot be read is skipped. Any other exception abandons the whole list
    /// and returns an empty list with a message; on success the message is an empty string.
    /// </summary>
    private static IReadOnlyList<NetInterfaceInfo> TryGetInterfaces(out string error)
    {
        try
        {
            List<NetInterfaceInfo> items = new();

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                bool isUp = ni.OperationalStatus == OperationalStatus.Up;
                bool isLoopback = ni.NetworkInterfaceType == NetworkInterfaceType.Loopback;

                IPInterfaceProperties props;
                try { props = ni.GetIPProperties(); }
                catch { continue; }

                foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                {
                    IPAddress ip = ua.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;

                    string ipStr = ip.ToString();
                    bool isLoopbackIp = isLoopback || IPAddress.IsLoopback(ip);

                    items.Add(new NetInterfaceInfo
                    {
                        Name = ni.Name,
                        Description = ni.Description,
                        IP = ipStr,
                        IsInterfaceUp = isUp,
                        IsLoopback = isLoopbackIp
                    });
                }
            }

            var result = items
                .OrderBy(i => i.IP, StringComparer.OrdinalIgnoreCase)
                .ToList();

            error = string.Empty;
            return result;
        }
        catch (Exception e)
        {
            error = "Error occured durring enumerating network interfaces: " + e.Message;
            return Array.Empty<NetInterfaceInfo>();
        }
    }

    // ----------------------------------------------------------------------
    // HTML 
    // ----------------------------------------------------------------------
    private static string BuildFullPage(DiagModel model)
        => $$"""
  <!DOCTYPE html>
  <html lang="en">
  <head>
    <meta charset="utf-8">
    <meta name="viewport" content="width=device-width, initial-scale=1">
    <meta http-equiv="cache-control" content="no-cache">
    <meta http-equiv="pragma" content="no-cache">
    <title>{{Html(model.Title)}}</title>
    <style>
{{GetDiagCss()}}
    </style>
  </head>
  <body>
{{BuildBody(model)}}
  </body>
</html>
""";

    /// <summary>
    /// Renders the body as sections in fixed order: version and limit rows, the optional database
    /// fragment, listening endpoints, the current request, device configuration examples and
    /// statistics. Every model value passes through Html except DatabaseDiagnosticsHtml, which is
    /// inserted as-is, so the database service must supply ready markup.
    /// </summary>
    private static string BuildBody(DiagModel model)
    {
        StringBuilder sb = new StringBuilder();

        // *** CommonStatic ***
        sb.AppendLine($"<main>");
        sb.AppendLine($"<section>");
        sb.AppendLine($"<h1>Datalogger Database SOAP Server Diagnostic page</h1>");
        sb.AppendLine($"</section>");
        sb.AppendLine($"<section>");
        sb.AppendLine($"<dl>");
        Row(sb, "Service version:", model.ServiceVersion);
        Row(sb, "Database version:", model.DatabaseVersion);
        Row(sb, "Supported database versions:", model.SupportedDatabaseVersions);
        Row(sb, "Script generation time:", model.ScriptGenerationTime.ToString("G"));
        Row(sb, "Processing thread count:", model.ProcessingThreadCount);
        Row(sb, "Retry after error limit:", model.RetryCountLimit);
        Row(sb, "Requests in queue limit:", model.RequestsInQueueLimit);
        sb.AppendLine($"</dl>");
        sb.AppendLine($"</section>");

        // *** Database-specific diag html ***
        if (string.IsNullOrWhiteSpace(model.DatabaseDiagnosticsHtml) == false)
        {
            // Empty or whitespace-only fragments were skipped above, so no empty section appears
            // for them.
            sb.AppendLine($"<section>");
            sb.AppendLine($"{model.DatabaseDiagnosticsHtml}");
            sb.AppendLine($"</section>");
        }

        // *** List of bound HTTP endpoints ***
        sb.AppendLine($"<section>");
        sb.AppendLine($"<h2>Service is listening on these network endpoints:</h2>");
        sb.AppendLine($"<ul>");
        // The error line comes first; because Interfaces is empty after an error, the "no enabled
        // interface" line follows it.
        if (string.IsNullOrWhiteSpace(model.EnumInterfacesError) == false)
        {
            sb.AppendLine($"<li class=\"failed\">{Html(model.EnumInterfacesError)}</li>");
        }
        // Only interfaces that are up and not loopback count, and the same filtered list drives
        // the device examples below, so both sections show the same addresses.
        List<NetInterfaceInfo> ourIfaces = model.Interfaces.Where(i => i.IsInterfaceUp && !i.IsLoopback).ToList();
        if (ourIfaces.Count > 0)
        {
            foreach (NetInterfaceInfo i in ourIfaces)
            {
                // With PortSsl null, HTTPS is reported in red as disabled instead of giving a
                // port.
                string httpsBinding = "<span class=\"failed\">HTTPS disabled (not configured)</span>";
                if (model.PortSsl != null)
                { httpsBinding = $"HTTPS {model.PortSsl.Value}"; }
                // The configured HTTP and HTTPS ports are printed identically for each address.
                sb.AppendLine($"<li>IP address {Html(i.IP)} — ports: HTTP {model.Port}, {httpsBinding}</li>");
            }
        }
        else
        {
            // Also shown when enumeration failed or when every interface is down or loopback.
            sb.AppendLine($"<li class=\"failed\">No enabled network interface found. Verify if the computer is connected to the network.</li>");
        }
        sb.AppendLine($"</ul>");
        sb.AppendLine($"</section>");

        // *** Current diag request details ***
        sb.AppendLine($"<section>");
        sb.AppendLine($"<h2>Current diagnostic request details</h2>");
        sb.AppendLine($"<dl class=\"unbolded\">");
        Row(sb, "HTTPS:", model.ActualRequest_IsHttps);
        Row(sb, "Local port:", model.ActualRequest_LocalPort);
        Row(sb, "Local IP address:", model.ActualRequest_LocalIpAddress);
        Row(sb, "Remote IP address:", model.ActualRequest_RemoteIpAddress);
        Row(sb, "Network interface:", model.ActualRequest_NetworkInterfaceName);
        Row(sb, "Request URL:", model.ActualRequest_Url);
        sb.AppendLine($"</dl>");
        sb.AppendLine($"</section>");

        // *** Dev configuration example ***
        sb.AppendLine($"<section>");
        // Cards are written only when a usable interface exists; otherwise this section is emitted
        // with no content.
        if (ourIfaces.Count > 0)
        {
            sb.AppendLine($"<h2>Device configuration examples for sending data to this service</h2>");

            foreach (NetInterfaceInfo i in ourIfaces)
            {
                sb.AppendLine($"<h3>Example for network interface with IP {Html(i.IP)}:</h3>");
                sb.AppendLine($"<div class=\"card\">");
                sb.AppendLine($"<dl>");

                // HTTP 
                DefinitionCard(sb, "Target web page:", "http://" + i.IP + (model.Port == 80 ? "" : $":{model.Port}") + "/ingest");
                // HTTPS
                sb.AppendLine($"<dd class=\"note\">For devices supporting <b>HTTPS</b> (TAx/PAx Sensors, WiFi Sensors):</dd>");
                if (model.PortSsl == null)
                {
                    // With failed set, the message is shown in red in place of a URL.
                    DefinitionCard(sb, "Target web page:", "The service is not listening for HTTPS requests. Please reconfigure it.", true);
                }
                else
                {
                    DefinitionCard(sb, "Target web page:", "https://" + i.IP + (model.PortSsl == 443 ? "" : $":{model.PortSsl}") + "/ingest");
                }
                sb.AppendLine($"<dd class=\"note\">Note that shorter intervals increase database storage usage:</dd>");
                // The interval is a fixed recommended text, not read from configuration.
                DefinitionCard(sb, "Sending interval:", "5 minutes");
                sb.AppendLine($"<dd class=\"note\">Older devices may have these settings configured separately:</dd>");
                // Separate address and port fields for devices without a single URL setting; the
                // port is the HTTP port, and the source port is printed as a fixed "0".
                DefinitionCard(sb, "IP address:", i.IP);
                DefinitionCard(sb, "Destination port:", model.Port);
                DefinitionCard(sb, "Source port:", "0");

                sb.AppendLine($"</dl>");
                sb.AppendLine($"</div>");
            }
        }
        sb.AppendLine($"</section>");

        // *** Statistics ***
        sb.AppendLine($"<section>");
        sb.AppendLine($"<h2>Statistic from the last service start</h2>");
        sb.AppendLine($"<dl>");
        // These rows show counter values as read in CreateModel, so they may lag behind the live
        // counters by the time the page arrives.
        Row(sb, "Last service start at:", model.ServiceStartDtStr);
        Row(sb, "Received requests:", model.ReceivedRequests);
        Row(sb, "Processed samples:", model.StoredSamples);
        Row(sb, "Failed to store samples", model.FailedStoreSamples);
        Row(sb, "Failed to parse requests", model.FailedParseRequests);
        Row(sb, "Current count of request in queue:", model.CurrentRequestInQueue);
        Row(sb, "Max count of request in queue:", model.MaxRequestInQueue);
        Row(sb, "Max count of request in retry queue:", model.MaxRequestInRetryQueue);
        sb.AppendLine($"</dl>");
        sb.AppendLine($"</section>");

        sb.AppendLine($"</main>");

        return sb.ToString();
    }

    /// <summary>
    /// Writes one dt/dd pair on two lines, encoding both; a null value becomes an empty cell.
    /// </summary>
    private static void Row(StringBuilder sb, string key, object? value)
    {
        sb.AppendLine($"<dt>{Html(key)}</dt>");
        sb.AppendLine($"<dd>{Html(value?.ToString() ?? string.Empty)}</dd>");
    }

    /// <summary>
    /// Same encoded pair as Row, written on a single line.
    /// </summary>
    private static void Definition(StringBuilder sb, string key, object? value)
    {
        sb.AppendLine($"<dt>{Html(key)}</dt><dd>{Html(value?.ToString())}</dd>");
    }

    /// <summary>
    /// Writes a dt/dd pair whose value cell uses the boxed "value" style; with failed set, the
    /// value is also wrapped in the red "failed" span.
    /// </summary>
    private static void DefinitionCard(StringBuilder sb, string key, object? value, bool failed = false)
    {
        if (failed)
        {
            sb.AppendLine($"<dt>{Html(key)}</dt><dd class=\"value\"><span class=\"failed\">{Html(value?.ToString())}</span></dd>");
        }
        else
        {
            sb.AppendLine($"<dt>{Html(key)}</dt><dd class=\"value\">{Html(value?.ToString())}</dd>");
        }
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so callers can pass nullable values directly;
    /// characters such as &lt; and &amp; become entities.
    /// </summary>
    private static string Html(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Stylesheet placed in the page's style element; it defines the failed, unbolded, card, note
    /// and value classes that BuildBody emits.
    /// </summary>
    private static string GetDiagCss()
        => 
@"  body {
    margin: 0;
    padding: 24px;
    background: #f7f7f7;
    color: #333;
    font: 14px Arial, Helvetica, Verdana, sans-serif;
  }

  main {
    max-width: 1100px;
    margin: 0 auto;
  }

  section {
    margin-bottom: 16px;
    padding: 16px 20px;
    background: #fff;
    border: 1px solid #ddd;
    border-radius: 8px;
    box-shadow: 0 2px 6px rgba(0, 0, 0, 0.08);
  }

  h1,
  h2,
  h3 {
    margin: 0 0 12px;
  }

  h1 {
    font-size: 22px;
  }

  h2 {
    font-size: 16px;
  }

  h3 {
    margin-top: 16px;
    font-size: 14px;
  }

  dl {
    display: grid;
    grid-template-columns: max-content 1fr;
    gap: 6px 16px;
    margin: 0;
  }

  dt {
    color: #555;
    font-weight: bold;
  }

  dd {
    margin: 0;
    font-weight: bold;
    overflow-wrap: anywhere;
  }

  dl.unbolded dt,
  dl.unbolded dd {
    font-weight: normal;
  }

  ul {
    margin: 8px 0 0 22px;
    padding: 0;
  }

  li {
    margin: 4px 0;
  }

  .passed {
    color: #16803a;
    font-weight: bold;
  }

  .failed {
    color: #c93434;
    font-weight: bold;
  }

  .card {
    display: inline-block;
    padding: 12px 14px;
    background: #f6f6f6;
    border: 1px solid #ddd;
    border-radius: 8px;
  }

    .card dl {
      grid-template-columns: max-content auto;
      gap: 8px 12px;
    }

    .card div {
      margin: 12px 0;
      padding-top: 6px;
      border-top: 1px solid #ddd;
    }

    .card .note {
  grid-column: 1 / -1;
  margin-top: 8px;
  padding-top: 8px;
  color: #555;
  font-weight: normal;
}

  .value {
    display: inline-block;
    min-width: 300px;
    padding: 3px 8px;
    background: #fff;
    border: 1px solid #ccc;
    border-radius: 4px;
    font-weight: normal;
  }

  table {
    width: 100%;
    border-collapse: collapse;
  }

  th,
  td {
    padding: 6px 8px;
    border-bottom: 1px solid #ddd;
    text-align: left;
  }";

    private static IPAddress? NormalizeIpAddress(IPAddress? address)
    {
        if (address?.IsIPv4MappedToIPv6 == true)
        {
            return address.MapToIPv4();
        }

        return address;
    }

    // Note that even for WS2 IP used for connection, is IPv6
    // In that case, it is IPv4MappedToIPv6
    private static string? GetNetworkInterfaceName(IPAddress? localIpAddress)
    {
        // Returns the name of the first interface that owns the address, or null when the address
        // is null or nothing matches.
        if (localIpAddress == null)
        {
            return null;
        }

        // Mapping here as well means the match works whether or not the caller normalized the
        // address.
        if (localIpAddress.IsIPv4MappedToIPv6)
        {
            localIpAddress = localIpAddress.MapToIPv4();
        }

        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Unlike TryGetInterfaces, a failure here is not caught per interface; the exception
            // reaches the Silently wrapper in CreateModel, leaving the row at "-".
            IPInterfaceProperties properties = networkInterface.GetIPProperties();
            foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
            {
                IPAddress address = unicast.Address;
                if (address.IsIPv4MappedToIPv6)
                {
                    address = address.MapToIPv4();
                }

                // Both sides are IPv4 by now if either was IPv4-mapped; a genuine IPv6 address
                // compares unequal to any IPv4 one.
                if (address.Equals(localIpAddress))
                {
                    return networkInterface.Name;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Snapshot filled once by CreateModel and read only by BuildBody; the ActualRequest_* entries
    /// hold text that is ready for display.
    /// </summary>
    public sealed class DiagModel
    {
        public string Title { get; set; } = string.Empty;
        public string ServiceVersion { get; set; } = string.Empty;
        public string DatabaseVersion { get; set; } = string.Empty;
        public string SupportedDatabaseVersions { get; set; } = string.Empty;
        public DateTime ScriptGenerationTime { get; set; }
        public int ProcessingThreadCount { get; set; }
        public int RetryCountLimit { get; set; }
        public int RequestsInQueueLimit { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Null means HTTPS is not configured; BuildBody then shows disabled notices in place of
        /// HTTPS ports and URLs.
        /// </summary>
        public int? PortSsl { get; set; }
        public string ServiceStartDtStr { get; set; } = string.Empty;
        public int ReceivedRequests { get; set; }
        public int StoredSamples { get; set; }
        public int FailedStoreSamples { get; set; }
        public int FailedParseRequests { get; set; }
        public int MaxRequestInQueue { get; set; }
        public int CurrentRequestInQueue { get; set; }
        public int MaxRequestInRetryQueue { get; set; }
        /// <summary>
        /// Holds all IPv4 entries, including down and loopback ones; filtering happens in
        /// BuildBody.
        /// </summary>
        public IReadOnlyList<NetInterfaceInfo> Interfaces { get; set; } = Array.Empty<NetInterfaceInfo>();
        /// <summary>
        /// Empty when enumeration succeeded; otherwise it holds the message shown in red.
        /// </summary>
        public string EnumInterfacesError { get; set; } = string.Empty;
        public string DatabaseDiagnosticsHtml { get; set; } = string.Empty;
        public string? ActualRequest_IsHttps { get; set; }
        public string? ActualRequest_LocalPort { get; set; }
        public string? ActualRequest_LocalIpAddress { get; set; }
        public string? ActualRequest_RemoteIpAddress { get; set; }
        public string? ActualRequest_NetworkInterfaceName { get; set; }
        public string? ActualRequest_Url { get; set; }
    }

    /// <summary>
    /// One IPv4 address of one host interface; an interface with several addresses appears several
    /// times with the same Name.
    /// </summary>
    public sealed class NetInterfaceInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
        public bool IsInterfaceUp { get; set; } = false;
        public bool IsLoopback { get; set; } = false;
    }
}
