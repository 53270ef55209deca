/*
 * Drives the play command, which takes a public id and a content type, fetches a playback document
 * from the catalog and opens a source that the server actually serves. Files written with
 * TvHarness.WriteCatalog back both the playback documents and the HLS manifests. Request counts
 * are read before and after, because the server's log is shared with every earlier test in the
 * run.
 */
using System.Text.Json;

namespace NovaTv.Tests;

public sealed class PlayByIdTests {
    private static JsonElement Play(TvHarness tv, string id, string publicId, string contentType = "movie") =>
        tv.Post(id, "play", new { publicId, contentType });

    /// <summary>
    /// Counts exact "METHOD path" entries in the shared server log.
    /// </summary>
    private static int Count(string request) => TvHarness.Server.Requests.Count(logged => logged == request);

    [Fact]
    public void PlayOpensASessionAndFallsBackToThePlayableSource() {
        const string publicId = "sgc_PlayByIdFallback0000000000000001";
        TvHarness.WriteCatalog("api/stream/nova2/by-id/index.m3u8", "#EXTM3U\n#EXTINF:60.0,\nsegment.ts\n");
        // Four sources come in mixed shapes: a plain url object, a url on another host, a
        // variants.hls object and a bare string. The first names a manifest the catalog lacks.
        TvHarness.WriteCatalog($"playback/movies/{publicId}.json", """
            {"data":{"sources":[
              {"url":"/api/stream/nova2/by-id-missing/index.m3u8"},
              {"url":"https://cdn.example/api/stream/nova2/by-id/index.m3u8"},
              {"variants":{"hls":"https://control.streaming.example/api/stream/nova2/by-id/index.m3u8"}},
              "/api/stream/nova2/by-id/index.m3u8"]}}
            """);
        // After stopping and playing again, exactly one challenge and one session must have been
        // added, so the second play reuses the session.
        var (challenges, sessions) = (Count("POST /api/public/challenge"), Count("POST /api/public/session"));
        using var tv = new TvHarness();
        Assert.True(Play(tv, "1", publicId).GetProperty("ok").GetBoolean());
        tv.WaitEvent("playback-resolving", message => TvHarness.Text(message, "publicId") == publicId);
        // Source 0 fails, so the fallback event reports index 1.
        Assert.Equal(1, tv.WaitEvent("player-source-fallback").GetProperty("sourceIndex").GetInt32());
        // 60000 ms comes from the manifest's single 60-second EXTINF segment.
        tv.WaitEvent("player-state", state => state.GetProperty("playing").GetBoolean() && state.GetProperty("durationMs").GetInt64() == 60000);
        tv.Post("2", "stop");
        tv.WaitEvent("player-closed");
        Assert.True(Play(tv, "3", publicId).GetProperty("ok").GetBoolean());
        Assert.Equal((challenges + 1, sessions + 1), (Count("POST /api/public/challenge"), Count("POST /api/public/session")));
    }

    [Fact]
    public void PlayReportsEachFailure() {
        TvHarness.WriteCatalog("playback/movies/sgc_PlayByIdUntrusted000000000000001.json", """{"sources":[{"url":"https://cdn.example/movie.m3u8"}]}""");
        TvHarness.WriteCatalog("playback/movies/sgc_PlayByIdAllMissing00000000000001.json",
            """{"sources":["/api/stream/nova2/gone-1/index.m3u8","/api/stream/nova2/gone-2/index.m3u8"]}""");
        using var tv = new TvHarness();
        // sgc_short fails the id check, a live id with no catalog file surfaces the HTTP 404
        // status, and an id whose only source is on cdn.example is unavailable.
        Assert.Equal("invalid_content_id", TvHarness.Text(Play(tv, "1", "sgc_short"), "error"));
        Assert.Equal("playback_http_404", TvHarness.Text(Play(tv, "2", "news-channel", "live"), "error"));
        Assert.Equal("playback_unavailable", TvHarness.Text(Play(tv, "3", "sgc_PlayByIdUntrusted000000000000001"), "error"));
        // Both manifests are missing, yet play still answers ok; the failure arrives later as a
        // player-error event.
        Assert.True(Play(tv, "4", "sgc_PlayByIdAllMissing00000000000001").GetProperty("ok").GetBoolean());
        tv.WaitEvent("player-error");
        // A second play of the same id after that error is refused as busy.
        Assert.Equal("playback_busy", TvHarness.Text(Play(tv, "5", "sgc_PlayByIdAllMissing00000000000001"), "error"));
        // Waits past a second so that any delayed second player-error would already be recorded
        // before counting.
        Thread.Sleep(1100);
        Assert.Single(tv.Actions(), action => action == "player-error");
    }
}
