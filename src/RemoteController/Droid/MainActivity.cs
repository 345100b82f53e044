/*
 * Entry activity for the Android app. At creation it keeps the screen on and fullscreen, records
 * the screen size in landscape terms, and builds the IoC container that supplies device info,
 * logging, IObdaRo and ChatService. It then initialises the scanner and WebRTC context and loads
 * the Forms App. A one-second timer polls connectivity into App.IsOnline until OnDestroy disposes
 * it.
 */
using Android.Runtime;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Net;
using Android.Content;

using obdaro.xamarin.WebRTC;
using Xamarin.Forms;

using dorvoria;
using dorvoria.RemoteController;
using dorvoria.Services;
using dorvoria.Droid.Utils;

using System.Timers;

namespace RemoteController.Droid
{
    /// <summary>
    /// Because orientation and screen-size changes are declared here, rotating the device does not
    /// recreate the activity, so OnCreate's sizing and timer setup are not repeated.
    /// </summary>
    [Activity(Label = "示範遙控器", Icon = "@drawable/icon", Theme = "@style/AppTheme", MainLauncher = false, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        private System.Timers.Timer mElapsedTimer;

        protected override void OnCreate(Bundle bundle)
        {
            // These layout resources have to be set before base.OnCreate, which uses them.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(bundle);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            Window.AddFlags(WindowManagerFlags.Fullscreen);

            // The larger dimension is always stored as width. For example, a portrait 1080x1920
            // screen gives ScreenWidth 1920 and ScreenHeight 1080.
            if (Resources.DisplayMetrics.WidthPixels > Resources.DisplayMetrics.HeightPixels)
            {
                App.ScreenWidth = Resources.DisplayMetrics.WidthPixels;
                App.ScreenHeight = Resources.DisplayMetrics.HeightPixels;
            }
            else
            {
                App.ScreenHeight = Resources.DisplayMetrics.WidthPixels;
                App.ScreenWidth = Resources.DisplayMetrics.HeightPixels;
            }
            XLabs.Ioc.Resolver.ResetResolver(null);
            var container = new XLabs.Ioc.SimpleContainer();
            container.Register(t => XLabs.Platform.Device.AndroidDevice.CurrentDevice);
            container.Register(t => t.Resolve<XLabs.Platform.Device.IDevice>().Display);
            container.Register(t => t.Resolve<XLabs.Platform.Device.IDevice>().Network);

            // ChatService construction below resolves its dependencies through this resolver,
            // after they are registered.
            var resolver = container.GetResolver();
            container.RegisterSingle<ILogService, dorvoria.Droid.Utils.LogService>();

            container.Register<IObdaRo>(new obdaro.xamarin.shared.ObdaRo());
            // ChatService resolves its IObdaRo and ILogService here, so both must be registered
            // above this line.
            container.Register<ChatService>(new ChatService(resolver.Resolve<IObdaRo>(), resolver.Resolve<ILogService>()));

            // Only from here does the static Resolver serve this container, so the logging call
            // must come after it.
            XLabs.Ioc.Resolver.SetResolver(container.GetResolver());

            XLabs.Ioc.Resolver.Resolve<ILogService>().GetLogger(GetType().Name).Info(
                () => $"ScreenWidth={ App.ScreenWidth}, ScreenHeight={App.ScreenHeight}", "OnCreate");

            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            HockeyApp.Android.CrashManager.Register(this, "HOCKEYAPP_APP_ID");

            // Elapsed fires on a thread-pool thread, not the UI thread.
            mElapsedTimer = new System.Timers.Timer
            {
                Interval = 1000
            };
            mElapsedTimer.Elapsed += Timer_Elapsed;
            mElapsedTimer.Start();

            FM.IceLink.WebRTC.DefaultProviders.AndroidContext = this;

            // Forms must be initialised before LoadApplication creates the App.
            Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }

        protected override void OnDestroy()
        {
            // Disposing the timer ends the connectivity polling along with the activity.
            mElapsedTimer.Dispose();
            base.OnDestroy();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            // All permission results go to the scanner's handler, and the base method is not
            // called.
            ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var cm = GetSystemService(ConnectivityService) as ConnectivityManager;
            var networkInfo = cm.ActiveNetworkInfo;
            // A null ActiveNetworkInfo means there is no network, so the app counts as offline.
            App.IsOnline = networkInfo != null && networkInfo.IsConnected;
        }
    }
}
