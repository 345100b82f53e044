// Stand-in for the IceLink 2 conference as this app calls it, in-process. Two conferences are
// linked directly, without a network: both sides get link init, then link up, with the other
// side's peer state; unlinking brings the link down on both sides with an Exception. What one side
// sends over a link is delivered in order, by that link's worker thread, to the matching stream
// or channel on the other side; success and complete callbacks follow on the thread pool.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FM.IceLink.WebRTC;
using Newtonsoft.Json;

namespace FM.IceLink
{
    public class Conference
    {
        static readonly ConcurrentDictionary<string, Conference> sOffering = new ConcurrentDictionary<string, Conference>();

        readonly ConcurrentDictionary<string, Link> mLinks = new ConcurrentDictionary<string, Link>();
        readonly ConcurrentDictionary<string, object> mOfferedPeerStates = new ConcurrentDictionary<string, object>();

        public Conference(string serverAddress, Stream stream) : this(serverAddress, new[] { stream })
        {
        }

        public Conference(string serverAddress, Stream[] streams)
        {
            ServerAddress = serverAddress;
            Streams = streams;
        }

        public string Id { get; } = Guid.NewGuid().ToString();
        public string ServerAddress { get; private set; }
        public Stream[] Streams { get; private set; }
        public string RelayUsername { get; set; }
        public string RelayPassword { get; set; }
        public Certificate DtlsCertificate { get; set; }
        public int Timeout { get; set; } = 30000;

        public event SingleAction<LinkInitArgs> OnLinkInit;
        public event SingleAction<LinkUpArgs> OnLinkUp;
        public event SingleAction<LinkDownArgs> OnLinkDown;
        public event SingleAction<LinkOfferAnswerArgs> OnLinkOfferAnswer;
        public event SingleAction<LinkCandidateArgs> OnLinkCandidate;
        public event SingleAction<LinkReceiveSCTPArgs> OnLinkReceiveSCTP;
        public event SingleAction<LinkReceiveRTPArgs> OnLinkReceiveRTP;
        public event SingleAction<LinkReceiveRTCPArgs> OnLinkReceiveRTCP;
        public event SingleAction<LinkSendRTPArgs> OnLinkSendRTP;
        public event SingleAction<LinkSendRTCPArgs> OnLinkSendRTCP;

        public Link[] GetLinks()
        {
            return mLinks.Values.ToArray();
        }

        /// <summary>
        /// Links the two conferences; each side knows the other by the peer id and state given.
        /// </summary>
        internal static void LinkPair(Conference a, string peerIdOfB, object peerStateOfB, Conference b, string peerIdOfA, object peerStateOfA)
        {
            var linkA = new Link(a, peerIdOfB, peerStateOfB);
            var linkB = new Link(b, peerIdOfA, peerStateOfA);
            linkA.Peer = linkB;
            linkB.Peer = linkA;
            a.mLinks[peerIdOfB] = linkA;
            b.mLinks[peerIdOfA] = linkB;
            foreach (var link in new[] { linkA, linkB })
            {
                link.Conference.OnLinkInit?.Invoke(new LinkInitArgs(link));
                foreach (var stream in link.Conference.Streams)
                {
                    stream.RaiseLinkInit(link);
                }
            }
            foreach (var link in new[] { linkA, linkB })
            {
                link.Conference.OnLinkUp?.Invoke(new LinkUpArgs(link));
                foreach (var stream in link.Conference.Streams)
                {
                    stream.RaiseLinkUp(link);
                }
            }
        }

        /// <summary>
        /// Offers a link to the peer; the offer goes out through OnLinkOfferAnswer for the app's
        /// signalling to carry, and the peer links when it receives it.
        /// </summary>
        public void Link(string peerId, object peerState)
        {
            mOfferedPeerStates[peerId] = peerState;
            sOffering[Id] = this;
            OnLinkOfferAnswer?.Invoke(new LinkOfferAnswerArgs(peerId, new OfferAnswer { ConferenceId = Id, PeerId = peerId }));
        }

        public void ReceiveOfferAnswer(OfferAnswer offerAnswer, string peerId, object peerState)
        {
            Conference offering;
            object stateOfThisSide;
            if (sOffering.TryGetValue(offerAnswer.ConferenceId, out offering) && offering.mOfferedPeerStates.TryRemove(offerAnswer.PeerId, out stateOfThisSide))
            {
                LinkPair(offering, offerAnswer.PeerId, stateOfThisSide, this, peerId, peerState);
            }
        }

        /// <summary>
        /// Linked conferences reach each other directly, so there are no candidates to use.
        /// </summary>
        public void ReceiveCandidate(Candidate candidate, string peerId)
        {
        }

        public void Unlink(string peerId)
        {
            Link link;
            if (mLinks.TryGetValue(peerId, out link))
            {
                link.Down("The link was closed locally.", "The peer closed the link.");
            }
        }

        public void UnlinkAll()
        {
            foreach (var peerId in mLinks.Keys.ToList())
            {
                Unlink(peerId);
            }
        }

