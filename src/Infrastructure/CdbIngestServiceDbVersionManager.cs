/*
 * Checks whether a database major.minor version belongs to a fixed set of supported versions, and
 * lists that set as sorted text.
 */
using CdbIngestService.Helpers;

namespace CdbIngestService.Infrastructure;

public class CdbIngestServiceDbVersionManager : IDbVersionManager
{
    private static readonly HashSet<DbVersion> SupportedDbVersions =
    [
        new DbVersion(22, 0),

        new DbVersion(22, 1)
    ];

    public readonly record struct DbVersion(int Major, int Minor);

    public bool IsVerSupported(int major, int minor)
    {
        // Record struct equality compares Major and Minor by value, so a freshly built instance
        // matches the stored one.
        return SupportedDbVersions.Contains(new DbVersion(major, minor));
    }

    /// <summary>
    /// Sorts by major and then minor, so the set yields "22.0, 22.1" whatever its internal order.
    /// </summary>
    public string SupportedVersions => string.Join(", ",
        SupportedDbVersions
            .OrderBy(v => v.Major)
            .ThenBy(v => v.Minor)
            .Select(v => $"{v.Major}.{v.Minor}"));
}
