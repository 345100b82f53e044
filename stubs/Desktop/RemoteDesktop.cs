// Stand-in for the desktop program the phone controls. It signs in to the WebSync server as its
// own user, joins the session's conference with a data channel labelled by the session id, keeps
// each string the phone sends it and can send one back.
using System.Collections.Generic;
using FM.IceLink;
using FM.IceLink.WebRTC;
using FM.IceLink.WebSync;
using FM.WebSync;
using Newtonsoft.Json.Linq;

namespace Desktop
{
    public class RemoteDesktop
    {
        readonly List<string> mReceived = new List<string>();
        readonly Client mClient;
        readonly DataChannelInfo mChannel;
        readonly Conference mConference;
        readonly string mSessionId;
        readonly string mUserName;

        public RemoteDesktop(string webSyncServerUrl, string iceLinkServerAddress, string sessionId, string userName)
        {
            mSessionId = sessionId;
            mUserName = userName;
            mClient = new Client(webSyncServerUrl);
            mChannel = new DataChannelInfo(sessionId);
            mChannel.OnReceive = e =>
            {
                lock (mReceived)
                {
                    mReceived.Add(e.Data);
                }
            };
            mConference = new Conference(iceLinkServerAddress, new DataChannelStream(mChannel));
        }

        /// <summary>
        /// What the phone has sent so far, in order.
        /// </summary>
        public List<string> Received
        {
            get
            {
                lock (mReceived)
                {
                    return new List<string>(mReceived);
                }
            }
        }

        /// <summary>
        /// Connects, retrying until a server answers, binds its user and joins the session.
        /// </summary>
        public void Start()
        {
            mClient.Connect(new ConnectArgs
            {
                OnSuccess = e => mClient.Bind(new BindArgs("user", new JObject { ["Username"] = mUserName, ["DisplayName"] = mUserName, ["IsOnline"] = true }.ToString(Newtonsoft.Json.Formatting.None))),
                OnFailure = e => e.Retry = true
            });
            mClient.JoinConference(new JoinConferenceArgs("/" + mSessionId, mConference));
        }

        public bool Send(string text)
        {
            return mConference.SendData(mChannel, text);
        }

        public void Stop()
        {
            mClient.Disconnect();
        }
    }
}