        internal void RemoveLink(Link link)
        {
            ((ICollection<KeyValuePair<string, Link>>)mLinks).Remove(new KeyValuePair<string, Link>(link.PeerId, link));
        }

        internal void RaiseLinkDown(Link link, string reason)
        {
            OnLinkDown?.Invoke(new LinkDownArgs(link, new Exception(reason)));
            foreach (var stream in Streams)
            {
                stream.RaiseLinkDown(link, reason);
            }
        }

        internal void RaiseLinkReceiveSCTP(LinkReceiveSCTPArgs args)
        {
            OnLinkReceiveSCTP?.Invoke(args);
        }

        /// <summary>
        /// Sends to every linked peer.
        /// </summary>
        public bool SendSCTP(SendSCTPArgs args)
        {
            var links = GetLinks();
            if (links.Length == 0)
            {
                args.Fail(new Exception("No peer is linked."));
            }
            foreach (var link in links)
            {
                link.SendSCTP(args);
            }
            return links.Length > 0;
        }

        public bool SendSCTP(SendSCTPArgs args, string peerId)
        {
            Link link;
            if (!mLinks.TryGetValue(peerId, out link))
            {
                args.Fail(new Exception($"No link to peer {peerId}."));
                return false;
            }
            link.SendSCTP(args);
            return true;
        }

        /// <summary>
        /// Sends text to the data channel with the same label on every linked peer.
        /// </summary>
        public bool SendData(DataChannelInfo channel, string data)
        {
            var links = GetLinks();
            foreach (var link in links)
            {
                link.Post(() =>
                {
                    var peerChannel = link.Peer.Conference.Streams.OfType<DataChannelStream>().Select(s => s.Channel).FirstOrDefault(c => c.Label == channel.Label);
                    peerChannel?.OnReceive?.Invoke(new DataChannelReceiveArgs(link.Peer) { Data = data, Channel = peerChannel });
                }, null);
            }
            return links.Length > 0;
        }
    }

    public class Link
    {
        static readonly object sDownLock = new object();

        readonly BlockingCollection<Action> mOutbox = new BlockingCollection<Action>();
        object mRemoteVideoControl;

