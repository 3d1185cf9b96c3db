using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using WebSensorParser.Verifiers;

namespace CdbIngestService.Services
{
    public partial class StoreService
    {
        /// <summary>
        /// Inserts a complete P8xxx T/RH sample using the
        /// dldb_writer.procInsertP85xxCompleteSample stored procedure.
        /// </summary>
        /// <param name="verifier">The verified P8xxx poll data.</param>
        /// <param name="sampleDate">The date and time of the logger sample.</param>
        /// <param name="srcName">The logger/source name from the device configuration.</param>
        /// <param name="lastSampleFromIp">IP address of the destination logger (null if not applicable).</param>
        /// <param name="cancellationToken"></param>
        public Task InsertP8xxxTRhCompleteSampleAsync(
            P8xxxVerifier verifier,
            DateTime sampleDate,
            string srcName,
            string? lastSampleFromIp,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(verifier);

            // The parameters are built once outside the execute call, so srcName validation fails
            // before any database work begins.
            var parameters = BuildP8xxxTRhCompleteSampleParameters(
                verifier, sampleDate, srcName, lastSampleFromIp);

            return ExecuteInsertStoredProcedureAsync(
                operationName: "InsertP8xxxTRhCompleteSampleAsync",
                procedureName: "dldb_writer.procInsertP85xxCompleteSample",
                parameters: parameters,
                logData: (verifier.PassKey, verifier.Device, sampleDate, srcName, lastSampleFromIp),
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Builds <see cref="DynamicParameters"/> for the
        /// <c>procInsertP85xxCompleteSample</c> stored procedure.
        ///
        /// Field mapping from <see cref="P8xxxVerifier.VerifiedChan"/> to SP parameters:
        /// <list type="bullet">
        ///   <item><description>
        ///     <c>HasAlarms</c> is hardcoded <c>true</c>; organisation rule: SP always expects an alarm row.
        ///   </description></item>
        ///   <item><description>
        ///     <c>AlarmsLo/AlarmsHi</c> byte fields are forwarded directly as binary.
        ///     Their interpretation depends on the device type (T/RH vs G2-AIO-CO2)
        ///     and must be decoded by the caller.
        ///   </description></item>
        ///   <item><description>
        ///     <c>Value</c>, <c>QCode</c>, <c>UCode</c> default to 0.0 / <c>"n/a"</c> when
        ///     a channel is not present on this device type.
        ///   </description></item>
        /// </list>
        /// </summary>
        private static DynamicParameters BuildP8xxxTRhCompleteSampleParameters(
            P8xxxVerifier verifier,
            DateTime sampleDate,
            string srcName,
            string? lastSampleFromIp)
        {
            // Checked here as well as by callers, because this builder sends src_name straight to
            // the procedure and an empty name must not reach it.
            ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

            var p = new DynamicParameters();

            // ---------------------------------------------------------------
            // Channel helpers — null means the channel is not present
            // on this device type (organisation rule: SP always expects
            // a complete row regardless of device type).
            // ---------------------------------------------------------------
            var ch1 = verifier.VerifiedChans.FirstOrDefault(c => c.ChNum == 1);
            // FirstOrDefault takes the first entry for a channel number, so a duplicate ChNum is
            // silently ignored. A channel number above 5 has no parameter and is dropped.
            var ch2 = verifier.VerifiedChans.FirstOrDefault(c => c.ChNum == 2);
            var ch3 = verifier.VerifiedChans.FirstOrDefault(c => c.ChNum == 3);
            var ch4 = verifier.VerifiedChans.FirstOrDefault(c => c.ChNum == 4);
            var ch5 = verifier.VerifiedChans.FirstOrDefault(c => c.ChNum == 5);

            // ---------------------------------------------------------------
            // Scalar identity parameters
            // ---------------------------------------------------------------
            p.Add("key_src_type", _sourceTypeDbValue, DbType.Int32);
            // AnsiString with a fixed size sets the varchar length declared for the parameter. The
            // declared length should match the procedure, or longer text may be cut.
            p.Add("src_name", srcName, DbType.AnsiString, size: 255);
            p.Add("sample_date", sampleDate, DbType.DateTime);
            p.Add("serial_number", verifier.PassKey, DbType.Int32);
            p.Add("sens_code", verifier.Device, DbType.Int32);

            // ---------------------------------------------------------------
            // Channel and alarm presence flags
            // ---------------------------------------------------------------
            p.Add("has_ch1", ch1 != null, DbType.Boolean);
            // The has_chN flags tell the procedure which channels are real. An absent channel
            // still sends the placeholder values "n/a" and 0.0, because the procedure needs every
            // parameter.
            p.Add("has_ch2", ch2 != null, DbType.Boolean);
            p.Add("has_ch3", ch3 != null, DbType.Boolean);
            p.Add("has_ch4", ch4 != null, DbType.Boolean);
            p.Add("has_ch5", ch5 != null, DbType.Boolean);
            // Sent as true regardless of the verifier, so the procedure always receives alarm
            // bytes even when they mean nothing for this device.
            p.Add("has_alarms", true, DbType.Boolean);

            // ---------------------------------------------------------------
            // Per-channel scalar values (5 channels: qcode, ucode, value)
            // ---------------------------------------------------------------
            p.Add("q_code_ch1", ch1?.QCode ?? "n/a", DbType.AnsiString, size: 50);
            // An absent channel sends "n/a" here. A present channel whose QCode is null also
            // becomes "n/a".
            p.Add("q_code_ch2", ch2?.QCode ?? "n/a", DbType.AnsiString, size: 50);
            p.Add("q_code_ch3", ch3?.QCode ?? "n/a", DbType.AnsiString, size: 50);
            p.Add("q_code_ch4", ch4?.QCode ?? "n/a", DbType.AnsiString, size: 50);
            p.Add("q_code_ch5", ch5?.QCode ?? "n/a", DbType.AnsiString, size: 50);

            p.Add("u_code_ch1", ch1?.UCode ?? "n/a", DbType.AnsiString, size: 50);
            p.Add("u_code_ch2", ch2?.UCode ?? "n/a", DbType.AnsiString, size: 50);
            p.Add("u_code_ch3", ch3?.UCode ?? "n/a", DbType.AnsiString, size: 50);
            p.Add("u_code_ch4", ch4?.UCode ?? "n/a", DbType.AnsiString, size: 50);
            p.Add("u_code_ch5", ch5?.UCode ?? "n/a", DbType.AnsiString, size: 50);

            // A value of 0.0 is indistinguishable from a real zero reading unless has_chN is
            // checked alongside it.
            p.Add("value_ch1", ch1?.Value ?? 0.0, DbType.Double);
            p.Add("value_ch2", ch2?.Value ?? 0.0, DbType.Double);
            p.Add("value_ch3", ch3?.Value ?? 0.0, DbType.Double);
            p.Add("value_ch4", ch4?.Value ?? 0.0, DbType.Double);
            p.Add("value_ch5", ch5?.Value ?? 0.0, DbType.Double);

            // ---------------------------------------------------------------
            // Alarm range bytes (raw — device type context needed by caller)
            // ---------------------------------------------------------------
            p.Add("alarms_lo", new[] { verifier.AlarmsLo }, DbType.Binary, size: 1);
            p.Add("alarms_hi", new[] { verifier.AlarmsHi }, DbType.Binary, size: 1);
            p.Add("interval", verifier.Timer, DbType.Int32);

            // ---------------------------------------------------------------
            // Ingestion job metadata
            // ---------------------------------------------------------------
            p.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);

            return p;
        }

        /// <summary>
        /// Inserts a complete MSx sample: one dldb_writer.procInsertSoapMsDataToTmp call per
        /// active channel, followed by one dldb_writer.procInsertSoapMs call for the header row.
        /// </summary>
        /// <param name="verifier">The verified MSx poll data.</param>
        /// <param name="sampleDate">The date and time of the logger sample.</param>
        /// <param name="srcName">The logger/source name from the device configuration.</param>
        /// <param name="lastSampleFromIp">IP address of the destination logger (null if not applicable).</param>
        /// <param name="cancellationToken"></param>
        public async Task InsertMsxSampleAsync(
            MSxVerifier verifier,
            DateTime sampleDate,
            string srcName,
            string? lastSampleFromIp,
            CancellationToken cancellationToken)
        {
            // Both arguments are checked before any connection is opened, so bad input fails fast
            // without counting as a retry.
            ArgumentNullException.ThrowIfNull(verifier);
            ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

            // The channel calls and the header call share a single retry scope, so a retry repeats
            // the full sequence from channel 1.
            await ExecuteWithRetryAsync(
                operationName: "InsertMsxSampleAsync",
                logData: (verifier.PassKey, verifier.Device, verifier.Time, sampleDate, srcName, lastSampleFromIp),
                operation: async (connection, ct) =>
                {
                    // Only the first written channel carries new_sample = true, so the procedure
                    // can start a fresh set of staging rows for this sample. If no channel is
                    // active, no staging call is made and only the header row is written.
                    var newSample = true;

                    // Step 1 — one procInsertSoapMsDataToTmp call per active channel 1-16,
                    // in numeric order; only the first call is flagged as a new sample.
                    for (var chNum = 1; chNum <= 16; chNum++)
                    {
                        // Missing channel numbers and channels with RecordActive false are skipped
                        // without a call. Channel numbers outside 1-16 are never written, even if
                        // the verifier holds them.
                        if (!verifier.VerifiedChans.TryGetValue(chNum, out var ch) ||
                            !ch.RecordActive)
                            continue;

                        // Invalid values are stored as MS_VAL_ERR_BASE minus the error code.
                        var value = ch.IsValueCorrect
                            ? ch.Value
                            : MS_VAL_ERR_BASE - ch.ValueError;

                        // For an invalid reading the stored value is MS_VAL_ERR_BASE minus
                        // ValueError, so each error code maps to one fixed value and the original
                        // reading is not kept.
                        var d = BuildSoapMsDataToTmpParameters(
                            newSample: newSample,
                            physChanNumber: chNum,
                            description: ch.Name,
                            dataUnit: ch.Unit,
                            decimalPlaces: ch.DecimalPlaces,
                            binDesc0: ch.BinDesc0,
                            binDesc1: ch.BinDesc1,
                            modClass: ch.ModClass,
                            value: value,
                            state: ch.State,
                            alarm1: ch.Alarm1,
                            alarm2: ch.Alarm2);

                        await ExecuteStoredProcedureAsync(
                            connection, "dldb_writer.procInsertSoapMsDataToTmp", d, ct);

                        // Cleared after the first successful channel call, so every later channel
                        // in the same sample is appended to the set that call started.
                        newSample = false;
                    }

                    // Step 2 — one procInsertSoapMs call writes the header row.
                    var p = BuildSoapMsParameters(verifier, sampleDate, srcName, lastSampleFromIp);
                    // The header call runs after every channel call, on the same connection inside
                    // the same retried operation. If the whole operation is retried, the first
                    // channel call again sends new_sample = true.
                    await ExecuteStoredProcedureAsync(
                        connection, "dldb_writer.procInsertSoapMs", p, ct);
                },
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Builds <see cref="DynamicParameters"/> for
        /// dldb_writer.procInsertSoapMsDataToTmp with the columns:
        /// NewSample, PhysChanNumber, Description, DataUnit,
        /// DecimalPlaces, BinDesc0, BinDesc1, ModClass, Value, State,
        /// Alarm1, Alarm2.
        /// </summary>
        private static DynamicParameters BuildSoapMsDataToTmpParameters(
            bool newSample,
            int physChanNumber,
            string description,
            string dataUnit,
            byte decimalPlaces,
            string binDesc0,
            string binDesc1,
            byte modClass,
            double value,
            bool state,
            bool alarm1,
            bool alarm2)
        {
            var p = new DynamicParameters();

            p.Add("new_sample", newSample, DbType.Boolean);
            p.Add("phys_chan_number", physChanNumber, DbType.Int32);
            // These sizes set the declared varchar lengths: 16 for the text fields and 6 for the
            // unit. Longer names or units may be truncated by the parameter size, so any change
            // must be kept in step with the procedure.
            p.Add("description", description, DbType.AnsiString, size: 16);
            p.Add("data_unit", dataUnit, DbType.AnsiString, size: 6);
            // DecimalPlaces and ModClass are sent as a byte, within the range 0-255.
            p.Add("decimal_places", decimalPlaces, DbType.Byte);
            p.Add("bin_desc_0", binDesc0, DbType.AnsiString, size: 16);
            p.Add("bin_desc_1", binDesc1, DbType.AnsiString, size: 16);
            p.Add("mod_class", modClass, DbType.Byte);
            p.Add("value", value, DbType.Double);
            p.Add("state", state, DbType.Boolean);
            p.Add("alarm_1", alarm1, DbType.Boolean);
            p.Add("alarm_2", alarm2, DbType.Boolean);

            return p;
        }
    }
}
