/*
 * Turns ULogger messages into Dapper parameter sets for stored procedures, and stores Wi-Fi sensor
 * samples. Each ULogger channel gets its own parameter set, and the message gets one more in which
 * per-channel alarms and device state bits are packed into small byte arrays. The Wi-Fi insert
 * runs inside ExecuteWithRetryAsync. It calls a per-channel procedure once for each channel, then
 * a message-level procedure on the same connection.
 */
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using EvranixIotConsumerCommon.Model.Message;

namespace CdbIngestService.Services;

public partial class StoreService
{
    /// <summary>
    /// Builds the 13 parameters for one channel row. Both branches add the same eleven names after
    /// new_sample and phys_chan_number, so the row has a fixed shape. Analog channels use type 1,
    /// fixed bin descriptions "0"/"1" and state false. Binary channels use type 2, an empty unit,
    /// zero decimals and value 0.0.
    /// </summary>
    private static DynamicParameters BuildULoggerDataToTmpParameters(bool newSample, ULoggerChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        var parameters = new DynamicParameters();
        parameters.Add("new_sample", newSample, DbType.Boolean);
        parameters.Add("phys_chan_number", channel.Number, DbType.Int32);

        // A channel that is neither analog nor binary reaches the default branch and throws
        // ArgumentOutOfRangeException.
        switch (channel)
        {
            case ULoggerAnalogChannel analogChannel:

                parameters.Add("id_generic_data_type", 1, DbType.Byte);
                parameters.Add("description", string.Empty, DbType.AnsiString, size: 255);
                parameters.Add("quantity_name", channel.Quantity, DbType.AnsiString, size: 255);
                parameters.Add("data_unit", analogChannel.Unit, DbType.AnsiString, size: 10);
                parameters.Add("decimal_places", analogChannel.DecimalPlaces, DbType.Byte);
                parameters.Add("bin_desc_0", "0", DbType.AnsiString, size: 16);
                parameters.Add("bin_desc_1", "1", DbType.AnsiString, size: 16);
                // A reading flagged as incorrect is stored as an error code instead of its value;
                // see GetULoggerDbValue.
                parameters.Add("value", GetULoggerDbValue(analogChannel), DbType.Double);
                parameters.Add("state", false, DbType.Boolean);
                parameters.Add("alarm_1", channel.Alarm1, DbType.Boolean);
                parameters.Add("alarm_2", channel.Alarm2, DbType.Boolean);

                return parameters;

            case ULoggerBinaryChannel binaryChannel:

                parameters.Add("id_generic_data_type", 2, DbType.Byte);
                parameters.Add("description", string.Empty, DbType.AnsiString, size: 255);
                parameters.Add("quantity_name", channel.Quantity, DbType.AnsiString, size: 255);
                parameters.Add("data_unit", string.Empty, DbType.AnsiString, size: 10);
                parameters.Add("decimal_places", 0, DbType.Byte);
                parameters.Add("bin_desc_0", binaryChannel.BinDescs0, DbType.AnsiString, size: 16);
                parameters.Add("bin_desc_1", binaryChannel.BinDescs1, DbType.AnsiString, size: 16);
                parameters.Add("value", 0.0, DbType.Double);
                parameters.Add("state", binaryChannel.State, DbType.Boolean);
                parameters.Add("alarm_1", channel.Alarm1, DbType.Boolean);
                parameters.Add("alarm_2", channel.Alarm2, DbType.Boolean);

                return parameters;

            default:
                throw new ArgumentOutOfRangeException(nameof(channel), channel.GetType(), "Unsupported ULogger channel type.");
        }
    }

    /// <summary>
    /// Builds the message-level row: source, arrival and sample times, packed alarm bytes, remapped
    /// state flags and the interval chosen by power mode.
    /// </summary>
    private static DynamicParameters BuildULoggerParameters(ULoggerMessage message, DateTime arrivalUtcDt, string srcName, string lastSampleFromIp)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

        var parameters = new DynamicParameters();

        // The mask is ANDed with ULoggerAStateMaskSupportedForSmsEmailAlarming before remapping,
        // so unsupported bits are stored as 0 in flagsMask. Mask and state go through the same
        // conversion, so their bits line up.
        var aStateMask = ConvertULoggerAStateToCdbFlags((ushort)(message.AStateMask & ULoggerAStateMaskSupportedForSmsEmailAlarming));
        var aState = ConvertULoggerAStateToCdbFlags((ushort)message.AState);

