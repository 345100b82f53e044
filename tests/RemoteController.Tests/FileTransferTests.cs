/*
 * Sends a 50000-byte random file in each of the four transfer modes between two peers signed in to
 * their own WebSync server, one OUTGOING and one INCOMING. The tests check that the saved copy is
 * byte-identical, that the reliable modes report progress, and that a missing source file is
 * reported at once. They also check the text form of FileStatus in both directions, and how
 * ReliableFile counts bytes and validates the checksum. xUnit makes a new instance for each test
 * case, so the fields give every case its own server URL, session id and temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FM.WebSync;
using obdaro.Protocol;
using obdaro.xamarin.shared;
using obdaro.xamarin.WebRTC;
using Xunit;
using static RemoteController.Tests.Helpers;

namespace RemoteController.Tests
{
    /// <summary>
    /// Peer-to-peer file transfer between two signed-in peers in one session, one OUTGOING with a file
    /// and one INCOMING.
    /// </summary>
    public class FileTransferTests
    {
        readonly string mUrl = NewServerUrl();
        readonly string mSessionId = Guid.NewGuid().ToString("N");
        readonly byte[] mBytes = new byte[50000];
        /// <summary>
        /// GetTempFileName creates an empty file, which the constructor then fills.
        /// </summary>
        readonly string mPath = Path.GetTempFileName();

        public FileTransferTests()
        {
            // Started once per instance at that instance's URL, so each case has a server of its
            // own.
            WebSyncServer.Start(mUrl);
            // Four chunks of at most 16000 bytes.
            new Random(2).NextBytes(mBytes);
            // This path is the sender's source, which OUTGOING tickets carry as FileName.
            File.WriteAllBytes(mPath, mBytes);
        }

        SessionTicket Ticket(SessionDirection direction, string local, string remote, string fileName)
        {
            // Both peers share one session id. FileName is the source path on the OUTGOING side
            // and a name on the INCOMING side, and the saved copy keeps that name's extension
            // (.bin).
            return SessionTicket.Builder().Id(mSessionId).Dir(direction).Type(SessionType.FILE).Local(local).Remote(remote).FileName(fileName).Build();
        }

        /// <summary>
        /// The SCTP modes get null for progress, so only the reliable modes can report it. The
        /// received callback gets the saved file's path.
        /// </summary>
        static void Start(string kind, IObdaRo peer, SessionTicket ticket, Action complete, Action<string> error, List<(int, int)> progress, Action<string> received)
        {
            // Progress callbacks may come from other threads, so each add takes the list's lock.
            Action<SessionTicket, int, int> onProgress = (t, done, total) => { lock (progress) progress.Add((done, total)); };
            switch (kind)
            {
                case "SCTP1": peer.StartSCTPStreamConference1(ticket, complete, error, null, received); break;
                case "SCTP2": peer.StartSCTPStreamConference2(ticket, complete, error, null, received); break;
                case "Reliable": peer.StartReliableDataChannelConference(ticket, complete, error, onProgress, received); break;
                // Any other kind, Reliable2 in these cases, takes this branch.
                default: peer.StartReliableDataChannelConference2(ticket, complete, error, onProgress, received); break;
            }
        }

        [Theory]
        [InlineData("SCTP1")]
        [InlineData("SCTP2")]
        [InlineData("Reliable")]
        [InlineData("Reliable2")]
        public void Transfer_ReceiverSavesAByteIdenticalFile(string kind)
        {
            var sender = SignIn(mUrl, "alice");
            var receiver = SignIn(mUrl, "bob");
            string saved = null;
            var completed = false;
            var errors = new List<string>();
            var progress = new List<(int, int)>();

            // The receiver is set up first. It gets no completion callback and reports the path it
            // saved to; the sender reports completion, and the test ignores its progress list.
            Start(kind, receiver, Ticket(SessionDirection.INCOMING, "bob", "alice", "copy.bin"), null, errors.Add, progress, path => saved = path);
            Start(kind, sender, Ticket(SessionDirection.OUTGOING, "alice", "bob", mPath), () => completed = true, errors.Add, new List<(int, int)>(), null);

            // Waits for both sides, because the file can be saved before the sender finishes, or
            // the other way round.
            WaitUntil(() => saved != null && completed);
            Assert.Equal(mBytes, File.ReadAllBytes(saved));
            Assert.Equal(".bin", Path.GetExtension(saved));
            Assert.Empty(errors);
            if (kind.StartsWith("Reliable"))
            {
                WaitUntil(() => progress.Count == 4);
                // 50000 bytes in chunks of 16000 give 16000, 32000 and 48000, then a last chunk of
                // 2000 that reaches 50000.
                Assert.Equal(new[] { (16000, 50000), (32000, 50000), (48000, 50000), (50000, 50000) }, progress);
            }
        }

        [Theory]
        [InlineData("SCTP1")]
        [InlineData("SCTP2")]
        [InlineData("Reliable")]
        [InlineData("Reliable2")]
        public void Transfer_OfAMissingFile_ReportsItAndAttachesNothing(string kind)
        {
            var log = CaptureLog();
            var sender = SignIn(mUrl, "alice");
            var receiver = SignIn(mUrl, "bob");
            var errors = new List<string>();
            Start(kind, receiver, Ticket(SessionDirection.INCOMING, "bob", "alice", "copy.bin"), null, errors.Add, new List<(int, int)>(), null);

            Start(kind, sender, Ticket(SessionDirection.OUTGOING, "alice", "bob", mPath + ".missing"), null, errors.Add, new List<(int, int)>(), null);

            // The error is read at once, without a wait, so a missing file must be reported inside
            // the Start call.
            Assert.Equal("File " + mPath + ".missing does not exist", errors[0]);
            // No Link INIT is logged for the session, so the missing file stopped the transfer
            // before any link was set up.
            Assert.False(Logged(log, "[" + mSessionId + "]: Link INIT"));
        }

        [Fact]
        public void FileStatus_TextFormRoundTrips()
        {
            // The two-argument form is the initiation, carrying the size and the advertised CRC;
            // 3735928559 is past int range, so it parses back as a long.
            var initiation = new FileStatus(50000, 3735928559);
            Assert.Equal("TotalBytes: 50000;AdvertisedCRC32c: 3735928559", initiation.ToString());
            var parsed = FileStatus.ParseString(initiation.ToString());
            Assert.Equal((true, 50000, 3735928559L), (parsed.FileTransferInitiation, parsed.TotalAdvertisedBytes, parsed.AdvertisedCRC32c));

            // The one-argument form reports the bytes received so far, with AllBytesReceived
            // false.
            Assert.Equal("AllBytesReceived: false;ReceivedBytes: 16000", new FileStatus(16000).ToString());
            // The four-argument form parses back with FileTransferInitiation false and its error
            // text kept.
            var report = FileStatus.ParseString(new FileStatus(true, false, 120, "Error: File size mismatch.").ToString());
            Assert.Equal((false, true, false, 120, "Error: File size mismatch."),
                (report.FileTransferInitiation, report.AllBytesReceived, report.ChecksumValidated, report.ReceivedBytes, report.Error));
            // An error that holds "; ", the same text as the field separator, still parses back
            // whole.
            Assert.Equal("disk full; 0 bytes written", FileStatus.ParseString(new FileStatus(true, false, 120, "disk full; 0 bytes written").ToString()).Error);
        }

        [Fact]
        public void ReliableFile_ReportsAChecksumFailure_ThenBytesPastTheAdvertisedSizeAsAnError()
        {
            // Expects 4 bytes checked against CRC 12345 with IceLink's CRC32c; these bytes do not
            // match it, so the last chunk completes with the check failed.
            var file = new ReliableFile(new FileStatus(4, 12345), FM.IceLink.CRC32c.Compute);

            // 3 of the 4 bytes received, so not yet all.
            Assert.Equal((false, 3), (file.AppendToFile(new byte[] { 1, 2, 3 }, "bob").AllBytesReceived, 3));
            var last = file.AppendToFile(new byte[] { 4 }, "bob");
            Assert.Equal((true, false, 4), (last.AllBytesReceived, last.ChecksumValidated, last.ReceivedBytes));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, file.FileBytes);
            // A fifth byte past the advertised 4 is still counted, giving 5, and the status
            // carries the size-mismatch error.
            var tooLong = file.AppendToFile(new byte[] { 5 }, "bob");
            Assert.Equal((true, false, 5, "Error: File size mismatch."), (tooLong.AllBytesReceived, tooLong.ChecksumValidated, tooLong.ReceivedBytes, tooLong.Error));
        }
    }
}
