/*
 * Store settings: database connection string and transient-error attempt count, default 2.
 */
namespace CdbIngestService.Services;
public class StoreServiceOptions
{
    public string DbConStr { get; set; } = string.Empty;
    public int DbExecuteMaxAttemptsOnTransientErrors { get; set; } = 2;
}
