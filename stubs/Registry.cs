/*
 * Stand-in for Microsoft.Win32.Registry and RegistryKey, which throw on Linux. Compiled into the
 * program only when it is not built on Windows (see src/SylaTra.csproj); on Windows the real
 * registry is used. Only the members that RegistrySettings and SettingsExport call are here. Values are kept
 * in memory per key path, for the life of the process.
 */
using System.Collections.Concurrent;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER");
    }

    internal sealed class RegistryKey : IDisposable
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> Keys = new();
        private readonly ConcurrentDictionary<string, object> values_;

        internal RegistryKey(string path)
        {
            Name = path;
            values_ = Keys.GetOrAdd(path.ToLowerInvariant(), _ => new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        public string Name { get; }

        public RegistryKey CreateSubKey(string subkey)
        {
            return new RegistryKey(Name + "\\" + subkey);
        }

        public object GetValue(string name)
        {
            return GetValue(name, null);
        }

        public object GetValue(string name, object defaultValue)
        {
            return values_.TryGetValue(name ?? string.Empty, out object value) ? value : defaultValue;
        }

        public string[] GetValueNames()
        {
            return values_.Keys.ToArray();
        }

        public void SetValue(string name, object value)
        {
            ArgumentNullException.ThrowIfNull(value);
            values_[name ?? string.Empty] = value;
        }

        /// <summary>
        /// Throws for a missing value, as the registry does.
        /// </summary>
        public void DeleteValue(string name)
        {
            if (!values_.TryRemove(name ?? string.Empty, out _))
                throw new ArgumentException("No value exists with that name.", nameof(name));
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
