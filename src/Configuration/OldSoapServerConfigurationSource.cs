/*
 * Loads settings from two subkeys of a fixed key in the 32-bit view of the local-machine registry
 * and hands them to the .NET configuration system. The extension method adds a source, the source
 * builds a provider, and the provider's Load turns the database subkey into one SQL Server
 * connection string and the HTTP server subkey into HttpServer settings. If a required key or
 * value is absent, Load throws, which stops the configuration build. Optional values fall back to
 * the defaults of a new HttpServerOptions instance.
 */
using CdbIngestService.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;

namespace CdbIngestService.Configuration
{
    /// <summary>
    /// Extension
    /// </summary>
    public static class OldSoapServerConfigurationExtensions
    {
        /// <summary>
        /// Add OldSoapServerConfiguration
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>
        public static IConfigurationBuilder AddOldSoapServerConfiguration(this IConfigurationBuilder builder)
            => builder.Add(new OldSoapServerConfigurationSource());
    }

    /// <summary>
    /// OldSoapServerConfigurationSource
    /// </summary>
    public sealed class OldSoapServerConfigurationSource : IConfigurationSource
    {
        /// <summary>
        /// Build
        /// </summary>
        /// <param name="builder"></param>
        /// <returns></returns>
        public IConfigurationProvider Build(IConfigurationBuilder builder)
            => new OldSoapServerConfigurationProvider();
    }

    /// <summary>
    /// OldSoapServerConfigurationProvider
    /// </summary>
    public sealed class OldSoapServerConfigurationProvider : ConfigurationProvider
    {
        /// <summary>
        /// The 32-bit view means that on 64-bit Windows the values come from the redirected 32-bit
        /// part of the hive.
        /// </summary>
        private static readonly RegistryHive Hive = RegistryHive.LocalMachine;
        private static readonly RegistryView View = RegistryView.Registry32;

        private const string BasePath = @"SOFTWARE\PeldaZo\DldbSoapServer";
        private const string DbSec = "DbConnPars";
        private const string HttpSrvSec = "HttpServer";

        // old keys
        private const string DriverIdKey = "DriverID";
        private const string ServerKey = "Server";
        private const string OSAuthentKey = "OSAuthent";
        private const string UserNameKey = "User_Name";
        private const string PasswordKey = "Password";
        private const string DatabaseKey = "Database";
        /// <summary>
        /// Value names under the HTTP server subkey, of which only Port is required.
        /// </summary>
        private const string PortKey = "Port";
        private const string PortSslKey = "PortSsl";
        private const string CaCertWS2Key = "CaCertWS2";
        private const string CaCertWifiSensKey = "CaCertWifiSens";
        private const string CaCertULoggerKey = "CaCertULogger";
        private const string HttpsRequiredWS2Key = "HttpsRequiredWS2";
        private const string HttpsRequiredWifiSensKey = "HttpsRequiredWifiSens";
        private const string HttpsRequiredULoggerKey = "HttpsRequiredULogger";