        parameters.Add("src_name", srcName, DbType.AnsiString, size: 255);
        parameters.Add("date_time_soap", arrivalUtcDt, DbType.DateTime);
        // The sample time is converted to local time, while the arrival time is passed unchanged.
        parameters.Add("sample_date", message.Time.ToLocalTime(), DbType.DateTime);
        parameters.Add("serial_number", message.Sn, DbType.Int32);
        parameters.Add("name", string.Empty, DbType.AnsiString, size: 32);
        parameters.Add("code", message.Kind, DbType.Int32);
        // Each alarm set is one byte with one bit per channel, built by GetULoggerAlarmsBytes.
        parameters.Add("alarms_1", GetULoggerAlarmsBytes(message.Channels, 1), DbType.Binary, size: 1);
        parameters.Add("alarms_2", GetULoggerAlarmsBytes(message.Channels, 2), DbType.Binary, size: 1);
        parameters.Add("flagsMask", GetULoggerWordBytes(aStateMask), DbType.Binary, size: 2);
        parameters.Add("flags", GetULoggerWordBytes(aState), DbType.Binary, size: 2);
        parameters.Add("BufferedModeMaxMessagesCnt", message.BufferedModeMaxMessagesCnt, DbType.Int32);
        parameters.Add("interval", GetULoggerInterval(message), DbType.Int32);
        parameters.Add("last_sample_from_ip", lastSampleFromIp, DbType.AnsiString, size: 50);

