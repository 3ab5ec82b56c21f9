/*
 * Checks playback end to end: a resolved stream must raise Playing and report a title, and an
 * unreachable address must raise Failed.
 */
using ElnoFen.Services;
using Xunit;

namespace ElnoFen.Tests
{
    [Collection("stub")]
    public class PlayerTests
    {
        /// <summary>
        /// Bounds every wait so a missing event fails the test with a timeout instead of hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        [Fact]
        public async Task ResolvedStreamPlaysWithItsTitle()
        {
            var url = await new RadioBrowserClient().ResolveUrlAsync("tokyo-city");
            using var player = new PlayerService { Volume = 50 };
            var playing = new TaskCompletionSource();
            var title = new TaskCompletionSource<string>();
            // Handlers are attached before PlayAsync so early events aren't missed, and
            // TrySetResult tolerates repeated events.
            player.Playing += () => playing.TrySetResult();
            player.NowPlayingChanged += t => title.TrySetResult(t);

            await player.PlayAsync(url!);
            await playing.Task.WaitAsync(Wait);
            Assert.Contains("Tokyo City FM", await title.Task.WaitAsync(Wait));
            await player.StopAsync().WaitAsync(Wait);
        }

        [Fact]
        public async Task DeadUrlFails()
        {
            using var player = new PlayerService();
            var failed = new TaskCompletionSource();
            player.Failed += () => failed.TrySetResult();
            await player.PlayAsync("http://127.0.0.1:1/stream");
            await failed.Task.WaitAsync(Wait);
        }
    }
}
