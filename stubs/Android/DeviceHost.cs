// Stand-in for the Android device itself: the part a host program drives. It sets the display and
// the network switch, launches an activity through its lifecycle, delivers touches to its window
// and draws the window into a recording Canvas.
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;

namespace Android
{
    public static class DeviceHost
    {
        /// <summary>
        /// The display of activities launched from now on; a 1080x1920 portrait phone at density 3
        /// unless the host changes it.
        /// </summary>
        public static DisplayMetrics Display { get; } = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 3 };

        /// <summary>
        /// When set, the device reports no active network whatever the machine's state.
        /// </summary>
        public static bool NetworkSwitchedOff { get; set; }

        public static T Launch<T>(Bundle savedInstanceState) where T : Activity, new()
        {
            var activity = new T();
            activity.OnCreate(savedInstanceState);
            activity.OnStart();
            activity.OnResume();
            return activity;
        }

        /// <summary>
        /// Delivers a touch at (x, y) window pixels; true when a view took it.
        /// </summary>
        public static bool Touch(Activity activity, MotionEventActions action, float x, float y)
        {
            return activity.Window.DecorView.DispatchTouchEvent(MotionEvent.Obtain(action, x, y));
        }

        public static Canvas Draw(Activity activity)
        {
            var canvas = new Canvas();
            activity.Window.DecorView.Draw(canvas);
            return canvas;
        }
    }
}
