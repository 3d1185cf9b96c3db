// Stand-in for the maker's device-message library (WebSensorParser.Verifiers): the verifier types that
// WebSensorXmlConverter fills from SOAP messages, with the members the service reads.
namespace WebSensorParser.Verifiers
{
    /// <summary>
    /// Fields every SOAP message carries: serial number (pass key), device model code and interval.
    /// </summary>
    public abstract class BaseVerifier
    {
        public int PassKey { get; set; }
        public int Device { get; set; }
        public int Timer { get; set; }
    }

    /// <summary>
    /// Which quantities and inputs a flat Txxxx/Hxxxx message holds.
    /// </summary>
    public class TxHxDiag
    {
        public enum QuantityEnum
        {
            Temp,
            RelHum,
            CompQuant,
            Pressure
        }

        internal HashSet<QuantityEnum> Quantities { get; } = new();

        public bool HasBinInputs { get; set; }

        public bool HasQuantity(QuantityEnum quantity) => Quantities.Contains(quantity);
    }

    /// <summary>
    /// Which of the four P85xx channels a message holds.
    /// </summary>
    public class P85xxDiag
    {
        internal HashSet<int> Channels { get; } = new();

        public bool HasChannel(int channel) => Channels.Contains(channel);
    }

    /// <summary>
    /// Flat messages: one value per quantity, alarms as one low and one high byte.
    /// </summary>
    public abstract class FlatVerifier : BaseVerifier
    {
        public TxHxDiag Diag { get; } = new();
        public string TempU { get; set; } = "n/a";
        public string CompTypeCDB { get; set; } = "n/a";
        public double Temp { get; set; }
        public double RelHum { get; set; }
        public double CompQuant { get; set; }
        public byte AlarmsLo { get; set; }
        public byte AlarmsHi { get; set; }
    }

    public class TxxxxVerifier : FlatVerifier
    {
        public string PressureU { get; set; } = "n/a";
        public double Pressure { get; set; }
    }

    public class HxxxxVerifier : TxxxxVerifier
    {
        public bool Re1 { get; set; }
        public bool Re2 { get; set; }
        public bool In1 { get; set; }
        public bool In2 { get; set; }
        public bool In3 { get; set; }
    }

    public class TxxxxCO2Verifier : FlatVerifier
    {
        public int CO2 { get; set; }
        public bool Lev1 { get; set; }
        public bool Lev2 { get; set; }
        public bool Lev3 { get; set; }
    }

    public class HxxxxCO2Verifier : TxxxxCO2Verifier
    {
        public bool Re1 { get; set; }
        public bool Re2 { get; set; }
    }

    public class P85xxVerifier : BaseVerifier
    {
        public P85xxDiag Diag { get; } = new();
        public string TempU { get; set; } = "n/a";
        public double Temp1 { get; set; }
        public double Temp2 { get; set; }
        public double Temp3 { get; set; }
        public double Temp4 { get; set; }
        public byte AlarmsLo { get; set; }
        public byte AlarmsHi { get; set; }
    }

    public class P8xxxVerifier : BaseVerifier
    {
        public class VerifiedChan
        {
            public int ChNum { get; set; }
            public string? QCode { get; set; }
            public string? UCode { get; set; }
            public double Value { get; set; }
        }

        public List<VerifiedChan> VerifiedChans { get; } = new();
        public byte AlarmsLo { get; set; }
        public byte AlarmsHi { get; set; }
    }

    public class MSxVerifier : BaseVerifier
    {
        public class VerifiedChan
        {
            public string Name { get; set; } = string.Empty;
            public string Unit { get; set; } = string.Empty;
            public byte DecimalPlaces { get; set; }
            public string BinDesc0 { get; set; } = string.Empty;
            public string BinDesc1 { get; set; } = string.Empty;
            public byte ModClass { get; set; }
            public double Value { get; set; }
            public bool IsValueCorrect { get; set; }
            public int ValueError { get; set; }
            public bool State { get; set; }
            public bool Alarm1 { get; set; }
            public bool Alarm2 { get; set; }
            public bool RecordActive { get; set; }
        }

        public string Name { get; set; } = string.Empty;
        public DateTime Time { get; set; }
        public bool Out { get; set; }
        public ushort Alarms1 { get; set; }
        public ushort Alarms2 { get; set; }
        public Dictionary<int, VerifiedChan> VerifiedChans { get; } = new();
    }

    /// <summary>
    /// Channel messages whose channels are described by the device itself (name, unit, decimals).
    /// </summary>
    public abstract class DynSensVerifierBase : BaseVerifier
    {
        public class VerifiedChan
        {
            public int ChNum { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Unit { get; set; } = string.Empty;
            public byte DecPlaces { get; set; }
            public string? BinDesc0 { get; set; }
            public string? BinDesc1 { get; set; }
            public bool IsBinary { get; set; }
            public double Value { get; set; }
            public bool State { get; set; }
            public bool AlarmLo { get; set; }
            public bool AlarmHi { get; set; }
        }

        public List<VerifiedChan> VerifiedChans { get; } = new();
    }

    public class P2520Verifier : DynSensVerifierBase
    {
    }

    public class _3rdPtyDevVerifier : DynSensVerifierBase
    {
    }

    public class P8xxxBinInVerifier : DynSensVerifierBase
    {
    }
}
