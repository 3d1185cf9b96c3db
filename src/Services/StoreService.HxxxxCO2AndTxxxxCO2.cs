/*
 * Turns parsed sensor readings into Dapper parameters for a stored procedure that inserts one
 * complete sample, and runs that insert. The builder copies the verifier's readings into named,
 * typed parameters and fills fixed values for quantities this device kind never reports. The
 * insert method checks its verifier, builds the parameters and hands them to the shared insert
 * helper along with its own method name, the procedure name and a tuple of identifying values.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using WebSensorParser.Verifiers;

namespace CdbIngestService.Services;

/// <summary>
/// Handles CDB database operations using stored procedures.
/// </summary>
public partial class StoreService
{
    /// <summary>
    /// Each parameter's name, DbType and string size must match the procedure's signature. A null
    /// or whitespace srcName throws ArgumentException before any parameter is built.
    /// </summary>
    private static DynamicParameters BuildHxxxxCO2CompleteSampleParameters(HxxxxCO2Verifier verifier, DateTime sampleDate, string srcName, string lastSampleFromIp)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);
        var parameters = new DynamicParameters();

        parameters.Add(name: "key_src_type", value: _sourceTypeDbValue, dbType: DbType.Int32);
        parameters.Add(name: "src_name", value: srcName, dbType: DbType.AnsiString, size: 255);
        parameters.Add(name: "sample_date", value: sampleDate, dbType: DbType.DateTime);
        parameters.Add(name: "serial_number", value: verifier.PassKey, dbType: DbType.Int32);
        parameters.Add(name: "sens_code", value: verifier.Device, dbType: DbType.Int32);
        // Each has_ flag is true only when the verifier's diagnostics list that quantity.
        parameters.Add(name: "has_t", value: verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.Temp), dbType: DbType.Boolean);
        parameters.Add(name: "has_rh", value: verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.RelHum), dbType: DbType.Boolean);
        parameters.Add(name: "has_cv", value: verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.CompQuant), dbType: DbType.Boolean);
        // Pressure and binary inputs are always reported absent, so their unit "-" and value 0.0
        // only fill required slots. Alarms are always reported present.
        parameters.Add(name: "has_p", value: false, dbType: DbType.Boolean);
        parameters.Add(name: "has_bin_inputs", value: false, dbType: DbType.Boolean);
        parameters.Add(name: "has_alarms", value: true, dbType: DbType.Boolean);
        parameters.Add(name: "temp_unit_code", value: verifier.TempU, dbType: DbType.AnsiString, size: 50);
        parameters.Add(name: "comp_quant_code", value: verifier.CompTypeCDB, dbType: DbType.AnsiString, size: 50);
        parameters.Add(name: "press_unit_code", value: "-", dbType: DbType.AnsiString, size: 50);
        parameters.Add(name: "value_t", value: verifier.Temp, dbType: DbType.Double);
        parameters.Add(name: "value_rh", value: verifier.RelHum, dbType: DbType.Double);
        parameters.Add(name: "value_cv", value: verifier.CompQuant, dbType: DbType.Double);
        parameters.Add(name: "value_p", value: 0.0, dbType: DbType.Double);
        parameters.Add(name: "value_co2", value: verifier.CO2, dbType: DbType.Int32);
        parameters.Add(name: "rel_1", value: verifier.Re1, dbType: DbType.Boolean);
        parameters.Add(name: "rel_2", value: verifier.Re2, dbType: DbType.Boolean);
        parameters.Add(name: "bin_in_or_lev_1", value: verifier.Lev1, dbType: DbType.Boolean);
        parameters.Add(name: "bin_in_or_lev_2", value: verifier.Lev2, dbType: DbType.Boolean);
        parameters.Add(name: "bin_in_or_lev_3", value: verifier.Lev3, dbType: DbType.Boolean);
        // Each alarm value is wrapped in a one-element array so it goes out as a binary parameter
        // of size 1.
        parameters.Add(name: "alarms_lo", value: new[] { verifier.AlarmsLo }, dbType: DbType.Binary, size: 1);
        parameters.Add(name: "alarms_hi", value: new[] { verifier.AlarmsHi }, dbType: DbType.Binary, size: 1);
        parameters.Add(name: "interval", value: verifier.Timer, dbType: DbType.Int32);
        parameters.Add(name: "last_sample_from_ip", value: lastSampleFromIp, dbType: DbType.AnsiString, size: 50);

        return parameters;
    }

    /// <summary>
    /// A null verifier throws ArgumentNullException before any parameters are built.
    /// </summary>
    public Task InsertTxxxxCO2CompleteSampleAsync(TxxxxCO2Verifier verifier, DateTime sampleDate, string srcName, string lastSampleFromIp, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(verifier);

        var parameters = BuildTxxxxCO2CompleteSampleParameters(verifier, sampleDate, srcName, lastSampleFromIp);

        // The helper's task is returned directly, not awaited, so exceptions from the insert
        // surface to whoever awaits this method.
        return ExecuteInsertStoredProcedureAsync(nameof(InsertTxxxxCO2CompleteSampleAsync), "dldb_writer.procInsertTxHxCompleteSample", parameters, (verifier.PassKey, verifier.Device, sampleDate, srcName, lastSampleFromIp), cancellationToken);
    }
}
