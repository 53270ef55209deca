// Stand-in for the Android platform's WebView (Android.Webkit): no page is rendered. It records the
// loaded URL and each evaluated script, keeps JavaScript interface objects by name, and lets the
// host call them and navigate the way page script would.
using System.Reflection;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    public class WebView(Context context) : ViewGroup(context)
    {
        private readonly Dictionary<string, Java.Lang.Object> _interfaces = new();
        private WebViewClient? _client;

        public WebSettings Settings { get; } = new();
        public string? Url { get; private set; }
        public List<string> Scripts { get; } = new();
        public IReadOnlyCollection<string> InterfaceNames => _interfaces.Keys;
        public bool IsDestroyed { get; private set; }
        public event Action<string>? ScriptEvaluated;

        public void SetWebChromeClient(WebChromeClient client) { }
        public void SetWebViewClient(WebViewClient client) => _client = client;
        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => _interfaces[name] = obj;
        public void RemoveJavascriptInterface(string name) => _interfaces.Remove(name);
        public void Destroy() => IsDestroyed = true;

        public void LoadUrl(string url)
        {
            Url = url;
            Looper.Post(() => _client?.OnPageFinished(this, url));
        }

        public void EvaluateJavascript(string script, IValueCallback? resultCallback)
        {
            Scripts.Add(script);
            ScriptEvaluated?.Invoke(script);
        }

        /// <summary>
        /// Page script navigating: the client may cancel; returns whether the URL was loaded.
        /// </summary>
        public bool Navigate(string url)
        {
            var request = new WebResourceRequest(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null);
            if (_client?.ShouldOverrideUrlLoading(this, request) == true)
            {
                return false;
            }
            LoadUrl(url);
            return true;
        }

        /// <summary>
        /// Page script calling window.name.method(args), on a thread other than the UI thread.
        /// </summary>
        public Task CallInterface(string name, string method, params object[] args)
        {
            var target = Looper.Run(() => _interfaces[name]);
            var exported = target.GetType().GetMethods().Single(candidate =>
                candidate.GetCustomAttribute<JavascriptInterfaceAttribute>() is not null
                && candidate.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method);
            return Task.Run(() => exported.Invoke(target, args));
        }

        private sealed record WebResourceRequest(Uri? Url) : IWebResourceRequest;
    }

    public sealed class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool DatabaseEnabled { get; set; }
        public bool MediaPlaybackRequiresUserGesture { get; set; } = true;
        public bool AllowFileAccess { get; set; } = true;
        public bool AllowContentAccess { get; set; } = true;
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public MixedContentHandling MixedContentMode { get; set; }
        public bool LoadsImagesAutomatically { get; set; } = true;
        public bool BlockNetworkImage { get; set; }
        public bool SafeBrowsingEnabled { get; set; } = true;
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public string? UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 14; Stand-in TV) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Mobile Safari/537.36";

        public void SetSupportMultipleWindows(bool support) { }
        public void SetSupportZoom(bool support) { }
    }

    public enum MixedContentHandling { AlwaysAllow, NeverAllow }

    public sealed class CookieManager
    {
        public static CookieManager? Instance { get; } = new();

        public bool AcceptCookie { get; private set; }
        public bool AcceptThirdPartyCookies { get; private set; }

        public void SetAcceptCookie(bool accept) => AcceptCookie = accept;
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept) => AcceptThirdPartyCookies = accept;
    }

    public class WebViewClient
    {
        public virtual bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request) => false;
        public virtual void OnPageFinished(WebView? view, string? url) { }
    }

    public class WebChromeClient { }
    public interface IWebResourceRequest { Uri? Url { get; } }
    public interface IValueCallback { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }
}
