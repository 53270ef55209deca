// Does the Android host's part on the stand-in platform: sets the device, launches MainActivity on
// the UI thread, then types for the page and the remote, one command a line from standard input:
// key NAME [REPEAT], back, post JSON, open URL, quit.
using Android.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using NovaTv.Android;

Device.Current = new("com.jalraria.novatv", "Nova", "TV Box", "14", 34, "5f1c2d3e4a5b6c7d", 1920, 1080);
var (activity, webView) = Looper.Run(() => {
    var launched = Activity.Launch<MainActivity>();
    var view = (WebView)((ViewGroup)launched.ContentView!).GetChildAt(1)!;
    view.ScriptEvaluated += script => Console.WriteLine("script " + script);
    return (launched, view);
});
Console.WriteLine("load " + webView.Url);

while (Console.ReadLine() is { } line) {
    var command = line.Split(' ', 2);
    var argument = command.Length > 1 ? command[1].Trim() : "";
    switch (command[0]) {
        case "key":
            var key = argument.Split(' ');
            var keyEvent = new KeyEvent(KeyEventActions.Down, Enum.Parse<Keycode>(key[0]), key.Length > 1 ? int.Parse(key[1]) : 0);
            Looper.Run(() => activity.DispatchKeyEvent(keyEvent));
            break;
        case "back":
            Looper.Run(activity.OnBackPressed);
            break;
        case "post":
            await webView.CallInterface("NovaTvNative", "postMessage", argument);
            break;
        case "open":
            Console.WriteLine((Looper.Run(() => webView.Navigate(argument)) ? "load " : "blocked ") + argument);
            break;
        case "quit":
            activity.Finish();
            return;
        default:
            Console.WriteLine("commands: key NAME [REPEAT], back, post JSON, open URL, quit");
            break;
    }
}
activity.Finish();
