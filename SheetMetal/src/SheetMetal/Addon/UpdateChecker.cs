/*
 * Fetches a plain-text key=value update manifest from the first server endpoint that answers,
 * downloads an update file to the temp folder, and offers hashing and version comparison for
 * callers that act on the result. FetchAsync tries each endpoint URL in turn with one HttpClient
 * and a 10-second timeout, then parses the response lines into an UpdateInfo. The download, hash
 * and version helpers are independent static methods and share no state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Support;

namespace SheetMetal.Addon
{
    public static class UpdateChecker
    {
        /// <summary>
        /// All four fields start from the same localized default and are overwritten only when a
        /// matching key appears, so a manifest that lacks a key leaves that default in place.
        /// </summary>
        public sealed class UpdateInfo
        {
            public string Version = Localization.StringTable.TextResource109();
            public string Md5 = Localization.StringTable.TextResource109();
            public string Sha256 = Localization.StringTable.TextResource109();
            public string Note = Localization.StringTable.TextResource109();
        }

        public static string DownloadUrl => ServerEndpoints.GetEndpointUrl(Localization.StringTable.TextResource471());

        public static async Task<UpdateInfo> FetchAsync()
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string text = null;
            Exception lastError = null;
            // Endpoints are tried in listed order; the first successful response ends the loop,
            // and each failure only records its exception so the next URL is tried.
            foreach (var url in ServerEndpoints.GetEndpointUrls(Localization.StringTable.TextResource498()))
            {
                try
                {
                    text = await client.GetStringAsync(url);
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            // If every endpoint failed, the last recorded exception is rethrown; with no endpoints
            // at all a new HttpRequestException is thrown instead.
            if (text == null)
                throw lastError ?? new HttpRequestException(Localization.StringTable.TextResource499());
            var info = new UpdateInfo();
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits on every '=', so a value that itself contains '=' is rebuilt below by
                // joining the parts after the first; lines with no '=' are skipped.
                var parts = raw.Split(new[] { '=' });
                if (parts.Length < 2)
                    continue;
                // Keys are matched after lowering, so their case does not matter, and a later
                // duplicate key overwrites an earlier one.
                var key = parts[0].Trim().ToLowerInvariant();
                var value = string.Join(Localization.StringTable.TextResource500(), parts.Skip(1)).Trim();
                if (key == Localization.StringTable.TextResource501())
                    info.Version = value;
                else if (key == Localization.StringTable.TextResource502())
                    info.Md5 = value.ToLowerInvariant();
                else if (key == Localization.StringTable.TextResource503())
                    info.Sha256 = value.ToLowerInvariant();
                else if (key == Localization.StringTable.TextResource504())
                    info.Note = value;
            }
            return info;
        }

        public static async Task<string> DownloadAsync(string url, IProgress<double> progress)
        {
            // Every download goes to the same fixed file name in the temp folder, replacing any
            // earlier download there.
            var path = Path.Combine(Path.GetTempPath(), Localization.StringTable.TextResource497());
            using (var client = new WebClient())
            {
                if (progress != null)
                    client.DownloadProgressChanged += (_, e) => progress.Report(e.ProgressPercentage);
                await client.DownloadFileTaskAsync(new Uri(url), path);
            }
            return path;
        }

        public static string ComputeMd5(string path)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(path);
            // The file is hashed as a stream, and each hash byte is formatted with the shared
            // format string and concatenated in order.
            return string.Concat(md5.ComputeHash(stream).Select(value => value.ToString(Localization.StringTable.TextResource496())));
        }

        public static string ComputeSha256(string path)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(path);
            return string.Concat(sha256.ComputeHash(stream).Select(value => value.ToString(Localization.StringTable.TextResource496())));
        }

        /// <summary>
        /// Compares with System.Version, so components are numeric: "1.10" is newer than "1.9". If
        /// either string is null or unparsable the result is false, so a bad manifest never reports
        /// an update.
        /// </summary>
        public static bool IsNewer(string serverVersion, string localVersion)
        {
            if (Version.TryParse(serverVersion?.Trim(), out var sv) &&
                Version.TryParse(localVersion?.Trim(), out var lv))
                return sv > lv;
            return false;
        }
    }
}
