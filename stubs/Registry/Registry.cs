/*
 * STAND-IN for the Windows registry (Microsoft.Win32.Registry, RegistryKey, RegistryValueKind),
 * compiled into the agent only when not building on Windows: Mono's registry splits key names at
 * '/', can't store a bool as a string, caches values per path and lower-cases names. As on Windows,
 * only '\' separates key names (a trailing one is ignored), names keep their case and compare
 * without it, the default value has the empty name and values are stored as strings. The whole tree
 * lives in one JSON file, ~/.mivato-registry.json (MIVATO_REGISTRY_FILE names another), read and
 * written on every call. Only the members the agent calls are here.
 */
using System.Text.Json;

namespace Microsoft.Win32
{
    internal enum RegistryValueKind
    {
        String = 1,
    }

    internal static class Registry
    {
        public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", writable: true);
        /// <summary>
        /// Unlike Windows, where HKEY_CLASSES_ROOT is a merged view of the machine's and the user's
        /// Software\Classes keys, this root is a separate branch of the same file and shares
        /// nothing with CurrentUser.
        /// </summary>
        public static readonly RegistryKey ClassesRoot = new("HKEY_CLASSES_ROOT", writable: true);
    }

    internal sealed class RegistryKey : IDisposable
    {
        private static readonly object Sync = new();
        private readonly string _path;
        private readonly bool _writable;

        internal RegistryKey(string path, bool writable)
        {
            _path = path;
            _writable = writable;
        }

        public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey? OpenSubKey(string name, bool writable) =>
            Use(false, tree => tree.Keys.FirstOrDefault(k => Same(k, Child(name))) is string path ? new RegistryKey(path, writable) : null);

        public RegistryKey CreateSubKey(string name)
        {
            return Use(true, tree =>
            {
                string path = _path;
                foreach (string segment in Segments(name))
                {
                    path = tree.Keys.FirstOrDefault(k => Same(k, path + "\\" + segment)) ?? path + "\\" + segment;
                    if (!tree.ContainsKey(path))
                        tree[path] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                return new RegistryKey(path, writable: true);
            });
        }

        public void DeleteSubKeyTree(string name) => DeleteSubKeyTree(name, throwOnMissingSubKey: true);

        public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
        {
            Use(true, tree =>
            {
                string path = Child(name);
                string[] doomed = tree.Keys.Where(k => Same(k, path) || k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (doomed.Length == 0 && throwOnMissingSubKey)
                    throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
                foreach (string key in doomed)
                    tree.Remove(key);
                return true;
            });
        }

        public string[] GetSubKeyNames() =>
            Use(false, tree => tree.Keys
                .Where(k => k.StartsWith(_path + "\\", StringComparison.OrdinalIgnoreCase) && k.IndexOf('\\', _path.Length + 1) < 0)
                .Select(k => k.Substring(_path.Length + 1))
                .ToArray());

        public object? GetValue(string? name) =>
            Use(false, tree => tree.TryGetValue(_path, out var values) && values.TryGetValue(name ?? "", out string value) ? value : null);

        /// <summary>
        /// Unlike the Windows class, which infers the kind from the value (an int becomes a DWORD
        /// and reads back as an int), this stub stores the text, so GetValue returns a string.
        /// </summary>
        public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.String);

        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            Use(true, tree =>
            {
                if (!tree.TryGetValue(_path, out var values))
                    throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
                values[name ?? ""] = value.ToString();
                return true;
            });
        }

        /// <summary>
        /// Unlike the Windows class, whose disposed keys throw ObjectDisposedException, a key here
        /// keeps working after disposal.
        /// </summary>
        public void Dispose()
        {
        }

        private string Child(string name) => string.Join("\\", new[] { _path }.Concat(Segments(name)));

        private static IEnumerable<string> Segments(string name) => name.TrimEnd('\\').Split('\\');

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private T Use<T>(bool write, Func<Dictionary<string, Dictionary<string, string>>, T> action)
        {
            if (write && !_writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key.");

            lock (Sync)
            {
                string file = Environment.GetEnvironmentVariable("MIVATO_REGISTRY_FILE")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mivato-registry.json");
                var stored = File.Exists(file)
                    ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))
                    : new Dictionary<string, Dictionary<string, string>>();
                var tree = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in stored)
                    tree[key.Key] = new Dictionary<string, string>(key.Value, StringComparer.OrdinalIgnoreCase);

                T result = action(tree);
                if (write)
                    File.WriteAllText(file, JsonSerializer.Serialize(tree, new JsonSerializerOptions { WriteIndented = true }));
                return result;
            }
        }
    }
}
