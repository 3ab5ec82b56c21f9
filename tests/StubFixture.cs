using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ElnoFen.Tests
{
    // Starts the stand-in on 127.0.0.1 and points the app's settings at it.
    public sealed class StubFixture : IAsyncLifetime
    {
        private readonly WebApplication _app = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0" });

        public async Task InitializeAsync()
        {
            await _app.StartAsync();
            var baseUrl = _app.Urls.First();
            Environment.SetEnvironmentVariable("RADIO_BROWSER_URL", baseUrl);
            Environment.SetEnvironmentVariable("KIWI_LIST_URL", baseUrl + "/kiwi/public/");
            // Favorites go to a fresh per-user data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("elnofen").FullName);
        }

        public Task DisposeAsync() => _app.DisposeAsync().AsTask();
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture> { }
}
