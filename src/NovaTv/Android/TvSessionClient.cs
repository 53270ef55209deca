/*
 * Gets and caches a bearer token for the control API through a challenge-response handshake, then
 * uses it to fetch playback payloads. EnsureSessionAsync posts the device identity to get a
 * challenge, signs it with the device key, and posts the signature to obtain the token. A
 * semaphore allows one handshake at a time, so concurrent callers reuse the cached token. Every
 * request carries the same set of app and device headers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace NovaTv.Android;

internal sealed class TvSessionClient : IDisposable {
    /// <summary>
    /// Relative request paths resolve against the control base address. Each request times out
    /// after 35 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(TvPlaybackContract.ControlBaseUrl), Timeout = TimeSpan.FromSeconds(35) };
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cached token and its expiry in Unix seconds. They are set together and read only under
    /// _gate.
    /// </summary>
    private string _token = "";
    private long _expiresAt;

    /// <summary>
    /// The identity is rebuilt on every call, even when the cached token is reused. A cached token
    /// is reused only if it is longer than 30 characters and expires more than 90 seconds from now;
    /// at now = 1000 the expiry must be above 1090.
    /// </summary>
    public async Task<(string Token, TvDeviceIdentity Identity)> EnsureSessionAsync(CancellationToken cancellationToken = default) {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            var identity = TvDeviceIdentityProvider.Get();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (_token.Length > 30 && _expiresAt > now + 90) {
                return (_token, identity);
            }
            using var challengeRequest = new HttpRequestMessage(HttpMethod.Post, "api/public/challenge");
            challengeRequest.Content = JsonContent.Create(DevicePayload(identity));
            AddHeaders(challengeRequest, identity);
            using var challengeResponse = await _http.SendAsync(challengeRequest, cancellationToken).ConfigureAwait(false);
            var challengeText = await challengeResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            challengeResponse.EnsureSuccessStatusCode();
            // A null result throws. Missing fields keep their "" defaults, and an empty challenge
            // then makes Sign throw.
            var challenge = JsonSerializer.Deserialize<ChallengeResponse>(challengeText, JsonDefaults.Options)
                ?? throw new InvalidOperationException("invalid_challenge_response");
            var signature = TvDeviceIdentityProvider.Sign(challenge.Challenge);
            // A fresh payload with the same device fields, plus the challenge id, the challenge
            // text and its signature.
            var sessionPayload = DevicePayload(identity);
            sessionPayload["challenge_id"] = challenge.ChallengeId;
            sessionPayload["challenge"] = challenge.Challenge;
            sessionPayload["challenge_signature"] = signature;
            using var sessionRequest = new HttpRequestMessage(HttpMethod.Post, "api/public/session");
            sessionRequest.Content = JsonContent.Create(sessionPayload);
            AddHeaders(sessionRequest, identity);
            using var sessionResponse = await _http.SendAsync(sessionRequest, cancellationToken).ConfigureAwait(false);
            var sessionText = await sessionResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            sessionResponse.EnsureSuccessStatusCode();
            var session = JsonSerializer.Deserialize<SessionResponse>(sessionText, JsonDefaults.Options)
                ?? throw new InvalidOperationException("invalid_session_response");
            // Tokens shorter than 30 characters are refused, and the cache is left unchanged.
            if (session.AccessToken.Length < 30) {
                throw new InvalidOperationException("empty_session_token");
            }
            _token = session.AccessToken;
            // A missing expires_at deserializes as 0, so the next call runs the handshake again.
            _expiresAt = session.ExpiresAt;
            return (_token, identity);
        } finally {
            _gate.Release();
        }
    }

    /// <summary>
    /// Expects an already normalized type: "episode" maps to "episodes" and anything unrecognized
    /// to "movies". A movie id gives "api/v2/nova2/playback/movies/{escaped id}". A failed status
    /// throws "playback_http_" plus the code, for example "playback_http_403".
    /// </summary>
    public async Task<string> GetPlaybackPayloadAsync(string publicId, string contentType, CancellationToken cancellationToken = default) {
        var (token, identity) = await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
        var family = contentType.ToLowerInvariant() switch {
            "series" => "series",
            "episode" => "episodes",
            "live" => "live",
            _ => "movies"
        };
        var path = family == "live"
            ? "api/v2/nova2/playback/live/" + Uri.EscapeDataString(publicId)
            : "api/v2/nova2/playback/" + family + "/" + Uri.EscapeDataString(publicId);
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        AddHeaders(request, identity);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw new InvalidOperationException("playback_http_" + (int)response.StatusCode);
        }
        return text;
    }

    /// <summary>
    /// The fingerprint_version value here must match the version header sent in AddHeaders.
    /// </summary>
    private static Dictionary<string, object?> DevicePayload(TvDeviceIdentity identity) => new() {
        ["installation_id"] = identity.InstallationId,
        ["public_key"] = identity.PublicKey,
        ["key_fingerprint"] = identity.KeyFingerprint,
        ["hardware_backed"] = identity.HardwareBacked,
        ["security_level"] = identity.SecurityLevel,
        ["hardware_fingerprint"] = identity.HardwareFingerprint,
        ["fingerprint_version"] = "nova-tv-1",
        ["device_name"] = identity.DeviceName,
        ["device_model"] = identity.DeviceModel,
        ["os_version"] = identity.OsVersion
    };

    /// <summary>
    /// TryAddWithoutValidation skips header format checks. Every value is fixed except the
    /// installation ID, key fingerprint and hardware fingerprint.
    /// </summary>
    private static void AddHeaders(HttpRequestMessage request, TvDeviceIdentity identity) {
        request.Headers.TryAddWithoutValidation("X-SG-App-Build", "150");
        request.Headers.TryAddWithoutValidation("X-SG-App-Version", "1.0.0-tv-r1");
        request.Headers.TryAddWithoutValidation("X-SG-Platform", "android_tv");
        request.Headers.TryAddWithoutValidation("X-SG-Installation-ID", identity.InstallationId);
        request.Headers.TryAddWithoutValidation("X-SG-Device-Key", identity.KeyFingerprint);
        request.Headers.TryAddWithoutValidation("X-SG-Hardware-Fingerprint", identity.HardwareFingerprint);
        request.Headers.TryAddWithoutValidation("X-SG-Fingerprint-Version", "nova-tv-1");
        request.Headers.TryAddWithoutValidation("X-SG-Protocol", "2");
    }

    private sealed class ChallengeResponse {
        [JsonPropertyName("challenge_id")]
        public string ChallengeId { get; set; } = "";

        [JsonPropertyName("challenge")]
        public string Challenge { get; set; } = "";

        [JsonPropertyName("expires_at")]
        public long ExpiresAt { get; set; }
    }

    private sealed class SessionResponse {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        [JsonPropertyName("expires_at")]
        public long ExpiresAt { get; set; }
    }

    public void Dispose() {
        _http.Dispose();
        _gate.Dispose();
    }
}
