/*
 * Writes sensor samples to the database through stored procedures, with Dapper parameter sets
 * built from parsed verifier and ULogger message objects. The three public dynamic-sensor inserts
 * check their verifier and hand off to one shared routine. That routine and the ULogger insert
 * each give ExecuteWithRetryAsync an operation name, an anonymous object of identifying values and
 * a delegate that receives a connection. The delegate writes one per-channel row in ascending
 * channel-number order, then makes one call for the sample as a whole.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using EvranixIotConsumerCommon.Model.Message;
using WebSensorParser.Verifiers;

namespace CdbIngestService.Services;

public partial class StoreService
{
    /// <summary>
    /// Maps MSx verifier fields to procedure parameters: date_time_soap takes the caller's
    /// sampleDate while sample_date takes verifier.Time, and the two alarm words become fixed
    /// 2-byte binary values.
    /// </summary>
    private static DynamicParameters BuildSoapMsParameters(
        MSxVerifier verifier,
        DateTime sampleDate,
        string srcName,
        string lastSampleFromIp)
    {
        var parameters = new DynamicParameters();
        parameters.Add("src_name", srcName, DbType.AnsiString, size: 255);
        parameters.Add("date_time_soap", sampleDate, DbType.DateTime);
        parameters.Add("sample_date", verifier.Time, DbType.DateTime);
        parameters.Add("serial_number", verifier.PassKey, DbType.Int32);
        parameters.Add("name", verifier.Name, DbType.AnsiString, size: 16);
        parameters.Add("code", verifier.Device, DbType.Int32);
        parameters.Add("alarm_out", verifier.Out, DbType.Boolean);
        parameters.Add("alarms_1", GetMsAlarmsBytes(verifier.Alarms1), DbType.Binary, size: 2);
        parameters.Add("alarms_2", GetMsAlarmsBytes(verifier.Alarms2), DbType.Binary, size: 2);
        parameters.Add("interval", verifier.Timer, DbType.Int32);
        parameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);
        return parameters;
    }

    /// <summary>
    /// Splits the 16-bit word big-endian, high byte first: 0x1234 gives [0x12, 0x34], and 0 gives
    /// [0x00, 0x00].
    /// </summary>
    private static byte[] GetMsAlarmsBytes(ushort value)
    {
        byte high = (byte)(value >> 8);
        byte low = (byte)(value & 0xFF);
        return [high, low];
    }

    /// <summary>
    /// Not async, so the null check throws straight to the caller instead of returning a faulted
    /// task; the name string is passed on as the operation name.
    /// </summary>
    public Task InsertP2520SampleAsync(
        P2520Verifier verifier,
        DateTime sampleDate,
        string srcName,
        string lastSampleFromIp,
        CancellationToken cancellationToken)
    {
        // Must run before ExecuteDynSensInsertAsync, which reads verifier.PassKey and
        // verifier.Device while building its anonymous object.
        ArgumentNullException.ThrowIfNull(verifier);
        return ExecuteDynSensInsertAsync(
            "InsertP2520SampleAsync",
            verifier,
            sampleDate,
            srcName,
            lastSampleFromIp,
            cancellationToken);
    }

    /// <summary>
    /// Same flow as the P2520 insert, differing only in verifier type and operation name.
    /// </summary>
    public Task Insert3rdPtyDevSampleAsync(
        _3rdPtyDevVerifier verifier,
        DateTime sampleDate,
        string srcName,
        string lastSampleFromIp,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        return ExecuteDynSensInsertAsync(
            "Insert3rdPtyDevSampleAsync",
            verifier,
            sampleDate,
            srcName,
            lastSampleFromIp,
            cancellationToken);
    }

    /// <summary>
    /// Same flow again, for P8xxx binary-input verifiers.
    /// </summary>
    public Task InsertP8xxxBinInSampleAsync(
        P8xxxBinInVerifier verifier,
        DateTime sampleDate,
        string srcName,
        string lastSampleFromIp,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        return ExecuteDynSensInsertAsync(
            "InsertP8xxxBinInSampleAsync",
            verifier,
            sampleDate,
            srcName,
            lastSampleFromIp,
            cancellationToken);
    }

    /// <summary>
    /// Shared by the three dynamic-sensor inserts, whose verifiers all derive from
    /// DynSensVerifierBase.
    /// </summary>
    private Task ExecuteDynSensInsertAsync(
        string operationName,
        DynSensVerifierBase verifier,
        DateTime sampleDate,
        string srcName,
        string lastSampleFromIp,
        CancellationToken cancellationToken)
    {
        // Checked before any database work; since this method is not async, a null, empty or
        // whitespace srcName throws synchronously.
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

        return ExecuteWithRetryAsync(
            operationName,
            new
            {
                verifier.PassKey,
                verifier.Device,
                sampleDate,
                srcName,
                lastSampleFromIp
            },
            async (connection, ct) =>
            {
                // Only the first channel call gets new_sample = true. For channels numbered 2, 0,
                // 1 the calls run as 0 (true), 1 (false), 2 (false). With no channels, no
                // per-channel call is made and the sample call below still runs.
                var newSample = true;

                // OrderBy is a stable sort, so channels sharing a ChNum keep their original
                // relative order.
                foreach (var channel in verifier.VerifiedChans.OrderBy(c => c.ChNum))
                {
                    var dataParameters = BuildDynSensDataToTmpParameters(
                        newSample,
                        channel.ChNum,
                        channel.Name,
                        channel.Unit,
                        channel.DecPlaces,
                        channel.BinDesc0,
                        channel.BinDesc1,
                        channel.IsBinary,
                        channel.Value,
                        channel.State,
                        channel.AlarmLo,
                        channel.AlarmHi);

                    await ExecuteStoredProcedureAsync(
                        connection,
                        "dldb_writer.procInsertDynSensDataToTmp",
                        dataParameters,
                        ct);

                    newSample = false;
                }

                // Built and sent only after every channel row has been written through
                // procInsertDynSensDataToTmp on the same connection.
                var sensorParameters = BuildDynSensParameters(
                    verifier,
                    sampleDate,
                    srcName,
                    lastSampleFromIp);

                await ExecuteStoredProcedureAsync(
                    connection,
                    "dldb_writer.procInsertDynSens",
                    sensorParameters,
                    ct);
            },
            cancellationToken);
    }

    /// <summary>
    /// The two binary descriptions may be null. The declared sizes (50 for name, 10 for unit, 16
    /// for each description) fix the ANSI parameter lengths.
    /// </summary>
    private static DynamicParameters BuildDynSensDataToTmpParameters(
        bool newSample,
        int physChanNumber,
        string name,
        string dataUnit,
        byte decimalPlaces,
        string? binDesc0,
        string? binDesc1,
        bool isBinary,
        double value,
        bool state,
        bool alarmLo,
        bool alarmHi)
    {
        var parameters = new DynamicParameters();
        parameters.Add("new_sample", newSample, DbType.Boolean);
        parameters.Add("phys_chan_number", physChanNumber, DbType.Int32);
        parameters.Add("name", name, DbType.AnsiString, size: 50);
        parameters.Add("data_unit", dataUnit, DbType.AnsiString, size: 10);
        parameters.Add("decimal_places", decimalPlaces, DbType.Byte);
        parameters.Add("bin_desc_0", binDesc0, DbType.AnsiString, size: 16);
        parameters.Add("bin_desc_1", binDesc1, DbType.AnsiString, size: 16);
        parameters.Add("is_binary", isBinary, DbType.Boolean);
        parameters.Add("value", value, DbType.Double);
        parameters.Add("state", state, DbType.Boolean);
        parameters.Add("alarm_lo", alarmLo, DbType.Boolean);
        parameters.Add("alarm_hi", alarmHi, DbType.Boolean);
        return parameters;
    }

    /// <summary>
    /// Accepts BaseVerifier, which DynSensVerifierBase must derive from for the call above to
    /// compile. date_time comes from the caller's sampleDate, not from the verifier.
    /// </summary>
    private static DynamicParameters BuildDynSensParameters(
        BaseVerifier verifier,
        DateTime sampleDate,
        string srcName,
        string lastSampleFromIp)
    {
        var parameters = new DynamicParameters();
        parameters.Add("src_name", srcName, DbType.AnsiString, size: 255);
        parameters.Add("date_time", sampleDate, DbType.DateTime);
        parameters.Add("serial_number", verifier.PassKey, DbType.Int32);
        parameters.Add("sens_code", verifier.Device, DbType.Int32);
        parameters.Add("interval", verifier.Timer, DbType.Int32);
        parameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);
        return parameters;
    }

    /// <summary>
    /// Unlike the dynamic-sensor path, this method is async, so the argument checks below surface
    /// through the returned task rather than being thrown synchronously.
    /// </summary>
    public async Task InsertULoggerSampleAsync(
        ULoggerMessage message,
        DateTime arrivalUtcDt,
        string srcName,
        string lastSampleFromIp,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

        // The anonymous object carries the serial number, kind, message time, arrival time, source
        // and IP, and goes to ExecuteWithRetryAsync with the operation name.
        await ExecuteWithRetryAsync(
            "InsertULoggerSampleAsync",
            new
            {
                message.Sn,
                message.Kind,
                message.Time,
                arrivalUtcDt,
                srcName,
                lastSampleFromIp
            },
            async (connection, ct) =>
            {
                // Same first-channel flag pattern as the dynamic-sensor path, so new_sample is
                // true only on the first call.
                var newSample = true;

                // Channels go in ascending Number order. An empty channel list skips straight to
                // the sample call.
                foreach (var channel in message.Channels.OrderBy(c => c.Number))
                {
                    var dataParameters = BuildULoggerDataToTmpParameters(
                        newSample,
                        channel);

                    await ExecuteStoredProcedureAsync(
                        connection,
                        "dldb_writer.procInsertOnlineULoggerDataToTmp",
                        dataParameters,
                        ct);

                    newSample = false;
                }

                // The sample call follows all channel writes, using the caller's arrivalUtcDt
                // together with the message fields.
                var parameters = BuildULoggerParameters(
                    message,
                    arrivalUtcDt,
                    srcName,
                    lastSampleFromIp);

                await ExecuteStoredProcedureAsync(
                    connection,
                    "dldb_writer.procInsertOnlineULogger",
                    parameters,
                    ct);
            },
            cancellationToken);
    }
}
