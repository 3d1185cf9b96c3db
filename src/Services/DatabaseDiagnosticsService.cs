/*
 * Runs a chain of database checks and renders the results as an HTML fragment: a heading, then a
 * list with one item per check, classed passed or failed. The checks go in this order: connection,
 * account rights, version read, version support and schema verification. Each check runs only if
 * the one before it passed, so the first failure ends the list. The public method passes the
 * configured connection string and a new version manager to the private overload, which also
 * returns the version it read as text.
 */
using System.Text;
using System.Net;
using CdbIngestService.Helpers;
using CdbIngestService.Infrastructure;
using Microsoft.Extensions.Options;

namespace CdbIngestService.Services;

public sealed class DatabaseDiagnosticsService
{
    private readonly StoreServiceOptions _options;
    private const string CssPassed = "passed";
    private const string CssFailed = "failed";

    public DatabaseDiagnosticsService(IOptions<StoreServiceOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// dbVer comes back as "?" unless the checks get far enough to read a version.
    /// </summary>
    public string GetDiagHtmlDbDiagnostics(out string dbVer)
    {
        return GetDiagHtmlDbDiagnostics(_options.DbConStr, new CdbIngestServiceDbVersionManager(), out dbVer);
    }

    private string GetDiagHtmlDbDiagnostics(string connectionString, IDbVersionManager dbVersionManager, out string dbVer)
    {
        // An out parameter must be assigned on every path, including the early returns below, so
        // it is set first. "?" stays if no version is read.
        dbVer = "?";
        StringBuilder sb = new StringBuilder();
        sb.Append("<h2>Database diagnostics</h2>\r\n");
        sb.Append("<ul>\r\n");
        CdbDiagHelper.ConnTestResult connectionStatus = CdbDiagHelper.TestConnection(connectionString);
        sb.AppendFormat(
            "<li class=\"{0}\">{1}</li>\r\n",
            connectionStatus == CdbDiagHelper.ConnTestResult.Ok ? CssPassed : CssFailed,
            GetConnectionMessage(connectionStatus));
        // The later checks all need a working connection, so a failed connection closes the list
        // after this one item.
        if (connectionStatus != CdbDiagHelper.ConnTestResult.Ok)
        {
            return Finish();
        }

        CdbDiagHelper.DbAccessibilityTestResult accessibility = CdbDiagHelper.TestAccessibility(connectionString);
        sb.AppendFormat(
            "<li class=\"{0}\">{1}</li>\r\n",
            accessibility == CdbDiagHelper.DbAccessibilityTestResult.ReadWriteAccessible ? CssPassed : CssFailed,
            GetAccessibilityMessage(accessibility));
        if (accessibility != CdbDiagHelper.DbAccessibilityTestResult.ReadWriteAccessible)
        {
            return Finish();
        }
        // A database whose version cannot be read is reported as not being a storage system
        // database. The error text is HTML-encoded because, unlike the other messages, it is not a
        // fixed string.
        if (!CdbDiagHelper.TryGetVersion(connectionString, out int verMaj, out int verMin, out string? error))
        {
            sb.AppendFormat(
                "<li class=\"{0}\">{1}</li>\r\n", CssFailed,
                "Failed: Used database is not storage system database. Reconfigure service. <br> "+
                       $"Cannot get version: Error message: {HtmlEncode(error)}");
            return Finish();
        }

        // The version is formatted before the support check so the caller sees it even when it is
        // rejected; for example, major 3 and minor 12 give "3.12".
        dbVer = $"{verMaj}.{verMin}";
        if(!dbVersionManager.IsVerSupported(verMaj, verMin))
        {
            sb.AppendFormat(
                "<li class=\"{0}\">{1}</li>\r\n",
                CssFailed,
                $"Failed: Database version {verMaj}.{verMin} is not supported by the service.");
            return Finish();
        }

        CdbDiagHelper.VerifyDbIsCdbResult verifyResult = CdbDiagHelper.VerifyDbIsCdb(connectionString, verMaj, verMin);
        sb.AppendFormat(
            "<li class=\"{0}\">{1}</li>\r\n",
            verifyResult == CdbDiagHelper.VerifyDbIsCdbResult.IsCdb ? CssPassed : CssFailed,
            GetVerifyMessage(verifyResult));
        return Finish();

        // Every exit path goes through this local function, so the list is always closed before
        // the builder's text is returned.
        string Finish()
        {
            sb.Append("</ul>\r\n\r\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// WebUtility.HtmlEncode returns null for null input, so a missing error message becomes an
    /// empty string.
    /// </summary>
    private static string HtmlEncode(string? value) => WebUtility.HtmlEncode(value) ?? string.Empty;

    /// <summary>
    /// Any result other than the three named ones falls through the default arm and is reported as
    /// an unreachable server.
    /// </summary>
    private static string GetConnectionMessage(CdbDiagHelper.ConnTestResult result)
    {
        return result switch
        {
            CdbDiagHelper.ConnTestResult.Ok => "OK Connection to database established",
            CdbDiagHelper.ConnTestResult.OldVersion => "Failed: Old MS SQL Server version.",
            CdbDiagHelper.ConnTestResult.UnableToLogIn => "Failed: Bad username or password.",
            _ => "Failed: Server unreachable."
        };
    }

    /// <summary>
    /// Only ReadWriteAccessible gets an OK text, which matches the check that lets the chain
    /// continue. Unlisted results get the missing-database or no-rights message.
    /// </summary>
    private static string GetAccessibilityMessage(CdbDiagHelper.DbAccessibilityTestResult result)
    {
        return result switch
        {
            CdbDiagHelper.DbAccessibilityTestResult.ReadWriteAccessible => "OK Used database account has sufficient rights ",
            CdbDiagHelper.DbAccessibilityTestResult.ReadAccessible => "Failed: Used DB account has readonly rights. Reconfigure service.",
            CdbDiagHelper.DbAccessibilityTestResult.AccessibleButInsufficientRights => "Failed: Used DB accound has insufficient rights. Reconfigure service",
            CdbDiagHelper.DbAccessibilityTestResult.DbIsSystem=> "Failed: Used database is system. Reconfigure service.",
            _ => "Failed: Database doesn`t exists or user with no rights. Reconfigure service."
        };
    }

    /// <summary>
    /// IsCdb is the only passing result. The two version-mismatch cases say which side needs an
    /// upgrade, and unlisted results are reported as a database from a different project.
    /// </summary>
    private static string GetVerifyMessage(CdbDiagHelper.VerifyDbIsCdbResult result)
    {
        return result switch
        {
            CdbDiagHelper.VerifyDbIsCdbResult.IsCdb => "OK The database is verified and supported by this version of service.",
            CdbDiagHelper.VerifyDbIsCdbResult.IsCdbApiVerGreaterThanDb => "Failed: The database is of an lower version then supported by the service. Database upgrade needed.",
            CdbDiagHelper.VerifyDbIsCdbResult.IsCdbApiVerLowerThanDb => "Failed: The database is of an newer version then supported by the service. Service upgrade needed.",
            CdbDiagHelper.VerifyDbIsCdbResult.CorruptedCdb => "Failed: Database is corrupted.",
            _ => "Failed: Service configured to use the database of some different project. Reconfigure service."
        };
    }
}
