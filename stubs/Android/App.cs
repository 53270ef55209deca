// Stand-in for the Android platform (Android.App, .Content, .OS, .Provider and the designer base
// class): one UI looper, an activity lifecycle that the host drives, in-memory shared preferences
// and a device that the host sets.
using System.Collections.Concurrent;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { }

        public string[]? Categories { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Activity()
        {
            Window = new Window(this);
        }

        public Window? Window { get; }
        public Resources? Resources { get; } = new();
        public View? ContentView { get; private set; }
        public bool IsFinishing { get; private set; }

        public static T Launch<T>() where T : Activity, new() => Looper.Run(() =>
        {
            var activity = new T();
            activity.OnCreate(null);
            return activity;
        });

        public void Finish() => Looper.Run(() =>
        {
            IsFinishing = true;
            OnDestroy();
        });

        public void SetContentView(View view) => ContentView = view;

        public void RunOnUiThread(Action action)
        {
            if (Looper.IsMainThread)
            {
                action();
            }
            else
            {
                Looper.Post(action);
            }
        }

        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnDestroy() { }
        public virtual bool DispatchKeyEvent(KeyEvent? e) => false;
        public virtual void OnBackPressed() => Finish();
    }
}

namespace Android.Content
{
    public class Context
    {
        private static readonly ConcurrentDictionary<string, SharedPreferences> Preferences = new();

        public string? PackageName => Device.Current.PackageName;
        public ContentResolver? ContentResolver { get; } = new();
        public Java.Lang.ClassLoader? ClassLoader { get; } = new();

        public SharedPreferences? GetSharedPreferences(string name, FileCreationMode mode) => Preferences.GetOrAdd(name, _ => new());
    }

    public sealed class SharedPreferences
    {
        private readonly ConcurrentDictionary<string, string?> _values = new();

        public string? GetString(string key, string? defValue) => _values.TryGetValue(key, out var value) ? value : defValue;
        public Editor? Edit() => new(this);

        public sealed class Editor(SharedPreferences owner)
        {
            private readonly Dictionary<string, string?> _changes = new();

            public Editor? PutString(string key, string? value)
            {
                _changes[key] = value;
                return this;
            }

            public void Apply()
            {
                foreach (var (key, value) in _changes)
                {
                    owner._values[key] = value;
                }
            }
        }
    }

    public sealed class ContentResolver { }
    public enum FileCreationMode { Private }

    public static class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryLeanbackLauncher = "android.intent.category.LEANBACK_LAUNCHER";
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { SingleTask }
    public enum ScreenOrientation { Landscape }

    [Flags]
    public enum ConfigChanges { Orientation = 1, ScreenSize = 2, UiMode = 4, Density = 8 }
}

namespace Android.Content.Res
{
    public sealed class Resources
    {
        public DisplayMetrics DisplayMetrics => new(Device.Current.WidthPixels, Device.Current.HeightPixels);
    }

    public sealed record DisplayMetrics(int WidthPixels, int HeightPixels);
}

namespace Android.OS
{
    /// <summary>
    /// The stand-in device and the installed app's package; the host sets it before launch.
    /// </summary>
    public sealed record Device(string PackageName, string Manufacturer, string Model, string Release, int SdkInt, string AndroidId, int WidthPixels, int HeightPixels)
    {
        public static Device Current { get; set; } = new("", "", "", "", 0, "", 0, 0);
    }

    /// <summary>
    /// The main looper: one UI thread that runs posted actions in order.
    /// </summary>
    public static class Looper
    {
        private static readonly BlockingCollection<Action> Queue = new();
        private static readonly Thread MainThread = StartMainThread();

        public static bool IsMainThread => Thread.CurrentThread == MainThread;

        public static void Post(Action action) => Queue.Add(action);

        public static void Run(Action action) => Run(() =>
        {
            action();
            return 0;
        });

        public static T Run<T>(Func<T> function)
        {
            if (IsMainThread)
            {
                return function();
            }
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(function()); }
                catch (Exception exception) { done.SetException(exception); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        private static Thread StartMainThread()
        {
            var thread = new Thread(() =>
            {
                foreach (var action in Queue.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true, Name = "main" };
            thread.Start();
            return thread;
        }
    }

    public sealed class Bundle { }

    public static class Build
    {
        public static string? Manufacturer => Device.Current.Manufacturer;
        public static string? Model => Device.Current.Model;

        public static class VERSION
        {
            public static string? Release => Device.Current.Release;
            public static int SdkInt => Device.Current.SdkInt;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string? GetString(ContentResolver? resolver, string name) => name == AndroidId ? Device.Current.AndroidId : null;
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant { }
}
