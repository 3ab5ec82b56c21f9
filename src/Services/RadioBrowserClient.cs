using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ElnoFen.Models;

namespace ElnoFen.Services
{
    // Reads the Radio Browser station directory. RADIO_BROWSER_URL points it at another server.
    public class RadioBrowserClient
    {
        private const int SearchLimit = 500;
        private readonly HttpClient _http;

        public RadioBrowserClient()
        {
            var baseUrl = Environment.GetEnvironmentVariable("RADIO_BROWSER_URL");
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://de1.api.radio-browser.info";
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ElnoFen-RadioGlobe/1.0");
        }

        public Task<List<Station>> TopAsync(int limit) =>
            SearchQueryAsync($"has_geo_info=true&limit={limit}");

        // by is "name", "tag", "country" or "language": the search parameter of that name.
        public Task<List<Station>> SearchAsync(string by, string q) =>
            SearchQueryAsync($"{Uri.EscapeDataString(by)}={Uri.EscapeDataString(q)}&limit={SearchLimit}");

        public Task<List<Station>> ByCountryAsync(string cc) =>
            SearchQueryAsync($"countrycode={Uri.EscapeDataString(cc)}&limit={SearchLimit}");

        private async Task<List<Station>> SearchQueryAsync(string query) =>
            await _http.GetFromJsonAsync<List<Station>>(
                "json/stations/search?order=clickcount&reverse=true&hidebroken=true&" + query) ?? new List<Station>();

        // Counts a click and answers the station's stream URL; an HTTP error throws.
        public async Task<string?> ResolveUrlAsync(string id)
        {
            var answer = await _http.GetFromJsonAsync<UrlAnswer>("json/url/" + Uri.EscapeDataString(id));
            return answer?.Url;
        }

        private class UrlAnswer
        {
            [JsonPropertyName("url")] public string? Url { get; set; }
        }
    }
}