        /// <summary>
        /// Load
        /// </summary>
        public override void Load()
        {
            using var root = RegistryKey.OpenBaseKey(Hive, View);
            using var basePath = root.OpenSubKey(BasePath, writable: false);

            // OpenSubKey returns null when a key is absent, so each missing key is reported with
            // its full path.
            if (basePath == null)
            {
                throw new InvalidOperationException($@"Registry key '{Hive}\{BasePath}' was not found.");
            }

            // Keys are compared without regard to case, the same way configuration lookups compare
            // them.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var dbPath = $@"{Hive}\{BasePath}\{DbSec}";
            using (var dbSec = basePath.OpenSubKey(DbSec, writable: false))
            {
                if (dbSec == null)
                {
                    throw new InvalidOperationException($@"Registry key '{dbPath}' was not found.");
                }

                // All five values are required, so User_Name and Password must exist even when OS
                // authentication is chosen and they go unused.
                var server = RegGetStrRequired(dbSec, ServerKey, dbPath);
                var osAuthent = RegGetStrRequired(dbSec, OSAuthentKey, dbPath);
                var user = RegGetStrRequired(dbSec, UserNameKey, dbPath);
                var passwordEnc = RegGetStrRequired(dbSec, PasswordKey, dbPath);
                var database = RegGetStrRequired(dbSec, DatabaseKey, dbPath);

                var password = DecryptPwd(passwordEnc);

                string dbConStr = $"Server={server};Database={database};Integrated Security=True;Encrypt=True;TrustServerCertificate=False;";
                // Integrated Security stays only when OSAuthent is Yes in any casing. Any other
                // text, such as No or an empty string, switches to a SQL login with the decrypted
                // password.
                if (!osAuthent.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                {
                    dbConStr = $"Server={server};Database={database};User Id={user};Password={password};Encrypt=True;TrustServerCertificate=False;";
                }
                // The colon makes this the DbConStr key of the StoreService section, so options
                // bound to that section receive it.
                dict["StoreService:DbConStr"] = dbConStr;
            }

            var httpSrvPath = $@"{Hive}\{BasePath}\{HttpSrvSec}";
            using (var httpSrvSec = basePath.OpenSubKey(HttpSrvSec, writable: false))
            {
                if (httpSrvSec == null)
                {
                    throw new InvalidOperationException($@"Registry key '{httpSrvPath}' was not found.");
                }

                // A fresh options instance supplies the class's own defaults for values that are
                // absent or empty.
                var defaultValues = new HttpServerOptions();

                dict["HttpServer:Port"] = RegGetIntRequired(httpSrvSec, PortKey, httpSrvPath);
                // Because the default is null, PortSsl becomes null when the value is missing or
                // is not an integer.
                dict["HttpServer:PortSsl"] = RegGetInt(httpSrvSec, PortSslKey, httpSrvPath, null);
                dict["HttpServer:CaCertWS2"] = RegGetStr(httpSrvSec, CaCertWS2Key, httpSrvPath, defaultValues.CaCertWS2);
                dict["HttpServer:CaCertWifiSens"] = RegGetStr(httpSrvSec, CaCertWifiSensKey, httpSrvPath, defaultValues.CaCertWifiSens);
                dict["HttpServer:CaCertULogger"] = RegGetStr(httpSrvSec, CaCertULoggerKey, httpSrvPath, defaultValues.CaCertULogger);
                // Booleans are stored as the text True or False, which the configuration binder
                // parses back.
                dict["HttpServer:HttpsRequiredWS2"] = RegGetBool(httpSrvSec, HttpsRequiredWS2Key, httpSrvPath, defaultValues.HttpsRequiredWS2).ToString();
                dict["HttpServer:HttpsRequiredWifiSens"] = RegGetBool(httpSrvSec, HttpsRequiredWifiSensKey, httpSrvPath, defaultValues.HttpsRequiredWifiSens).ToString();
                dict["HttpServer:HttpsRequiredULogger"] = RegGetBool(httpSrvSec, HttpsRequiredULoggerKey, httpSrvPath, defaultValues.HttpsRequiredULogger).ToString();
            }

            // Data is replaced only after every read has succeeded, so an exception leaves the
            // earlier data in place.
            Data = dict;
        }

        /// <summary>
        /// Returns the text rather than the parsed number, because int.TryParse serves only as a
        /// check. For example, a DWORD 8080 arrives as a boxed int and comes back as "8080", while
        /// a string "80a" throws.
        /// </summary>
        static private string RegGetIntRequired(RegistryKey sec, string key, string secPath)
        {
            var txt = sec.GetValue(key)?.ToString();
            if (txt == null)
            {
                throw new InvalidOperationException($@"Registry value '{secPath}\{key}' was not found.");
            }
            if (!int.TryParse(txt, out _))
            {
                throw new InvalidOperationException($@"Registry value '{secPath}\{key}' is not a valid integer.");
            }
            return txt;
        }

        /// <summary>
        /// A missing or non-numeric value yields defaultValue instead of throwing.
        /// </summary>
        static private string RegGetInt(RegistryKey sec, string key, string secPath, string defaultValue)
        {
            var s = sec.GetValue(key)?.ToString() ?? defaultValue;
            if (!int.TryParse(s, out _))
            {
                return defaultValue;
            }
            return s;
        }

        static private string RegGetStrRequired(RegistryKey sec, string key, string secPath)
        {
            var val = sec.GetValue(key)?.ToString();
            if (val == null)
            {
                throw new InvalidOperationException($@"Registry value '{secPath}\{key}' was not found.");
            }
            return val;
        }


        /// <summary>
        /// Empty or whitespace-only values count as missing here, whereas RegGetStrRequired returns
        /// an empty string as it is.
        /// </summary>
        static private string RegGetStr(RegistryKey sec, string key, string secPath, string defaultValue)
        {
            var val = sec.GetValue(key)?.ToString();
            if (string.IsNullOrWhiteSpace(val))
            {
                return defaultValue;
            }
            return val;
        }


        /// <summary>
        /// Only the trimmed text 1 or 0 is recognised. Anything else, including true, false or an
        /// absent value, gives defaultValue, and a DWORD 1 converts to the text 1 and so reads as
        /// true.
        /// </summary>
        static private bool RegGetBool(RegistryKey sec, string key, string secPath, bool defaultValue)
        {
            string s = sec.GetValue(key)?.ToString()?.Trim() ?? string.Empty;
            if (s == "1")
            {
                return true;
            }
            if (s == "0")
            {
                return false;
            }
            return defaultValue;
        }

        /// <summary>
        /// Legacy password decryption pattern:
        /// passwordxor[i] = passwordenc[i] ^ 0xBA
        /// </summary>
        private static string DecryptPwd(string encryptedPwd)
        {
            // An empty stored password gives an empty string before any encoding is set up.
            if (string.IsNullOrEmpty(encryptedPwd))
            {
                return string.Empty;
            }

            // Additional code pages
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            Encoding enc = Encoding.GetEncoding(0);
            // If encoding is not single byte, take other encoding
            if (!enc.IsSingleByte)
            {
                // Change encoding to default ISO-8859-1
                enc = Encoding.GetEncoding(28591);
            }

            // The chosen encoding is single-byte, so each character maps to exactly one byte and
            // the XOR works per character. The same encoding turns the bytes back, so a
            // three-character input yields a three-character password.
            var orig = enc.GetBytes(encryptedPwd);
            var decrypted = new byte[orig.Length];
            for (int i = 0; i < orig.Length; i++)
            {
                // XOR with the same constant is its own inverse, so this single step both encrypts
                // and decrypts.
                decrypted[i] = (byte)(orig[i] ^ 0xBA);
            }
            return enc.GetString(decrypted);
        }
    }
}
