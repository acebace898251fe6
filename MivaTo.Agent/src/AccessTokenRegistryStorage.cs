/*
 * Keeps agent access tokens in the current user's registry, one subkey per server, account and
 * user under registryPathBase. Load reads every subkey back into DTOs, GetAccessToken picks one
 * from that list, and UpsertAccessToken replaces one subkey with four string values. Nothing is
 * cached: each lookup reads the registry again, so a token written by UpsertAccessToken is seen by
 * the next GetAccessToken.
 */
using MivaTo.Agent.Models;
using Microsoft.Win32;

namespace MivaTo.Agent;

public static class AccessTokenRegistryStorage
{
    private static string registryPathBase = @"Software\ralraRio\MivaTo\AgentAccessTokens";

    public static AccessTokenDto? GetAccessToken(string serverUrl, string accountIdentifier, string username)
    {
        AccessTokenDto[] accessTokens = Load();

        if (accessTokens == null || accessTokens.Length == 0)
        {
            return null;
        }

        return accessTokens.FirstOrDefault(t =>
            !string.IsNullOrEmpty(t.ServerUrl) &&
            t.ServerUrl.Equals(serverUrl, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(t.AccountIdentifier) &&
            t.AccountIdentifier.Equals(accountIdentifier, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(t.Username) &&
            t.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
    }

    public static AccessTokenDto UpsertAccessToken(AccessTokenDto upsertedAccount)
    {
        Load();

        string subkeyName = $"{upsertedAccount.ServerUrl}/{upsertedAccount.AccountIdentifier}/{upsertedAccount.Username}/".ToLower();

        using RegistryKey registryKey = RegistryHelper
            .GetRegistryKey(
                @"HKEY_CURRENT_USER\" + registryPathBase + @"\",
                writable: false,
                createSubkey: false);

        // Removing the old subkey first drops values left by an earlier write; a missing subkey is
        // ignored, so a first insert works too.
        registryKey.DeleteSubKeyTree(subkeyName, throwOnMissingSubKey: false);

        using RegistryKey subregistryKey = RegistryHelper
            .GetRegistryKey(
                $"HKEY_CURRENT_USER\\{registryPathBase}\\{subkeyName}\\",
                writable: false,
                createSubkey: false);

        // A null field makes SetValue throw, after the values above it have been written.
        subregistryKey.SetValue("AccessToken", upsertedAccount.AccessToken, RegistryValueKind.String);
        subregistryKey.SetValue("ServerUrl", upsertedAccount.ServerUrl, RegistryValueKind.String);
        subregistryKey.SetValue("UserName", upsertedAccount.Username, RegistryValueKind.String);
        subregistryKey.SetValue("AccountIdentifier", upsertedAccount.AccountIdentifier, RegistryValueKind.String);

        return upsertedAccount;
    }

    /// <summary>
    /// A missing base key gives an empty array, and a missing value gives a null field.
    /// </summary>
    public static AccessTokenDto[] Load()
    {
        List<AccessTokenDto> entries = new List<AccessTokenDto>();

        try
        {
            using RegistryKey? baseKey = Registry.CurrentUser.OpenSubKey(registryPathBase);

            if (baseKey != null)
            {
                string[] subKeyEntries = baseKey.GetSubKeyNames();

                foreach (string subKeyEntry in subKeyEntries)
                {
                    string subKeyPath = registryPathBase + "\\" + subKeyEntry + "\\";
                    using RegistryKey? subKey = Registry.CurrentUser.OpenSubKey(subKeyPath);

                    if (subKey != null)
                    {
                        AccessTokenDto accountEntry = new AccessTokenDto
                        {
                            AccessToken = (string)subKey.GetValue("AccessToken"),
                            ServerUrl = (string)subKey.GetValue("ServerUrl"),
                            Username = (string)subKey.GetValue("UserName"),
                            AccountIdentifier = (string)subKey.GetValue("AccountIdentifier"),
                        };

                        entries.Add(accountEntry);
                    }
                }
            }
        }
        catch (Exception)
        {
            throw;
        }

        return entries.ToArray();
    }
}
