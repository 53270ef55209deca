/*
 * Starts MainActivity, plays the page's part by posting JSON envelopes to the NovaTvNative
 * interface, and reads results back from the scripts the app evaluates in the WebView. The catalog
 * directory and the control server are static, so every test in the run shares the same files and
 * request log. Each instance owns one activity, and Dispose finishes it.
 */
using System.Text.Json;
using Android.OS;
using Android.Views;
using Android.Webkit;
using AndroidX.Media3.UI;
using NovaTv.Android;

// The activities share the stand-in's one UI thread, device and preferences.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NovaTv.Tests;

/// <summary>
/// Launches MainActivity on the stand-in as the host does, plays the page's part through the
/// WebView, and reads back what the app evaluates in the page.
/// </summary>
internal sealed class TvHarness : IDisposable {
    /// <summary>
    /// Every reply and event is evaluated as this prefix, then JSON, then two trailing characters,
    /// which Messages cuts off before parsing.
    /// </summary>
    private const string ReplyPrefix = "window.__NOVA_TV_NATIVE_REPLY && window.__NOVA_TV_NATIVE_REPLY(";
    public static readonly Device TestDevice = new("com.jalraria.novatv", "Nova", "TV Box", "14", 34, "5f1c2d3e4a5b6c7d", 1280, 720);
    public static readonly string Catalog = Directory.CreateTempSubdirectory("novatv-catalog").FullName;
    /// <summary>
    /// The server listens on the port taken from HTTPS_PROXY; if the variable is unset, the class
    /// fails to initialize.
    /// </summary>
    public static readonly ControlServer Server = new(new Uri(Environment.GetEnvironmentVariable("HTTPS_PROXY")!).Port, Catalog);

    public TvHarness() {
        // The device is reset before launch because an earlier test may have left a changed
        // device.
        Device.Current = TestDevice;
        Activity = global::Android.App.Activity.Launch<MainActivity>();
        // The content view holds the player at child 0 and the WebView at child 1, and the casts
        // depend on that order.
        var root = (ViewGroup)Activity.ContentView!;
        PlayerView = (PlayerView)root.GetChildAt(0)!;
        WebView = (WebView)root.GetChildAt(1)!;
    }

    public MainActivity Activity { get; }
    public PlayerView PlayerView { get; }
    public WebView WebView { get; }

    /// <summary>
    /// Paths are relative to the catalog. Parent directories are created and an existing file is
    /// overwritten.
    /// </summary>
    public static void WriteCatalog(string path, string content) {
        var file = Path.Combine(Catalog, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    public List<string> Scripts() => Looper.Run(() => WebView.Scripts.ToList());

    /// <summary>
    /// Replies and player events, in the order the app sent them.
    /// </summary>
    public List<JsonElement> Messages() => Scripts().Where(script => script.StartsWith(ReplyPrefix))
        .Select(script => JsonDocument.Parse(script[ReplyPrefix.Length..^2]).RootElement).ToList();

    /// <summary>
    /// Replies have no action field, so Text returns empty and they drop out, leaving only events.
    /// </summary>
    public List<string> Actions() => Messages().Select(message => Text(message, "action")).Where(action => action.Length > 0).ToList();

    public JsonElement Post(string id, string command, object? args = null) {
        // Waits for the interface call, then polls for the reply with the same id. Reusing an id
        // in one harness would match the older reply.
        WebView.CallInterface("NovaTvNative", "postMessage", JsonSerializer.Serialize(new { id, command, args })).Wait();
        return WaitFor(message => Text(message, "id") == id);
    }

    public JsonElement WaitEvent(string action, Func<JsonElement, bool>? match = null) =>
        WaitFor(message => Text(message, "action") == action && (match?.Invoke(message) ?? true));

    public JsonElement LastState() => Messages().Last(message => Text(message, "action") == "player-state");

    public JsonElement WaitFor(Func<JsonElement, bool> match) {
        // Polls every 25 ms for up to 15 seconds, re-reading all scripts each time and returning
        // the first match in send order.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; Thread.Sleep(25)) {
            foreach (var message in Messages().Where(match)) {
                return message;
            }
        }
        // The timeout message lists every message seen so far.
        throw new TimeoutException("no such message: " + string.Join("\n", Messages()));
    }

    /// <summary>
    /// Returns empty for a missing or non-string property, so callers can compare without checking
    /// the value kind.
    /// </summary>
    public static string Text(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// Finishing removes the bridge and destroys the WebView, as ShellTests checks.
    /// </summary>
    public void Dispose() => Activity.Finish();
}
