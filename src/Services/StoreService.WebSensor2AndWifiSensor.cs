/*
 * Turns sensor samples into Dapper parameter sets for CDB stored procedures and writes WebSensor2
 * samples. InsertWebSensor2SampleAsync checks the message and sorts its channels. Inside the
 * operation it hands to ExecuteWithRetryAsync, it calls the tmp procedure once per channel on the
 * same connection and then calls the main procedure. The Wifi sensor helpers build per-channel tmp
 * parameters and main-row parameters, packing per-channel alarm flags into bits and byte-swapping
 * 16-bit state words.
 */
using System.Data;
using Dapper;
using DataProcCommon.Model;
using DataProcCommon.Model.Message;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using EvranixIotConsumerCommon.Model.Message;

namespace CdbIngestService.Services;

public partial class StoreService
{
    /// <summary>
    /// Writes one WebSensor2 sample to CDB.
    /// Each sample channel is written first to tmp via procInsertOnlineWS2DataToTmp,
    /// then the main row is inserted via procInsertOnlineWS2.
    /// </summary>
    public async Task InsertWebSensor2SampleAsync(
        WebSensor2Message message,
        DateTime arrivalUtcDt,
        string srcName,
        string lastSampleFromIp,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

        // Null entries are dropped and the rest ordered by Nr, so tmp rows go out in ascending
        // channel order. A null Channels collection yields null and is caught by the check below.
        var channels = message.Channels?
            .Where(c => c is not null)
            .OrderBy(c => c.Nr)
            .ToList();

        // Empty or all-null channel lists are rejected here, before any database call is made.
        if (channels is null || channels.Count == 0)
        {
            throw new ArgumentException("WebSensor2 sample must contain at least one channel.", nameof(message));
        }

        await ExecuteWithRetryAsync(
            operationName: nameof(InsertWebSensor2SampleAsync),
            new
            {
                message.Sn,
                message.Kind,
                message.TimeDeviceSample,
                arrivalUtcDt,
                srcName,
                lastSampleFromIp
            },
            operation: async (connection, ct) =>
            {
                // Only the first tmp call of a sample gets new_sample true. For example, channels
                // 3, 1, 2 are sorted to 1, 2, 3 and channel 1 is sent with true, the others with
                // false.
                var first = true;

                // A channel that fails validation in the builder throws mid-loop, after the tmp
                // calls for the lower-numbered channels have already executed.
                foreach (var channel in channels)
                {
                    var tmpParams = BuildWebSensor2DataToTmpParameters(first, channel);

                    await ExecuteStoredProcedureAsync(
                        connection,
                        "dldb_writer.procInsertOnlineWS2DataToTmp",
                        tmpParams,
                        ct);

                    first = false;
                }

                // The main row is built after the tmp loop and from the same sorted, null-free
                // list.
                var mainParams = BuildWebSensor2Parameters(
                    message,
                    channels,
                    arrivalUtcDt,
                    srcName,
                    lastSampleFromIp);

                await ExecuteStoredProcedureAsync(
                    connection,
                    "dldb_writer.procInsertOnlineWS2",
                    mainParams,
                    ct);
            },
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Maps one WebSensor2 channel to the tmp procedure's parameter set. Analog and binary channels
    /// fill the same parameter names, with neutral values for the fields their type does not use.
    /// </summary>
    private static DynamicParameters BuildWebSensor2DataToTmpParameters(
        bool newSample,
        WebSensor2Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        // Nr must lie in 1..8, so a channel numbered 0 or 9 throws instead of being sent.
        if (channel.Nr < 1 || channel.Nr > 8)
        {
            throw new ArgumentOutOfRangeException(
                nameof(channel),
                channel.Nr,
                "WebSensor2 physical channel number must be in range 1..8.");
        }

        var parameters = new DynamicParameters();

        parameters.Add("new_sample", newSample, DbType.Boolean);
        parameters.Add("phys_chan_number", channel.Nr, DbType.Int32);

        // The runtime subtype picks the branch: analog channels go out as data type 1 and carry a
        // value, binary channels as data type 2 and carry a state.
        switch (channel)
        {
            case WebSensor2AnalogChannel analogChannel:
                parameters.Add("id_generic_data_type", 1, DbType.Byte);
                parameters.Add("description", string.Empty, DbType.AnsiString, size: 255);
                parameters.Add("quantity_name", analogChannel.Quant, DbType.AnsiString, size: 255);
                parameters.Add("data_unit", analogChannel.Unit, DbType.AnsiString, size: 10);
                parameters.Add("decimal_places", analogChannel.Dec, DbType.Byte);

                // Analog channels do not use binary descriptions in this path.
                parameters.Add("bin_desc_0", "0", DbType.AnsiString, size: 16);
                parameters.Add("bin_desc_1", "1", DbType.AnsiString, size: 16);

                parameters.Add("value", GetWebSensor2DbValue(analogChannel), DbType.Double);
                parameters.Add("state", false, DbType.Boolean);
                parameters.Add("alarm_1", channel.Alarm1, DbType.Boolean);
                parameters.Add("alarm_2", channel.Alarm2, DbType.Boolean);
                break;

            // Binary channels send an empty unit, zero decimals and value 0.0, and their own two
            // state descriptions in place of "0" and "1".
            case WebSensor2BinaryChannel binaryChannel:
                parameters.Add("id_generic_data_type", 2, DbType.Byte);
                parameters.Add("description", string.Empty, DbType.AnsiString, size: 255);
                parameters.Add("quantity_name", channel.Quant, DbType.AnsiString, size: 255);

                parameters.Add("data_unit", string.Empty, DbType.AnsiString, size: 10);
                parameters.Add("decimal_places", 0, DbType.Byte);

                parameters.Add("bin_desc_0", binaryChannel.BinDescs0, DbType.AnsiString, size: 16);
                parameters.Add("bin_desc_1", binaryChannel.BinDescs1, DbType.AnsiString, size: 16);

                parameters.Add("value", 0.0d, DbType.Double);
                parameters.Add("state", binaryChannel.State, DbType.Boolean);
                parameters.Add("alarm_1", channel.Alarm1, DbType.Boolean);
                parameters.Add("alarm_2", channel.Alarm2, DbType.Boolean);
                break;

            // Any other WebSensor2Channel subtype is refused rather than written with partial
            // data.
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(channel),
                    channel.GetType(),
                    "Unsupported WebSensor2 channel type.");
        }

        return parameters;
    }

    /// <summary>
    /// Same parameter layout as the WebSensor2 analog branch, built from the Wifi channel's
    /// property names.
    /// </summary>
    private static DynamicParameters BuildWifiSensorDataToTmpParameters(
        bool newSample,
        WifiSensorChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        // Only analog Wifi channels pass; every other subtype throws.
        if (channel is not WifiSensorAnalogChannel analogChannel)
        {
            throw new ArgumentOutOfRangeException(
                nameof(channel),
                channel.GetType(),
                "Wifi sensor currently supports only analog channels.");
        }

        var parameters = new DynamicParameters();

        parameters.Add("new_sample", newSample, DbType.Boolean);
        // Unlike the WebSensor2 builder, Number is not range-checked here.
        parameters.Add("phys_chan_number", channel.Number, DbType.Int32);
        parameters.Add("id_generic_data_type", 1, DbType.Byte);
        parameters.Add("description", string.Empty, DbType.AnsiString, size: 255);
        parameters.Add("quantity_name", channel.Quantity, DbType.AnsiString, size: 255);
        parameters.Add("data_unit", analogChannel.Unit, DbType.AnsiString, size: 10);
        parameters.Add("decimal_places", analogChannel.DecimalPlaces, DbType.Byte);
        parameters.Add("bin_desc_0", "0", DbType.AnsiString, size: 16);
        parameters.Add("bin_desc_1", "1", DbType.AnsiString, size: 16);
        parameters.Add("value", GetWifiSensorDbValue(analogChannel), DbType.Double);
        parameters.Add("state", false, DbType.Boolean);
        parameters.Add("alarm_1", channel.Alarm1, DbType.Boolean);
        parameters.Add("alarm_2", channel.Alarm2, DbType.Boolean);

        return parameters;
    }

    /// <summary>
    /// Builds the main-row parameters for a Wifi sample from message-level fields plus the alarm
    /// bytes and state words derived below.
    /// </summary>
    private static DynamicParameters BuildWifiSensorParameters(
        WifiSensorMessage message,
        DateTime arrivalUtcDt,
        string srcName,
        string lastSampleFromIp)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

        var parameters = new DynamicParameters();

        // Each alarm byte has one bit per channel numbered 1..8, taken from Alarm1 or Alarm2.
        var alarms1 = GetWifiSensorAlarmsByte(message.Channels, 1);
        var alarms2 = GetWifiSensorAlarmsByte(message.Channels, 2);
        // Both the mask and the register go through the same byte swap before being split into
        // bytes.
        var flagsMask = ConvertWifiSensorAStateToCdbFlags((ushort)message.AStateMask);
        var flags = ConvertWifiSensorAStateToCdbFlags((ushort)message.AStateReg);

        parameters.Add("src_name", srcName, DbType.AnsiString, size: 255);
        parameters.Add("date_time_soap", arrivalUtcDt, DbType.DateTime);
        // The device time is converted with ToLocalTime, while date_time_soap keeps the arrival
        // value as passed in.
        parameters.Add("sample_date", message.TimeDeviceSample.ToLocalTime(), DbType.DateTime);
        // int.Parse throws on a serial number that is not numeric or does not fit in Int32.
        parameters.Add("serial_number", int.Parse(message.Sn), DbType.Int32);
        parameters.Add("name", string.Empty, DbType.AnsiString, size: 32);
        parameters.Add("code", message.Kind, DbType.Int32);
        // Each alarm byte is wrapped in a one-element array so it is sent as a binary value of
        // size 1.
        parameters.Add("alarms_1", new[] { alarms1 }, DbType.Binary, size: 1);
        parameters.Add("alarms_2", new[] { alarms2 }, DbType.Binary, size: 1);
        parameters.Add("flagsMask", GetWifiSensorWordBytes(flagsMask), DbType.Binary, size: 2);
        parameters.Add("flags", GetWifiSensorWordBytes(flags), DbType.Binary, size: 2);
        parameters.Add("interval", message.Interval, DbType.Int32);
        parameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);

