/*
 * Exercises the native player through bridge commands: playing a stream the page names, transport
 * control, the promo-to-main swap and the preview window. Each stream is an HLS manifest written
 * to the catalog with one segment of the given length. Commands pass relative paths, and the
 * events report them joined to the control host. Player objects and views are read on the UI
 * thread through Looper.Run, while state checks use the last player-state message the app sent.
 */
using Android.OS;
using Android.Views;
using Android.Widget;

namespace NovaTv.Tests;

public sealed class PlaybackTests {
    /// <summary>
    /// Events report relative stream paths prefixed with this base.
    /// </summary>
    private const string Control = "https://control.streaming.example";

    private static string Stream(string name, double seconds) {
        // EXT-X-ENDLIST marks the stream as complete, so a 1-second stream plays through to
        // player-ended. The 0.0 format writes 1 as 1.0.
        TvHarness.WriteCatalog($"api/stream/nova2/{name}/index.m3u8", $"#EXTM3U\n#EXTINF:{seconds:0.0},\nsegment.ts\n#EXT-X-ENDLIST\n");
        return $"/api/stream/nova2/{name}/index.m3u8";
    }

    private static bool Playing(System.Text.Json.JsonElement state) => state.GetProperty("playing").GetBoolean();

    [Fact]
    public void PlayMainPlaysAPageGivenStreamToItsEnd() {
        var uri = Stream("short", 1);
        using var tv = new TvHarness();
        Assert.True(tv.Post("1", "playMain", new { uri }).GetProperty("ok").GetBoolean());
        tv.WaitEvent("player-state", Playing);
        Assert.Equal(Control + uri, TvHarness.Text(tv.WaitEvent("player-closed"), "publicId"));
        // Leaving out state updates, the order must be exactly opened, ended, closed, with no
        // error between them.
        Assert.Equal(["player-opened", "player-ended", "player-closed"], tv.Actions().Where(action => action != "player-state"));
        // WaitEvent returns the earliest match, so this reads the opened event sent before
        // closing.
        Assert.Equal(Control + uri, TvHarness.Text(tv.WaitEvent("player-opened"), "publicId"));

        // An absolute URL on another host is refused when the command is received.
        var refused = tv.Post("2", "playMain", new { uri = "https://cdn.example/api/stream/nova2/short/index.m3u8" });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("untrusted_media_url", TvHarness.Text(refused, "error"));
    }

    [Fact]
    public void TransportCommandsDriveTheOpenPlayer() {
        var uri = Stream("long", 60);
        using var tv = new TvHarness();
        tv.Post("1", "playMain", new { uri });
        tv.WaitEvent("player-state", Playing);
        tv.Post("2", "pause");
        Assert.False(Playing(tv.LastState()));
        tv.Post("3", "resume");
        Assert.True(Playing(tv.LastState()));
        tv.Post("4", "seekTo", new { positionMs = 30000.9 });
        // The upper bound leaves 400 ms for playback to move on before the state is read.
        Assert.InRange(tv.LastState().GetProperty("positionMs").GetInt64(), 30000, 30400);
        Assert.True(tv.Post("5", "seekTo", new { positionMs = "30000" }).GetProperty("ok").GetBoolean());
        // A string position is answered ok, but the state then sits near zero, so it does not seek
        // to 30 s.
        Assert.InRange(tv.LastState().GetProperty("positionMs").GetInt64(), 0, 400);
        tv.Post("6", "setVolume", new { volume = 0.5 });
        Assert.Equal(0.5f, Looper.Run(() => tv.PlayerView.Player!.Volume));
        tv.Post("7", "stop");
        tv.WaitEvent("player-closed");
    }

    [Fact]
    public void PromoThenPreparedMainTakesTheViewFullScreen() {
        var promo = Stream("promo", 60);
        var main = Stream("main", 60);
        using var tv = new TvHarness();
        // swapToMain before any prepareMain is refused with main_not_prepared.
        Assert.Equal("main_not_prepared", TvHarness.Text(tv.Post("0", "swapToMain"), "error"));
        // The layout is set and then committed, so the promo starts in a 320x180 window.
        tv.Post("1", "previewSetLayout", new { left = 0, top = 0, width = 320, height = 180 });
        tv.Post("2", "previewCommitLayout");
        tv.Post("3", "playPromo", new { uri = promo });
        tv.WaitEvent("player-state", Playing);
        var promoPlayer = Looper.Run(() => tv.PlayerView.Player);
        Assert.True(tv.Post("4", "prepareMain", new { uri = main }).GetProperty("ok").GetBoolean());
        // Preparing main leaves the promo playing.
        Assert.True(Looper.Run(() => promoPlayer!.IsPlaying));
        Assert.True(tv.Post("5", "swapToMain").GetProperty("ok").GetBoolean());
        tv.WaitEvent("player-opened", message => TvHarness.Text(message, "publicId") == Control + main);
        var (player, layout) = Looper.Run(() => (tv.PlayerView.Player!, tv.PlayerView.LayoutParameters!));
        // The swap gives the view a new player, makes it fill the parent, and stops the promo
        // player.
        Assert.NotSame(promoPlayer, player);
        Assert.Equal((ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent), (layout.Width, layout.Height));
        Assert.True(Looper.Run(() => player.IsPlaying && !promoPlayer!.IsPlaying));
    }

    [Fact]
    public void PreviewWindowTakesItsLayoutMutesAndHides() {
        var uri = Stream("preview", 60);
        using var tv = new TvHarness();
        tv.Post("1", "playMain", new { uri });
        tv.WaitEvent("player-state", Playing);
        tv.Post("2", "previewSetLayout", new { left = 100.4, top = 50.6, width = 640, height = 360 });
        tv.Post("3", "previewCommitLayout");
        var layout = (FrameLayout.LayoutParams)Looper.Run(() => tv.PlayerView.LayoutParameters!);
        // The fractional values 100.4 and 50.6 become margins 100 and 51, so they are rounded, not
        // truncated.
        Assert.Equal((100, 51, 640, 360), (layout.LeftMargin, layout.TopMargin, layout.Width, layout.Height));
        tv.Post("4", "setVolume", new { volume = 0.25 });
        tv.Post("5", "previewMute", new { on = true });
        // Muting sets the player volume to 0, and unmuting restores the 0.25 set before it.
        Assert.Equal(0f, Looper.Run(() => tv.PlayerView.Player!.Volume));
        tv.Post("6", "previewMute", new { on = false });
        Assert.Equal(0.25f, Looper.Run(() => tv.PlayerView.Player!.Volume));
        tv.Post("7", "previewHide");
        // Hiding makes the view Gone and pauses playback; previewPlay and previewPause still
        // toggle playback while it is hidden.
        Assert.Equal(ViewStates.Gone, Looper.Run(() => tv.PlayerView.Visibility));
        Assert.False(Playing(tv.LastState()));
        tv.Post("8", "previewPlay");
        Assert.True(Playing(tv.LastState()));
        tv.Post("9", "previewPause");
        Assert.False(Playing(tv.LastState()));
    }
}
