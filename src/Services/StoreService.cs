/*
 * Writes ingest data to SQL Server through Dapper. InsertAsync inserts a text row into dbo.testLog
 * inside ExecuteWithRetryAsync, which supplies the connection and cancellation token to the
 * lambda. The two sample methods first turn a verifier's readings into a DynamicParameters set.
 * They then pass that set, the procedure name and a small anonymous log object to
 * ExecuteInsertStoredProcedureAsync. Options and logger are captured once in the constructor and
 * shared by every call.
 */
using System.Collections.Frozen;
using System.Data;
using Dapper;
using DataProcCommon;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WebSensorParser.Verifiers;

namespace CdbIngestService.Services;

public partial class StoreService
{
    private readonly StoreServiceOptions _options;
    private readonly ILogger<StoreService> _logger;
    private const double MS_VAL_ERR_BASE = -1000000000.0;
    private const int ULoggerAStateMaskSupportedForSmsEmailAlarming = 48912;
    private const byte ULoggerAcousticAlarmActiveBit = 4;
    private const byte ULoggerOutRs232SignalActiveBit = 5;
    private const byte ULoggerExternalPowerPresentBit = 6;
    private const byte ULoggerRecordingActiveBit = 7;
    private const byte ULoggerEmptyBatteryBit = 8;
    private const byte ULoggerLowBatteryBit = 9;
    private const byte ULoggerExternalPowerErrorBit = 10;
    private const byte ULoggerMeasurementErrorBit = 11;
    private const byte ULoggerConfigurationErrorBit = 12;
    private const byte ULoggerMemoryLimitExceededBit = 13;
    private const byte ULoggerMemoryFullBit = 14;
    private const byte ULoggerOpticalAlarmActiveBit = 15;

    public StoreService(IOptions<StoreServiceOptions> options, ILogger<StoreService> logger)
    {
        // options.Value is read once here, so the service keeps this snapshot for its whole
        // lifetime.
        _options = options.Value;
        _logger = logger;
    }

    public Task InsertAsync(string inputTest, CancellationToken cancellationToken)
    {
        // Null input throws ArgumentNullException, while empty or whitespace input throws
        // ArgumentException, so a blank description never reaches the retry wrapper or the
        // database.
        ArgumentException.ThrowIfNullOrWhiteSpace(inputTest);

        // The lambda uses the ct handed in by the wrapper rather than the outer token, so every
        // retry attempt observes the cancellation that the wrapper passes on.
        return ExecuteWithRetryAsync(
            operationName: nameof(InsertAsync),
            logData: new { inputTest },
            operation: async (connection, ct) =>
            {
                const string sql = @"INSERT INTO dbo.testLog ([Description])
VALUES (@description)";

                // The description is bound as the @description parameter, never concatenated into
                // the SQL text.
                await connection.ExecuteAsync(new CommandDefinition(
                    sql,
                    new { description = inputTest },
                    cancellationToken: ct));
            },
            cancellationToken: cancellationToken);
    }

    public Task InsertTxHxCompleteSampleAsync(HxxxxVerifier verifier, DateTime sampleDate, string srcName, string lastSampleFromIp, CancellationToken cancellationToken)
    {
        // Because the method is not async, this check and the srcName check in the builder throw
        // synchronously to the caller instead of faulting the returned Task.
        ArgumentNullException.ThrowIfNull(verifier);
        DynamicParameters storedProcedureParameters = BuildTxHxCompleteSampleParameters(verifier, sampleDate, srcName, lastSampleFromIp);
        // The log object holds only identifying values (serial, device, date, source, IP), so
        // measurements stay out of the retry and error logs.
        return ExecuteInsertStoredProcedureAsync(nameof(InsertTxHxCompleteSampleAsync), "dldb_writer.procInsertTxHxCompleteSample", storedProcedureParameters, new
        {
            verifier.PassKey,
            verifier.Device,
            SampleDate = sampleDate,
            SrcName = srcName,
            LastSampleFromIp = lastSampleFromIp
        }, cancellationToken);
    }

