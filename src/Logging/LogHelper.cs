/*
 * Turns a payload byte array into UTF-8 text for log output, and gives "?" when the array is null
 * or decoding throws.
 */
using System.Text;

namespace CdbIngestService.Logging;

public static class LogHelper
{
    public static string GetPayloadStrForLog(byte[]? bytes)
    {
        if (bytes is null)
        {
            return "?";
        }

        try
        {
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "?";
        }
    }
}
