// Stand-in for the WebSync 4 client as this app calls it. It talks to a WebSyncServer started in
// this process at the same URL. Connecting fails while no server runs there, and is tried again
// after RetryInterval while the failure's Retry is set; requests made while it connects go out,
// in order, once it has connected.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FM.WebSync
{
    public class Client
    {
        public const int RetryInterval = 500;

        readonly object mLock = new object();
        readonly List<Action> mPending = new List<Action>();
        ConnectArgs mConnectArgs;
        WebSyncServer mServer;
        Timer mRetryTimer;

        public Client(string requestUrl)
        {
            RequestUrl = requestUrl;
        }

        public string RequestUrl { get; private set; }
        /// <summary>
        /// Nothing in this stub reads RequestTimeout, so a request never times out; the WebSync
        /// client aborts a request that gets no response within this many milliseconds.
        /// </summary>
        public int RequestTimeout { get; set; } = 15000;
        public Guid ClientId { get; private set; }

        public bool IsConnected
        {
            get { return mServer != null; }
        }

        internal Dictionary<string, Record> BoundRecords { get; } = new Dictionary<string, Record>();
        internal Dictionary<string, SubscribeArgs> Subscriptions { get; } = new Dictionary<string, SubscribeArgs>();

        public event SingleAction<NotifyReceiveArgs> OnNotify;
        /// <summary>
        /// This stub never raises OnStreamFailure or ConnectArgs.OnStreamFailure; the WebSync
        /// client raises them when its streaming connection to the server fails.
        /// </summary>
        public event SingleAction<StreamFailureArgs> OnStreamFailure;

        public void Connect(ConnectArgs args)
        {
            lock (mLock)
            {
                mConnectArgs = args;
            }
            TryConnect();
        }

        void TryConnect()
        {
            WebSyncServer server;
            ConnectArgs args;
            lock (mLock)
            {
                args = mConnectArgs;
                if (args == null)
                {
                    // Disconnected meanwhile.
                    return;
                }
                server = WebSyncServer.Find(RequestUrl);
                if (server != null)
                {
                    ClientId = Guid.NewGuid();
                    mServer = server;
                    mConnectArgs = null;
                }
            }
            if (server == null)
            {
                var failure = new ConnectFailureArgs { Exception = new Exception($"No WebSync server answers at {RequestUrl}.") };
                args.OnFailure?.Invoke(failure);
                if (failure.Retry)
                {
                    lock (mLock)
                    {
                        if (mConnectArgs == args)
                        {
                            mRetryTimer = new Timer(_ => TryConnect(), null, RetryInterval, Timeout.Infinite);
                        }
                    }
                }
                return;
            }
            server.Connect(this);
            args.OnSuccess?.Invoke(new ConnectSuccessArgs());

            List<Action> pending;
            lock (mLock)
            {
                pending = new List<Action>(mPending);
                mPending.Clear();
            }
            foreach (var request in pending)
            {
                request();
            }
        }

        /// <summary>
        /// Runs the request on the server; while connecting it waits, and without a connection it
        /// fails.
        /// </summary>
        internal void Request(Action<WebSyncServer> request, Action<Exception> failure)
        {
            WebSyncServer server;
            lock (mLock)
            {
                server = mServer;
                if (server == null && mConnectArgs != null)
                {
                    mPending.Add(() => Request(request, failure));
                    return;
                }
            }
            if (server == null)
            {
                failure(new Exception("The client is not connected."));
                return;
            }
            request(server);
        }

        public void Bind(BindArgs args)
        {
            Request(server =>
            {
                server.Bind(this, new Record(args.Key, args.ValueJson));
                args.OnSuccess?.Invoke(new BindSuccessArgs());
            }, ex => args.OnFailure?.Invoke(new BindFailureArgs { Exception = ex }));
        }

        public void Subscribe(SubscribeArgs args)
        {
            Request(server =>
            {
                var metaJson = server.Subscribe(this, args);
                args.OnSuccess?.Invoke(new SubscribeSuccessArgs { MetaJson = metaJson });
            }, ex => args.OnFailure?.Invoke(new SubscribeFailureArgs { Exception = ex }));
        }

        public void Unsubscribe(UnsubscribeArgs args)
        {
            Request(server =>
            {
                server.Unsubscribe(this, args.Channel);
                args.OnSuccess?.Invoke(new UnsubscribeSuccessArgs());
            }, ex => args.OnFailure?.Invoke(new UnsubscribeFailureArgs { Exception = ex }));
        }

        public void Publish(PublishArgs args)
        {
            Request(server =>
            {
                server.Publish(args.Channel, args.DataJson, args.DataBytes);
                args.OnSuccess?.Invoke(new PublishSuccessArgs { DataJson = args.DataJson });
            }, ex => args.OnFailure?.Invoke(new PublishFailureArgs { Exception = ex }));
        }

        public void Notify(NotifyArgs args)
        {
            // Errors are dropped here, so the caller never hears of a failed notify, for example
            // while the client is not connected.
            Request(server => server.Notify(this, args.ClientId, args.DataJson, args.Tag), ex => { });
        }

        internal void ReceiveNotify(NotifyReceiveArgs args)
        {
            OnNotify?.Invoke(args);
        }

        public void Disconnect()
        {
            Disconnect(new DisconnectArgs());
        }

        public void Disconnect(DisconnectArgs args)
        {
            WebSyncServer server;
            lock (mLock)
            {
                mConnectArgs = null;
                mRetryTimer?.Dispose();
                server = mServer;
                mServer = null;
            }
            server?.Disconnect(this);
            args.OnComplete?.Invoke(new DisconnectCompleteArgs());
        }
    }

    public class Record
    {
        public Record(string key, string valueJson)
        {
            Key = key;
            ValueJson = valueJson;
        }

        public string Key { get; private set; }
        public string ValueJson { get; private set; }

        public override string ToString()
        {
            return ValueJson;
        }
    }

    /// <summary>
    /// Another client as the server describes it: its id and the records it has bound.
    /// </summary>
    public class ClientInfo
    {
        public ClientInfo(Guid clientId, Dictionary<string, Record> boundRecords)
        {
            ClientId = clientId;
            BoundRecords = boundRecords;
        }

        public Guid ClientId { get; private set; }
        public Dictionary<string, Record> BoundRecords { get; private set; }
    }

    public class FailureArgs
    {
        public Exception Exception { get; set; }
        public bool Retry { get; set; }

        public string ErrorMessage
        {
            get { return Exception?.Message; }
        }
    }

    public class ConnectArgs
    {
        public SingleAction<ConnectSuccessArgs> OnSuccess { get; set; }
        public SingleAction<ConnectFailureArgs> OnFailure { get; set; }
        public SingleAction<StreamFailureArgs> OnStreamFailure { get; set; }
    }

    public class ConnectSuccessArgs { }
    public class ConnectFailureArgs : FailureArgs { }
    public class StreamFailureArgs : FailureArgs { }

    public class BindArgs
    {
        public BindArgs(string key, string valueJson)
        {
            Key = key;
            ValueJson = valueJson;
        }

        public string Key { get; private set; }
        public string ValueJson { get; private set; }
        public SingleAction<BindSuccessArgs> OnSuccess { get; set; }
        public SingleAction<BindFailureArgs> OnFailure { get; set; }
    }

    public class BindSuccessArgs { }
    public class BindFailureArgs : FailureArgs { }

    public class DisconnectArgs
    {
        public SingleAction<DisconnectCompleteArgs> OnComplete { get; set; }
    }

    public class DisconnectCompleteArgs { }

    public class PublishArgs
    {
        public PublishArgs(string channel, string dataJson)
        {
            Channel = channel;
            DataJson = dataJson;
        }

        public PublishArgs(string channel, byte[] dataBytes)
        {
            Channel = channel;
            DataBytes = dataBytes;
        }

        public string Channel { get; private set; }
        public string DataJson { get; private set; }
        public byte[] DataBytes { get; private set; }
        public SingleAction<PublishSuccessArgs> OnSuccess { get; set; }
        public SingleAction<PublishFailureArgs> OnFailure { get; set; }
    }

    public class PublishSuccessArgs
    {
        public string DataJson { get; set; }
    }

    public class PublishFailureArgs : FailureArgs { }

    public class SubscribeArgs
    {
        public SubscribeArgs(string channel) : this(new[] { channel })
        {
        }

        public SubscribeArgs(string[] channels)
        {
            Channels = channels;
        }

        public string[] Channels { get; private set; }
        public SingleAction<SubscribeSuccessArgs> OnSuccess { get; set; }
        public SingleAction<SubscribeFailureArgs> OnFailure { get; set; }
        public SingleAction<SubscribeReceiveArgs> OnReceive { get; set; }
        internal SingleAction<Subscribers.ClientSubscribeArgs> OnClientSubscribe { get; set; }
        internal SingleAction<Subscribers.ClientUnsubscribeArgs> OnClientUnsubscribe { get; set; }
    }

    public class SubscribeSuccessArgs
    {
        public string MetaJson { get; set; }
    }

    public class SubscribeFailureArgs : FailureArgs { }

    public class SubscribeReceiveArgs
    {
        public string Channel { get; set; }
        public string DataJson { get; set; }
        public byte[] DataBytes { get; set; }

        public bool IsBinary
        {
            get { return DataBytes != null; }
        }
    }

    public class UnsubscribeArgs
    {
        public UnsubscribeArgs(string channel)
        {
            Channel = channel;
        }

        public string Channel { get; private set; }
        public SingleAction<UnsubscribeSuccessArgs> OnSuccess { get; set; }
        public SingleAction<UnsubscribeFailureArgs> OnFailure { get; set; }
    }

    public class UnsubscribeSuccessArgs { }
    public class UnsubscribeFailureArgs : FailureArgs { }

    public class NotifyArgs
    {
        public NotifyArgs(Guid clientId, string dataJson, string tag)
        {
            ClientId = clientId;
            DataJson = dataJson;
            Tag = tag;
        }

        public Guid ClientId { get; private set; }
        public string DataJson { get; private set; }
        public string Tag { get; private set; }
    }

    public class NotifyReceiveArgs
    {
        public ClientInfo NotifyingClient { get; set; }
        public string DataJson { get; set; }
        public string Tag { get; set; }
    }
}
