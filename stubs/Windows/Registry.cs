// Stand-in for the Windows registry, compiled into the plug-in where the OS is not Windows. Keys
// and values are kept in registry.json in the stand-in machine folder: an object per full key name
// (HKEY_LOCAL_MACHINE\SOFTWARE\...) holding value names with string or number values. Names match
// without regard to case.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");

        /// <summary>
        /// Null when the key does not exist, the default when only the value is missing.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            if (!RegistryKey.Exists(keyName))
            {
                return null;
            }
            return new RegistryKey(keyName).GetValue(valueName) ?? defaultValue;
        }

        public static void SetValue(string keyName, string valueName, object value)
        {
            new RegistryKey(keyName).SetValue(valueName, value);
        }
    }

    internal class RegistryKey : IDisposable
    {
        private readonly string _name;

        internal RegistryKey(string name)
        {
            _name = name;
        }

        private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("STUBS_MACHINE") ?? Directory.GetCurrentDirectory(), "registry.json");

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            return Exists(_name + "\\" + name) ? new RegistryKey(_name + "\\" + name) : null;
        }

        public RegistryKey CreateSubKey(string name, bool writable)
        {
            var keys = Load();
            keys[_name + "\\" + name] ??= new JsonObject();
            Save(keys);
            return new RegistryKey(_name + "\\" + name);
        }

        public object GetValue(string name)
        {
            var value = Load()[_name]?[name];
            if (value == null)
            {
                return null;
            }
            return value.GetValueKind() == JsonValueKind.Number ? value.GetValue<int>() : value.GetValue<string>();
        }

        public void SetValue(string name, object value)
        {
            var keys = Load();
            keys[_name] ??= new JsonObject();
            keys[_name][name] = JsonSerializer.SerializeToNode(value, value.GetType());
            Save(keys);
        }

        /// <summary>
        /// The stand-in holds no handle, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// A key exists when it is named, or when a key below it is.
        /// </summary>
        internal static bool Exists(string name)
        {
            return Load().Any(k => k.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                || k.Key.StartsWith(name + "\\", StringComparison.OrdinalIgnoreCase));
        }

        private static JsonObject Load()
        {
            var options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
            return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath), options).AsObject() : new JsonObject(options);
        }

        private static void Save(JsonObject keys)
        {
            File.WriteAllText(FilePath, keys.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
