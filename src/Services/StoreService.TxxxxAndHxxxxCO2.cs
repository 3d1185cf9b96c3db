/*
 * Turns a verified sensor reading into named, typed parameters for the stored procedure
 * dldb_writer.procInsertTxHxCompleteSample and runs that insert. A builder maps each verifier
 * property to one parameter. Flags for bits the device does not report, such as binary inputs and
 * relays, are fixed to false. The public async method checks its input, gets its parameters from a
 * builder and hands everything to a shared executor together with the operation name.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Text.Json.Nodes;
using WebSensorParser.Verifiers;

namespace CdbIngestService.Services
{
    public partial class StoreService
    {
        /// <summary>
        /// Takes each has_* flag from the verifier's Diag.HasQuantity for temperature, relative
        /// humidity, computed quantity and pressure. The inputs, relays and CO2 value are constant:
        /// CO2 is always 0 and has_alarms is always true.
        /// </summary>
        private static DynamicParameters BuildTxxxxCompleteSampleParameters(
            TxxxxVerifier verifier,
            DateTime sampleDate,
            string srcName,
            string lastSampleFromIp)
        {
            // Rejects a null, empty or whitespace-only source name before any parameter is
            // created.
            ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

            DynamicParameters parameters = new DynamicParameters();

            // _sourceTypeDbValue is a static member of the partial class, so every sample built
            // here carries the same source type.
            parameters.Add("@key_src_type", _sourceTypeDbValue, DbType.Int32);
            // AnsiString sends the text as non-Unicode varchar with the declared length.
            parameters.Add("@src_name", srcName, DbType.AnsiString, size: 255);
            parameters.Add("@sample_date", sampleDate, DbType.DateTime);
            parameters.Add("@serial_number", verifier.PassKey, DbType.Int32);
            parameters.Add("@sens_code", verifier.Device, DbType.Int32);
            parameters.Add("@has_t", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.Temp), DbType.Boolean);
            parameters.Add("@has_rh", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.RelHum), DbType.Boolean);
            parameters.Add("@has_cv", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.CompQuant), DbType.Boolean);
            parameters.Add("@has_p", verifier.Diag.HasQuantity(TxHxDiag.QuantityEnum.Pressure), DbType.Boolean);
            parameters.Add("@has_bin_inputs", false, DbType.Boolean);
            parameters.Add("@has_alarms", true, DbType.Boolean);
            parameters.Add("@temp_unit_code", verifier.TempU, DbType.AnsiString, size: 50);
            parameters.Add("@comp_quant_code", verifier.CompTypeCDB, DbType.AnsiString, size: 50);
            parameters.Add("@press_unit_code", verifier.PressureU, DbType.AnsiString, size: 50);
            parameters.Add("@value_t", verifier.Temp, DbType.Double);
            parameters.Add("@value_rh", verifier.RelHum, DbType.Double);
            parameters.Add("@value_cv", verifier.CompQuant, DbType.Double);
            parameters.Add("@value_p", verifier.Pressure, DbType.Double);
            parameters.Add("@value_co2", 0, DbType.Int32);
            parameters.Add("@rel_1", false, DbType.Boolean);
            parameters.Add("@rel_2", false, DbType.Boolean);
            parameters.Add("@bin_in_or_lev_1", false, DbType.Boolean);
            parameters.Add("@bin_in_or_lev_2", false, DbType.Boolean);
            parameters.Add("@bin_in_or_lev_3", false, DbType.Boolean);
            // Each alarm byte is wrapped in a one-element array because a Binary parameter of size
            // 1 expects a byte array.
            parameters.Add("@alarms_lo", new byte[] { verifier.AlarmsLo }, DbType.Binary, size: 1);
            parameters.Add("@alarms_hi", new byte[] { verifier.AlarmsHi }, DbType.Binary, size: 1);
            parameters.Add("@interval", verifier.Timer, DbType.Int32);
            parameters.Add("@last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);

            return parameters;
        }

        public Task InsertHxxxxCO2CompleteSampleAsync(
            HxxxxCO2Verifier verifier,
            DateTime sampleDate,
            string srcName,
            string lastSampleFromIp,
            CancellationToken cancellationToken)
        {
            // Fails fast on a null verifier before its properties are read below.
            ArgumentNullException.ThrowIfNull(verifier);

            DynamicParameters parameters = BuildHxxxxCO2CompleteSampleParameters(
                verifier, sampleDate, srcName, lastSampleFromIp);

            // The method name and the tuple of PassKey, Device, date, source and IP are passed
            // with the call so the executor can tell which sample the insert belongs to.
            return ExecuteInsertStoredProcedureAsync(
                nameof(InsertHxxxxCO2CompleteSampleAsync),
                "dldb_writer.procInsertTxHxCompleteSample",
                parameters,
                (verifier.PassKey, verifier.Device, sampleDate, srcName, lastSampleFromIp),
                cancellationToken);
        }
    }
}
