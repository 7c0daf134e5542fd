/*
 * Keeps the connector's bearer token, user ID, app secret and enabled flag in Preferences. The
 * token, user ID and app secret are each created from cryptographic random bytes the first time
 * they are read and then stored, so later reads return the same value until a regenerate method
 * replaces it. The connector URL embeds the user ID, so regenerating the ID also changes the URL.
 */
using System;
using System.Security.Cryptography;

namespace SaveVault.Core
{
    /// <summary>
    /// Configuration for the outbound ChatGPT connector.
    /// </summary>
    public sealed class ChatGPTConfig
    {
        private const string TokenKey = "chatgpt.bearerToken";
        private const string UserIdKey = "chatgpt.userId";
        private const string AppSecretKey = "chatgpt.appSecret";
        private const string EnabledKey = "chatgpt.connectorEnabled";
        public const string RelayHost = "relay-host.example";

        private readonly Preferences prefs;

        public ChatGPTConfig(Preferences prefs)
        {
            this.prefs = prefs;
        }

        public string BearerToken
        {
            get
            {
                var t = prefs.GetString(TokenKey);
                // A stored empty string counts as absent and is replaced, just like a missing key.
                if (!string.IsNullOrEmpty(t)) return t;
                t = GenerateToken();
                prefs.SetString(TokenKey, t);
                return t;
            }
        }

        public string RegenerateToken()
        {
            var t = GenerateToken();
            prefs.SetString(TokenKey, t);
            return t;
        }

        public string UserId
        {
            get
            {
                var id = prefs.GetString(UserIdKey);
                if (!string.IsNullOrEmpty(id)) return id;
                id = RandomHex(16);
                prefs.SetString(UserIdKey, id);
                return id;
            }
        }

        /// <summary>
        /// The app secret is replaced together with the user ID, while the bearer token is left
        /// unchanged.
        /// </summary>
        public void RegenerateUserId()
        {
            prefs.SetString(UserIdKey, RandomHex(16));
            prefs.SetString(AppSecretKey, GenerateToken());
        }

        public string AppSecret
        {
            get
            {
                var s = prefs.GetString(AppSecretKey);
                if (!string.IsNullOrEmpty(s)) return s;
                s = GenerateToken();
                prefs.SetString(AppSecretKey, s);
                return s;
            }
        }

        public bool IsEnabled
        {
            get => prefs.GetBool(EnabledKey, false);
            set => prefs.SetBool(EnabledKey, value);
        }

        public string ConnectorURL => $"https://{RelayHost}/u/{UserId}/mcp";

        private static string GenerateToken()
        {
            var bytes = RandomNumberGenerator.GetBytes(32);
            // 32 bytes encode to 44 Base64 characters ending in one '='. Swapping '+' and '/' for
            // URL-safe characters and trimming the padding leaves 43 characters.
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        private static string RandomHex(int bytes)
        {
            // Each byte becomes two lowercase hex digits, so RandomHex(16) yields a 32-character
            // ID.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }
    }
}
