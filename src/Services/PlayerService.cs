/*
 * Wraps one LibVLC instance and one MediaPlayer, replacing the current Media on each play. It
 * forwards the player's Playing and EncounteredError events, plus NowPlaying metadata changes, as
 * plain events with no thread switch.
 */
using LibVLCSharp.Shared;

namespace ElnoFen.Services
{
    // Plays radio streams through LibVLC: one LibVLC and one MediaPlayer for the app's life.
    public class PlayerService : IDisposable
    {
        private readonly LibVLC _vlc;
        private readonly MediaPlayer _player;
        private Media? _media;

        public event Action? Playing;
        public event Action? Failed;
        public event Action<string>? NowPlayingChanged;

        public PlayerService()
        {
            Core.Initialize();
            _vlc = new LibVLC();
            _player = new MediaPlayer(_vlc);
            _player.Playing += (_, _) => Playing?.Invoke();
            _player.EncounteredError += (_, _) => Failed?.Invoke();
        }

        public int Volume
        {
            get => _player.Volume;
            set => _player.Volume = value;
        }

        public Task PlayAsync(string url)
        {
            var media = new Media(_vlc, new Uri(url));
            media.MetaChanged += (_, e) =>
            {
                // Only non-empty NowPlaying titles are forwarded; other metadata changes are
                // ignored.
                if (e.MetadataType != MetadataType.NowPlaying) return;
                var title = media.Meta(MetadataType.NowPlaying);
                if (!string.IsNullOrEmpty(title)) NowPlayingChanged?.Invoke(title);
            };
            // The new media starts before the old one is disposed, and _media always holds the
            // latest so Dispose can release it.
            _player.Play(media);
            _media?.Dispose();
            _media = media;
            // Completion only means playback was requested; callers wait for Playing or Failed.
            return Task.CompletedTask;
        }

        // LibVLC's Stop blocks until the stream is closed, so it runs off the calling thread.
        public Task StopAsync() => Task.Run(() => _player.Stop());

        public void Dispose()
        {
            _player.Dispose();
            _media?.Dispose();
            _vlc.Dispose();
        }
    }
}
