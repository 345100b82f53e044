using dorvoria.Services;
using obdaro.Protocol;
using obdaro.xamarin.WebRTC;
using Xamarin.Forms;

namespace RemoteController
{
    public class App : Application
    {
        /// <summary>
        /// Screen size in pixels, in landscape terms: the width is the longer side.
        /// </summary>
        public static int ScreenWidth { get; set; }
        public static int ScreenHeight { get; set; }

        public static bool IsOnline { get; set; }

        public static App Instance { get; private set; }

        // Settings: the signalling server, the IceLink server, the user this phone signs in as
        // and the session of the desktop it controls.
        public static string WebSyncServerUrl { get; set; } = "http://localhost:8080/websync.ashx";
        public static string IceLinkServerAddress { get; set; } = "localhost:3478";
        public static string UserName { get; set; } = "phone";
        public static string DesktopSessionId { get; set; } = "desktop";

        IObdaRo mObdaRo;
        ILogger mLogger;

        public App()
        {
            Instance = this;
            MainPage = new RemoteScreenWithTouch();
        }

        /// <summary>
        /// Signs in, then joins the desktop's session over a data channel. While the server can't
        /// be reached the sign-in callback gets the error and signalling keeps retrying; the join
        /// waits for the connection.
        /// </summary>
        protected override void OnStart()
        {
            mLogger = XLabs.Ioc.Resolver.Resolve<ILogService>().GetLogger(GetType().Name);
            mObdaRo = XLabs.Ioc.Resolver.Resolve<IObdaRo>();
            mObdaRo.WebSyncServerUrl = WebSyncServerUrl;
            mObdaRo.IceLinkServerAddress = IceLinkServerAddress;

            User.SetUser(new User { Username = UserName, DisplayName = UserName, IsOnline = true });
            mObdaRo.StartSignalling(error => mLogger.Info(() => error ?? "signed in as " + UserName, "StartSignalling"));

            mObdaRo.SessionId = DesktopSessionId;
            mObdaRo.StartDataChannelConference(UserName, error => mLogger.Info(() => error, "StartDataChannelConference"));
        }

        /// <summary>
        /// Sends an action, such as "Draw;Down;x;y", to the desktop.
        /// </summary>
        public void SendAction(string action)
        {
            mObdaRo.Send(action);
        }
    }
}
