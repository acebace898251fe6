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
        /// Takes a path under "HKEY_CURRENT_USER\" (a trailing backslash allowed). Callers set, create
        /// or delete under the key they get, so it is handed back writable and is created when missing.
        /// </summary>
        public static RegistryKey GetRegistryKey(string path, bool writable, bool createSubkey)
        {
            const string hive = @"HKEY_CURRENT_USER\";
            if (!path.StartsWith(hive, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Not a HKEY_CURRENT_USER path: " + path, nameof(path));

            return Registry.CurrentUser.CreateSubKey(path.Substring(hive.Length).TrimEnd('\\'));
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
