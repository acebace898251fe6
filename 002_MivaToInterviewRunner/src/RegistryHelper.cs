/*
 * Registry access by full path. Compiled into the InterviewRunner and, as a linked file, into the
 * agent, so each part uses the registry that it is built against.
 */
using Microsoft.Win32;

namespace MivaTo.InterviewRunner
{
    internal static class RegistryHelper
    {
        private const string CloudAccountsPath = @"Software\ralraRio\MivaTo\DesktopConnectedClouds";

        /// <summary>
        /// Takes a path that starts with the hive name, e.g. "HKEY_CURRENT_USER\Software\…\". Callers
        /// set, create or delete under the key they get, so it is handed back writable and is
        /// created when missing.
        /// </summary>
        public static RegistryKey GetRegistryKey(string path, bool writable, bool createSubkey)
        {
            int separator = path.IndexOf('\\');
            string hive = separator < 0 ? path : path.Substring(0, separator);
            string subPath = separator < 0 ? "" : path.Substring(separator + 1).TrimEnd('\\');

            RegistryKey root = hive.ToUpperInvariant() switch
            {
                "HKEY_CURRENT_USER" => Registry.CurrentUser,
                "HKEY_CLASSES_ROOT" => Registry.ClassesRoot,
                _ => throw new ArgumentException("Unsupported registry hive: " + hive, nameof(path)),
            };

            return subPath.Length == 0 ? root : root.CreateSubKey(subPath);
        }

        /// <summary>
        /// The drive letter that CloudAccountsRegistryStorage gave the tenant, or null when none is stored.
        /// </summary>
        public static string? GetDriveLetter(string serverUrl, string username, string accountGuid)
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey($"{CloudAccountsPath}\\{serverUrl}\\{username}\\{accountGuid}");
            return key?.GetValue("DriveLetter") as string;
        }
    }
}
