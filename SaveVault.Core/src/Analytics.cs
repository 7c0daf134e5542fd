using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SaveVault.Core
{
    /// <summary>
    /// PostHog analytics — raw HTTP to the capture endpoint via HttpClient.
    /// No tracking SDK is referenced or required. Every event is
    /// decorated with <c>distinct_id</c>, <c>app</c> and <c>app_version</c>.
    /// <para>
    /// The distinct ID is a randomly generated UUID persisted to <see cref="Preferences"/>.
    /// </para>
    /// <para>
    /// Capture failures are swallowed so analytics can never disrupt app startup or usage. Sends
    /// are fire-and-forget: <see cref="Track"/> never blocks the caller.
    /// </para>
    /// </summary>
    public sealed class Analytics
    {
        private const string DistinctIdKey = "posthogDistinctId";
        private const string InstalledFlagKey = "posthogInstalledFired";

        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        private readonly Preferences prefs;
        private readonly string appVersion;
        private readonly string apiKey;
        private readonly string captureUrl;
        private readonly HttpClient httpClient;

        private readonly string distinctId;

        public Analytics(Preferences prefs, string appVersion = "0.0.0",
            string apiKey = "YOUR_POSTHOG_API_KEY", string host = "https://eu.i.posthog.com",
            HttpClient httpClient = null)
        {
            this.prefs = prefs;
            this.appVersion = appVersion;
            this.apiKey = apiKey;
            captureUrl = host.TrimEnd('/') + "/capture/";
            this.httpClient = httpClient ?? SharedHttpClient;

            // Random UUID persisted to config.
            distinctId = prefs.GetOrSetString(DistinctIdKey, () => Guid.NewGuid().ToString());
        }

        /// <summary>The anonymous distinct ID attached to every event.</summary>
        public string DistinctId { get { return distinctId; } }

        /// <summary>
        /// Fires the one-shot <c>vault_app_installed</c> event exactly once (guarded by a
        /// persisted flag), then always fires <c>vault_app_launched</c>.
        /// </summary>
        public void TrackLaunch()
        {
            if (!prefs.GetBool(InstalledFlagKey, false))
            {
                prefs.SetBool(InstalledFlagKey, true);
                Track("vault_app_installed");
            }
            Track("vault_app_launched");
        }

        /// <summary>
        /// Sends a capture event to PostHog. Fire-and-forget on a background task; never throws.
        /// </summary>
        public void Track(string eventName, IReadOnlyDictionary<string, object> properties = null)
        {
            var props = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["distinct_id"] = DistinctId,
                ["app"] = OperatingSystem.IsWindows() ? "windows" : "macos",
                ["app_version"] = appVersion,
            };
            if (properties != null)
            {
                foreach (var kv in properties)
                {
                    props[kv.Key] = kv.Value;
                }
            }

            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["api_key"] = apiKey,
                ["event"] = eventName,
                ["properties"] = props,
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            };

            byte[] body;
            try
            {
                body = JsonSerializer.SerializeToUtf8Bytes(payload);
            }
            catch
            {
                return;
            }

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    using (var content = new ByteArrayContent(body))
                    {
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        using (var resp = await httpClient.PostAsync(captureUrl, content).ConfigureAwait(false))
                        {
                        }
                    }
                }
                catch
                {
                    // Fire-and-forget: a lost event must never surface to the user.
                }
            });
        }

        /// <summary>
        /// Awaitable variant of <see cref="Track"/>.
        /// </summary>
        internal async System.Threading.Tasks.Task TrackAwaitAsync(string eventName,
            IReadOnlyDictionary<string, object> properties = null)
        {
            var props = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["distinct_id"] = DistinctId,
                ["app"] = OperatingSystem.IsWindows() ? "windows" : "macos",
                ["app_version"] = appVersion,
            };
            if (properties != null)
            {
                foreach (var kv in properties)
                {
                    props[kv.Key] = kv.Value;
                }
            }

            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["api_key"] = apiKey,
                ["event"] = eventName,
                ["properties"] = props,
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            };

            var body = JsonSerializer.SerializeToUtf8Bytes(payload);
            using (var content = new ByteArrayContent(body))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                try
                {
                    using (var resp = await httpClient.PostAsync(captureUrl, content).ConfigureAwait(false))
                    {
                    }
                }
                catch
                {
                    // analytics failures must never surface to the user
                }
            }
        }
    }
}
