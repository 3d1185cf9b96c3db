/*
 * Probes a SQL Server instance and one of its databases. TestConnection checks that the server can
 * be reached, that the login works and that the server is new enough. TestAccessibility checks
 * that the target database exists, is not a system database, and which read and write rights the
 * login has in it. VerifyDbIsCdb runs a schema-check stored procedure and falls back to
 * TryGetVersion to compare the API version with the version stored in the database. Each public
 * method opens and disposes its own connection, and they share no state.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;

namespace CdbIngestService.Helpers;

public class CdbDiagHelper
{
  public enum DbAccessibilityTestResult
  {
    ReadWriteAccessible,
    ReadAccessible,
    AccessibleButInsufficientRights,
    DbIsSystem,
    DbNotExistsOrNoRights
  }

  public enum ConnTestResult
  {
    Ok,
    OldVersion,
    UnableToLogIn,
    ServerUnreachable
  }

  public enum VerifyDbIsCdbResult
  {
    IsCdb,
    IsCdbApiVerGreaterThanDb,
    IsCdbApiVerLowerThanDb,
    CorruptedCdb,
    UnknownDb
  }

  public static ConnTestResult TestConnection(string connectionString)
  {
    try
    {
      // Clearing the catalog makes the login open the server's default database, so a missing or
      // inaccessible target database does not fail this probe.
      var csb = new SqlConnectionStringBuilder(connectionString)
      {
        InitialCatalog = string.Empty
      };

      using var conn = new SqlConnection(csb.ConnectionString);
      conn.Open();

      using var cmd = conn.CreateCommand();
      cmd.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))";

      object? result = cmd.ExecuteScalar();
      if (result is null || result is DBNull)
        return ConnTestResult.OldVersion;

      // The query casts the value to nvarchar, so a non-null result is a string.
      string productVersion = (string)result;

      // Only the text before the first dot counts: "15.0.2000.5" gives 15 and returns Ok, while
      // "9.00.1399" gives 9 and returns OldVersion.
      int idx = productVersion.IndexOf('.');
      if (idx <= 0)
        return ConnTestResult.OldVersion;

      string majorStr = productVersion.Substring(0, idx);

      if (!int.TryParse(majorStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int major))
        return ConnTestResult.OldVersion;

      if (major < 10)
        return ConnTestResult.OldVersion;

      return ConnTestResult.Ok;
    }
    catch (SqlException ex) when (IsUnableToLogin(ex))
    {
      return ConnTestResult.UnableToLogIn;
    }
    catch
    {
      // Any other exception is reported as ServerUnreachable, whether it comes from parsing the
      // connection string, opening the connection or running the query.
      return ConnTestResult.ServerUnreachable;
    }
  }

  public static DbAccessibilityTestResult TestAccessibility(string connectionString)
  {
    try
    {
      var csb = new SqlConnectionStringBuilder(connectionString);
      string targetDatabase = csb.InitialCatalog;

      // The connection opens without the target catalog, so Open does not throw for a missing
      // database. Whether the database exists is decided by the query below instead.
      var csbNoCatalog = new SqlConnectionStringBuilder(connectionString)
      {
        InitialCatalog = string.Empty
      };

      using var conn = new SqlConnection(csbNoCatalog.ConnectionString);
      conn.Open();

      using (var cmd = conn.CreateCommand())
      {
        // No row means the name is absent from sys.databases. A value of 1 marks the four system
        // databases, 2 means HAS_DBACCESS grants access, and 0 means it does not.
        cmd.CommandText =
            @"SELECT
  CASE WHEN NAME IN ('master', 'tempdb', 'model', 'msdb')
    THEN 1
    ELSE CASE WHEN HAS_DBACCESS(@DATABASE) = 1 THEN 2 ELSE 0 END
  END
FROM sys.databases
WHERE NAME = @DATABASE";

        cmd.Parameters.Add(new SqlParameter("@DATABASE", SqlDbType.NVarChar, 128) { Value = targetDatabase });

        using var reader = cmd.ExecuteReader();

        if (!reader.Read())
          return DbAccessibilityTestResult.DbNotExistsOrNoRights;

        int state = reader.GetInt32(0);

        if (state == 1)
          return DbAccessibilityTestResult.DbIsSystem;

        if (state != 2)
          return DbAccessibilityTestResult.DbNotExistsOrNoRights;
      }

      using (var cmd = conn.CreateCommand())
      {
        // Switches the open connection into the target database so that the IS_MEMBER checks that
        // follow test that database's roles. A name such as "a]b" becomes [a]]b].
        cmd.CommandText = $"USE [{EscapeSqlIdentifier(targetDatabase)}]";
        cmd.ExecuteNonQuery();
      }

      using (var cmd = conn.CreateCommand())
      {
        // A reader needs sysadmin, db_owner, or dldb_reader without db_denydatareader. A writer
        // must meet the same test and also have dldb_writer without db_denydatawriter, so by this
        // query every writer is also a reader.
        cmd.CommandText =
            @"SELECT
  CASE WHEN (IS_SRVROLEMEMBER('sysadmin') = 1) OR (IS_MEMBER('db_owner') = 1) OR
            ( (IS_MEMBER('dldb_reader') = 1) AND (IS_MEMBER('db_denydatareader') = 0) )
    THEN 1 ELSE 0 END AS is_reader,
  CASE WHEN (IS_SRVROLEMEMBER('sysadmin') = 1) OR (IS_MEMBER('db_owner') = 1) OR
            ( (IS_MEMBER('dldb_reader') = 1) AND (IS_MEMBER('db_denydatareader') = 0) AND
              (IS_MEMBER('dldb_writer') = 1) AND (IS_MEMBER('db_denydatawriter') = 0) )
    THEN 1 ELSE 0 END AS is_writer";

        using var reader = cmd.ExecuteReader();

        if (!reader.Read())
          return DbAccessibilityTestResult.DbNotExistsOrNoRights;

        bool canRead = reader.GetInt32(0) == 1;
        bool canWrite = reader.GetInt32(1) == 1;

        if (canRead && canWrite)
          return DbAccessibilityTestResult.ReadWriteAccessible;
        if (canRead)
          return DbAccessibilityTestResult.ReadAccessible;

        return DbAccessibilityTestResult.AccessibleButInsufficientRights;
      }
    }
    catch (Exception ex)
    {
      // Every failure, including a USE on a database that vanished after the existence check, is
      // rethrown with the original exception kept as the inner exception.
      throw new Exception("Verifysing database is accesible failed: " + ex.Message, ex);
    }
  }

  public static VerifyDbIsCdbResult VerifyDbIsCdb(string connectionString, int major, int minor)
  {
    try
    {
      using var conn = new SqlConnection(connectionString);
      conn.Open();

      bool isValid;
      bool allObjectsExist;
      bool keysOk;
      int compareResult;

      // 1) procedura existuje?
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = @"SELECT NULL
FROM INFORMATION_SCHEMA.ROUTINES
WHERE ROUTINE_TYPE = 'PROCEDURE'
  AND ROUTINE_SCHEMA = 'dbo'
  AND ROUTINE_NAME = 'procVerifyAllObjects'";

        using var reader = cmd.ExecuteReader();
        // If the verification procedure is absent, the database is treated as unknown and the
        // procedure is never called.
        if (!reader.Read())
          return VerifyDbIsCdbResult.UnknownDb;
      }

      // 2) volani procedury
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "dbo.procVerifyAllObjects";

        cmd.Parameters.Add(new SqlParameter("@version_major", SqlDbType.Int) { Value = major });
        cmd.Parameters.Add(new SqlParameter("@version_minor", SqlDbType.Int) { Value = minor });
        var paramAllExists = new SqlParameter("@all_exists", SqlDbType.Bit) { Direction = ParameterDirection.Output };

        cmd.Parameters.Add(paramAllExists);
        var paramKeyConstraintsOk = new SqlParameter("@keys_ok", SqlDbType.Bit) { Direction = ParameterDirection.Output };
        cmd.Parameters.Add(paramKeyConstraintsOk);
        var paramVersionCheckResult = new SqlParameter("@version_check_result", SqlDbType.Int) { Direction = ParameterDirection.Output };
        cmd.Parameters.Add(paramVersionCheckResult);
        var paramReturnValue = new SqlParameter("@RETURN_VALUE", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
        cmd.Parameters.Add(paramReturnValue);

        cmd.ExecuteNonQuery();

        // A non-zero return code makes the database corrupted, whatever the version comparison
        // says. A DBNull output makes Convert throw, and the outer catch turns that into
        // UnknownDb.
        isValid = Convert.ToInt32(paramReturnValue.Value!, CultureInfo.InvariantCulture) == 0;
        allObjectsExist = Convert.ToBoolean(paramAllExists.Value!, CultureInfo.InvariantCulture);
        keysOk = Convert.ToBoolean(paramKeyConstraintsOk.Value!, CultureInfo.InvariantCulture);
        compareResult = Convert.ToInt32(paramVersionCheckResult.Value!, CultureInfo.InvariantCulture);
      }

      // A comparison result of 0 from the procedure is checked again against the keyVersion table
      // through a separate connection. For example, API 2.5 against database 2.3 gives a positive
      // result and IsCdbApiVerGreaterThanDb. If the version cannot be read, the database is marked
      // invalid.
      if (compareResult == 0)
      {
        if (!TryGetVersion(connectionString, out int dbMajor, out int dbMinor, out string _))
        {
          isValid = false;
        }
        else
        {
          compareResult = CompareDbVersions(major, minor, dbMajor, dbMinor);
        }
      }

      // Validity is checked before the versions, so a corrupted database never reports a version
      // mismatch.
      if (!isValid)
        return VerifyDbIsCdbResult.CorruptedCdb;

      if (compareResult > 0)
        return VerifyDbIsCdbResult.IsCdbApiVerGreaterThanDb;

      if (compareResult < 0)
        return VerifyDbIsCdbResult.IsCdbApiVerLowerThanDb;

      // The object and key flags matter only once the versions are equal.
      if (!(allObjectsExist && keysOk))
        return VerifyDbIsCdbResult.CorruptedCdb;

      return VerifyDbIsCdbResult.IsCdb;
    }
    catch
    {
      // Connection and query failures, as well as unexpected output values, all end here as
      // UnknownDb.
      return VerifyDbIsCdbResult.UnknownDb;
    }
  }

  /// <summary>
  /// Reads the rows that have the highest version_order. It returns false with a message when there
  /// is no row, when the column count is wrong, or when more than one row shares that maximum. In
  /// that last case, major and minor already hold the first row's values.
  /// </summary>
  public static bool TryGetVersion(string connectionString, out int major, out int minor, out string errorMessage)
  {
    major = 0;
    minor = 0;
    errorMessage = string.Empty;

    try
    {
      using var conn = new SqlConnection(connectionString);
      conn.Open();

      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"SELECT major, minor
FROM keyVersion
WHERE version_order = (SELECT MAX(version_order) FROM keyVersion)";

      using var reader = cmd.ExecuteReader();

      if (!reader.Read())
      {
        errorMessage = "No version row found.";
        return false;
      }

      if (reader.FieldCount != 2)
      {
        errorMessage = "FieldCount <> 2";
        return false;
      }

      major = reader.GetInt32(0);
      minor = reader.GetInt32(1);

      // A second row means two entries share the maximum version_order, so the version is
      // ambiguous.
      if (reader.Read())
      {
        errorMessage = "RecordCount <> 1";
        return false;
      }

      return true;
    }
    catch (Exception ex)
    {
      errorMessage = "Obtaining DBAPI version from database failed: " + ex.Message;
      return false;
    }
  }

  /// <summary>
  /// The major part decides unless the two are equal: (3,1) against (2,9) gives a positive result,
  /// and (2,1) against (2,4) gives a negative one.
  /// </summary>
  private static int CompareDbVersions(int apiMajor, int apiMinor, int dbMajor, int dbMinor)
  {
    if (apiMajor != dbMajor)
      return apiMajor.CompareTo(dbMajor);

    return apiMinor.CompareTo(dbMinor);
  }

  private static bool IsUnableToLogin(SqlException ex)
  {
    foreach (SqlError error in ex.Errors)
    {
      // Every error in the collection is checked, not only the first one.
      if (error.Number == 18456 || error.Number == 4064)
        return true;
    }

    return false;
  }

  /// <summary>
  /// Only ']' needs doubling inside a bracket-quoted identifier. Other characters pass through
  /// unchanged.
  /// </summary>
  private static string EscapeSqlIdentifier(string value)
  {
    return value.Replace("]", "]]", StringComparison.Ordinal);
  }
}