        internal Link(Conference conference, string peerId, object peerState)
        {
            Conference = conference;
            PeerId = peerId;
            PeerState = peerState;
            var worker = new Thread(() =>
            {
                foreach (var delivery in mOutbox.GetConsumingEnumerable())
                {
                    delivery();
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        public string Id { get; } = Guid.NewGuid().ToString();
        public Conference Conference { get; private set; }
        public string PeerId { get; private set; }
        public object PeerState { get; private set; }

        /// <summary>
        /// The other side's end of this link.
        /// </summary>
        internal Link Peer { get; set; }

        /// <summary>
        /// Queues a delivery to the peer; once it has run, or failed, the callback runs on the
        /// thread pool with the exception or null.
        /// </summary>
        internal void Post(Action delivery, Action<Exception> delivered)
        {
            Action run = () =>
            {
                Exception failure = null;
                try
                {
                    delivery();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                if (delivered != null)
                {
                    ThreadPool.QueueUserWorkItem(_ => delivered(failure));
                }
            };
            if (!mOutbox.IsAddingCompleted)
            {
                try
                {
                    mOutbox.Add(run);
                    return;
                }
                catch (InvalidOperationException)
                {
                }
            }
            if (delivered != null)
            {
                ThreadPool.QueueUserWorkItem(_ => delivered(new Exception("The link is down.")));
            }
        }

        /// <summary>
        /// The message goes to the peer's SCTP stream at the same position as the sending stream,
        /// or to its last one when it has fewer.
        /// </summary>
        internal void SendSCTP(SendSCTPArgs args)
        {
            // The bytes are taken at send time, as a network send would; the sender may reuse its array.
            var message = new SCTPMessage((byte[])args.Message.Payload.Clone());
            Post(() =>
            {
                var ownStreams = Conference.Streams.Where(s => s.IsSctp).ToList();
                var peerStreams = Peer.Conference.Streams.Where(s => s.IsSctp).ToList();
                var target = peerStreams[Math.Min(Math.Max(0, ownStreams.IndexOf(args.Stream)), peerStreams.Count - 1)];
                target.RaiseLinkReceiveSCTP(new StreamLinkReceiveSCTPArgs(Peer) { ChannelIndex = args.ChannelIndex, Message = message });
                Peer.Conference.RaiseLinkReceiveSCTP(new LinkReceiveSCTPArgs(Peer) { ChannelIndex = args.ChannelIndex, Message = message });
            }, failure =>
            {
                if (failure == null)
                {
                    args.OnSuccess?.Invoke(new SendSCTPResultArgs(args.ChannelIndex, null));
                    args.OnComplete?.Invoke(new SendSCTPResultArgs(args.ChannelIndex, null));
                }
                else
                {
                    args.Fail(failure);
                }
            });
        }

        /// <summary>
        /// Both ends leave their conferences and report the link down, each with its reason.
        /// </summary>
        internal void Down(string reason, string peerReason)
        {
            lock (sDownLock)
            {
                if (mOutbox.IsAddingCompleted)
                {
                    return;
                }
                mOutbox.CompleteAdding();
                Peer.mOutbox.CompleteAdding();
            }
            foreach (var (end, why) in new[] { (this, reason), (Peer, peerReason) })
            {
                end.Conference.RemoveLink(end);
                end.Conference.RaiseLinkDown(end, why);
            }
        }

        /// <summary>
        /// The view that shows the peer's video.
        /// </summary>
        public object GetRemoteVideoControl()
        {
            if (GetRemoteStream() == null)
            {
                return null;
            }
            return mRemoteVideoControl ?? (mRemoteVideoControl = new Android.Views.View(DefaultProviders.AndroidContext));
        }

        /// <summary>
        /// The local media the peer sends over its video stream.
        /// </summary>
        public MediaStream GetRemoteStream()
        {
            return Peer.Conference.Streams.OfType<VideoStream>().Select(s => s.LocalStream).FirstOrDefault();
        }

        public int GetRemoteVideoWidth()
        {
            return GetRemoteStream()?.VideoWidth ?? 0;
        }

        public int GetRemoteVideoHeight()
        {
            return GetRemoteStream()?.VideoHeight ?? 0;
        }
    }

    public class Stream
    {
        internal bool IsSctp { get; private set; }

        public static Stream CreateSctpStream()
        {
            return new Stream { IsSctp = true };
        }

        public event SingleAction<StreamLinkInitArgs> OnLinkInit;
        public event SingleAction<StreamLinkUpArgs> OnLinkUp;
        public event SingleAction<StreamLinkDownArgs> OnLinkDown;
        public event SingleAction<StreamLinkReceiveSCTPArgs> OnLinkReceiveSCTP;
        public event SingleAction<StreamLinkReceiveRTPArgs> OnLinkReceiveRTP;

        internal void RaiseLinkInit(Link link)
        {
            OnLinkInit?.Invoke(new StreamLinkInitArgs(link));
        }

        internal void RaiseLinkUp(Link link)
        {
            OnLinkUp?.Invoke(new StreamLinkUpArgs(link));
        }

        internal void RaiseLinkDown(Link link, string reason)
        {
            OnLinkDown?.Invoke(new StreamLinkDownArgs(link) { Exception = new Exception(reason) });
        }

        internal void RaiseLinkReceiveSCTP(StreamLinkReceiveSCTPArgs args)
        {
            OnLinkReceiveSCTP?.Invoke(args);
        }
    }

    public class SCTPMessage
    {
        public SCTPMessage(byte[] payload)
        {
            Payload = payload;
        }

        public byte[] Payload { get; private set; }
    }

    public class SendSCTPArgs
    {
        public SendSCTPArgs(Stream stream, int channelIndex, SCTPMessage message)
        {
            Stream = stream;
            ChannelIndex = channelIndex;
            Message = message;
        }

        public Stream Stream { get; private set; }
        public int ChannelIndex { get; private set; }
        public SCTPMessage Message { get; private set; }
        public SingleAction<SendSCTPResultArgs> OnSuccess { get; set; }
        public SingleAction<SendSCTPResultArgs> OnFailure { get; set; }
        public SingleAction<SendSCTPResultArgs> OnComplete { get; set; }

        internal void Fail(Exception exception)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                OnFailure?.Invoke(new SendSCTPResultArgs(ChannelIndex, exception));
                OnComplete?.Invoke(new SendSCTPResultArgs(ChannelIndex, exception));
            });
        }
    }

    public class SendSCTPResultArgs
    {
        public SendSCTPResultArgs(int channelIndex, Exception exception)
        {
            ChannelIndex = channelIndex;
            Exception = exception;
        }

        public int ChannelIndex { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class OfferAnswer
    {
        public string ConferenceId { get; set; }
        public string PeerId { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static OfferAnswer FromJson(string json)
        {
            return JsonConvert.DeserializeObject<OfferAnswer>(json);
        }
    }

    public class Candidate
    {
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static Candidate FromJson(string json)
        {
            return JsonConvert.DeserializeObject<Candidate>(json);
        }
    }

    /// <summary>
    /// Linked conferences need no DTLS here, so the certificate holds nothing.
    /// </summary>
    public class Certificate
    {
        public static Certificate GenerateCertificate()
        {
            return new Certificate();
        }
    }

    public static class CRC32c
    {
        /// <summary>
        /// CRC-32C (Castagnoli) of the data.
        /// </summary>
        public static long Compute(byte[] data)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(System.IO.Hashing.Crc32ParameterSet.Crc32C, data);
        }
    }

    public class RTPPacket
    {
        public int SequenceNumber { get; set; }

        /// <summary>
        /// How far the 16-bit sequence number moved from last to current, across its wrap: 65535
        /// to 1 is 2.
        /// </summary>
        public static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber)
        {
            return (short)(ushort)(sequenceNumber - lastSequenceNumber);
        }
    }
}
