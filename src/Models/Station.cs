using System.Text.Json.Serialization;

namespace ElnoFen.Models
{
    // A station as the Radio Browser directory describes it; the favorites file uses the same form.
    public class Station
    {
        [JsonPropertyName("stationuuid")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("country")] public string Country { get; set; } = "";
        [JsonPropertyName("countrycode")] public string CountryCode { get; set; } = "";
        // Null when the directory has no position for the station.
        [JsonPropertyName("geo_lat")] public double? Lat { get; set; }
        [JsonPropertyName("geo_long")] public double? Lng { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("url_resolved")] public string UrlResolved { get; set; } = "";

        [JsonIgnore] public string Display => Name.Trim();
    }
}
