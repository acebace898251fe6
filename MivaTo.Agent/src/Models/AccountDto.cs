/*
 * Carries one stored account: tokens with their expiration times as strings, the default flag,
 * server and user identity, and its tenants with their drive letters. Two accounts are equal when
 * ServerUrl and UserName match exactly, with case counted, unlike the case-insensitive matching
 * used by the registry storage.
 */
using System.Text.Json;

namespace MivaTo.Agent.Models
{
    public partial class AccountDto
    {
        public override int GetHashCode()
            => (ServerUrl + UserName).GetHashCode();

        public override bool Equals(object obj)
            => obj is AccountDto other && ServerUrl == other.ServerUrl && UserName == other.UserName;

        public string AccessToken { get; set; }
        public string AccessTokeExpirationUtcDateTime { get; set; }
        public bool IsDefault { get; set; }
        public string RefreshToken { get; set; }
        public string RefreshTokenExpirationUtcDateTime { get; set; }
        public string ServerUrl { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Starts empty, so loops over tenants need no null check.
        /// </summary>
        public Tenant[] Tenants { get; set; } = [];
        public string FolderIdentifier { get; set; }

        public class Tenant
        {
            public string AccountIdentifier { get; set; }
            public string AccountName { get; set; }
            public bool IsPrimary { get; set; }
            public string DriveLetter { get; set; }
        }
    }

}
