// Stand-in for the maker's device-message library (WebSensorParserNetStd.Converters): reads the SOAP
// messages of shared/device-formats.md into the verifier types of WebSensorParser.Verifiers.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WebSensorParser.Verifiers;

namespace WebSensorParserNetStd.Converters
{
    /// <summary>
    /// The SOAP message kinds; none means no message was recognised.
    /// </summary>
    public enum SoapMethodEnum
    {
        none,
        Txxxx,
        Hx2xx,
        Hx4xx,
        Tx1xxCO2,
        Hx2xxCO2,
        Hx0xxCO2,
        P85xx,
        P8xxxTRh,
        P4020s,
        P2520,
        _3rdPartyDev,
        P8xxxBinIn
    }

    public static class WebSensorXmlConverter
    {
        /// <summary>
        /// Text that is not well-formed XML throws XmlException; well-formed XML that is no known
        /// message throws InvalidDataException.
        /// </summary>
        public static object Parse(string xml, out SoapMethodEnum method)
        {
            var doc = XDocument.Parse(xml);
            var body = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Body")
                ?? throw new InvalidDataException("SOAP envelope has no Body.");
            var msg = body.Elements().FirstOrDefault()
                ?? throw new InvalidDataException("SOAP Body holds no message.");

            switch (msg.Name.LocalName)
            {
                case "InsertTx5xxSample":
                    method = SoapMethodEnum.Txxxx;
                    return ReadTxxxx(msg, new TxxxxVerifier());
                case "InsertHx2xxSample":
                case "InsertHx4xxSample":
                    method = msg.Name.LocalName == "InsertHx2xxSample" ? SoapMethodEnum.Hx2xx : SoapMethodEnum.Hx4xx;
                    var hx = ReadTxxxx(msg, new HxxxxVerifier());
                    hx.Re1 = Bool(msg, "re1");
                    hx.Re2 = Bool(msg, "re2");
                    hx.In1 = Bool(msg, "in1");
                    hx.In2 = Bool(msg, "in2");
                    hx.In3 = Bool(msg, "in3");
                    hx.Diag.HasBinInputs = Text(msg, "in1") != null;
                    return hx;
                case "InsertTx5xxCO2Sample":
                    method = SoapMethodEnum.Tx1xxCO2;
                    return ReadCO2(msg, new TxxxxCO2Verifier());
                case "InsertHx2xxCO2Sample":
                case "InsertHx0xxCO2Sample":
                    method = msg.Name.LocalName == "InsertHx2xxCO2Sample" ? SoapMethodEnum.Hx2xxCO2 : SoapMethodEnum.Hx0xxCO2;
                    var hxCo2 = ReadCO2(msg, new HxxxxCO2Verifier());
                    hxCo2.Re1 = Bool(msg, "re1");
                    hxCo2.Re2 = Bool(msg, "re2");
                    return hxCo2;
                case "InsertP85xxSample":
                    method = SoapMethodEnum.P85xx;
                    return ReadP85xx(msg);
                case "InsertP2520Sample":
                    method = SoapMethodEnum.P2520;
                    return ReadDynSens(msg, new P2520Verifier());
                case "Insert3rdPartyDevSample":
                    method = SoapMethodEnum._3rdPartyDev;
                    return ReadDynSens(msg, new _3rdPtyDevVerifier());
                case "InsertP8xxxBinInSample":
                    method = SoapMethodEnum.P8xxxBinIn;
                    return ReadDynSens(msg, new P8xxxBinInVerifier());
                case "InsertP8xxxSample":
                    method = SoapMethodEnum.P8xxxTRh;
                    return ReadP8xxx(msg);
                case "InsertP4020sSample":
                    method = SoapMethodEnum.P4020s;
                    return ReadMsx(msg);
                default:
                    throw new InvalidDataException($"Unknown SOAP message '{msg.Name.LocalName}'.");
            }
        }

        private static T ReadTxxxx<T>(XElement msg, T v) where T : TxxxxVerifier
        {
            ReadFlat(msg, v);
            v.PressureU = Text(msg, "pressureU") ?? "n/a";
            v.Pressure = Double(msg, "pressure");
            if (v.PressureU != "n/a")
            {
                v.Diag.Quantities.Add(TxHxDiag.QuantityEnum.Pressure);
            }
            return v;
        }

