/*
 * Checks the activity shell: the WebView's settings and start URL, the navigation limits, remote
 * key forwarding, the bridge's envelope checks and teardown. Key presses and host announcements
 * are observed through the scripts the app evaluates, which the harness reads back in order.
 */
using System.Text.Json;
using Android.OS;
using Android.Views;
using Android.Webkit;
using NovaTv.Android;

namespace NovaTv.Tests;

public sealed class ShellTests {
    [Fact]
    public void LaunchBuildsTheShellLoadsThePortalAndAnnouncesTheHost() {
        using var tv = new TvHarness();
        Assert.Equal(ViewStates.Gone, tv.PlayerView.Visibility);
        var settings = tv.WebView.Settings;
        // JavaScript is on, while file access, content access and mixed content are all off.
        Assert.True(settings.JavaScriptEnabled);
        Assert.False(settings.AllowFileAccess);
        Assert.False(settings.AllowContentAccess);
        Assert.Equal(MixedContentHandling.NeverAllow, settings.MixedContentMode);
        Assert.EndsWith(" NovaTV/1.0 AndroidTV", settings.UserAgentString);
        Assert.Equal(MainActivity.TvUrl, tv.WebView.Url);
        // Any reply shows the bridge has run. By then exactly one capability script must have been
        // evaluated, carrying the TestDevice resolution 1280x720 and the host-ready event name.
        tv.Post("ping", "nope");
        var announcement = Assert.Single(tv.Scripts(), script => script.Contains("__NOVA_DEVICE_CAPS ="));
        Assert.Contains("resolution: '1280x720'", announcement);
        Assert.Contains("'nova:tv-host-ready'", announcement);
    }

    [Fact]
    public void NavigationIsPinnedToThePortalHost() {
        using var tv = new TvHarness();
        // Only https URLs on portal.example itself pass. Plain http, a subdomain, another domain
        // and an empty URL are refused and leave the current URL unchanged.
        Assert.True(Looper.Run(() => tv.WebView.Navigate("https://portal.example/tv/next")));
        foreach (var url in new[] { "http://portal.example/tv/", "https://www.portal.example/", "https://example.com/", "" }) {
            Assert.False(Looper.Run(() => tv.WebView.Navigate(url)));
        }
        Assert.Equal("https://portal.example/tv/next", tv.WebView.Url);
    }

    [Fact]
    public void RemoteKeysReachThePageWithTheRepeatRules() {
        using var tv = new TvHarness();
        // Sends a key-down with the given repeat count and returns whether the activity consumed
        // it.
        bool Press(Keycode key, int repeat = 0) => Looper.Run(() => tv.Activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, key, repeat)));
        Assert.True(Press(Keycode.DpadLeft));
        Assert.True(Press(Keycode.DpadCenter));
        Assert.True(Press(Keycode.MediaPlayPause));
        // A repeated OK is consumed but not forwarded, while a repeated arrow is forwarded. Volume
        // keys return false.
        Assert.True(Press(Keycode.DpadCenter, 1));
        Assert.True(Press(Keycode.DpadDown, 3));
        Assert.False(Press(Keycode.VolumeUp));
        Assert.False(Press(Keycode.VolumeUp, 1));
        Looper.Run(tv.Activity.OnBackPressed);
        // The key name is the JSON string inside native(, taken from after "native(" up to the
        // last two characters.
        var actions = tv.Scripts().Where(script => script.StartsWith("window.NovaTvRemote"))
            .Select(script => JsonSerializer.Deserialize<string>(script[(script.IndexOf("native(") + 7)..^2]));
        Assert.Equal(["left", "ok", "playpause", "down", "back"], actions);
        // Back goes to the page instead of closing the activity.
        Assert.False(tv.Activity.IsFinishing);
    }

    [Fact]
    public async Task BridgeDropsBadEnvelopesAndRefusesUnknownCommands() {
        using var tv = new TvHarness();
        // The padding pushes the envelope past 16 KB.
        var oversized = JsonSerializer.Serialize(new { id = "1", command = "pause", pad = new string('x', 16 * 1024) });
        // Malformed JSON, the oversized envelope, and envelopes missing id or command must all be
        // dropped without a reply, so the only message afterwards is the reply to id 3.
        foreach (var json in new[] { "{not json", oversized, "{\"command\":\"pause\"}", "{\"id\":\"2\"}" }) {
            await tv.WebView.CallInterface("NovaTvNative", "postMessage", json);
        }
        var reply = tv.Post("3", "nope");
        Assert.Equal("""{"id":"3","ok":false,"error":"unsupported_bridge_command"}""", reply.GetRawText());
        Assert.Single(tv.Messages());
    }

    [Fact]
    public void FinishingRemovesTheBridgeAndDestroysTheWebView() {
        // This is not in a using block, because Finish is the step under test.
        var tv = new TvHarness();
        Assert.Contains("NovaTvNative", tv.WebView.InterfaceNames);
        tv.Activity.Finish();
        Assert.Empty(tv.WebView.InterfaceNames);
        Assert.True(tv.WebView.IsDestroyed);
    }
}
