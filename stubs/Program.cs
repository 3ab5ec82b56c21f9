// Stand-in for the outside services that the app reaches and that this machine cannot:
// the Radio Browser station directory. It serves a small data file of its own on a loopback
// address (`dotnet run --project stubs`, or --urls http://127.0.0.1:PORT), really filtering,
// ordering, limiting and counting clicks. The app reaches it through RADIO_BROWSER_URL.
using System.Text.Json;

public record StubStation(string Stationuuid, string Name, string Country, string Countrycode,
    double? GeoLat, double? GeoLong, string Url, string Tags, string Language, int Lastcheckok)
{
    public string UrlResolved => Url;
    public int Clickcount { get; set; }
}

public static class StubServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = Json.PropertyNamingPolicy);
        var app = builder.Build();
        var stations = Load<List<StubStation>>("stations.json");

        // Stream URLs in the data are paths on this server; they are answered as full addresses.
        string Here(HttpRequest r, string path) => $"{r.Scheme}://{r.Host}{path}";

        app.MapGet("/json/stations/search", (HttpRequest r) =>
        {
            var q = r.Query;
            bool Has(string field, string value) => string.IsNullOrEmpty(q[field])
                || value.Contains(q[field].ToString(), StringComparison.OrdinalIgnoreCase);
            lock (stations)
            {
                IEnumerable<StubStation> found = stations.Where(s =>
                    Has("name", s.Name) && Has("tag", s.Tags) && Has("country", s.Country)
                    && Has("language", s.Language)
                    && (string.IsNullOrEmpty(q["countrycode"]) || string.Equals(q["countrycode"], s.Countrycode, StringComparison.OrdinalIgnoreCase))
                    && (q["has_geo_info"] != "true" || s.GeoLat.HasValue && s.GeoLong.HasValue)
                    && (q["hidebroken"] != "true" || s.Lastcheckok == 1));
                if (q["order"] == "clickcount")
                    found = q["reverse"] == "true" ? found.OrderByDescending(s => s.Clickcount) : found.OrderBy(s => s.Clickcount);
                if (int.TryParse(q["limit"], out var limit)) found = found.Take(limit);
                return Results.Json(found.Select(s => s with { Url = Here(r, s.Url) }).ToList(), Json);
            }
        });

        app.MapGet("/json/url/{id}", (string id, HttpRequest r) =>
        {
            lock (stations)
            {
                var s = stations.FirstOrDefault(s => s.Stationuuid == id);
                if (s == null) return Results.NotFound(new { ok = false, message = "station not found" });
                s.Clickcount++;
                return Results.Json(new { ok = true, stationuuid = id, name = s.Name, url = Here(r, s.Url) });
            }
        });

        return app;
    }

    private static T Load<T>(string name)
    {
        using var stream = typeof(StubServer).Assembly.GetManifestResourceStream(name)!;
        return JsonSerializer.Deserialize<T>(stream, Json)!;
    }
}
