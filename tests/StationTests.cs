/*
 * Exercises RadioBrowserClient's top list, each search mode, country lookup and stream resolving,
 * plus FavoritesStore persistence, with every check keyed on station ids. Classes sharing the
 * "stub" collection run one at a time under xUnit rather than in parallel.
 */
using ElnoFen.Services;
using Xunit;

namespace ElnoFen.Tests
{
    [Collection("stub")]
    public class StationTests
    {
        private readonly RadioBrowserClient _api = new RadioBrowserClient();

        /// <summary>
        /// Joins ids in list order, so each comparison checks order as well as membership.
        /// </summary>
        private static string Ids(IEnumerable<Models.Station> list) => string.Join(",", list.Select(s => s.Id));

        [Fact]
        public async Task TopIsMostClickedWithPositionLimited()
        {
            Assert.Equal("tokyo-city,berlin-pop,chicago-blues", Ids(await _api.TopAsync(3)));
            // A limit of 100 exceeds the qualifying stations, so the count reflects the filter,
            // not the limit.
            var all = await _api.TopAsync(100);
            // Stations without a position and the broken one are left out.
            Assert.Equal(9, all.Count);
            Assert.All(all, s => Assert.True(s.Lat.HasValue && s.Lng.HasValue));
        }

        [Theory]
        [InlineData("name", "jazz", "paris-jazz,osaka-jazz")]
        [InlineData("tag", "blues", "chicago-blues,paris-jazz")]
        [InlineData("country", "brazil", "rio-samba,sao-paulo-news")]
        [InlineData("language", "swahili", "nairobi-talk")]
        public async Task SearchByEachMode(string by, string q, string expected)
        {
            Assert.Equal(expected, Ids(await _api.SearchAsync(by, q)));
        }

        [Fact]
        public async Task CountryKeepsStationsWithoutPosition()
        {
            var list = await _api.ByCountryAsync("FR");
            Assert.Equal("paris-jazz,lyon-info", Ids(list));
            Assert.Equal("Paris Jazz", list[0].Display);
            Assert.Equal("France", list[0].Country);
            var de = await _api.ByCountryAsync("DE");
            Assert.Null(de.Single(s => s.Id == "hamburg-klassik").Lat);
        }

        [Fact]
        public async Task ResolveAnswersStreamUrl()
        {
            var url = await _api.ResolveUrlAsync("rio-samba");
            Assert.EndsWith("/stream/rio-samba", url);
            // An unknown id surfaces as HttpRequestException rather than a null url.
            await Assert.ThrowsAsync<HttpRequestException>(() => _api.ResolveUrlAsync("no-such-station"));
        }

        [Fact]
        public async Task FavoritesAreKeptAndToggledOff()
        {
            var top = await _api.TopAsync(2);
            var store = new FavoritesStore();
            store.Toggle(top[0]);
            store.Toggle(top[1]);

            // A fresh store sees the two toggled stations in the same order with their positions,
            // so favorites outlive the instance that saved them.
            var again = new FavoritesStore();
            Assert.Equal(Ids(top), Ids(again.Items));
            Assert.Equal(top[0].Lat, again.Items[0].Lat);
            again.Toggle(top[0]);
            Assert.False(again.Contains(top[0].Id));
            Assert.Equal(top[1].Id, Ids(new FavoritesStore().Items));
        }
    }
}
