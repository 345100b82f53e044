using System;
using System.Linq;
using System.Threading;
using Android;
using Android.OS;
using Desktop;
using FM.WebSync;
using NLog;
using NLog.Targets;
using obdaro.Protocol;
using obdaro.xamarin.shared;
using obdaro.xamarin.WebRTC;
using RemoteController;
using RemoteController.Droid;
using Xunit;

// The app keeps static state (the resolver, App, Forms' current application), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteController.Tests
{
    static class Helpers
    {
        public static string NewServerUrl()
        {
            return "http://localhost/websync/" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Launches MainActivity as the host does, with its own server and desktop in the app's session.
        /// </summary>
        public static (MainActivity Activity, RemoteDesktop Desktop) LaunchApp(bool startServer = true)
        {
            App.WebSyncServerUrl = NewServerUrl();
            App.DesktopSessionId = "desktop-" + Guid.NewGuid().ToString("N");
            if (startServer)
            {
                WebSyncServer.Start(App.WebSyncServerUrl);
            }
            var desktop = new RemoteDesktop(App.WebSyncServerUrl, App.IceLinkServerAddress, App.DesktopSessionId, "Desktop");
            desktop.Start();
            return (DeviceHost.Launch<MainActivity>(new Bundle()), desktop);
        }

        /// <summary>
        /// A signed-in peer, made as MainActivity makes the app's IObdaRo.
        /// </summary>
        public static IObdaRo SignIn(string serverUrl, string userName)
        {
            IObdaRo peer = new ObdaRo();
            peer.WebSyncServerUrl = serverUrl;
            peer.IceLinkServerAddress = "localhost:3478";
            User.SetUser(new User { Username = userName, DisplayName = userName, IsOnline = true });
            string error = "not called";
            peer.StartSignalling(e => error = e);
            Assert.Null(error);
            return peer;
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Adds a memory target to NLog's configuration; its Logs are "logger: message" lines.
        /// </summary>
        public static MemoryTarget CaptureLog()
        {
            var target = new MemoryTarget { Layout = "${logger}: ${message}" };
            var config = LogManager.Configuration;
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;
            return target;
        }

        public static bool Logged(MemoryTarget log, string text)
        {
            return log.Logs.ToArray().Any(l => l.Contains(text));
        }
    }
}
