/*
 * Decides which media URLs the player may open. Relative stream paths are first made absolute on
 * the control host. Accepted URLs are HTTPS only and are either on the control host under a fixed
 * set of path prefixes, or HLS playlists under the torrent API path on the torrent host. An
 * accepted URL is returned in normalized absolute form.
 */
using System.Text.Json;

namespace NovaTv.Android;

internal static class TvPlaybackContract {
    public const string ControlBaseUrl = "https://control.streaming.example/";
    public const string TorrentBaseHost = "torrent.streaming.example";

    /// <summary>
    /// Returns false and leaves url empty for anything rejected. "/media/v1/x" is expanded onto the
    /// control host and accepted, while an http URL fails the scheme check.
    /// </summary>
    public static bool TryNormalizeTrustedMediaUrl(string? raw, out string url) {
        url = string.Empty;
        var candidate = (raw ?? string.Empty).Trim();
        if (candidate.Length == 0) {
            return false;
        }
        // Only these two relative prefixes are expanded. Any other relative path fails the
        // absolute-URI check below.
        if (candidate.StartsWith("/api/stream/", StringComparison.OrdinalIgnoreCase) || candidate.StartsWith("/media/v1/", StringComparison.OrdinalIgnoreCase)) {
            candidate = "https://control.streaming.example" + candidate;
        }
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) {
            return false;
        }
        // A trailing dot is trimmed so that a fully qualified host name compares equal.
        var host = uri.Host.TrimEnd('.');
        var path = uri.AbsolutePath;
        // On the control host, only the listed prefixes pass, and nova3 only under its hls and
        // media subpaths. Any other path on that host is rejected without trying the torrent rule.
        if (host.Equals("control.streaming.example", StringComparison.OrdinalIgnoreCase)) {
            if (path.StartsWith("/media/v1/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/api/stream/nova2/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/api/stream/nova3/hls/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/api/stream/nova3/media/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("/api/stream/nova4/dailymotion/", StringComparison.OrdinalIgnoreCase)) {
                url = uri.AbsoluteUri;
                return true;
            }
            return false;
        }
        // The prefix and the .m3u8 suffix are both required. AbsolutePath excludes the query, so
        // "/torrent-api/a.m3u8?x=1" passes with its query kept.
        if (host.Equals(TorrentBaseHost, StringComparison.OrdinalIgnoreCase) &&
            path.StartsWith("/torrent-api/", StringComparison.OrdinalIgnoreCase) &&
            path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)) {
            url = uri.AbsoluteUri;
            return true;
        }
        return false;
    }
}
