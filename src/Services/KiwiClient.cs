/*
 * Downloads the receiver list page as one string and scans it in a single pass. It gathers comment
 * key=value pairs until a link appears, then turns the gathered pairs and that link into a
 * Receiver. Parsing is loose: missing keys become empty strings, absent numbers become 0 or null,
 * and nothing is checked against a schema.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using ElnoFen.Models;

namespace ElnoFen.Services
{
    // Reads the public KiwiSDR receiver list. KIWI_LIST_URL points it at another address.
    public class KiwiClient
    {
        // Each receiver is a run of <!-- key=value --> comments followed by its link.
        private static readonly Regex Token = new Regex(
            @"<!--\s*(?<key>\w+)=(?<value>.*?)\s*-->|<a\s+href=['""](?<url>[^'""]+)['""]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches an optional minus, digits and an optional fraction, so in "(51.5, -0.12)" it
        /// finds 51.5 and -0.12.
        /// </summary>
        private static readonly Regex Number = new Regex(@"-?\d+(\.\d+)?");

        private readonly HttpClient _http = new HttpClient();
        private readonly string _listUrl;

        public KiwiClient()
        {
            var url = Environment.GetEnvironmentVariable("KIWI_LIST_URL");
            // An unset, empty or whitespace-only variable falls back to the default list address.
            _listUrl = string.IsNullOrWhiteSpace(url) ? "http://kiwisdr.com/public/" : url;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ElnoFen-RadioGlobe/1.0");
        }

        public async Task<List<Receiver>> GetPublicAsync()
        {
            var html = await _http.GetStringAsync(_listUrl);
            var list = new List<Receiver>();
            var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Token.Matches(html))
            {
                // Keys compare case-insensitively and a later duplicate overwrites an earlier one;
                // values are HTML-decoded, so "&amp;" becomes "&".
                if (m.Groups["key"].Success) { keys[m.Groups["key"].Value] = WebUtility.HtmlDecode(m.Groups["value"].Value); continue; }
                // A link with no comments before it is skipped, and clearing after each receiver
                // keeps pairs from leaking into the next one.
                if (keys.Count == 0) continue;
                list.Add(Read(keys, WebUtility.HtmlDecode(m.Groups["url"].Value)));
                keys.Clear();
            }
            return list;
        }

        private static Receiver Read(Dictionary<string, string> keys, string url)
        {
            string Get(string key) => keys.TryGetValue(key, out var v) ? v : "";
            var gps = Number.Matches(Get("gps"));
            return new Receiver
            {
                Url = url.TrimEnd('/'),
                Display = Get("name"),
                Loc = Get("loc"),
                Lat = gps.Count >= 2 ? ToDouble(gps[0].Value) : null,
                Lng = gps.Count >= 2 ? ToDouble(gps[1].Value) : null,
                Users = FirstInt(Get("users")),
                UsersMax = FirstInt(Get("users_max")),
                // snr=a,b: the first number counts.
                Snr = FirstInt(Get("snr")),
                Offline = Get("offline") == "yes",
            };
        }

        private static double ToDouble(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        // A missing or unreadable number reads as 0.
        private static int FirstInt(string s)
        {
            var m = Number.Match(s);
            return m.Success ? (int)ToDouble(m.Value) : 0;
        }
    }
}