    private static DynamicParameters BuildTxHxCompleteSampleParameters(HxxxxVerifier verifier, DateTime sampleDate, string srcName, string lastSampleFromIp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

        var storedProcedureParameters = new DynamicParameters();
        // Each name added here must match a parameter of the stored procedure exactly, because
        // Dapper binds by name.
        storedProcedureParameters.Add("key_src_type", _sourceTypeDbValue, DbType.Int32);
        // AnsiString with size 255 binds as a non-Unicode string limited to 255 characters.
        storedProcedureParameters.Add("src_name", srcName, DbType.AnsiString, size: 255);
        storedProcedureParameters.Add("sample_date", sampleDate, DbType.DateTime);
        storedProcedureParameters.Add("serial_number", verifier.PassKey, DbType.Int32);
        storedProcedureParameters.Add("sens_code", verifier.Device, DbType.Int32);

        // Capability flags
        storedProcedureParameters.Add("has_t", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.Temp), DbType.Boolean);
        storedProcedureParameters.Add("has_rh", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.RelHum), DbType.Boolean);
        storedProcedureParameters.Add("has_cv", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.CompQuant), DbType.Boolean);
        storedProcedureParameters.Add("has_p", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.Pressure), DbType.Boolean);
        storedProcedureParameters.Add("has_bin_inputs", verifier.Diag.HasBinInputs, DbType.Boolean);
        // has_alarms is sent as true for every sample, whatever the verifier reports.
        storedProcedureParameters.Add("has_alarms", true, DbType.Boolean);

        // Units
        storedProcedureParameters.Add("temp_unit_code", verifier.TempU, DbType.AnsiString, size: 50);
        storedProcedureParameters.Add("comp_quant_code", verifier.CompTypeCDB, DbType.AnsiString, size: 50);
        storedProcedureParameters.Add("press_unit_code", verifier.PressureU, DbType.AnsiString, size: 50);

        // Measurements
        storedProcedureParameters.Add("value_t", verifier.Temp, DbType.Double);
        storedProcedureParameters.Add("value_rh", verifier.RelHum, DbType.Double);
        storedProcedureParameters.Add("value_cv", verifier.CompQuant, DbType.Double);
        storedProcedureParameters.Add("value_p", verifier.Pressure, DbType.Double);
        // value_co2 is always 0 on this path, since the verifier exposes no CO2 reading to pass.
        storedProcedureParameters.Add("value_co2", 0, DbType.Int32);

        // Capability-specific params
        storedProcedureParameters.Add("rel_1", verifier.Re1, DbType.Boolean);
        storedProcedureParameters.Add("rel_2", verifier.Re2, DbType.Boolean);
        storedProcedureParameters.Add("bin_in_or_lev_1", verifier.In1, DbType.Boolean);
        storedProcedureParameters.Add("bin_in_or_lev_2", verifier.In2, DbType.Boolean);
        storedProcedureParameters.Add("bin_in_or_lev_3", verifier.In3, DbType.Boolean);

        // Each alarm byte is wrapped in a one-element array so it binds as a single binary byte.
        // For example, an AlarmsLo of 5 is sent as one byte of value 5.
        storedProcedureParameters.Add("alarms_lo", new byte[] { verifier.AlarmsLo }, DbType.Binary, size: 1);
        storedProcedureParameters.Add("alarms_hi", new byte[] { verifier.AlarmsHi }, DbType.Binary, size: 1);

        // Meta
        storedProcedureParameters.Add("interval", verifier.Timer, DbType.Int32);
        storedProcedureParameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);

        return storedProcedureParameters;
    }

    public Task InsertTxxxxCompleteSampleAsync(TxxxxVerifier verifier, DateTime sampleDate, string srcName, string lastSampleFromIp, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(verifier);

        // This path builds its own parameter set but sends it to the same stored procedure as the
        // TxHx path.
        DynamicParameters storedProcedureParameters = BuildTxxxxCompleteSampleParameters(verifier, sampleDate, srcName, lastSampleFromIp);
        // The procedure name and log shape are identical to InsertTxHxCompleteSampleAsync, so both
        // device families land through one database entry point.
        return ExecuteInsertStoredProcedureAsync(nameof(InsertTxxxxCompleteSampleAsync), "dldb_writer.procInsertTxHxCompleteSample", storedProcedureParameters, new
        {
            verifier.PassKey,
            verifier.Device,
            SampleDate = sampleDate,
            SrcName = srcName,
            LastSampleFromIp = lastSampleFromIp
        }, cancellationToken);
    }
}
