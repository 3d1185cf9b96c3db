/*
 * Builds device upload bodies as strings for the tests. Soap wraps a named message element in the
 * tempuri.org namespace inside a SOAP envelope. Flat and Channels add fixed leading fields to that
 * element, and WifiLike produces the JSON object with type, serial, alarm register and mask, times
 * and channels.
 */
namespace CdbIngestService.Tests;

/// <summary>
/// Device uploads as shared/device-formats.md lays them out.
/// </summary>
public static class Payloads
{
    /// <summary>
    /// The message element and its fields sit directly in soap:Body, with an XML declaration before
    /// the envelope.
    /// </summary>
    public static string Soap(string message, string fields) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
        "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
        $"<{message} xmlns=\"http://tempuri.org/\">{fields}</{message}>" +
        "</soap:Body></soap:Envelope>";

    public static string Flat(string message, int passKey, string fields) =>
        Soap(message, $"<passKey>{passKey}</passKey><device>4131</device><timer>60</timer>{fields}");

    public static string Channels(string message, int sn, string channels, string extra = "") =>
        Soap(message, $"<sn>{sn}</sn><kind>2520</kind><tmr>120</tmr><name>Hall</name>{extra}{channels}");

    /// <summary>A WiFi sensor (JsonType 2) or newer web sensor (JsonType 5) object.</summary>
    public static string WifiLike(int jsonType, string sn, string channels, int reg = 0x0102, int mask = 0x0001) =>
        $$"""
        {"JsonType":{{jsonType}},"Sn":"{{sn}}","Kind":5101,"Interval":600,"AState":{"Reg":{{reg}},"Mask":{{mask}}},
         "Time":{"Now":"2026-12-14T10:00:05Z","Sample":"2026-12-14T10:00:00Z","IsValid":true},"Channels":[{{channels}}]}
        """;
}