        return parameters;
    }

    /// <summary>
    /// An incorrect reading is stored as an offset below MS_VAL_ERR_BASE. For example, ValueError 3
    /// gives MS_VAL_ERR_BASE minus 3, and correct readings pass through unchanged.
    /// </summary>
    private static double GetWifiSensorDbValue(WifiSensorAnalogChannel channel)
    {
        if (!channel.IsValueCorrect)
        {
            return MS_VAL_ERR_BASE - channel.ValueError;
        }

        return channel.Value;
    }

    private static byte GetWifiSensorAlarmsByte(
        IEnumerable<WifiSensorChannel> channels,
        int alarmIndex)
    {
        byte alarms = 0;

        // Null channels sort first and are skipped. The order does not change the result, because
        // bits are only ever OR-ed in.
        foreach (var channel in channels.OrderBy(c => c?.Number))
        {
            if (channel is null)
            {
                continue;
            }

            // Channel 1 maps to bit 0 and channel 8 to bit 7. Numbers outside 1..8 are silently
            // ignored, so channels 1 and 3 alarmed give 0b00000101 = 5.
            var bit = channel.Number - 1;

            if (bit < 0 || bit > 7)
            {
                continue;
            }

            // An alarmIndex other than 1 or 2 throws only once an in-range channel is reached, so
            // an empty list returns 0 without error.
            var isSet = alarmIndex switch
            {
                1 => channel.Alarm1,
                2 => channel.Alarm2,
                _ => throw new ArgumentOutOfRangeException(nameof(alarmIndex))
            };

            if (isSet)
            {
                alarms |= (byte)(1 << bit);
            }
        }

        return alarms;
    }

    private static ushort ConvertWifiSensorAStateToCdbFlags(ushort aState)
    {
        // Swaps the two bytes of the word. For example, 0x1234 gives low 0x34 and high 0x12,
        // returning 0x3412.
        var low = (byte)aState;
        var high = (byte)(aState >> 8);

        // The shifted low byte and the high byte do not overlap, so the addition acts as a bitwise
        // OR and never exceeds 0xFFFF.
        return (ushort)((low << 8) + high);
    }

    private static byte[] GetWifiSensorWordBytes(ushort value)
    {
        // Splits the word high byte first, so 0x3412 becomes {0x34, 0x12}. After the swap above,
        // the original word's low byte is sent first.
        var high = (byte)(value >> 8);
        var low = (byte)(value & 0xFF);

        return new[] { high, low };
    }
}
