/*
 * Builds HTTPS server base addresses from two stored preferences and joins them with a relative
 * path into request URLs. GetEndpoints reads, filters and de-duplicates the configured entries,
 * and both URL helpers call it on every use, so preference changes apply on the next call.
 */
using System;
using System.Linq;

namespace Support
{
    internal static class ServerEndpoints
    {
        public const string DefaultBaseUrl = "https://endpoint.example";
        private const string PrimaryPreference = "ServerEndpointPrimary";
        private const string FallbackPreference = "ServerEndpointFallbacks";
        private static readonly string[] AllowedHosts = new[] { Localization.StringTable.TextResource436() };

        public static System.Collections.Generic.IReadOnlyList<string> GetEndpoints()
        {
            var configured = new[]
            {
                PreferenceStore.ReadString(Localization.StringTable.TextResource432(), Localization.StringTable.TextResource433()),
                PreferenceStore.ReadString(Localization.StringTable.TextResource434(), string.Empty)
            };
            var endpoints = new System.Collections.Generic.List<string>();
            // Either preference may hold several entries separated by semicolons, commas or line
            // breaks; empty pieces are discarded.
            foreach (var raw in System.Linq.Enumerable.SelectMany(configured, value => value.Split(new[] { ';', ',', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)))
            {
                System.Uri uri;
                // Entries that are not absolute URIs, not https, or whose host is not in
                // AllowedHosts (compared case-insensitively) are skipped.
                if (!System.Uri.TryCreate(raw.Trim(), System.UriKind.Absolute, out uri) ||
                    !System.Linq.Enumerable.Contains(AllowedHosts, uri.Host, System.StringComparer.OrdinalIgnoreCase) ||
                    uri.Scheme != System.Uri.UriSchemeHttps)
                {
                    continue;
                }
                var endpoint = uri.GetLeftPart(System.UriPartial.Authority).TrimEnd('/');
                if (!System.Linq.Enumerable.Contains(endpoints, endpoint, System.StringComparer.OrdinalIgnoreCase))
                    endpoints.Add(endpoint);
            }
            // When no entry survives, the primary preference's default is added without these
            // checks, so the list always has at least one element for GetEndpointUrl to index.
            if (endpoints.Count == 0)
                endpoints.Add(Localization.StringTable.TextResource433());
            return endpoints;
        }

        public static string GetEndpointUrl(string path)
        {
            // Leading slashes are stripped from the path and null counts as empty, so /status and
            // status give the same URL.
            return GetEndpoints()[0] + Localization.StringTable.TextResource435() + (path ?? string.Empty).TrimStart('/');
        }

        public static System.Collections.Generic.IReadOnlyList<string> GetEndpointUrls(string path)
        {
            var fullPath = Localization.StringTable.TextResource435() + (path ?? string.Empty).TrimStart('/');
            return GetEndpoints().Select(endpoint => endpoint + fullPath).ToList();
        }
    }
}
