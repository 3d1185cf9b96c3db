// Stand-in for the maker's device-message libraries (EvranixIotConsumerCommon.Model.Message and
// DataProcCommon.Model.Message): the messages the JSON decoders fill, with the members the service reads.
namespace EvranixIotConsumerCommon.Model.Message
{
    public class WifiSensorMessage : DataProcCommon.Model.Message.WifiLikeMessage<WifiSensorChannel>
    {
    }

    public abstract class WifiSensorChannel
    {
        public int Number { get; set; }
        public string Quantity { get; set; } = string.Empty;
        public bool Alarm1 { get; set; }
        public bool Alarm2 { get; set; }
    }

    public class WifiSensorAnalogChannel : WifiSensorChannel
    {
        public string Unit { get; set; } = string.Empty;
        public byte DecimalPlaces { get; set; }
        public double Value { get; set; }
        public bool IsValueCorrect { get; set; }
        public int ValueError { get; set; }
    }

    /// <summary>
    /// Bit numbers in a U-Logger AState word.
    /// </summary>
    public enum uLoggerStates
    {
        IDI1,
        IDI2,
        IDI3,
        IDI4,
        IDI5,
        IDI6,
        PowerMode,
        IDI7,
        IDI8,
        FaultyGPRS,
        NotCompDataLogReq,
        DID1
    }

    public class ULoggerMessage
    {
        public int Sn { get; set; }
        public int Kind { get; set; }
        public DateTime Time { get; set; }
        public int IntervalPowerMode { get; set; }
        public int IntervalBatteryMode { get; set; }
        public int BufferedModeMaxMessagesCnt { get; set; }
        public int AStateMask { get; set; }
        public int AState { get; set; }
        public List<ULoggerChannel> Channels { get; } = new();
    }

    public abstract class ULoggerChannel
    {
        public int Number { get; set; }
        public string Quantity { get; set; } = string.Empty;
        public bool Alarm1 { get; set; }
        public bool Alarm2 { get; set; }
    }

    public class ULoggerAnalogChannel : ULoggerChannel
    {
        public string Unit { get; set; } = string.Empty;
        public byte DecimalPlaces { get; set; }
        public double Value { get; set; }
        public bool IsValueCorrect { get; set; }
        public int ValueError { get; set; }
    }

    public class ULoggerBinaryChannel : ULoggerChannel
    {
        public string BinDescs0 { get; set; } = string.Empty;
        public string BinDescs1 { get; set; } = string.Empty;
        public bool State { get; set; }
    }
}

namespace DataProcCommon.Model.Message
{
    /// <summary>
    /// The fields WiFi sensors and newer web sensors share.
    /// </summary>
    public abstract class WifiLikeMessage<TChannel>
    {
        public string Sn { get; set; } = string.Empty;
        public int Kind { get; set; }
        public int Interval { get; set; }
        public int AStateReg { get; set; }
        public int AStateMask { get; set; }
        public DateTime TimeDeviceSample { get; set; }
        public List<TChannel> Channels { get; } = new();
    }

    public class WebSensor2Message : WifiLikeMessage<WebSensor2Channel>
    {
    }

    public abstract class WebSensor2Channel
    {
        public int Nr { get; set; }
        public string Quant { get; set; } = string.Empty;
        public bool Alarm1 { get; set; }
        public bool Alarm2 { get; set; }
    }

    public class WebSensor2AnalogChannel : WebSensor2Channel
    {
        public string Unit { get; set; } = string.Empty;
        public byte Dec { get; set; }
        public double Value { get; set; }
        public bool IsValueCorrect { get; set; }
        public int ValueError { get; set; }
    }

    public class WebSensor2BinaryChannel : WebSensor2Channel
    {
        public string BinDescs0 { get; set; } = string.Empty;
        public string BinDescs1 { get; set; } = string.Empty;
        public bool State { get; set; }
    }
}
