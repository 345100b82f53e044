/*
 * Launches the app through MainActivity and checks what launch leaves behind: the screen size and
 * window flags, the registrations in the global XLabs resolver, the renderers of the main page and
 * the link to the desktop session. Each test resolves services through that global resolver, so it
 * depends on the state its own LaunchApp call sets. Separate tests cover a late signalling server
 * that the app still reaches, an online flag that follows the device's network, and touches that
 * travel to the desktop while its text comes back into the log.
 */
using System.Net.NetworkInformation;
using Android;
using Android.Views;
using dorvoria.Droid.Utils;
using dorvoria.RemoteController;
using dorvoria.Services;
using FM.WebSync;
using obdaro.xamarin.WebRTC;
using RemoteController.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static RemoteController.Tests.Helpers;

namespace RemoteController.Tests
{
    /// <summary>
    /// Start, online status and touches to the desktop, through MainActivity as the host launches it.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public void Launch_SetsUpTheAppAndJoinsTheDesktopSession()
        {
            // The desktop is the peer at the other end of the session: Send tells whether it has a
            // link to send on, and Received lists the messages that reached it.
            var (activity, desktop) = LaunchApp();

            Assert.Equal(1920, App.ScreenWidth);
            Assert.Equal(1080, App.ScreenHeight);
            // Equality, not a flag test, so any other window flag set at launch fails this check.
            Assert.Equal(WindowManagerFlags.KeepScreenOn | WindowManagerFlags.Fullscreen, activity.Window.Flags);
            Assert.NotNull(XLabs.Ioc.Resolver.Resolve<XLabs.Platform.Device.IDevice>().Display);
            Assert.NotNull(XLabs.Ioc.Resolver.Resolve<XLabs.Platform.Device.IDisplay>());
            Assert.NotNull(XLabs.Ioc.Resolver.Resolve<XLabs.Platform.Device.INetwork>());
            Assert.IsType<LogService>(XLabs.Ioc.Resolver.Resolve<ILogService>());
            Assert.NotNull(XLabs.Ioc.Resolver.Resolve<ChatService>());

            // These renderer types come back only because Forms.Init registered the app's
            // ExportRenderer attributes before LoadApplication built the tree; without them
            // CreateRenderer falls back to PageRenderer or DefaultRenderer.
            var page = Assert.IsType<RemoteScreenWithTouch>(Application.Current.MainPage);
            Assert.IsType<RemoteScreenWithTouchRenderer>(Platform.GetRenderer(page));
            Assert.IsType<ImageWithTouchRenderer>(Platform.GetRenderer(page.Content));

            var obdaro = XLabs.Ioc.Resolver.Resolve<IObdaRo>();
            Assert.True(obdaro.IsConnected);
            // The desktop has a link to send on only once the phone has joined its session.
            Assert.True(desktop.Send("ping"));
        }

        [Fact]
        public void Launch_WithoutServer_ReportsErrorThenConnectsWhenServerStarts()
        {
            // Captured before launch, so the error logged while the app starts is in the log.
            var log = CaptureLog();
            var (activity, desktop) = LaunchApp(startServer: false);
            var obdaro = XLabs.Ioc.Resolver.Resolve<IObdaRo>();

            Assert.False(obdaro.IsConnected);
            // The whole message is matched, prefix included, so a change to its wording fails the
            // test.
            Assert.True(Logged(log, "App: StartSignalling: WebSyncClient.Connect: Could not connect to WebSync"));

            // The app connects without any further call from the test once the server is up at the
            // app's own URL; the test waits first for the connection and then for the desktop
            // link.
            WebSyncServer.Start(App.WebSyncServerUrl);
            WaitUntil(() => obdaro.IsConnected);
            WaitUntil(() => desktop.Send("ping"));
        }

        [Fact]
        public void Timer_SetsOnlineFromConnectivity()
        {
            LaunchApp();
            try
            {
                // The app alone can clear IsOnline here, so the 3000 ms wait bounds how long it
                // takes to notice the lost network.
                DeviceHost.NetworkSwitchedOff = true;
                WaitUntil(() => !App.IsOnline, 3000);
            }
            finally
            {
                // Switched back in finally, so a failed wait does not leave the network off for
                // later tests.
                DeviceHost.NetworkSwitchedOff = false;
            }
            // Compared with the machine's real availability, not with true, since the machine
            // running the tests may itself be offline.
            WaitUntil(() => App.IsOnline == NetworkInterface.GetIsNetworkAvailable(), 3000);
        }

        [Fact]
        public void Touches_ReachTheDesktop_AndDesktopTextIsLogged()
        {
            var log = CaptureLog();
            var (activity, desktop) = LaunchApp();

            DeviceHost.Touch(activity, MotionEventActions.Down, 100, 200);
            DeviceHost.Touch(activity, MotionEventActions.Move, 150.5f, 250);
            DeviceHost.Touch(activity, MotionEventActions.Up, 200, 300);
            // Cancel sends nothing, so only three of the four touches reach the desktop.
            DeviceHost.Touch(activity, MotionEventActions.Cancel, 200, 300);

            WaitUntil(() => desktop.Received.Count == 3);
            // Coordinates arrive as sent, with a fraction such as 150.5 kept, and in touch order.
            Assert.Equal(new[] { "Draw;Down;100;200", "Draw;Move;150.5;250", "Draw;Up;200;300" }, desktop.Received);

            desktop.Send("hello phone");
            // Desktop text is logged after the "ObdaRo: Desktop : " prefix.
            WaitUntil(() => Logged(log, "ObdaRo: Desktop : hello phone"));
        }
    }
}