        private static T ReadCO2<T>(XElement msg, T v) where T : TxxxxCO2Verifier
        {
            ReadFlat(msg, v);
            v.CO2 = Int(msg, "co2");
            v.Lev1 = Bool(msg, "lev1");
            v.Lev2 = Bool(msg, "lev2");
            v.Lev3 = Bool(msg, "lev3");
            return v;
        }

        /// <summary>
        /// The elements every flat message has; a quantity is present when its unit or value says so.
        /// </summary>
        private static void ReadFlat(XElement msg, FlatVerifier v)
        {
            ReadHeader(msg, v, "passKey", "device", "timer");
            v.TempU = Text(msg, "tempU") ?? "n/a";
            v.CompTypeCDB = Text(msg, "compType") ?? "n/a";
            v.Temp = Double(msg, "temp");
            v.RelHum = Text(msg, "relHum") == null ? -9999 : Double(msg, "relHum");
            v.CompQuant = Double(msg, "compQuant");
            (v.AlarmsLo, v.AlarmsHi) = AlarmBytes(Text(msg, "alarms"));
            if (v.TempU != "n/a")
            {
                v.Diag.Quantities.Add(TxHxDiag.QuantityEnum.Temp);
            }
            if (v.RelHum != -9999)
            {
                v.Diag.Quantities.Add(TxHxDiag.QuantityEnum.RelHum);
            }
            if (v.CompTypeCDB != "n/a")
            {
                v.Diag.Quantities.Add(TxHxDiag.QuantityEnum.CompQuant);
            }
        }

        private static P85xxVerifier ReadP85xx(XElement msg)
        {
            var v = new P85xxVerifier();
            ReadHeader(msg, v, "passKey", "device", "timer");
            v.TempU = Text(msg, "tempU") ?? "n/a";
            var temps = new double[4];
            for (int n = 1; n <= 4; n++)
            {
                if (Text(msg, "temp" + n) != null)
                {
                    v.Diag.Channels.Add(n);
                    temps[n - 1] = Double(msg, "temp" + n);
                }
            }
            (v.Temp1, v.Temp2, v.Temp3, v.Temp4) = (temps[0], temps[1], temps[2], temps[3]);
            (v.AlarmsLo, v.AlarmsHi) = AlarmBytes(Text(msg, "alarms"));
            return v;
        }

        private static T ReadDynSens<T>(XElement msg, T v) where T : DynSensVerifierBase
        {
            ReadHeader(msg, v, "sn", "kind", "tmr");
            foreach (var (num, ch) in Channels(msg))
            {
                string? b0 = Text(ch, "b0");
                string? b1 = Text(ch, "b1");
                string? alarm = Text(ch, "a");
                double value = Double(ch, "v");
                v.VerifiedChans.Add(new DynSensVerifierBase.VerifiedChan
                {
                    ChNum = num,
                    Name = Text(ch, "n") ?? string.Empty,
                    Unit = Text(ch, "u") ?? string.Empty,
                    DecPlaces = (byte)Int(ch, "p"),
                    Value = value,
                    AlarmLo = alarm == "lo",
                    AlarmHi = alarm == "hi",
                    IsBinary = b0 != null && b1 != null,
                    BinDesc0 = b0,
                    BinDesc1 = b1,
                    State = b0 != null && b1 != null && value != 0
                });
            }
            return v;
        }

        private static P8xxxVerifier ReadP8xxx(XElement msg)
        {
            var v = new P8xxxVerifier();
            ReadHeader(msg, v, "sn", "kind", "tmr");
            foreach (var (num, ch) in Channels(msg))
            {
                v.VerifiedChans.Add(new P8xxxVerifier.VerifiedChan
                {
                    ChNum = num,
                    QCode = Text(ch, "q"),
                    UCode = Text(ch, "u"),
                    Value = Double(ch, "v")
                });
                SetAlarmBit(Text(ch, "a"), num - 1, out bool lo, out bool hi);
                v.AlarmsLo |= (byte)(lo ? 1 << (num - 1) : 0);
                v.AlarmsHi |= (byte)(hi ? 1 << (num - 1) : 0);
            }
            return v;
        }

