// Stand-in for the maker's device-message libraries (DataProcCommon.Converters and
// EvranixIotConsumerCommon.Converters): the JSON decoders for WiFi sensors, newer web sensors and
// U-Loggers, reading the payloads of shared/device-formats.md.
using System.Globalization;
using DataProcCommon.Model.Message;
using EvranixIotConsumerCommon.Model.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataProcCommon.Converters.Common
{
    public static class LikeWifiSensJsonDecoderHelper
    {
        public enum DataWifi1_0ReceivedJsonType
        {
            WinExpress_Generic0x0150 = 2,
            WinExpress_Generic0x0151 = 5
        }

        /// <summary>
        /// Parses the object (invalid JSON throws) and returns its JsonType; numbers that are no member
        /// come back as they are.
        /// </summary>
        public static DataWifi1_0ReceivedJsonType ParseType(string json, out JObject? job)
        {
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            job = JObject.Load(reader);
            var type = job["JsonType"] ?? throw new InvalidDataException("JSON object has no JsonType.");
            return (DataWifi1_0ReceivedJsonType)type.Value<int>();
        }
    }

    /// <summary>
    /// Readings shared by the decoders: hex-coded values and alarm pairs.
    /// </summary>
    internal static class DeviceValueHelper
    {
        /// <summary>
        /// 8 hex digits holding an IEEE-754 single, or "FF8100NN" for channel error NN (hex).
        /// </summary>
        public static (double value, bool isCorrect, int error) ParseHexValue(string hex)
        {
            uint bits = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if ((bits & 0xFFFFFF00) == 0xFF810000)
            {
                return (0, false, (int)(bits & 0xFF));
            }
            return (BitConverter.UInt32BitsToSingle(bits), true, 0);
        }

        public static (bool, bool) ParseAlarms(JToken? alarms)
            => (IsOn(alarms?.ElementAtOrDefault(0)), IsOn(alarms?.ElementAtOrDefault(1)));

        public static bool IsOn(JToken? token)
            => token != null && (token.Type == JTokenType.Boolean ? token.Value<bool>() : token.Value<int>() != 0);

        public static T Required<T>(JToken token, object key)
        {
            var value = token[key] ?? throw new InvalidDataException($"JSON field {key} is missing.");
            return value.Value<T>()!;
        }

        /// <summary>
        /// The fields that WiFi sensors and newer web sensors share; each enabled channel (En not 0)
        /// is made by the family's own reader from the channel and its value.
        /// </summary>
        public static TMessage ReadWifiLike<TMessage, TChannel>(JObject? job, Func<JToken, (double value, bool isCorrect, int error), TChannel> readChannel)
            where TMessage : WifiLikeMessage<TChannel>, new()
        {
            ArgumentNullException.ThrowIfNull(job);
            var time = job["Time"]?["Sample"]?.Value<string>();
            var msg = new TMessage
            {
                Sn = Required<string>(job, "Sn"),
                Kind = Required<int>(job, "Kind"),
                Interval = job["Interval"]?.Value<int>() ?? 0,
                AStateReg = job["AState"]?["Reg"]?.Value<int>() ?? 0,
                AStateMask = job["AState"]?["Mask"]?.Value<int>() ?? 0,
                TimeDeviceSample = time == null ? default : DateTimeOffset.Parse(time, CultureInfo.InvariantCulture).UtcDateTime
            };
            foreach (var ch in (job["Channels"] ?? new JArray()).Where(ch => ch["En"] == null || ch["En"]!.Value<int>() != 0))
            {
                msg.Channels.Add(readChannel(ch, ParseHexValue(Required<string>(ch, "Val"))));
            }
            return msg;
        }
    }
}

namespace DataProcCommon.Converters.ULogger
{
    using DataProcCommon.Converters.Common;

