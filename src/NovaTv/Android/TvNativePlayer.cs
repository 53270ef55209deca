/*
 * Drives one Media3 player shown in a PlayerView, plus an optional second player prepared in the
 * background. It reports its lifecycle to a notify callback as anonymous objects tagged with an
 * action name. Most player and view work is posted to the UI thread through the activity. While
 * playback is open, a 500 ms timer polls the player, falls back through the list of source URLs on
 * error, and closes on end. OpenAsync or SwapToPrepared opens playback, Control acts only while
 * open, and Close or Dispose tears it down.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Linq;
using AndroidX.Media3.Common;
using AndroidX.Media3.ExoPlayer;
using AndroidX.Media3.UI;

namespace NovaTv.Android;

internal sealed class TvNativePlayer : IDisposable {
    /// <summary>
    /// The view starts hidden with its built-in controller off. The timer is created stopped, and
    /// only OpenAsync or SwapToPrepared start it.
    /// </summary>
    public TvNativePlayer(MainActivity activity, PlayerView view, Action<object> notify) {
        _activity = activity;
        _view = view;
        _notify = notify;
        _view.UseController = false;
        _view.Visibility = ViewStates.Gone;
        _monitor = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
    }
    public bool IsOpen => _open;
    /// <summary>
    /// Validates on the caller's thread, then does the work on the UI thread. The task completes
    /// once preparation has started, not when playback begins. Cancellation is checked before
    /// posting and again on the UI thread.
    /// </summary>
    public Task OpenAsync(IReadOnlyList<string> urls, string publicId, CancellationToken cancellationToken = default) {
        if (urls.Count == 0) throw new InvalidOperationException("playback_unavailable");
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _activity.RunOnUiThread(() => {
            try {
                if (cancellationToken.IsCancellationRequested) { completion.TrySetCanceled(cancellationToken); return; }
                EnsurePlayer();
                var player = _player!;
                // The reused player is reset. Each step is guarded separately, so one failing step
                // does not skip the others.
                try { player.PlayWhenReady = false; } catch { }
                try { player.Stop(); } catch { }
                try { player.ClearMediaItems(); } catch { }
                // Sources are copied so that later changes to the caller's list cannot affect
                // fallback. Index 0 plays first, and TryNextSource advances from there.
                _sources = urls.ToArray();
                _sourceIndex = 0;
                player.AddMediaItem(MediaItem.FromUri(_sources[0]));
                _publicId = publicId;
                // Clearing the flag lets this session report its own error.
                _errorReported = false;
                _open = true;
                _view.Visibility = ViewStates.Visible;
                player.Prepare();
                player.PlayWhenReady = true;
                // Polls immediately, then every 500 ms.
                _monitor.Change(0, 500);
                _notify(new { action = "player-opened", publicId });
                completion.TrySetResult();
            } catch (Exception exception) { completion.TrySetException(exception); }
        });
        return completion.Task;
    }
    /// <summary>
    /// Actions are matched after trimming and lowercasing. Unknown actions change nothing but still
    /// trigger a state report. The call is ignored when nothing is open at the time of the call.
    /// Value is used only by seekby and seekto, in milliseconds.
    /// </summary>
    public void Control(string action, double value = 0) {
        if (!_open) {
            return;
        }
        _activity.RunOnUiThread(() => {
            var player = _player;
            if (player is null) {
                return;
            }
            switch ((action ?? string.Empty).Trim().ToLowerInvariant()) {
                case "play":
                    player.Play();
                    break;
                case "pause":
                    player.Pause();
                    break;
                case "playpause":
                    if (player.IsPlaying) player.Pause(); else player.Play();
                    break;
                // ff jumps forward 30 s and rw jumps back 15 s; SeekBy clamps both.
                case "ff":
                    SeekBy(30000);
                    break;
                case "rw":
                    SeekBy(-15000);
                    break;
                case "seekby":
                    SeekBy((long)value);
                    break;
                case "seekto":
                    // Negative targets become 0. Unlike SeekBy, there is no upper clamp against
                    // the duration.
                    player.SeekTo(System.Math.Max(0L, (long)value));
                    break;
                case "back":
                case "stop":
                    Close();
                    break;
            }
            SendState();
        });
    }
    /// <summary>
    /// Any prepared player is discarded first, even when nothing is open. The open check is
    /// repeated on the UI thread because an earlier queued call may already have closed the player.
    /// The player is stopped and cleared but not released, so the next OpenAsync reuses it.
    /// </summary>
    public void Close() {
        ReleasePrepared();
        if (!_open) {
            return;
        }
        _activity.RunOnUiThread(() => {
            if (!_open) {
                return;
            }
            _open = false;
            _monitor.Change(Timeout.Infinite, Timeout.Infinite);
            var player = _player;
            if (player is not null) {
                try { player.PlayWhenReady = false; } catch { }
                try { player.Stop(); } catch { }
                try { player.ClearMediaItems(); } catch { }
            }
            _view.Visibility = ViewStates.Gone;
            // The closing notice carries the id before it is cleared.
            _notify(new { action = "player-closed", publicId = _publicId });
            _publicId = string.Empty;
            _sources = Array.Empty<string>();
            _sourceIndex = 0;
        });
    }
    /// <summary>
    /// A null rectangle fills the screen; show makes the view visible when a player is open.
    /// </summary>
    public void SetLayout((int Left, int Top, int Width, int Height)? rect, bool show = false) {
        // The rectangle becomes the width and height of a FrameLayout layout, with left and top
        // margins for its position.
        _activity.RunOnUiThread(() => {
            _view.LayoutParameters = rect is { } r
                ? new FrameLayout.LayoutParams(r.Width, r.Height) { LeftMargin = r.Left, TopMargin = r.Top }
                : new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            if (show && _open) _view.Visibility = ViewStates.Visible;
        });
    }
    /// <summary>
    /// The volume is stored so that players built later by EnsurePlayer or PrepareAsync start at
    /// it.
    /// </summary>
    public void SetVolume(float volume) {
        _activity.RunOnUiThread(() => {
            _volume = volume;
            if (_player is not null) _player.Volume = volume;
        });
    }
    /// <summary>
    /// Only hides the view. The player keeps playing unless paused, and the monitor keeps running.
    /// </summary>
    public void Hide() {
        _activity.RunOnUiThread(() => _view.Visibility = ViewStates.Gone);
    }
    /// <summary>
    /// A second player is prepared paused while the current one goes on playing; the task completes
    /// once it is prepared on the UI thread.
    /// </summary>
    public Task PrepareAsync(string url) {
        // Any earlier prepared player is released first, so at most one waits at a time.
        ReleasePrepared();
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _activity.RunOnUiThread(() => {
            try {
                // A separate player that is not attached to the view until SwapToPrepared.
                // PlayWhenReady is left at its default, so it prepares without starting.
                var player = new SimpleExoPlayer.Builder(_activity).Build();
                player.Volume = _volume;
                player.AddMediaItem(MediaItem.FromUri(url));
                player.Prepare();
                _prepared = new PreparedPlayer(player, url);
                completion.TrySetResult();
            } catch (Exception exception) { completion.TrySetException(exception); }
        });
        return completion.Task;
    }
    /// <summary>
    /// The prepared player takes the view and plays, monitored like an opened one; the player it
    /// replaces is stopped and released. Throws main_not_prepared when nothing is prepared.
    /// </summary>
    public void SwapToPrepared() {
        // Taking the player atomically means a concurrent ReleasePrepared or second swap gets
        // null, so the prepared player is handed to only one of them.
        var prepared = Interlocked.Exchange(ref _prepared, null) ?? throw new InvalidOperationException("main_not_prepared");
        _activity.RunOnUiThread(() => {
            // The old player is released rather than kept, because the prepared one replaces it as
            // _player.
            try { _player?.Stop(); } catch { }
            try { _player?.Release(); } catch { }
            _player = prepared.Player;
            _view.Player = _player;
            _sources = new[] { prepared.Url };
            _sourceIndex = 0;
            // The URL is used as the id in this session's notifications.
            _publicId = prepared.Url;
            _errorReported = false;
            _open = true;
            _view.Visibility = ViewStates.Visible;
            _player.PlayWhenReady = true;
            _monitor.Change(0, 500);
            _notify(new { action = "player-opened", publicId = _publicId });
        });
    }
    /// <summary>
    /// The exchange makes sure a prepared player is released at most once. The release runs on the
    /// UI thread, and its failures are ignored.
    /// </summary>
    private void ReleasePrepared() {
        var prepared = Interlocked.Exchange(ref _prepared, null);
        if (prepared is not null) {
            _activity.RunOnUiThread(() => { try { prepared.Player.Release(); } catch { } });
        }
    }
    /// <summary>
    /// Built lazily once and reused by later opens. Only Dispose clears it.
    /// </summary>
    private void EnsurePlayer() {
        if (_player is not null) {
            return;
        }
        _player = new SimpleExoPlayer.Builder(_activity).Build();
        _player.Volume = _volume;
        _view.Player = _player;
    }
    /// <summary>
    /// At 10 s, rw gives max(0, 10000 − 15000) = 0. At 50 s with a 60 s duration, ff gives
    /// min(60000, 80000) = 60000. A non-positive, unknown duration skips the upper clamp.
    /// </summary>
    private void SeekBy(long deltaMs) {
        var player = _player;
        if (player is null) {
            return;
        }
        var target = System.Math.Max(0L, player.CurrentPosition + deltaMs);
        if (player.Duration > 0) {
            target = System.Math.Min(player.Duration, target);
        }
        player.SeekTo(target);
    }
    /// <summary>
    /// Runs on a timer thread. The flags are checked here to avoid posting needlessly, and again on
    /// the UI thread because state may change before the posted work runs.
    /// </summary>
    private void Poll() {
        if (_disposed || !_open) {
            return;
        }
        _activity.RunOnUiThread(() => {
            if (_disposed || !_open || _player is null) {
                return;
            }
            try {
                var error = _player.PlayerError;
                // An error first moves playback to the next source. Only when no source is left is
                // it reported, and _errorReported keeps later 500 ms ticks from repeating the
                // report.
                if (error is not null && !_errorReported) {
                    if (TryNextSource()) {
                        return;
                    }
                    _errorReported = true;
                    // Uses a fixed fallback text when the error has no message. Line breaks are
                    // flattened to spaces and the text is cut to 180 characters.
                    var message = (error.Message ?? "تعذر تشغيل المصدر").Replace("\r", " ").Replace("\n", " ").Trim();
                    if (message.Length > 180) message = message[..180];
                    _notify(new { action = "player-error", message });
                }
                // The ended state sends a notice and then closes, which stops the timer. Otherwise
                // the state is pushed on every tick. Exceptions are swallowed so one bad tick does
                // not break later ones.
                if (_player.PlaybackState == PlaybackStateEnded) {
                    _notify(new { action = "player-ended", publicId = _publicId });
                    Close();
                } else {
                    SendState();
                }
            } catch {
            }
        });
    }
    /// <summary>
    /// Returns false when no source remains, for example with 3 sources at index 2. A failed reload
    /// also returns false and leaves the index advanced.
    /// </summary>
    private bool TryNextSource() {
        var player = _player;
        if (player is null || _sourceIndex + 1 >= _sources.Count) {
            return false;
        }
        _sourceIndex++;
        _errorReported = false;
        try {
            player.PlayWhenReady = false;
            player.Stop();
            player.ClearMediaItems();
            player.AddMediaItem(MediaItem.FromUri(_sources[_sourceIndex]));
            player.Prepare();
            player.PlayWhenReady = true;
            // The reported index is zero-based, so the first fallback reports 1.
            _notify(new { action = "player-source-fallback", sourceIndex = _sourceIndex });
            return true;
        } catch {
            return false;
        }
    }
    /// <summary>
    /// An unknown duration is reported as 0, the position is floored at 0, and the buffered
    /// position is never behind the position.
    /// </summary>
    private void SendState() {
        var player = _player;
        if (!_open || player is null) {
            return;
        }
        var duration = player.Duration > 0 ? player.Duration : 0L;
        var position = System.Math.Max(0L, player.CurrentPosition);
        _notify(new {
            action = "player-state",
            playing = player.IsPlaying,
            buffering = player.PlaybackState == PlaybackStateBuffering,
            ready = player.PlaybackState == PlaybackStateReady,
            positionMs = position,
            durationMs = duration,
            bufferedMs = System.Math.Max(position, player.BufferedPosition)
        });
    }
    /// <summary>
    /// Runs only once, guarded by _disposed. It runs on the caller's thread and sends no closing
    /// notice. Queued Poll work sees _disposed and stops.
    /// </summary>
    public void Dispose() {
        if (_disposed) {
            return;
        }
        _disposed = true;
        _monitor.Dispose();
        ReleasePrepared();
        try { _view.Player = null; } catch { }
        try { _player?.Stop(); } catch { }
        try { _player?.ClearMediaItems(); } catch { }
        try { _player?.Release(); } catch { }
        _player = null;
    }
    /// <summary>
    /// Media3 playback state values compared with PlaybackState: buffering, ready and ended.
    /// </summary>
    private const int PlaybackStateBuffering = 2;
    private const int PlaybackStateReady = 3;
    private const int PlaybackStateEnded = 4;
    private readonly MainActivity _activity;
    private readonly PlayerView _view;
    private readonly Action<object> _notify;
    private readonly Timer _monitor;
    /// <summary>
    /// Null until the first EnsurePlayer or SwapToPrepared call, and again after Dispose.
    /// </summary>
    private IPlayer? _player;
    /// <summary>
    /// Written on the UI thread and read from any thread by IsOpen, Control, Close and Poll.
    /// </summary>
    private bool _open;
    private bool _disposed;
    private bool _errorReported;
    private int _sourceIndex;
    private string _publicId = "";
    private IReadOnlyList<string> _sources = Array.Empty<string>();
    private float _volume = 1;
    /// <summary>
    /// Taken with Interlocked.Exchange, so each prepared player goes to exactly one of swap or
    /// release.
    /// </summary>
    private PreparedPlayer? _prepared;
    private sealed record PreparedPlayer(IPlayer Player, string Url);
}
