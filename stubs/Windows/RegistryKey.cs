// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey), compiled into the service on
// non-Windows builds only: keys and values come from the JSON file named by REGISTRY_FILE.
using System.Text.Json;

namespace Microsoft.Win32
{
    /// <summary>
    /// A registry key read from a JSON export: key paths such as
    /// "HKEY_LOCAL_MACHINE\\SOFTWARE\\..." mapping to { value name: string or number }. Names are
    /// case-insensitive; the view is not modelled.
    /// </summary>
    public sealed class RegistryKey : IDisposable
    {
        private readonly Dictionary<string, Dictionary<string, object>> _keys;
        private readonly string _path;

        private RegistryKey(Dictionary<string, Dictionary<string, object>> keys, string path)
        {
            _keys = keys;
            _path = path;
        }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            string hive = hKey == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : hKey.ToString();
            return new RegistryKey(Load(), hive);
        }

        private static Dictionary<string, Dictionary<string, object>> Load()
        {
            var keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            string? file = Environment.GetEnvironmentVariable("REGISTRY_FILE");
            if (string.IsNullOrEmpty(file))
            {
                return keys;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            foreach (var key in doc.RootElement.EnumerateObject())
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var value in key.Value.EnumerateObject())
                {
                    values[value.Name] = value.Value.ValueKind == JsonValueKind.Number
                        ? value.Value.GetInt32()
                        : value.Value.GetString() ?? string.Empty;
                }
                keys[key.Name.TrimEnd('\\')] = values;
            }
            return keys;
        }

        /// <summary>
        /// Null when no key of that path (or below it) is in the file, as the real OpenSubKey does.
        /// </summary>
        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            string path = _path + "\\" + name.Trim('\\');
            bool exists = _keys.Keys.Any(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase));
            return exists ? new RegistryKey(_keys, path) : null;
        }

        public object? GetValue(string? name)
            => _keys.TryGetValue(_path, out var values) && values.TryGetValue(name ?? string.Empty, out var value) ? value : null;

        public void Dispose()
        {
        }
    }
}