    public class ULoggerDataSampleJsonDecoder
    {
        private static readonly DateTime Epoch2000 = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Reads a JsonType 1, JsonVersion 6 positional array; anything else throws InvalidDataException.
        /// </summary>
        public ULoggerMessage Parse(string json)
        {
            var arr = JArray.Parse(json);
            if (arr.Count < 22 || arr[0].Value<int>() != 1 || arr[1].Value<int>() != 6)
            {
                throw new InvalidDataException("Not a U-Logger data sample of JsonType 1, JsonVersion 6.");
            }

            var msg = new ULoggerMessage
            {
                Sn = arr[6].Value<int>(),
                Kind = arr[8].Value<int>(),
                Time = Epoch2000.AddSeconds(uint.Parse(arr[9].Value<string>()!, NumberStyles.HexNumber, CultureInfo.InvariantCulture)),
                IntervalPowerMode = arr[11].Value<int>(),
                IntervalBatteryMode = arr[12].Value<int>(),
                BufferedModeMaxMessagesCnt = arr[14].Value<int>(),
                AStateMask = arr[15].Value<int>(),
                AState = arr[16].Value<int>()
            };

            foreach (var ch in arr[21])
            {
                ULoggerChannel channel;
                if (ch[1]!.Value<int>() == 1)
                {
                    channel = new ULoggerBinaryChannel
                    {
                        BinDescs0 = ch[3]![0]!.Value<string>() ?? string.Empty,
                        BinDescs1 = ch[3]![1]!.Value<string>() ?? string.Empty,
                        State = DeviceValueHelper.IsOn(ch[4])
                    };
                    (channel.Alarm1, channel.Alarm2) = DeviceValueHelper.ParseAlarms(ch[5]);
                }
                else
                {
                    var (value, isCorrect, error) = DeviceValueHelper.ParseHexValue(ch[3]!.Value<string>()!);
                    channel = new ULoggerAnalogChannel
                    {
                        Value = value,
                        IsValueCorrect = isCorrect,
                        ValueError = error,
                        Unit = ch[4]!.Value<string>() ?? string.Empty,
                        DecimalPlaces = ch[5]!.Value<byte>()
                    };
                    (channel.Alarm1, channel.Alarm2) = DeviceValueHelper.ParseAlarms(ch[6]);
                }
                channel.Number = ch[0]!.Value<int>();
                channel.Quantity = ch[2]!.Value<string>() ?? string.Empty;
                msg.Channels.Add(channel);
            }
            return msg;
        }
    }
}

namespace EvranixIotConsumerCommon.Converters.WifiSensor
{
    using DataProcCommon.Converters.Common;

    public static class WifiSensorJsonDecoder
    {
        public static WifiSensorMessage Parse(JObject? job) =>
            DeviceValueHelper.ReadWifiLike<WifiSensorMessage, WifiSensorChannel>(job, (ch, reading) =>
            {
                var channel = new WifiSensorAnalogChannel
                {
                    Number = DeviceValueHelper.Required<int>(ch, "Nr"),
                    Quantity = ch["Quant"]?.Value<string>() ?? string.Empty,
                    Unit = ch["Unit"]?.Value<string>() ?? string.Empty,
                    DecimalPlaces = ch["Dec"]?.Value<byte>() ?? 0,
                    Value = reading.value,
                    IsValueCorrect = reading.isCorrect,
                    ValueError = reading.error
                };
                (channel.Alarm1, channel.Alarm2) = DeviceValueHelper.ParseAlarms(ch["Alarm"]);
                return channel;
            });
    }
}

namespace EvranixIotConsumerCommon.Converters.WebSensor2
{
    using DataProcCommon.Converters.Common;

    public static class WebSensor2JsonDecoder
    {
        /// <summary>
        /// A channel with BinDesc [on-text, off-text] is binary; any other is analog.
        /// </summary>
        public static WebSensor2Message Parse(JObject? job) =>
            DeviceValueHelper.ReadWifiLike<WebSensor2Message, WebSensor2Channel>(job, (ch, reading) =>
            {
                WebSensor2Channel channel = ch["BinDesc"] is JArray binDesc
                    ? new WebSensor2BinaryChannel
                    {
                        BinDescs1 = binDesc[0].Value<string>() ?? string.Empty,
                        BinDescs0 = binDesc[1].Value<string>() ?? string.Empty,
                        State = reading.value != 0
                    }
                    : new WebSensor2AnalogChannel
                    {
                        Unit = ch["Unit"]?.Value<string>() ?? string.Empty,
                        Dec = ch["Dec"]?.Value<byte>() ?? 0,
                        Value = reading.value,
                        IsValueCorrect = reading.isCorrect,
                        ValueError = reading.error
                    };
                channel.Nr = DeviceValueHelper.Required<int>(ch, "Nr");
                channel.Quant = ch["Quant"]?.Value<string>() ?? string.Empty;
                (channel.Alarm1, channel.Alarm2) = DeviceValueHelper.ParseAlarms(ch["Alarm"]);
                return channel;
            });
    }
}
