// Stand-in for the outside services that the app reaches and that this machine cannot:
// the Radio Browser station directory, the radio streams, the public KiwiSDR receiver list and
// the receivers' own pages (a plain page each, since a receiver is a device). It serves small
// data files of its own on a loopback address (`dotnet run --project stubs`, or
// --urls http://127.0.0.1:PORT), really filtering, ordering, limiting and counting clicks.
// The app reaches it through RADIO_BROWSER_URL and KIWI_LIST_URL.
using System.Net;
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

        // An endless radio stream: a WAV header, then a tone, with ICY titles when asked for.
        app.MapGet("/stream/{id}", async (string id, HttpContext c) =>
        {
            var s = stations.FirstOrDefault(s => s.Stationuuid == id);
            if (s == null) { c.Response.StatusCode = 404; return; }
            const int Rate = 8000, MetaInt = Rate / 2;
            var icy = c.Request.Headers["Icy-MetaData"] == "1";
            c.Response.ContentType = "audio/wav";
            c.Response.Headers["icy-name"] = s.Name;
            if (icy) c.Response.Headers["icy-metaint"] = MetaInt.ToString();

            // 8-bit mono PCM; the sizes say "unknown length".
            var header = new MemoryStream();
            var w = new BinaryWriter(header);
            w.Write("RIFF"u8); w.Write(-1); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(Rate); w.Write(Rate); w.Write((short)1); w.Write((short)8); w.Write("data"u8); w.Write(-1);
            var tone = Enumerable.Range(0, MetaInt).Select(i => (byte)(128 + 60 * Math.Sin(2 * Math.PI * 440 * i / Rate))).ToArray();
            var text = System.Text.Encoding.UTF8.GetBytes($"StreamTitle='{s.Name} - live tone';");
            var meta = new byte[1 + (text.Length + 15) / 16 * 16];
            meta[0] = (byte)((meta.Length - 1) / 16);
            text.CopyTo(meta, 1);

            // The header counts as stream bytes, so each block is cut where the next title is due.
            var pending = header.ToArray().Concat(tone).ToArray();
            // Like radio servers, it sends a burst first so that players start at once, then keeps time.
            var burst = 32;
            try
            {
                while (!c.RequestAborted.IsCancellationRequested)
                {
                    await c.Response.Body.WriteAsync(pending.AsMemory(0, MetaInt), c.RequestAborted);
                    if (icy) await c.Response.Body.WriteAsync(meta, c.RequestAborted);
                    pending = pending[MetaInt..].Concat(tone).ToArray();
                    if (--burst < 0) await Task.Delay(500, c.RequestAborted);
                }
            }
            catch (OperationCanceledException) { }
        });

        // The public receiver list: for each receiver, its fields as comments, then its link.
        var receivers = Load<List<Dictionary<string, string>>>("receivers.json");
        app.MapGet("/kiwi/public/", (HttpRequest r) => Results.Content("<html><body>\n" + string.Concat(receivers.Select(rx =>
            "<div class='cl-entry'>\n"
            + string.Concat(rx.Where(kv => kv.Key != "id").Select(kv => $"<!-- {kv.Key}={WebUtility.HtmlEncode(kv.Value)} -->\n"))
            + $"<a href='{Here(r, "/rx/" + rx["id"])}/' target='_blank'>{WebUtility.HtmlEncode(rx["name"])}</a>\n</div>\n"))
            + "</body></html>", "text/html"));

        // A receiver is a device: its page only shows its name and the frequency it was opened with.
        app.MapGet("/rx/{id}", (string id, string? f) => receivers.FirstOrDefault(rx => rx["id"] == id) is { } rx
            ? Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(rx["name"])}</h1><p>Stand-in receiver, f={WebUtility.HtmlEncode(f)}</p></body></html>", "text/html")
            : Results.NotFound());

        return app;
    }

    private static T Load<T>(string name)
    {
        using var stream = typeof(StubServer).Assembly.GetManifestResourceStream(name)!;
        return JsonSerializer.Deserialize<T>(stream, Json)!;
    }
}
