/*
 * Tests sign-in, presence, chat, file transfer and session messages between peers, with the
 * constructor starting a WebSync server at a fresh URL so tests share no server state. Peers come
 * from the shared SignIn helper, which asserts that signalling started. Inbox turns a peer's
 * Subscribe callbacks into lists in arrival order so tests can compare whole sequences. File tests
 * cover both a successful copy and the refusals for a missing, an empty or an oversized file.
 * Session tickets travel as JSON and are deserialized for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FM.WebSync;
using Newtonsoft.Json;
using obdaro.Protocol;
using obdaro.xamarin.shared;
using obdaro.xamarin.WebRTC;
using Xunit;
using static RemoteController.Tests.Helpers;

namespace RemoteController.Tests
{
    /// <summary>
    /// Sign in, presence, chat, files and session messages between peers on one WebSync server.
    /// </summary>
    public class SignallingTests
    {
        /// <summary>
        /// The initializer runs once per test instance, so each test gets its own URL.
        /// </summary>
        readonly string mUrl = NewServerUrl();

        public SignallingTests()
        {
            WebSyncServer.Start(mUrl);
        }

        /// <summary>
        /// Records every Subscribe callback in the order it fires, as tuples that compare by value
        /// in assertions.
        /// </summary>
        class Inbox
        {
            public readonly List<(string User, bool Online)> Presence = new List<(string, bool)>();
            public readonly List<(string Target, bool Active)> ChatWindows = new List<(string, bool)>();
            public readonly List<(string Speaker, string Recipient, string Text, long Time, bool Active)> Messages = new List<(string, string, string, long, bool)>();
            public readonly List<string> Sessions = new List<string>();
            public readonly List<(string Sender, string Path)> Files = new List<(string, string)>();

            public static Inbox Subscribe(IObdaRo peer, string username)
            {
                var inbox = new Inbox();
                // Callback order: presence (user, online), chat window (target, active), message,
                // session JSON, error, then file (sender, path); the error callback throws, so any
                // reported error fails the test.
                peer.Subscribe(username, (u, o) => inbox.Presence.Add((u, o)), (t, a) => inbox.ChatWindows.Add((t, a)),
                    (s, r, text, time, a) => inbox.Messages.Add((s, r, text, time, a)), inbox.Sessions.Add,
                    e => throw new Exception(e), (s, path) => inbox.Files.Add((s, path)));
                return inbox;
            }
        }

        [Fact]
        public void StartAndStopSignalling()
        {
            var alice = SignIn(mUrl, "alice");
            Assert.True(alice.IsConnected);

            string error = "not called";
            // Success is reported as null, and IsConnected turns false afterwards.
            alice.StopSignalling(e => error = e);
            Assert.Null(error);
            Assert.False(alice.IsConnected);

            // An owner stops the signalling, then disposes of it.
            var signalling = new Signalling(mUrl);
            // Signalling is given its user directly here instead of going through User.SetUser.
            signalling.Start(e => error = e, new User { Username = "bob", DisplayName = "bob" });
            signalling.Stop(e => error = e);
            signalling.Dispose();
            Assert.Null(error);
        }

        [Fact]
        public void StartSignalling_WithoutServer_ReportsCouldNotConnect()
        {
            IObdaRo peer = new ObdaRo();
            // A fresh URL with no server started on it, so connecting fails.
            peer.WebSyncServerUrl = NewServerUrl();
            User.SetUser(new User { Username = "alice", DisplayName = "alice" });
            string error = null;
            peer.StartSignalling(e => error = e);

            // StopSignalling is still called after the failed start, and its result is ignored.
            Assert.Contains("Could not connect to WebSync", error);
            Assert.False(peer.IsConnected);
            peer.StopSignalling(e => { });
        }

        [Fact]
        public void Subscribe_DeliversInitialStateAndPresence()
        {
            var alice = SignIn(mUrl, "alice");
            var bob = SignIn(mUrl, "bob");
            // Sent with null callbacks before bob subscribes; the message still arrives as initial
            // state once he does.
            alice.SendMessage(new ChatMessage { Speaker = "alice", Recipient = "bob", Text = "hi", TimeStamp = 7 }, null, null);

            var inbox = Inbox.Subscribe(bob, "bob");
            // Bob's own sign-in does not show up in his presence list, only alice does.
            Assert.Equal(new[] { ("alice", true) }, inbox.Presence);
            Assert.Equal(new[] { ("alice", true) }, inbox.ChatWindows);
            Assert.Equal(new[] { ("alice", "bob", "hi", 7L, true) }, inbox.Messages);

            var carol = SignIn(mUrl, "carol");
            carol.StopSignalling(e => { });
            // Presence grows in order: carol online at sign-in, then offline when she stops.
            Assert.Equal(new[] { ("alice", true), ("carol", true), ("carol", false) }, inbox.Presence);

            ChatMessage arrived = null;
            bob.NewMessageArrived += (sender, message) => arrived = message;
            var chat = new ChatMessage { Speaker = "alice", Text = "hi" };
            // ReceiveMessage raises NewMessageArrived with the same instance, not a copy.
            bob.ReceiveMessage(chat);
            Assert.Same(chat, arrived);
        }

        [Fact]
        public void SendMessage_ReachesTheRecipient()
        {
            var alice = SignIn(mUrl, "alice");
            var bob = SignIn(mUrl, "bob");
            var inbox = Inbox.Subscribe(bob, "bob");

            string sent = null;
            // The success callback gets the JSON that was sent, which includes the text.
            alice.SendMessage(new ChatMessage { Speaker = "alice", Recipient = "bob", Text = "hello", TimeStamp = 42 }, json => sent = json, e => throw new Exception(e));

            Assert.Equal(new[] { ("alice", "bob", "hello", 42L, true) }, inbox.Messages);
            Assert.Contains("hello", sent);
        }

        [Fact]
        public void SendFileMessage_RecipientStoresACopy()
        {
            var alice = SignIn(mUrl, "alice");
            var bob = SignIn(mUrl, "bob");
            var inbox = Inbox.Subscribe(bob, "bob");
            var bytes = new byte[100000];
            // A fixed seed of 1 makes the random content repeatable between runs.
            new Random(1).NextBytes(bytes);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);

            alice.SendFileMessage("bob", path, null, e => throw new Exception(e));

            // The recipient gets a path to its own stored copy, which is compared byte for byte.
            var file = Assert.Single(inbox.Files);
            Assert.Equal(bytes, File.ReadAllBytes(file.Path));
        }

        /// <summary>
        /// -1 means no file is created, 0 an empty file, and 3 * 1024 * 1024 + 1 is 3145729 bytes,
        /// one past the 3145728 named in the error.
        /// </summary>
        [Theory]
        [InlineData(-1, "can not read file")]
        [InlineData(0, "can not read file")]
        [InlineData(3 * 1024 * 1024 + 1, "can not send file exceeding 3145728")]
        public void SendFileMessage_RefusesMissingEmptyAndOversizedFiles(int size, string error)
        {
            var alice = SignIn(mUrl, "alice");
            var bob = SignIn(mUrl, "bob");
            var inbox = Inbox.Subscribe(bob, "bob");
            // A random name in the temp folder, so the file does not exist when size is negative.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            if (size >= 0)
            {
                File.WriteAllBytes(path, new byte[size]);
            }

            var errors = new List<string>();
            alice.SendFileMessage("bob", path, null, errors.Add);

            // The test only needs some error to contain the text, and nothing may reach bob's
            // inbox.
            Assert.Contains(errors, e => e.Contains(error));
            Assert.Empty(inbox.Files);
        }

        [Fact]
        public void SendSessionMessage_ReachesTheRemoteSessionCallback()
        {
            var alice = SignIn(mUrl, "alice");
            var bob = SignIn(mUrl, "bob");
            var inbox = Inbox.Subscribe(bob, "bob");
            var ticket = SessionTicket.Builder().Id("call-1").Dir(SessionDirection.OUTGOING).Type(SessionType.VIDEO_CALL).Local("alice").Remote("bob").Build();

            string sent = null;
            alice.SendSessionMessage(ticket, json => sent = json, e => throw new Exception(e));

            // The session arrives as one JSON string, which is deserialized to compare id,
            // direction, type and both names.
            var received = JsonConvert.DeserializeObject<SessionTicket>(Assert.Single(inbox.Sessions));
            Assert.Equal(("call-1", SessionDirection.OUTGOING, SessionType.VIDEO_CALL, "alice", "bob"),
                (received.Id, received.Direction, received.Type, received.LocalName, received.RemoteName));
            Assert.NotNull(sent);
        }
    }
}
