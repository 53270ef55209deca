// Stand-in for the Android platform's views (Android.Views, .Widget, .Graphics): plain properties,
// and view groups that keep their children in order. Nothing is drawn.
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Graphics
{
    public readonly record struct Color(uint Argb)
    {
        public static Color Transparent => new(0);
        public static Color Black => new(0xFF000000);
    }
}

namespace Android.Views
{
    public class View
    {
        public View(Context context) { }

        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public ViewStates Visibility { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public bool VerticalScrollBarEnabled { get; set; }
        public bool HorizontalScrollBarEnabled { get; set; }
        public OverScrollMode OverScrollMode { get; set; }

        public void SetBackgroundColor(Color color) { }
        public void SetLayerType(LayerType layerType, object? paint) { }
    }

    public class ViewGroup(Context context) : View(context)
    {
        private readonly List<View> _children = new();

        public void AddView(View child) => _children.Add(child);
        public View? GetChildAt(int index) => _children.ElementAtOrDefault(index);

        public class LayoutParams(int width, int height)
        {
            public const int MatchParent = -1;

            public int Width { get; } = width;
            public int Height { get; } = height;
        }
    }

    public sealed class Window(Activity activity)
    {
        public View? DecorView { get; } = new Widget.FrameLayout(activity);

        public void AddFlags(WindowManagerFlags flags) { }
        public void SetStatusBarColor(Color color) { }
        public void SetNavigationBarColor(Color color) { }
    }

    public sealed class KeyEvent(KeyEventActions action, Keycode keyCode, int repeatCount = 0)
    {
        public KeyEventActions Action { get; } = action;
        public Keycode KeyCode { get; } = keyCode;
        public int RepeatCount { get; } = repeatCount;
    }

    public enum KeyEventActions { Down, Up }

    public enum Keycode
    {
        Back = 4, DpadUp = 19, DpadDown = 20, DpadLeft = 21, DpadRight = 22, DpadCenter = 23, VolumeUp = 24,
        Enter = 66, MediaPlayPause = 85, MediaRewind = 89, MediaFastForward = 90, MediaPlay = 126, MediaPause = 127
    }

    public enum ViewStates { Visible = 0, Gone = 8 }

    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    [Flags]
    public enum SystemUiFlags { HideNavigation = 0x2, Fullscreen = 0x4, ImmersiveSticky = 0x1000 }

    public enum StatusBarVisibility { }
    public enum OverScrollMode { Never = 2 }
    public enum LayerType { Hardware = 2 }
}

namespace Android.Widget
{
    public class FrameLayout(Context context) : Views.ViewGroup(context)
    {
        public new class LayoutParams(int width, int height) : Views.ViewGroup.LayoutParams(width, height)
        {
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
        }
    }
}
