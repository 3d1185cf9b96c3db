using System.Text;
using WebSensorParserNetStd.Converters;

namespace CdbIngestService.Converters
{
    /// <summary>
    /// DeviceSoapXmlParser
    /// </summary>
    public class DeviceSoapXmlParser
    {
        /// <summary>
        /// Chosen once per process in the static constructor and shared by every parse.
        /// </summary>
        static private readonly Encoding _encoding;

        /// <summary>
        /// Static constructor that initializes the static fields
        /// </summary>
        static DeviceSoapXmlParser()
        {
            // Additional code pages
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Code page 0 means the system default ANSI code page; where there is none (off
            // Windows) it gives a multi-byte default, which the check below replaces.
            _encoding = Encoding.GetEncoding(0);

            // If encoding is not single byte, take other encoding
            if (!_encoding.IsSingleByte)
            {
                // Change encoding to default ISO-8859-1
                _encoding = Encoding.GetEncoding(28591);
            }

        }
        /// <summary>
        /// Parse
        /// </summary>
        /// <param name="payload"></param> 
        /// <returns></returns>
        static public (object, SoapMethodEnum) Parse(byte[] payload)
        {
            // The payload is decoded with a single-byte encoding, so every byte maps to exactly
            // one character whatever the declared XML encoding.
            return Parse(_encoding.GetString(payload));
        }

        /// <summary>
        /// Parse
        /// </summary>
        /// <param name="xml"></param> 
        /// <returns></returns>
        static public (object, SoapMethodEnum) Parse(string xml)
        {
            object? webSensor;
            SoapMethodEnum method;
            // The parser reports the detected SOAP method through the out argument; the object and
            // the method are returned together as a tuple.
            webSensor = WebSensorXmlConverter.Parse(xml, out method);
            return (webSensor, method);
        }


    }
}
