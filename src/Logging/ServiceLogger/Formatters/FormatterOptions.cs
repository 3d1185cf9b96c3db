/*
 * Base options holding the stack-trace and scope switches for formatter settings.
 */
namespace CdbIngestService.Logging.ServiceLogger.Formatters;

public abstract class FormatterOptions
{
    public bool IncludeExceptionStackTrace { get; set; }

    public bool IncludeScopes { get; set; }
}
