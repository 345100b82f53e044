// Stand-in for the IceLink 2 link event arguments as this app reads them: the link, the peer's id
// and state, and the peer's WebSync client as the IceLink WebSync extension describes it.
using System;
using System.Collections.Generic;
using FM.WebSync;

namespace FM.IceLink
{
    public class BaseLinkArgs
    {
        internal BaseLinkArgs(Link link)
        {
            Link = link;
        }

        public Link Link { get; private set; }

        public string PeerId
        {
            get { return Link.PeerId; }
        }

        public object PeerState
        {
            get { return Link.PeerState; }
        }

        public Conference Conference
        {
            get { return Link.Conference; }
        }

        /// <summary>
        /// The peer's client: the peer id is its client id, and the peer state its bound records.
        /// </summary>
        public ClientInfo GetPeerClient()
        {
            Guid clientId;
            Guid.TryParse(PeerId, out clientId);
            return new ClientInfo(clientId, PeerState as Dictionary<string, Record>);
        }
    }

    public class LinkInitArgs : BaseLinkArgs
    {
        internal LinkInitArgs(Link link) : base(link) { }
    }

    public class LinkUpArgs : BaseLinkArgs
    {
        internal LinkUpArgs(Link link) : base(link) { }
    }

    public class LinkDownArgs : BaseLinkArgs
    {
        internal LinkDownArgs(Link link, Exception exception) : base(link)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class StreamLinkInitArgs : BaseLinkArgs
    {
        internal StreamLinkInitArgs(Link link) : base(link) { }
    }

    public class StreamLinkUpArgs : BaseLinkArgs
    {
        internal StreamLinkUpArgs(Link link) : base(link) { }
    }

    public class StreamLinkDownArgs : BaseLinkArgs
    {
        internal StreamLinkDownArgs(Link link) : base(link) { }

        public Exception Exception { get; internal set; }
    }

    public class StreamLinkReceiveSCTPArgs : BaseLinkArgs
    {
        internal StreamLinkReceiveSCTPArgs(Link link) : base(link) { }

        public int ChannelIndex { get; internal set; }
        public SCTPMessage Message { get; internal set; }
    }

    public class LinkReceiveSCTPArgs : BaseLinkArgs
    {
        internal LinkReceiveSCTPArgs(Link link) : base(link) { }

        public int ChannelIndex { get; internal set; }
        public SCTPMessage Message { get; internal set; }
    }

    public class StreamLinkReceiveRTPArgs : BaseLinkArgs
    {
        internal StreamLinkReceiveRTPArgs(Link link) : base(link) { }

        public RTPPacket Packet { get; internal set; }
    }

    public class LinkReceiveRTPArgs : BaseLinkArgs
    {
        internal LinkReceiveRTPArgs(Link link) : base(link) { }
    }

    public class LinkReceiveRTCPArgs : BaseLinkArgs
    {
        internal LinkReceiveRTCPArgs(Link link) : base(link) { }
    }

    public class LinkSendRTPArgs : BaseLinkArgs
    {
        internal LinkSendRTPArgs(Link link) : base(link) { }
    }

    public class LinkSendRTCPArgs : BaseLinkArgs
    {
        internal LinkSendRTCPArgs(Link link) : base(link) { }
    }

    public class LinkOfferAnswerArgs
    {
        internal LinkOfferAnswerArgs(string peerId, OfferAnswer offerAnswer)
        {
            PeerId = peerId;
            OfferAnswer = offerAnswer;
        }

        public string PeerId { get; private set; }
        public OfferAnswer OfferAnswer { get; private set; }
    }

    public class LinkCandidateArgs
    {
        public string PeerId { get; internal set; }
        public Candidate Candidate { get; internal set; }
    }
}
