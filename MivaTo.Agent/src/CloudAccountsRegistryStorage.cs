/*
 * Persists signed-in cloud accounts under the current user's registry: one key per server URL, a
 * subkey per user name holding tokens and flags, and a subkey per tenant holding its name, primary
 * flag and assigned drive letter. Load rebuilds AccountDto arrays from that tree. The upsert,
 * drive-letter and default-account paths all go through Load, so each of them first runs the
 * version check, which wipes the tree when its Version value is missing or below REGISTRY_VERSION.
 * The default account is managed by clearing every IsDefault flag before setting one, and by
 * promoting the first loaded account whenever none is marked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using MivaTo.Agent.Models;

namespace MivaTo.Agent
{
    public static class CloudAccountsRegistryStorage
    {
        #region Storage API
        /// <summary>
        /// Pass just account as a parameter to remember account.
        /// Pass all accounts with access tokens, refresh tokens to remember/update account.
        /// </summary>
        /// <param name="upsertedAccount"></param>
        public static AccountDto UpsertCloudAccount(AccountDto upsertedAccount)
        {
            // The snapshot is taken before any write, so it still holds the account's old flags
            // and tenants, which decide the default flag and the kept drive letters below.
            var currentAccounts = Load();
            // Matches on server URL and user name ignoring case; null when the account is new.
            var currentAccount = currentAccounts
                .Where(c => string.Equals(c.ServerUrl, upsertedAccount.ServerUrl, StringComparison.CurrentCultureIgnoreCase))
                .Where(c => string.Equals(c.UserName, upsertedAccount.UserName, StringComparison.CurrentCultureIgnoreCase))
                .FirstOrDefault();

            using var serverRegistryKey = RegistryHelper.GetRegistryKey($"HKEY_CURRENT_USER\\{registryPathBase}\\{upsertedAccount.ServerUrl}\\", false, false);
            // Removing the whole user subtree first drops tenants no longer in
            // upsertedAccount.Tenants; false means a missing subtree is not an error.
            serverRegistryKey.DeleteSubKeyTree(upsertedAccount.UserName, false);

            using var accountKey = serverRegistryKey.CreateSubKey(upsertedAccount.UserName);
            accountKey.SetValue("AccessToken", upsertedAccount.AccessToken, RegistryValueKind.String);
            accountKey.SetValue("AccessTokenExpirationUtcDateTime", upsertedAccount.AccessTokeExpirationUtcDateTime);
            accountKey.SetValue("RefreshToken", upsertedAccount.RefreshToken, RegistryValueKind.String);
            accountKey.SetValue("RefreshTokenExpirationUtcDateTime", upsertedAccount.RefreshTokenExpirationUtcDateTime);
            accountKey.SetValue("ServerUrl", upsertedAccount.ServerUrl, RegistryValueKind.String);
            accountKey.SetValue("UserName", upsertedAccount.UserName, RegistryValueKind.String);
            var isDefault = false;
            // The very first stored account becomes default; otherwise an existing account keeps
            // its previous flag and a new one gets false. The flag is stored as the bool's string
            // form, which GetRegistryBoolValue parses back.
            if (currentAccounts.Length == 0)
                isDefault = true;
            else
                isDefault = currentAccount?.IsDefault ?? false;
            accountKey.SetValue("IsDefault", isDefault, RegistryValueKind.String);

            //try saving tenants
            for (var i = 0; i < upsertedAccount.Tenants.Length; i++)
            {
                var mutatedTenant = upsertedAccount.Tenants[i];
                var currentTenant = currentAccount?.Tenants
                    .Where(t => string.Equals(t.AccountIdentifier, mutatedTenant.AccountIdentifier, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

                using var tenantKey = accountKey.CreateSubKey(mutatedTenant.AccountIdentifier);
                tenantKey.SetValue("AccountName", mutatedTenant.AccountName, RegistryValueKind.String);
                tenantKey.SetValue("AccountIdentifier", mutatedTenant.AccountIdentifier, RegistryValueKind.String);
                tenantKey.SetValue("IsPrimary", mutatedTenant.IsPrimary, RegistryValueKind.String);
                // An existing tenant keeps its letter. A new one calls
                // GetNextAvailableDriveLetter, which reloads the registry: this account's old
                // tenants were deleted above, so only tenants already rewritten in this loop and
                // other accounts' tenants count as taken.
                var driveLetter = currentTenant == null ? GetNextAvailableDriveLetter() : currentTenant.DriveLetter;
                tenantKey.SetValue("DriveLetter", driveLetter, RegistryValueKind.String);
                // Writes the letter back into the caller's object, so the returned DTO carries the
                // assigned letters.
                mutatedTenant.DriveLetter = driveLetter;
            }

            return upsertedAccount;
        }

        /// <summary>
        /// Candidate drive letters handed out to new tenants, earliest listed first.
        /// </summary>
        public static string[] reservedDriveLetters = ["Ȁ", "Ȅ", "Ȉ", "Ȍ", "Ȑ", "Ȕ", "Ȗ", "Ș", "Ț"];

        private static string GetNextAvailableDriveLetter()
        {
            // Collects every letter held by any stored tenant; this Load also runs the version
            // check and default promotion.
            var currentDriveLetters = Load()
                .SelectMany(c => c.Tenants)
                .Select(t => t.DriveLetter)
                .ToArray();

            // Except keeps the pool order, so the first free entry wins; e.g. with the first two
            // entries held, the third is returned. When all are held the array is empty and
            // indexing it throws IndexOutOfRangeException.
            var letterRange = reservedDriveLetters
                .Except(currentDriveLetters)
                .ToArray();

            return letterRange[0];
        }

        /// <summary>
        /// Load all saved previously logged in accounts
        /// </summary>
        /// <returns></returns>
        public static AccountDto[] Load()
        {
            // Runs on every load; an outdated or missing Version wipes all stored accounts before
            // anything is read.
            HandleVersioning();

            var result = new List<AccountDto>();

            try
            {
                // A missing base key yields an empty result.
                using var mainRk = Registry.CurrentUser.OpenSubKey(registryPathBase);
                if (mainRk != null)
                {
                    var serverKeyNames = mainRk.GetSubKeyNames();

                    foreach (var serverKeyName in serverKeyNames)
                    {
                        var serverPath = registryPathBase + "\\" + serverKeyName + "\\";
                        using var serverRk = Registry.CurrentUser.OpenSubKey(serverPath);

                        var accountKeyNames = serverRk.GetSubKeyNames();

                        foreach (var accountKeyName in accountKeyNames)
                        {
                            var accountPath = serverPath + accountKeyName + "\\";
                            using var accountRk = Registry.CurrentUser.OpenSubKey(accountPath);

                            // UserName comes from the key name, not from the stored UserName
                            // value, while ServerUrl comes from the stored value rather than from
                            // the server key name.
                            var dto = new AccountDto
                            {
                                AccessToken = (string)accountRk.GetValue("AccessToken"),
                                AccessTokeExpirationUtcDateTime = (string)accountRk.GetValue("AccessTokenExpirationUtcDateTime"),
                                ServerUrl = (string)accountRk.GetValue("ServerUrl"),
                                UserName = accountKeyName,
                                IsDefault = GetRegistryBoolValue(accountRk, "IsDefault")

                            };
                            dto.RefreshTokenExpirationUtcDateTime = (string)accountRk.GetValue("RefreshTokenExpirationUtcDateTime");
                            dto.RefreshToken = (string)accountRk.GetValue("RefreshToken");
                            //reading Tenants
                            var tenants = new List<AccountDto.Tenant>();
                            var tenantKeyNames = accountRk.GetSubKeyNames();
                            foreach (var tenantKeyName in tenantKeyNames)
                            {
                                var tenantPath = accountPath + tenantKeyName + "\\";
                                using var tenantRk = Registry.CurrentUser.OpenSubKey(tenantPath);
                                // Tenant identifiers likewise come from the subkey names.
                                tenants.Add(new AccountDto.Tenant
                                {
                                    AccountIdentifier = tenantKeyName,
                                    AccountName = (string)tenantRk.GetValue("AccountName"),
                                    DriveLetter = (string)tenantRk.GetValue("DriveLetter"),
                                    IsPrimary = GetRegistryBoolValue(tenantRk, "IsPrimary")
                                });
                            }
                            dto.Tenants = tenants.ToArray();

                            result.Add(dto);
                        }
                    }
                }

                // Ensure there is a default account
                if (!result.Any(account => account.IsDefault) && result.Count > 0)
                {
                    // With accounts but no default, the first one read is promoted both in the
                    // registry and in the returned array; subkey enumeration order decides which
                    // one.
                    SetDefault(result[0], true);
                    result[0].IsDefault = true;
                }
            }
            catch (Exception)
            {
                throw;
            }


            return result.ToArray();
        }

        public static void ResetDefault()
        {
            // Clears IsDefault on every account under every server; missing keys are skipped.
            using (var serversKey = Registry.CurrentUser.OpenSubKey(registryPathBase))
            {
                if (serversKey == null) return;

                foreach (string serverKeyName in serversKey.GetSubKeyNames())
                {
                    using (var serverKey = serversKey.OpenSubKey(serverKeyName))
                    {
                        if (serverKey == null) continue;
                        foreach (string accountKeyName in serverKey.GetSubKeyNames())
                        {
                            using (var accountKey = serverKey.OpenSubKey(accountKeyName, true))
                            {
                                if (accountKey == null) continue;
                                // Written as the bool's string form, which GetRegistryBoolValue
                                // reads as false.
                                accountKey.SetValue("IsDefault", false);
                            }
                        }
                    }
                }
            }
        }

        public static void SetDefault(AccountDto account, bool isDefault)
        {
            var key = registryPathBase + "\\" + account.ServerUrl;
            // Update by persisting values to registry
            if (isDefault)
            {
                // If there is a default account, ensure only one default account exists
                ResetDefault();
            }

            var accountPath = key + "\\" + account.UserName;
            using (var accountKey = Registry.CurrentUser.OpenSubKey(accountPath, true))
            {
                // If the account key does not exist nothing is written, though the reset above has
                // already run.
                if (accountKey != null)
                    accountKey.SetValue("IsDefault", isDefault);
            }

            if (!isDefault)
            {
                // Unmarking may leave no default, so the first loaded account is promoted again;
                // e.g. unmarking the only stored account marks it default once more.
                EnsureDefaultAccount();
            }
        }


        public static void EnsureDefaultAccount()
        {
            var accounts = Load();
            // Acts only when accounts exist and none is marked; Load itself has usually promoted
            // one already.
            if (!accounts.Any(account => account.IsDefault) && accounts.Length > 0)
            {
                SetDefault(accounts[0], true);
            }
        }

        #endregion

        /// <summary>
        /// True only when the base key has a Version string that parses as an int of at least
        /// REGISTRY_VERSION; e.g. "1" passes, while "0", "v1" or a missing value fail.
        /// </summary>
        private static bool CheckIfCorrectVersion()
        {
            using (var rk = Registry.CurrentUser.OpenSubKey(registryPathBase))
            {
                if (rk == null)
                    return false;
                var versionString = (string)rk.GetValue("Version");
                if (versionString == null)
                    return false;
                var isVersionParsed = int.TryParse(versionString, out var version);
                if (!isVersionParsed)
                    return false;
                if (version < REGISTRY_VERSION)
                    return false;
            }
            return true;
        }

        private static void ClearRegistryData()
        {
            using (var rk = Registry.CurrentUser.OpenSubKey(registryPathBase, true))
            {
                if (rk != null)
                {
                    // Names are copied to a list before deleting. Only subkeys are removed, so
                    // values on the base key such as Version stay until overwritten.
                    var subKeyNames = rk.GetSubKeyNames().ToList();
                    foreach (var subKeyName in subKeyNames)
                    {
                        rk.DeleteSubKeyTree(subKeyName);
                    }
                }
            }
        }

        /// <summary>
        /// True only for a string value that bool.TryParse accepts as true, e.g. "True" or "true";
        /// missing values, other value kinds and unparsable text give false.
        /// </summary>
        private static bool GetRegistryBoolValue(RegistryKey registryKey, string key) =>
            registryKey.GetValue(key) is string s
            && bool.TryParse(s, out var b)
            && b;

        /// <summary>
        /// Raising this makes every existing store fail CheckIfCorrectVersion and be cleared on the
        /// next load.
        /// </summary>
        private const int REGISTRY_VERSION = 1;
        private static string registryPathBase = "Software\\ralraRio\\MivaTo\\DesktopConnectedClouds";

        private static void HandleVersioning()
        {
            if (CheckIfCorrectVersion())
                return;
            // Accounts are cleared before the current version is stamped, so stale data is never
            // read under the new version.
            ClearRegistryData();
            // CreateSubKey opens the base key, or creates it when absent.
            using (var rk = Registry.CurrentUser.CreateSubKey(registryPathBase))
            {
                if (rk == null)
                    return;
                rk.SetValue("Version", $"{REGISTRY_VERSION}");
            }
        }
    }
}