        private static MSxVerifier ReadMsx(XElement msg)
        {
            var v = new MSxVerifier();
            ReadHeader(msg, v, "sn", "kind", "tmr");
            v.Name = Text(msg, "name") ?? string.Empty;
            string? time = Text(msg, "time");
            v.Time = time == null ? default : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            v.Out = Bool(msg, "out");
            foreach (var (num, ch) in Channels(msg))
            {
                if (num < 1 || num > 16)
                {
                    continue;
                }
                string raw = Text(ch, "v") ?? "0";
                var chan = new MSxVerifier.VerifiedChan
                {
                    Name = Text(ch, "n") ?? string.Empty,
                    Unit = Text(ch, "u") ?? string.Empty,
                    DecimalPlaces = (byte)Int(ch, "p"),
                    BinDesc0 = Text(ch, "b0") ?? string.Empty,
                    BinDesc1 = Text(ch, "b1") ?? string.Empty,
                    ModClass = (byte)Int(ch, "m"),
                    State = Bool(ch, "s"),
                    Alarm1 = Bool(ch, "a1"),
                    Alarm2 = Bool(ch, "a2"),
                    RecordActive = Bool(ch, "r"),
                    IsValueCorrect = !raw.StartsWith("Error", StringComparison.Ordinal)
                };
                if (chan.IsValueCorrect)
                {
                    chan.Value = ParseDouble(raw, "v");
                }
                else
                {
                    chan.ValueError = int.Parse(raw.Substring("Error".Length), CultureInfo.InvariantCulture);
                }
                v.VerifiedChans[num] = chan;
                v.Alarms1 |= (ushort)(chan.Alarm1 ? 1 << (num - 1) : 0);
                v.Alarms2 |= (ushort)(chan.Alarm2 ? 1 << (num - 1) : 0);
            }
            return v;
        }

        private static void ReadHeader(XElement msg, BaseVerifier v, string passKey, string device, string timer)
        {
            v.PassKey = Int(msg, passKey, required: true);
            v.Device = Int(msg, device, required: true);
            v.Timer = Int(msg, timer);
        }

        /// <summary>
        /// Enabled channels as (number, element): elements c1 .. cN, or &lt;c i="N"&gt;; e=0 leaves a
        /// channel out.
        /// </summary>
        private static IEnumerable<(int, XElement)> Channels(XElement msg)
        {
            foreach (var el in msg.Elements())
            {
                var m = Regex.Match(el.Name.LocalName, @"^c(\d*)$");
                if (!m.Success)
                {
                    continue;
                }
                string? num = m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : (string?)el.Attribute("i");
                if (num == null || Text(el, "e") == "0")
                {
                    continue;
                }
                yield return (int.Parse(num, CultureInfo.InvariantCulture), el);
            }
        }

        /// <summary>
        /// Token i of "no,lo,hi,..." sets bit i of the low or the high alarm byte.
        /// </summary>
        private static (byte, byte) AlarmBytes(string? alarms)
        {
            byte lo = 0, hi = 0;
            if (string.IsNullOrWhiteSpace(alarms))
            {
                return (lo, hi);
            }
            string[] tokens = alarms.Split(',');
            for (int i = 0; i < tokens.Length && i < 8; i++)
            {
                SetAlarmBit(tokens[i].Trim(), i, out bool isLo, out bool isHi);
                lo |= (byte)(isLo ? 1 << i : 0);
                hi |= (byte)(isHi ? 1 << i : 0);
            }
            return (lo, hi);
        }

        private static void SetAlarmBit(string? token, int index, out bool lo, out bool hi)
        {
            if (token != null && token != "no" && token != "lo" && token != "hi")
            {
                throw new InvalidDataException($"Alarm {index + 1} has an unknown state '{token}'.");
            }
            lo = token == "lo";
            hi = token == "hi";
        }

        private static string? Text(XElement parent, string name)
            => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

        private static bool Bool(XElement parent, string name) => Text(parent, name) == "1";

        private static int Int(XElement parent, string name, bool required = false)
        {
            string? s = Text(parent, name);
            if (s == null && !required)
            {
                return 0;
            }
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                throw new InvalidDataException($"Element '{name}' is not a whole number.");
            }
            return value;
        }

        private static double Double(XElement parent, string name)
        {
            string? s = Text(parent, name);
            return s == null ? 0 : ParseDouble(s, name);
        }

        private static double ParseDouble(string s, string name)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                throw new InvalidDataException($"Element '{name}' is not a number.");
            }
            return value;
        }
    }
}
