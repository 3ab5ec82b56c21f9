/*
 * Reads the receiver list and checks the names in page order and every field of the first
 * receiver. It also checks the edge cases: no position, offline, and unreadable or missing
 * numbers.
 */
using ElnoFen.Services;
using Xunit;

namespace ElnoFen.Tests
{
    [Collection("stub")]
    public class ReceiverTests
    {
        [Fact]
        public async Task PublicListIsReadWithEveryField()
        {
            var list = await new KiwiClient().GetPublicAsync();
            Assert.Equal(new[] { "London Kiwi", "Denver Loop", "Sydney Beach", "Hilltop & Co", "Dark Valley", "Odd Numbers" },
                list.Select(r => r.Display));

            var london = list[0];
            Assert.EndsWith("/rx/london", london.Url);
            Assert.Equal("London, UK", london.Loc);
            Assert.Equal((51.5074, -0.1278), (london.Lat, london.Lng));
            Assert.Equal((1, 4, 3, 24, false), (london.Users, london.UsersMax, london.Free, london.Snr, london.Offline));

            Assert.Equal(-33.8688, list[2].Lat);
            Assert.Equal(0, list[2].Free);
            // A receiver whose gps holds fewer than two numbers gets neither coordinate, never
            // just one.
            Assert.Null(list[3].Lat);
            Assert.Null(list[3].Lng);
            // Offline is true only when the offline value is exactly "yes".
            Assert.True(list[4].Offline);
            // Unreadable users and missing snr read as 0.
            Assert.Equal((0, 3, 0), (list[5].Users, list[5].Free, list[5].Snr));
        }
    }
}
