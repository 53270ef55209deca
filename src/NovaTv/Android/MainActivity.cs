/*
 * Hosts a full-screen landscape web app in a WebView layered over a native video PlayerView, and
 * relays traffic both ways. Remote-control keys become JavaScript calls into the page, while the
 * page posts JSON commands through NovaTvJsBridge, which runs them on TvPlaybackCoordinator and
 * answers each with an id-tagged reply. Replies and player events both reach the page through
 * SendNativeEvent, which moves script evaluation onto the UI thread. NovaTvWebViewClient keeps
 * navigation on one https host and re-announces device capabilities after every page load.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.Media3.UI;
using Com.Jalraria.Novatv;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NovaTv.Android;

/// <summary>
/// With these configuration changes declared, rotation, size, UI-mode and density changes reach the
/// running activity instead of recreating it, so the loaded page and player survive them.
/// </summary>
[Activity(
    Theme = "@style/NovaTvTheme",
    MainLauncher = false,
    Exported = true,
    LaunchMode = global::Android.Content.PM.LaunchMode.SingleTask,
    ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Landscape,
    ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.UiMode | global::Android.Content.PM.ConfigChanges.Density)]
[IntentFilter(new[] { Intent.ActionMain }, Categories = new[] { Intent.CategoryLeanbackLauncher })]
public sealed class MainActivity : global::Android.App.Activity
{
    internal const string TvUrl = "https://portal.example/tv/?platform=android_tv";

    private WebView? _webView;
    private PlayerView? _playerView;
    private TvNativePlayer? _nativePlayer;
    private TvPlaybackCoordinator? _playback;
    private NovaTvJsBridge? _jsBridge;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
        Window?.SetStatusBarColor(Color.Transparent);
        Window?.SetNavigationBarColor(Color.Black);

        // The SystemUiFlags are cast because the SystemUiVisibility property is typed as
        // StatusBarVisibility; ImmersiveSticky lets the bars reappear briefly and hide again on
        // their own.
        var systemUiFlags = (StatusBarVisibility)(SystemUiFlags.Fullscreen
            | SystemUiFlags.HideNavigation
            | SystemUiFlags.ImmersiveSticky);
        var decorView = Window?.DecorView;
        if (decorView is not null)
        {
            decorView.SystemUiVisibility = systemUiFlags;
        }

        var root = new FrameLayout(this)
        {
            LayoutParameters = new global::Android.Views.ViewGroup.LayoutParams(
                global::Android.Views.ViewGroup.LayoutParams.MatchParent,
                global::Android.Views.ViewGroup.LayoutParams.MatchParent)
        };
        root.SetBackgroundColor(Color.Black);

        // Added to the FrameLayout before the WebView, so the WebView draws above it; it starts
        // Gone and without built-in controls.
        _playerView = new PlayerView(this)
        {
            LayoutParameters = new FrameLayout.LayoutParams(
                global::Android.Views.ViewGroup.LayoutParams.MatchParent,
                global::Android.Views.ViewGroup.LayoutParams.MatchParent),
            UseController = false,
            Visibility = ViewStates.Gone,
        };
        root.AddView(_playerView);

        // The coordinator must exist before BuildWebView runs, because BuildWebView hands
        // _playback to the bridge with a null-forgiving operator; swapping these lines would give
        // the bridge a null coordinator.
        _nativePlayer = new TvNativePlayer(this, _playerView, SendNativeEvent);
        _playback = new TvPlaybackCoordinator(_nativePlayer, SendNativeEvent);
        _webView = BuildWebView();
        root.AddView(_webView);
        SetContentView(root);

        _webView.LoadUrl(TvUrl);
    }

    private WebView BuildWebView()
    {
        var view = new WebView(this)
        {
            LayoutParameters = new FrameLayout.LayoutParams(
                global::Android.Views.ViewGroup.LayoutParams.MatchParent,
                global::Android.Views.ViewGroup.LayoutParams.MatchParent)
        };
        // A transparent page background lets the PlayerView underneath show wherever the page
        // draws nothing.
        view.SetBackgroundColor(Color.Transparent);
        view.Focusable = true;
        view.FocusableInTouchMode = true;

        view.Settings.JavaScriptEnabled = true;
        view.Settings.DomStorageEnabled = true;
        view.Settings.DatabaseEnabled = false;
        view.Settings.MediaPlaybackRequiresUserGesture = false;
        view.Settings.AllowFileAccess = false;
        view.Settings.AllowContentAccess = false;
        view.Settings.SetSupportMultipleWindows(false);
        view.Settings.JavaScriptCanOpenWindowsAutomatically = false;
        view.Settings.MixedContentMode = MixedContentHandling.NeverAllow;
        view.Settings.LoadsImagesAutomatically = true;
        view.Settings.BlockNetworkImage = false;
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            view.Settings.SafeBrowsingEnabled = true;
        }
        view.Settings.SetSupportZoom(false);
        view.Settings.BuiltInZoomControls = false;
        view.Settings.DisplayZoomControls = false;
        view.Settings.UserAgentString = view.Settings.UserAgentString + " NovaTV/1.0 AndroidTV";

        // Cookie setup failures are swallowed so the WebView still builds; first-party cookies are
        // accepted and third-party cookies are refused for this view.
        try { CookieManager.Instance?.SetAcceptCookie(true); } catch { }
        try { CookieManager.Instance?.SetAcceptThirdPartyCookies(view, false); } catch { }

        view.VerticalScrollBarEnabled = false;
        view.HorizontalScrollBarEnabled = false;
        view.OverScrollMode = OverScrollMode.Never;
        try { view.SetLayerType(LayerType.Hardware, null); } catch { }

        view.SetWebChromeClient(new WebChromeClient());
        view.SetWebViewClient(new NovaTvWebViewClient(this));
        // Kept in a field so OnDestroy can detach and dispose it; pages reach it as the JavaScript
        // global NovaTvNative.
        _jsBridge = new NovaTvJsBridge(this, _playback!);
        view.AddJavascriptInterface(_jsBridge, "NovaTvNative");
        return view;
    }

    // Default serializer options keep property names as written, e.g. Reply("7", true) sends
    // {"id":"7","ok":true,"error":""}. The script first checks that the page has defined its reply
    // handler. Evaluation is posted to the UI thread because bridge replies arrive on background
    // threads, and once OnDestroy nulls _webView the post does nothing.
    internal void SendNativeEvent(object payload)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(payload);
        var script = $"window.__NOVA_TV_NATIVE_REPLY && window.__NOVA_TV_NATIVE_REPLY({json});";
        RunOnUiThread(() => _webView?.EvaluateJavascript(script, null));
    }

    internal void InjectCapabilities(WebView view)
    {
        // Falls back to 1920x1080 when display metrics are unavailable.
        var displayMetrics = Resources?.DisplayMetrics;
        var width = displayMetrics?.WidthPixels ?? 1920;
        var height = displayMetrics?.HeightPixels ?? 1080;

        // Doubled braces are literal braces in this interpolated string; the globals are set
        // before the event fires, so listeners can read window.__NOVA_DEVICE_CAPS as well as the
        // event detail.
        var script = $@"(() => {{
  window.__NOVA_SURFACE = 'tv';
  window.__NOVA_TV_PLATFORM = 'android_tv';
  window.__NOVA_DEVICE_CAPS = {{ resolution: '{width}x{height}', remote: true, nativePlayer: true, hdr: true }};
  window.dispatchEvent(new CustomEvent('nova:tv-host-ready', {{ detail: window.__NOVA_DEVICE_CAPS }}));
}})();";
        view.EvaluateJavascript(script, null);
    }

    public override bool DispatchKeyEvent(KeyEvent? e)
    {
        if (e is null || e.Action != KeyEventActions.Down)
        {
            return base.DispatchKeyEvent(e);
        }

        // Auto-repeat is swallowed for every mapped key except the D-pad, so holding a direction
        // scrolls while holding OK or Back fires once.
        var repeat = e.RepeatCount > 0 &&
            !(e.KeyCode is Keycode.DpadUp or Keycode.DpadDown or Keycode.DpadLeft or Keycode.DpadRight);

        // Unmapped keys yield an empty string and fall through to the platform, so volume and
        // other keys keep their default handling.
        var action = e.KeyCode switch
        {
            Keycode.DpadUp => "up",
            Keycode.DpadDown => "down",
            Keycode.DpadLeft => "left",
            Keycode.DpadRight => "right",
            Keycode.DpadCenter or Keycode.Enter => "ok",
            Keycode.Back => "back",
            Keycode.MediaPlay => "play",
            Keycode.MediaPause => "pause",
            Keycode.MediaPlayPause => "playpause",
            Keycode.MediaFastForward => "ff",
            Keycode.MediaRewind => "rw",
            _ => string.Empty,
        };
        if (action.Length == 0)
        {
            return base.DispatchKeyEvent(e);
        }
        // Returning true still consumes the swallowed repeat, so the platform does not act on the
        // held key either.
        if (repeat)
        {
            return true;
        }

        // Mapped presses, Back included, are consumed without calling the base method, so the page
        // decides what each key does.
        DispatchRemoteToWeb(action);
        return true;
    }

    private void DispatchRemoteToWeb(string action)
    {
        // JSON-encode the action to keep escaping rules consistent with the
        // C# sender.
        var jsonAction = System.Text.Json.JsonSerializer.Serialize(action);
        // The leading check makes this a no-op until the page defines NovaTvRemote.
        _webView?.EvaluateJavascript(
            $"window.NovaTvRemote && window.NovaTvRemote.native({jsonAction});",
            null);
    }

    // The back request goes to the page and base is not called, so the activity is not finished
    // here.
    public override void OnBackPressed()
    {
        DispatchRemoteToWeb("back");
    }

    // The JavaScript interface is removed before its bridge is disposed, and the WebView is
    // destroyed before the coordinator and the player it was built on. The fields are then nulled,
    // so late SendNativeEvent posts find no WebView.
    protected override void OnDestroy()
    {
        try { _playback?.Close(); } catch { }
        _webView?.RemoveJavascriptInterface("NovaTvNative");
        _jsBridge?.Dispose();
        _jsBridge = null;
        _webView?.Destroy();
        _playback?.Dispose();
        _nativePlayer?.Dispose();
        _playback = null;
        _nativePlayer = null;
        _playerView = null;
        _webView = null;
        base.OnDestroy();
    }

}

internal sealed class NovaTvWebViewClient(MainActivity owner) : WebViewClient
{
    private readonly MainActivity _owner = owner;

    public override bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request)
    {
        var url = request?.Url;
        if (url is null)
        {
            // Returning true cancels the load, so a request without a URL is dropped.
            return true;
        }

        // Pin the in-app browsing surface to the app's own origin. Any navigation
        // attempt (including via JS `location.href` or `<a href target=_blank>`)
        // off-host is blocked so the WebView stays a kiosk-style playback shell.
        var scheme = url.Scheme ?? "";
        var host = url.Host ?? "";
        // Only https on the exact host returns false and loads; http on that host, or https on any
        // other host, returns true and is cancelled.
        return !string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(host, "portal.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs after every finished load, so reloads and in-site navigation re-run InjectCapabilities
    /// and fire the ready event again.
    /// </summary>
    public override void OnPageFinished(WebView? view, string? url)
    {
        base.OnPageFinished(view, url);
        if (view is not null)
        {
            _owner.InjectCapabilities(view);
        }
    }
}

// The `[Preserve(AllMembers = true)]` keeps the `[Export]` bridge methods from
// being trimmed away in release builds. Without it the WebView's
// `NovaTvNative.postMessage(...)` calls turn into no-ops.
[global::Android.Runtime.Preserve(AllMembers = true)]
internal sealed class NovaTvJsBridge(MainActivity activity, TvPlaybackCoordinator playback) : Java.Lang.Object
{
    private readonly MainActivity _activity = activity;
    private readonly TvPlaybackCoordinator _playback = playback;

    /// <summary>
    /// With JsonDefaults, the keys id, command and args match in any letter case; an absent args
    /// leaves Args undefined, which the Get helpers treat like a missing property.
    /// </summary>
    private sealed class BridgeEnvelope
    {
        public string Id { get; set; } = "";
        public string Command { get; set; } = "";
        public JsonElement Args { get; set; }
    }

    /// <summary>
    /// Called by the WebView off the UI thread; it returns before the command runs, and the page
    /// learns the outcome only through the reply carrying the same id.
    /// </summary>
    [global::Android.Webkit.JavascriptInterface]
    [Java.Interop.Export("postMessage")]
    public void PostMessage(string json)
    {
        // Hard cap to avoid a deserialization amplification attack — even
        // though the only page allowed to host this bridge is the Nova origin,
        // a compromised page or stray script could still flood the bridge with
        // huge JSON. 16 KB is plenty for any command we currently support.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 16 * 1024)
        {
            return;
        }

        BridgeEnvelope? envelope;
        try
        {
            // Malformed JSON is dropped with no reply, since no id can be read from it.
            envelope = JsonSerializer.Deserialize<BridgeEnvelope>(json, JsonDefaults.Options);
        }
        catch
        {
            return;
        }

        if (envelope is null || string.IsNullOrWhiteSpace(envelope.Id) || string.IsNullOrWhiteSpace(envelope.Command))
        {
            return;
        }

        _ = HandleAsync(envelope);
    }

    private async Task HandleAsync(BridgeEnvelope envelope)
    {
        try
        {
            // Each case replies ok=true only after its call or awaited task completes; any
            // exception becomes an ok=false reply carrying the shortened message.
            switch (envelope.Command)
            {
                case "play":
                    await _playback.PlayAsync(GetString(envelope.Args, "publicId"), GetString(envelope.Args, "contentType"), cancellationToken: default).ConfigureAwait(false);
                    Reply(envelope.Id, true);
                    break;
                case "playMain":
                    await _playback.LoadMainAsync(GetString(envelope.Args, "uri"), cancellationToken: default).ConfigureAwait(false);
                    Reply(envelope.Id, true);
                    break;
                case "prepareMain":
                    await _playback.PrepareMainAsync(GetString(envelope.Args, "uri")).ConfigureAwait(false);
                    Reply(envelope.Id, true);
                    break;
                case "swapToMain":
                    _playback.SwapToMain();
                    Reply(envelope.Id, true);
                    break;
                case "playPromo":
                    await _playback.LoadPromoAsync(GetString(envelope.Args, "uri"), cancellationToken: default).ConfigureAwait(false);
                    Reply(envelope.Id, true);
                    break;
                case "pause":
                    _playback.Pause();
                    Reply(envelope.Id, true);
                    break;
                case "resume":
                    _playback.Play();
                    Reply(envelope.Id, true);
                    break;
                case "stopPlayback":
                    _playback.StopPlayback();
                    Reply(envelope.Id, true);
                    break;
                case "stop":
                    _playback.Stop();
                    Reply(envelope.Id, true);
                    break;
                case "seekTo":
                    // A missing or non-numeric positionMs reads as 0 and seeks to the start; the
                    // cast truncates, e.g. 1500.9 becomes 1500.
                    _playback.SeekTo((long)GetDouble(envelope.Args, "positionMs"));
                    Reply(envelope.Id, true);
                    break;
                case "setVolume":
                    _playback.SetVolumeFraction((float)GetDouble(envelope.Args, "volume"));
                    Reply(envelope.Id, true);
                    break;
                case "previewSetLayout":
                    _playback.PreviewSetLayout(
                        GetDouble(envelope.Args, "left"),
                        GetDouble(envelope.Args, "top"),
                        GetDouble(envelope.Args, "width"),
                        GetDouble(envelope.Args, "height"));
                    Reply(envelope.Id, true);
                    break;
                case "previewCommitLayout":
                    _playback.PreviewCommitLayout();
                    Reply(envelope.Id, true);
                    break;
                case "previewPlay":
                    _playback.PreviewPlay();
                    Reply(envelope.Id, true);
                    break;
                case "previewPause":
                    _playback.PreviewPause();
                    Reply(envelope.Id, true);
                    break;
                case "previewMute":
                    // The flag is on as a JSON boolean true or the JSON string "true".
                    _playback.PreviewMute(GetString(envelope.Args, "on") == "true"
                        || (envelope.Args.ValueKind == JsonValueKind.Object && envelope.Args.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True));
                    Reply(envelope.Id, true);
                    break;
                case "previewHide":
                    _playback.PreviewHide();
                    Reply(envelope.Id, true);
                    break;
                case "identity.getOrCreate":
                    // The serialized identity travels in the reply's error field, with ok=true.
                    Reply(envelope.Id, true, JsonSerializer.Serialize(TvDeviceIdentityProvider.Get(), JsonDefaults.Options));
                    break;
                default:
                    Reply(envelope.Id, false, "unsupported_bridge_command");
                    break;
            }
        }
        catch (Exception ex)
        {
            Reply(envelope.Id, false, SafeError(ex));
        }
    }

    /// <summary>
    /// Returns fallback unless args is an object holding name as a JSON string; numbers, booleans
    /// and null all give fallback.
    /// </summary>
    private static string GetString(JsonElement args, string name, string fallback = "")
    {
        return args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;
    }

    /// <summary>
    /// Returns 0 when args is not an object, the property is absent or not a number, or it cannot
    /// be read as a double.
    /// </summary>
    private static double GetDouble(JsonElement args, string name)
    {
        return args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number)
            ? number
            : 0;
    }

    private void Reply(string id, bool ok, string error = "")
    {
        _activity.SendNativeEvent(new { id, ok, error });
    }

    /// <summary>
    /// A 200-character message, for example, is cut to its first 160 characters.
    /// </summary>
    private static string SafeError(Exception ex)
    {
        return ex.Message.Length <= 160 ? ex.Message : ex.Message[..160];
    }
}

internal static class JsonDefaults
{
    /// <summary>
    /// Web defaults write camelCase names, so identity replies use camelCase keys; incoming keys
    /// match properties in any case.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };
}