        return parameters;
    }

    /// <summary>
    /// Returns the measured value, or MS_VAL_ERR_BASE minus the channel's ValueError when
    /// IsValueCorrect is false; for example, error 3 gives MS_VAL_ERR_BASE - 3.
    /// </summary>
    private static double GetULoggerDbValue(ULoggerAnalogChannel channel)
    {
        if (!channel.IsValueCorrect)
        {
            return MS_VAL_ERR_BASE - channel.ValueError;
        }

        return channel.Value;
    }

    /// <summary>
    /// Bits follow the channel's position after sorting by Number, not the number itself. For
    /// channels 2, 5 and 7 with only channel 5 alarmed, channel 5 is second, so the result is
    /// [0x02]. From the ninth channel on, (byte)(1 &lt;&lt; bitIndex) is 0 and the byte stays the
    /// same. No channels gives [0x00]. A bad alarmIndex throws only if there is at least one
    /// channel.
    /// </summary>
    private static byte[] GetULoggerAlarmsBytes(IEnumerable<ULoggerChannel> channels, int alarmIndex)
    {
        byte result = 0;
        var bitIndex = 0;

        foreach (var channel in channels.OrderBy(c => c.Number))
        {
            var flag = alarmIndex switch
            {
                1 => channel.Alarm1,
                2 => channel.Alarm2,
                _ => throw new ArgumentOutOfRangeException(nameof(alarmIndex))
            };

            if (flag)
            {
                result |= (byte)(1 << bitIndex);
            }

            bitIndex++;
        }

        return [result];
    }

    /// <summary>
    /// When the PowerMode bit is set in AState, IntervalPowerMode is used; otherwise
    /// IntervalBatteryMode.
    /// </summary>
    private static int GetULoggerInterval(ULoggerMessage message)
    {
        return GetULoggerAStateFlag((ushort)message.AState, (byte)uLoggerStates.PowerMode) ?
            message.IntervalPowerMode :
            message.IntervalBatteryMode;
    }

    /// <summary>
    /// Reads one bit of the 16-bit state; for example, aState 0x0004 with bit 2 gives true. Indexes
    /// above 15 throw.
    /// </summary>
    private static bool GetULoggerAStateFlag(ushort aState, byte bit)
    {
        if (bit > 15)
            throw new ArgumentOutOfRangeException(nameof(bit), "Bit index must be in range 0..15.");

        return (aState >> bit & 0x0001) == 1;
    }

    /// <summary>
    /// Moves device state bits into CDB positions 0..11, with PowerMode at position 6 between IDI6
    /// and IDI7; positions 12..15 stay clear. The two bytes are then swapped.
    /// </summary>
    private static ushort ConvertULoggerAStateToCdbFlags(ushort aState)
    {
        // result starts at 0, so the clearing branch leaves the value unchanged here; only set
        // flags change it.
        static ushort SetBit(ushort value, byte bit, bool flag)
        {
            if (!flag)
            {
                return (ushort)(value & ~(1 << bit));
            }

            return (ushort)(value | (1 << bit));
        }

        ushort result = 0;

        result = SetBit(result, 0, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI1));
        result = SetBit(result, 1, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI2));
        result = SetBit(result, 2, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI3));
        result = SetBit(result, 3, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI4));
        result = SetBit(result, 4, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI5));
        result = SetBit(result, 5, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI6));
        result = SetBit(result, 6, GetULoggerAStateFlag(aState, (byte)uLoggerStates.PowerMode));
        result = SetBit(result, 7, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI7));
        result = SetBit(result, 8, GetULoggerAStateFlag(aState, (byte)uLoggerStates.IDI8));
        result = SetBit(result, 9, GetULoggerAStateFlag(aState, (byte)uLoggerStates.FaultyGPRS));
        result = SetBit(result, 10, GetULoggerAStateFlag(aState, (byte)uLoggerStates.NotCompDataLogReq));
        result = SetBit(result, 11, GetULoggerAStateFlag(aState, (byte)uLoggerStates.DID1));

        var low = (byte)result;
        var high = (byte)(result >> 8);

        // The two bytes of result are swapped, so CDB bit 0 (IDI1) ends up in bit 8 and bit 8
        // (IDI8) in bit 0. GetULoggerWordBytes then writes the high byte first, so the stored
        // first byte holds CDB bits 0..7. Example: only IDI1 set gives result 0x0001, returned as
        // 0x0100, stored as [0x01, 0x00].
        return (ushort)((low << 8) + high);
    }

    /// <summary>
    /// Splits a word into a two-byte array with the high byte first; for example, 0x0100 becomes
    /// [0x01, 0x00].
    /// </summary>
    private static byte[] GetULoggerWordBytes(ushort value)
    {
        byte high = (byte)(value >> 8);
        byte low = (byte)(value & 0xFF);

        return [high, low];
    }

    /// <summary>
    /// Writes one row per non-null channel through procInsertOnlineWifiSensDataToTmp, then the
    /// message row through procInsertOnlineWifiSens. With no channels, or only null ones, just the
    /// message procedure runs.
    /// </summary>
    public async Task InsertWifiSensorSampleAsync(WifiSensorMessage message, DateTime arrivalUtcDt, string srcName, string lastSampleFromIp, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(srcName);

        await ExecuteWithRetryAsync(
            nameof(InsertWifiSensorSampleAsync),
            new
            {
                Sn = message.Sn,
                Kind = message.Kind,
                SampleType = message.TimeDeviceSample,
                ArrivalUtc = arrivalUtcDt,
                SrcName = srcName,
                lastSampleFromIp = lastSampleFromIp
            },
            async (connection, ct) =>
            {
                // Only the first channel actually stored gets true. The flag turns false after
                // that call, so null channels skipped before it do not use it up.
                var isFirstInsertBatch = true;

                // OrderBy puts null keys first, so null entries sort ahead of real channels and
                // are then skipped.
                foreach (var channel in message.Channels.OrderBy(c => c?.Number))
                {
                    if (channel is null)
                    {
                        continue;
                    }

                    var physicalChannelParameters = BuildWifiSensorDataToTmpParameters(
                        isFirstInsertBatch,
                        channel);

                    // Channel rows go to their procedure before the message procedure, which runs
                    // after the loop on the same connection.
                    await ExecuteStoredProcedureAsync(
                        connection,
                        "dldb_writer.procInsertOnlineWifiSensDataToTmp",
                        physicalChannelParameters,
                        ct);

                    isFirstInsertBatch = false;
                }

                // The message parameters are built after all channel rows are written, from the
                // same arrival time, source and IP values.
                var onlineWifiSensParameters = BuildWifiSensorParameters(
                    message,
                    arrivalUtcDt,
                    srcName,
                    lastSampleFromIp);

                await ExecuteStoredProcedureAsync(
                    connection,
                    "dldb_writer.procInsertOnlineWifiSens",
                    onlineWifiSensParameters,
                    ct);
            },
            cancellationToken);
    }
}
