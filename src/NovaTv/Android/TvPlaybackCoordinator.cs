/*
 * Sits between UI commands and the native player. It resolves a content id into playable URLs
 * through the session client, opens them, and forwards control, layout and volume calls.
 * Resolutions run one at a time under a semaphore. Back, stop, Close or Dispose can cancel the
 * current resolution through a token source guarded by a lock. Direct URL loads skip resolution
 * and the semaphore but must pass the trusted-URL check.
 */
using System.Text.Json;
using System.Linq;

using System.Text.RegularExpressions;

namespace NovaTv.Android;

internal sealed class TvPlaybackCoordinator : IDisposable {
    /// <summary>
    /// A content id is "sgc_" followed by exactly 32 letters, digits, underscores or hyphens, 36
    /// characters in all.
    /// </summary>
    private static readonly Regex PublicId = new("^sgc_[A-Za-z0-9_-]{32}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private readonly TvNativePlayer _player;
    private readonly Action<object> _notify;
    private readonly TvSessionClient _session;
    private readonly SemaphoreSlim _gate;
    private readonly object _cancelSync;
    /// <summary>
    /// Token source of the resolution in progress, read and replaced only under _cancelSync.
    /// </summary>
    private CancellationTokenSource? _activeResolution;
    /// <summary>
    /// Stored by PreviewSetLayout; applied only by PreviewCommitLayout.
    /// </summary>
    private (int Left, int Top, int Width, int Height)? _previewLayout;
    /// <summary>
    /// Last unmuted volume, restored when the preview is unmuted.
    /// </summary>
    private float _volume = 1;

    public TvPlaybackCoordinator(TvNativePlayer player, Action<object> notify) {
        _player = player;
        _notify = notify;
        _session = new TvSessionClient();
        _gate = new SemaphoreSlim(1, 1);
        _cancelSync = new object();
    }

    public bool IsOpen => _player.IsOpen;

    /// <summary>
    /// Ids that fail the pattern are allowed only for live content. A second call waits on the
    /// gate, and throws playback_busy if the player is open by then. The steps are: notify that
    /// resolution started, fetch the payload, extract trusted URLs, switch to full screen, and
    /// open.
    /// </summary>
    public async Task PlayAsync(string publicId, string contentType, CancellationToken cancellationToken = default) {
        publicId = (publicId ?? string.Empty).Trim();
        contentType = NormalizeType(contentType);
        if (!PublicId.IsMatch(publicId) && contentType != "live") {
            throw new InvalidOperationException("invalid_content_id");
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? linked = null;
        try {
            if (_player.IsOpen) {
                throw new InvalidOperationException("playback_busy");
            }
            // Linking the sources lets either the caller's token or CancelResolution stop the
            // fetch and the open.
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lock (_cancelSync) {
                // Any earlier source still recorded is cancelled and disposed before this one is
                // published.
                _activeResolution?.Cancel();
                _activeResolution?.Dispose();
                _activeResolution = linked;
            }
            _notify(new { action = "playback-resolving", publicId });
            var payload = await _session.GetPlaybackPayloadAsync(publicId, contentType, linked.Token).ConfigureAwait(false);
            // Checked again after the fetch, so a cancel that arrives during the response does not
            // open the player.
            linked.Token.ThrowIfCancellationRequested();
            var urls = ExtractTrustedPlayableUrls(payload);
            if (urls.Count == 0) {
                throw new InvalidOperationException("playback_unavailable");
            }
            _player.SetLayout(null);
            await _player.OpenAsync(urls, publicId, linked.Token).ConfigureAwait(false);
        } finally {
            lock (_cancelSync) {
                // The field is cleared only if it still holds this call's source, so a newer
                // resolution stays cancellable.
                if (ReferenceEquals(_activeResolution, linked)) {
                    _activeResolution = null;
                }
            }
            linked?.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// Back and stop also cancel a resolution in progress. The player's own Control ignores them
    /// while nothing is open.
    /// </summary>
    public void Control(string action, double value = 0) {
        var normalized = (action ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized is "back" or "stop") {
            CancelResolution();
        }
        _player.Control(normalized, value);
    }

    public void Close() {
        CancelResolution();
        _player.Close();
    }

    /// <summary>
    /// Opens full screen with the URL as its id. The call is not gated and skips the busy check, so
    /// it reloads an open player in place.
    /// </summary>
    public Task LoadMainAsync(string uri, CancellationToken cancellationToken = default) {
        var url = TrustedUrl(uri);
        _player.SetLayout(null);
        return _player.OpenAsync(new[] { url }, url, cancellationToken);
    }

    /// <summary>
    /// Opens in the view at its current layout, the committed preview rectangle if there is one.
    /// </summary>
    public Task LoadPromoAsync(string uri, CancellationToken cancellationToken = default) {
        var url = TrustedUrl(uri);
        return _player.OpenAsync(new[] { url }, url, cancellationToken);
    }

    /// <summary>
    /// The main URL is prepared paused; SwapToMain then plays it and goes full screen.
    /// </summary>
    public Task PrepareMainAsync(string uri) => _player.PrepareAsync(TrustedUrl(uri));

    public void SwapToMain() {
        _player.SwapToPrepared();
        _player.SetLayout(null);
    }

    public void Pause() => Control("pause");

    public void Play() => Control("play");

    public void Stop() => Control("stop");

    public void SeekTo(long positionMs) => Control("seekto", positionMs);

    public void StopPlayback() => Close();

    /// <summary>
    /// The volume is clamped to 0..1 and remembered, so unmuting the preview restores it.
    /// </summary>
    public void SetVolumeFraction(float volume) {
        // For example, 1.5 is stored as 1 and −0.2 as 0.
        _volume = Math.Clamp(volume, 0f, 1f);
        _player.SetVolume(_volume);
    }

    public void PreviewSetLayout(double left, double top, double width, double height) {
        // Math.Round uses round-half-to-even, so 10.5 gives 10 and 11.5 gives 12.
        _previewLayout = ((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(width), (int)Math.Round(height));
    }

    public void PreviewCommitLayout() => _player.SetLayout(_previewLayout, show: true);

    public void PreviewPlay() => Control("play");

    public void PreviewPause() => Control("pause");

    /// <summary>
    /// Muting sets 0 without touching _volume, so unmuting restores the last fraction.
    /// </summary>
    public void PreviewMute(bool on) => _player.SetVolume(on ? 0f : _volume);

    /// <summary>
    /// The player stays open, paused behind the hidden view.
    /// </summary>
    public void PreviewHide() {
        Control("pause");
        _player.Hide();
    }

    private static string TrustedUrl(string uri) =>
        TvPlaybackContract.TryNormalizeTrustedMediaUrl(uri, out var url) ? url : throw new InvalidOperationException("untrusted_media_url");

    /// <summary>
    /// Only cancels; PlayAsync's finally or Dispose disposes the source. Exceptions from cancel
    /// callbacks are ignored.
    /// </summary>
    private void CancelResolution() {
        lock (_cancelSync) {
            try {
                _activeResolution?.Cancel();
            } catch {
            }
        }
    }

    /// <summary>
    /// Empty or unknown types become movie; "Channel" becomes live.
    /// </summary>
    private static string NormalizeType(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch {
        "series" or "show" or "shows" => "series",
        "episode" or "episodes" => "episode",
        "live" or "channel" or "tv" => "live",
        _ => "movie"
    };

    /// <summary>
    /// The payload must be valid JSON, or Parse throws. Every string anywhere is tested, whatever
    /// its key. Duplicates are removed keeping the first occurrence, and at most 12 URLs are kept.
    /// </summary>
    private static List<string> ExtractTrustedPlayableUrls(string json) {
        using var document = JsonDocument.Parse(json);
        var urls = new List<string>();
        Walk(document.RootElement, urls, 0);
        return urls.Distinct(StringComparer.Ordinal).Take(12).ToList();
    }

    /// <summary>
    /// The root is depth 0, so strings nested more than 8 levels deep are skipped. Collection stops
    /// at 24 candidates. Numbers, booleans and nulls are ignored.
    /// </summary>
    private static void Walk(JsonElement element, List<string> output, int depth) {
        if (depth > 8 || output.Count >= 24) {
            return;
        }
        if (element.ValueKind == JsonValueKind.String) {
            if (TvPlaybackContract.TryNormalizeTrustedMediaUrl(element.GetString(), out var url)) {
                output.Add(url);
            }
            return;
        }
        if (element.ValueKind == JsonValueKind.Array) {
            foreach (var child in element.EnumerateArray()) {
                Walk(child, output, depth + 1);
            }
            return;
        }
        if (element.ValueKind == JsonValueKind.Object) {
            foreach (var child in element.EnumerateObject()) {
                Walk(child.Value, output, depth + 1);
            }
        }
    }

    /// <summary>
    /// Cancels before disposing, so a running resolution sees cancellation rather than a disposed
    /// source.
    /// </summary>
    public void Dispose() {
        CancelResolution();
        lock (_cancelSync) {
            _activeResolution?.Dispose();
            _activeResolution = null;
        }
        _gate.Dispose();
        _session.Dispose();
    }
}
