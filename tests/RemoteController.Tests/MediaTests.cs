/*
 * Exercises the peer's local media, screen sharing and a two-peer video call, with the app
 * launched by the constructor so that Application.Current, its main page and the Forms platform
 * exist before any test body runs. The peer's stream is read from its non-public LocalMedia field
 * by reflection, which lets tests check the camera, pause state and capture size. The call test
 * starts its own WebSync server, signs in two peers and builds mirrored tickets. It then checks
 * what each layout holds before and after one side stops.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FM.IceLink.WebRTC;
using FM.WebSync;
using obdaro.Protocol;
using obdaro.xamarin.Messaging;
using obdaro.xamarin.shared;
using obdaro.xamarin.WebRTC;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static RemoteController.Tests.Helpers;

namespace RemoteController.Tests
{
    /// <summary>
    /// Local media, screen sharing and audio/video calls through IObdaRo, in the app's Forms platform.
    /// </summary>
    public class MediaTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh launch with its own
        /// server URL and desktop session; the screen-sharing test reads
        /// Application.Current.MainPage, which this launch sets up.
        /// </summary>
        public MediaTests()
        {
            LaunchApp();
        }

        /// <summary>
        /// The stream the peer's local media holds, as the camera device sees it.
        /// </summary>
        static LocalMediaStream Stream(IObdaRo peer)
        {
            // If the field is renamed, GetField returns null and GetValue throws; the ?. returns
            // null when no media was made, which the screen-sharing test asserts after a failed
            // start.
            var localMedia = (LocalMedia)typeof(ObdaRo).GetField("LocalMedia", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(peer);
            return localMedia?.LocalMediaStream;
        }

        /// <summary>
        /// Every ticket here is a video call; the call test gives both sides the same id with
        /// mirrored direction and names.
        /// </summary>
        static SessionTicket Ticket(string id, SessionDirection direction, string local, string remote)
        {
            return SessionTicket.Builder().Id(id).Dir(direction).Type(SessionType.VIDEO_CALL).Local(local).Remote(remote).Build();
        }

        [Fact]
        public void LocalMedia_PlacesThePreview_UsesTheRearCamera_AndStops()
        {
            IObdaRo peer = new ObdaRo();
            // The sentinel tells "callback never ran" apart from "ran with null", and null is how
            // success is reported.
            string result = "not called";
            peer.StartLocalMedia(new AbsoluteLayout(), e => result = e);
            Assert.Null(result);

            var layout = new AbsoluteLayout();
            var ticket = Ticket("call", SessionDirection.OUTGOING, "alice", "bob");
            // Requesting the rear camera is checked at the success callback, where the selected
            // device's name must be "Back".
            ticket.DefaultLocalVideoDevice = LocalVideoDevice.REAR;
            string deviceAtSuccess = null;
            // The device is read inside the success callback, so it records the camera chosen at
            // start, before UseNextVideoDevice changes it.
            peer.StartLocalMedia(layout, ticket, true, true, false, () => deviceAtSuccess = Stream(peer).GetVideoDeviceNames()[Stream(peer).VideoDeviceNumber], e => throw new Exception(e));

            Assert.Equal("Back", deviceAtSuccess);
            Assert.IsType<NativeViewWrapper>(Assert.Single(layout.Children));
            // Kept in a local so the same stream can still be checked after StopLocalMedia.
            var stream = Stream(peer);
            peer.PauseLocalMedia();
            Assert.True(stream.IsVideoPaused && stream.IsAudioPaused);
            peer.ResumeLocalMedia();
            Assert.False(stream.IsVideoPaused || stream.IsAudioPaused);
            // Starting from "Back", the next device is "Front".
            peer.UseNextVideoDevice();
            Assert.Equal("Front", stream.GetVideoDeviceNames()[stream.VideoDeviceNumber]);

            // Stopping must both remove the preview from the layout and stop the stream.
            peer.StopLocalMedia(e => result = e);
            Assert.Null(result);
            Assert.Empty(layout.Children);
            Assert.True(stream.IsStopped);
        }

        [Fact]
        public void ScreenSharing_CapturesTheRootView_AtTheTicketsScreenSize()
        {
            var page = (ContentPage)Application.Current.MainPage;
            var rootView = DependencyService.Get<IObdaroUtil>().GetRootNativeView(page.Content);
            // The root native view is the parent of the page renderer's view, not the renderer's
            // view itself.
            Assert.Same(Platform.GetRenderer(page).View.Parent, rootView);

            IObdaRo peer = new ObdaRo();
            var ticket = Ticket("share", SessionDirection.OUTGOING, "alice", "bob");
            ticket.LocalScreenWidth = 1920;
            ticket.LocalScreenHeight = 1080;
            var errors = new List<string>();
            var started = false;
            // With no view and screen sharing requested, the error starts with "The application
            // window is not provided", the success callback is skipped and no stream is stored.
            peer.StartLocalMedia(null, ticket, false, false, true, () => started = true, errors.Add);
            Assert.StartsWith("The application window is not provided", Assert.Single(errors));
            Assert.False(started);
            Assert.Null(Stream(peer));

            // The errors list still holds the first failure, so only the started flag is checked
            // after this call.
            peer.StartLocalMedia(rootView, ticket, false, false, true, () => started = true, errors.Add);
            Assert.True(started);
            var stream = Stream(peer);
            // The capture size comes from the ticket's LocalScreenWidth and LocalScreenHeight,
            // 1920 by 1080 here.
            Assert.Equal((1920, 1080), (stream.VideoWidth, stream.VideoHeight));
            Assert.Same(rootView, Assert.IsType<AndroidScreenCaptureProvider>(stream.VideoCaptureProvider).View);
        }

        [Fact]
        public void Call_ShowsTheRemoteVideoOnTheIncomingSide_AndEndsForThePeerWhenOneStops()
        {
            // A separate server at a fresh URL, apart from the one the constructor's launch
            // started.
            var url = NewServerUrl();
            WebSyncServer.Start(url);
            var alice = SignIn(url, "alice");
            var bob = SignIn(url, "bob");
            var id = Guid.NewGuid().ToString("N");
            // Alice's side is INCOMING with local alice and remote bob; bob's OUTGOING ticket
            // swaps the names.
            var incoming = Ticket(id, SessionDirection.INCOMING, "alice", "bob");
            var outgoing = Ticket(id, SessionDirection.OUTGOING, "bob", "alice");
            var aliceLayout = new AbsoluteLayout();
            var bobLayout = new AbsoluteLayout();
            alice.StartLocalMedia(aliceLayout, incoming, true, true, false, null, e => throw new Exception(e));
            bob.StartLocalMedia(bobLayout, outgoing, true, true, false, null, e => throw new Exception(e));
            SessionStateChanged ended = null;
            // Subscribed before the conference starts so the end event cannot be missed.
            alice.SessionEnded += (sender, e) => ended = e;

            // The assertions follow straight after these calls, so both links must be up when they
            // return.
            alice.StartAudioVideoConference(incoming, e => throw new Exception(e));
            bob.StartAudioVideoConference(outgoing, e => throw new Exception(e));

            // The preview and bob's video; an outgoing video call shows no remote video.
            Assert.Equal(2, aliceLayout.Children.Count);
            Assert.Single(bobLayout.Children);
            // Remote video size is looked up by the remote user's name.
            Assert.Equal(new Size(640, 480), alice.GetRemoteVideoSize("bob"));
            Assert.Equal(new[] { new Size(640, 480) }, alice.GetAllRemoteVideoSize());

            string stopped = "not called";
            // Stopping one side clears that side's remote videos and makes the other side raise
            // SessionEnded with its own ticket.
            bob.StopConference(e => stopped = e);

            Assert.Null(stopped);
            Assert.Empty(bob.GetAllRemoteVideoSize());
            Assert.Same(incoming, ended.Ticket);
            Assert.Equal("The peer closed the link.", ended.Reason);
            // Only alice's preview is left once bob's video is removed.
            Assert.Single(aliceLayout.Children);
        }
    }
}
