/*
 * Fetches a small JSON manifest of releases keyed by edition and validates it. It reports a
 * release only when that version is newer than the built-in current version. Check does the
 * download and throws on network, status or format errors. Interpret returns null for anything
 * unusable or not newer, so callers can read null as no update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LightTranslate {
    public static class UpdateChecker {
        public const string LatestUrl = "https://updates.example/downloads/latest.json";
        public const string DownloadPage = "https://updates.example/#download";

        public class Release {
            public string Version;
            public string Display;
            public string Notes;
        }

        public static async Task<Release> Check(string edition, CancellationToken token) {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Redirects are off, the body is capped at 64 KB and the request times out after 15
            // seconds. A redirect therefore arrives as a non-success status and throws below, and
            // an oversized body fails the request.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler)) {
                client.Timeout = TimeSpan.FromSeconds(15);
                client.MaxResponseContentBufferSize = 65536;
                using (var response = await client.GetAsync(LatestUrl, token)) {
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("latest.json 返回 " + (int)response.StatusCode);
                    string body = await response.Content.ReadAsStringAsync();
                    if (!IsValid(body, edition)) throw new FormatException("latest.json 格式不正确");
                    // This literal is the running version that every manifest entry is compared
                    // against.
                    return Interpret(body, edition, "0.7.0");
                }
            }
        }

        public static bool IsValid(string json, string edition) {
            try {
                var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object e;
                return o != null && o.TryGetValue(edition, out e) &&
                       e is Dictionary<string, object> && Text((Dictionary<string, object>)e, "version") != null;
            } catch { return false; }
        }

        public static Release Interpret(string json, string edition, string current) {
            Dictionary<string, object> o;
            try { o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }
            catch { return null; }
            object e;
            if (o == null || !o.TryGetValue(edition, out e)) return null;
            var d = e as Dictionary<string, object>;
            if (d == null) return null;
            string v = Text(d, "version");
            if (!IsNewer(v, current)) return null;
            string notes = Text(d, "notes") ?? "";
            if (notes.Length > 120) notes = notes.Substring(0, 120) + "…";
            // Display falls back to the raw version string when the entry has none.
            return new Release { Version = v, Display = Text(d, "display") ?? v, Notes = notes };
        }

        private static string Text(Dictionary<string, object> d, string key) {
            object v; return d.TryGetValue(key, out v) ? v as string : null;
        }

        /// <summary>
        /// Example: remote "0.8" and local "0.7.0" parse as 0.8.0 and 0.7.0, so the result is true.
        /// "0.7" against "0.7.0" is equal after padding and gives false. If either side fails to
        /// parse, the result is false.
        /// </summary>
        public static bool IsNewer(string remote, string local) {
            Version a, b;
            return Parse(remote, out a) && Parse(local, out b) && a > b;
        }
        private static bool Parse(string text, out Version v) {
            v = null;
            if (string.IsNullOrEmpty(text)) return false;
            var parts = new List<string>(text.Trim().Split('.'));
            if (parts.Count > 4) return false;
            while (parts.Count < 3) parts.Add("0");
            // Padding to three parts matters. Version.TryParse rejects a one-part string, and
            // Version ranks a missing build below zero, so "0.7" would otherwise compare below
            // "0.7.0".
            return Version.TryParse(string.Join(".", parts), out v);
        }

        public static void OpenDownloadPage() {
            // A failure to launch the browser is ignored.
            try { Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true }); }
            catch { }
        }
    }
}
