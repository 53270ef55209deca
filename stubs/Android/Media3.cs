// Stand-in for the Android platform's Media3 player (AndroidX.Media3.Common, .ExoPlayer, .UI):
// nothing is decoded. Prepare fetches the media item's URI; an HLS playlist gives the duration as
// the sum of its #EXTINF lines, and the position advances with elapsed time while it plays.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Media3.Common;

namespace AndroidX.Media3.Common
{
    public sealed class MediaItem(string uri)
    {
        public string Uri { get; } = uri;

        public static MediaItem FromUri(string uri) => new(uri);
    }

    public sealed class PlaybackException(string message) : Exception(message);

    public interface IPlayer
    {
        bool PlayWhenReady { get; set; }
        bool IsPlaying { get; }
        int PlaybackState { get; }
        long CurrentPosition { get; }
        long Duration { get; }
        long BufferedPosition { get; }
        float Volume { get; set; }
        PlaybackException? PlayerError { get; }
        void AddMediaItem(MediaItem item);
        void ClearMediaItems();
        void Prepare();
        void Play();
        void Pause();
        void SeekTo(long positionMs);
        void Stop();
        void Release();
    }
}

namespace AndroidX.Media3.ExoPlayer
{
    public sealed class SimpleExoPlayer : IPlayer
    {
        private const int StateIdle = 1, StateBuffering = 2, StateReady = 3, StateEnded = 4;
        private static readonly HttpClient Http = new();
        private readonly List<MediaItem> _items = new();
        private readonly Stopwatch _clock = new();
        private bool _playWhenReady;
        private int _state = StateIdle;
        private long _position;
        private int _generation;

        public bool PlayWhenReady
        {
            get => _playWhenReady;
            set
            {
                Advance();
                _playWhenReady = value;
                Sync();
            }
        }

        public bool IsPlaying => PlaybackState == StateReady && _playWhenReady;
        public int PlaybackState { get { Advance(); return _state; } }
        public long CurrentPosition { get { Advance(); return _position; } }
        public long Duration { get; private set; } = -1;
        public long BufferedPosition => System.Math.Max(Duration, CurrentPosition);
        public float Volume { get; set; } = 1;
        public PlaybackException? PlayerError { get; private set; }

        public void AddMediaItem(MediaItem item) => _items.Add(item);
        public void ClearMediaItems() => _items.Clear();
        public void Play() => PlayWhenReady = true;
        public void Pause() => PlayWhenReady = false;
        public void Release() => Stop();

        public void Prepare()
        {
            Stop();
            _state = StateBuffering;
            _ = FetchAsync(_items[0].Uri, _generation);
        }

        public void SeekTo(long positionMs)
        {
            Advance();
            _position = Duration >= 0 ? System.Math.Min(positionMs, Duration) : positionMs;
            if (_state == StateEnded)
            {
                _state = StateReady;
            }
            Sync();
        }

        public void Stop()
        {
            _generation++;
            _position = 0;
            Duration = -1;
            PlayerError = null;
            _state = StateIdle;
            Sync();
        }

        private async Task FetchAsync(string uri, int generation)
        {
            long duration = -1;
            PlaybackException? error = null;
            try
            {
                using var response = await Http.GetAsync(uri).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    error = new PlaybackException($"Response code: {(int)response.StatusCode}");
                }
                else if (new Uri(uri).AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                {
                    duration = (long)(Regex.Matches(body, @"^#EXTINF:([0-9.]+)", RegexOptions.Multiline)
                        .Sum(match => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)) * 1000);
                }
            }
            catch (Exception exception)
            {
                error = new PlaybackException(exception.Message);
            }
            Looper.Post(() =>
            {
                if (generation != _generation)
                {
                    return;
                }
                PlayerError = error;
                Duration = duration;
                _state = error is null ? StateReady : StateIdle;
                Sync();
            });
        }

        /// <summary>
        /// Folds the time played so far into the position; at a known duration playback ends.
        /// </summary>
        private void Advance()
        {
            if (_clock.IsRunning)
            {
                _position += _clock.ElapsedMilliseconds;
                _clock.Restart();
                if (Duration >= 0 && _position >= Duration)
                {
                    _position = Duration;
                    _state = StateEnded;
                }
            }
            Sync();
        }

        private void Sync()
        {
            if (_state != StateReady || !_playWhenReady)
            {
                _clock.Reset();
            }
            else if (!_clock.IsRunning)
            {
                _clock.Start();
            }
        }

        public sealed class Builder
        {
            public Builder(Context context) { }

            public SimpleExoPlayer Build() => new();
        }
    }
}

namespace AndroidX.Media3.UI
{
    public sealed class PlayerView(Context context) : View(context)
    {
        public IPlayer? Player { get; set; }
        public bool UseController { get; set; } = true;
    }
}
