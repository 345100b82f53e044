// Stand-in for the WebSync signalling server this app signs in to, run in-process by a host at a
// URL. It keeps the connected clients with their bound records and subscriptions, publishes text
// and bytes to a channel's subscribers and notifies single clients. As the app's server does, it
// announces a user bound as "user" on every other user's /users/online/<name> channel and its
// disconnect on /users/offline/<name>, keeps the chats it relays on /users/chat/..., and answers a
// subscribe with the subscriber's initial state: the other users as friends and its chats.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using FM.WebSync.Subscribers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FM.WebSync
{
    public class WebSyncServer
    {
        static readonly ConcurrentDictionary<string, WebSyncServer> sServers = new ConcurrentDictionary<string, WebSyncServer>();

        readonly object mLock = new object();
        readonly List<Client> mClients = new List<Client>();
        readonly Dictionary<string, JObject> mUsers = new Dictionary<string, JObject>();
        readonly Dictionary<string, JObject> mChats = new Dictionary<string, JObject>();

        WebSyncServer(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        /// <summary>
        /// Conference members per channel, kept for the IceLink extension.
        /// </summary>
        internal Dictionary<string, List<(Client Client, IceLink.Conference Conference)>> Conferences { get; } = new Dictionary<string, List<(Client, IceLink.Conference)>>();

        internal object SyncRoot
        {
            get { return mLock; }
        }

        /// <summary>
        /// Starts a server at the URL, or returns the one already running there.
        /// </summary>
        public static WebSyncServer Start(string url)
        {
            return sServers.GetOrAdd(url, u => new WebSyncServer(u));
        }

        internal static WebSyncServer Find(string url)
        {
            WebSyncServer server;
            return sServers.TryGetValue(url, out server) ? server : null;
        }

        internal void Connect(Client client)
        {
            lock (mLock)
            {
                mClients.Add(client);
            }
        }

        internal void Disconnect(Client client)
        {
            List<string> channels;
            lock (mLock)
            {
                mClients.Remove(client);
                channels = Conferences.Where(c => c.Value.Any(m => m.Client == client)).Select(c => c.Key).ToList();
            }
            foreach (var channel in channels)
            {
                IceLink.WebSync.ClientExtensions.Leave(this, client, channel);
            }
            foreach (var channel in client.Subscriptions.Keys.ToList())
            {
                Unsubscribe(client, channel);
            }
            var username = UserName(client);
            if (username != null && !IsOnline(username))
            {
                PublishPresence("offline", username);
            }
        }

        internal void Bind(Client client, Record record)
        {
            lock (mLock)
            {
                client.BoundRecords[record.Key] = record;
            }
            var username = UserName(client);
            if (record.Key == "user" && username != null)
            {
                lock (mLock)
                {
                    mUsers[username] = JObject.Parse(record.ValueJson);
                }
                PublishPresence("online", username);
            }
        }

        /// <summary>
        /// Every other user hears of it on its own channel; the name is sent as JSON.
        /// </summary>
        void PublishPresence(string presence, string username)
        {
            List<string> others;
            lock (mLock)
            {
                others = mClients.Select(UserName).Where(n => n != null && n != username).Distinct().ToList();
            }
            foreach (var other in others)
            {
                Publish($"/users/{presence}/{other}", JsonConvert.SerializeObject(username), null);
            }
        }

        /// <summary>
        /// Returns the subscriber's initial state as metadata. Subscribers already on a channel
        /// that watch for newcomers are told of this one.
        /// </summary>
        internal string Subscribe(Client client, SubscribeArgs args)
        {
            var watchers = new List<(SubscribeArgs, string)>();
            lock (mLock)
            {
                foreach (var channel in args.Channels)
                {
                    watchers.AddRange(Subscribers(channel).Where(s => s.Client != client).Select(s => (s.Args, channel)));
                    client.Subscriptions[channel] = args;
                }
            }
            foreach (var (watcher, channel) in watchers)
            {
                watcher.OnClientSubscribe?.Invoke(new ClientSubscribeArgs { Channel = channel, SubscribedClient = Info(client) });
            }
            return InitialState(UserName(client));
        }

        internal void Unsubscribe(Client client, string channel)
        {
            List<(Client Client, SubscribeArgs Args)> watchers;
            lock (mLock)
            {
                if (!client.Subscriptions.Remove(channel))
                {
                    return;
                }
                watchers = Subscribers(channel);
            }
            foreach (var watcher in watchers)
            {
                watcher.Args.OnClientUnsubscribe?.Invoke(new ClientUnsubscribeArgs { Channel = channel, UnsubscribedClient = Info(client) });
            }
        }

        internal void Publish(string channel, string dataJson, byte[] dataBytes)
        {
            if (dataJson != null && channel.StartsWith("/users/chat/"))
            {
                KeepChatMessage(JObject.Parse(dataJson));
            }
            List<(Client Client, SubscribeArgs Args)> subscribers;
            lock (mLock)
            {
                subscribers = Subscribers(channel);
            }
            foreach (var subscriber in subscribers)
            {
                subscriber.Args.OnReceive?.Invoke(new SubscribeReceiveArgs { Channel = channel, DataJson = dataJson, DataBytes = dataBytes });
            }
        }

        internal void Notify(Client sender, Guid clientId, string dataJson, string tag)
        {
            Client recipient;
            lock (mLock)
            {
                recipient = mClients.FirstOrDefault(c => c.ClientId == clientId);
            }
            recipient?.ReceiveNotify(new NotifyReceiveArgs { NotifyingClient = Info(sender), DataJson = dataJson, Tag = tag });
        }

        internal static ClientInfo Info(Client client)
        {
            return new ClientInfo(client.ClientId, client.BoundRecords);
        }

        List<(Client Client, SubscribeArgs Args)> Subscribers(string channel)
        {
            return mClients.Where(c => c.Subscriptions.ContainsKey(channel)).Select(c => (c, c.Subscriptions[channel])).ToList();
        }

        static string UserName(Client client)
        {
            Record record;
            if (!client.BoundRecords.TryGetValue("user", out record))
            {
                return null;
            }
            return (string)JObject.Parse(record.ValueJson)["Username"];
        }

        bool IsOnline(string username)
        {
            lock (mLock)
            {
                return mClients.Any(c => UserName(c) == username);
            }
        }

        /// <summary>
        /// A chat is kept per pair of speaker and recipient, with its messages in order.
        /// </summary>
        void KeepChatMessage(JObject message)
        {
            var participants = new[] { (string)message["Speaker"], (string)message["Recipient"] }.OrderBy(p => p, StringComparer.Ordinal).ToArray();
            var key = string.Join("\n", participants);
            lock (mLock)
            {
                JObject chat;
                if (!mChats.TryGetValue(key, out chat))
                {
                    chat = new JObject { ["Participants"] = new JArray(participants), ["EndedFor"] = new JArray(), ["Messages"] = new JArray() };
                    mChats[key] = chat;
                }
                ((JArray)chat["Messages"]).Add(message);
            }
        }

        string InitialState(string username)
        {
            lock (mLock)
            {
                var friends = mUsers.Where(u => u.Key != username).Select(u =>
                {
                    var friend = (JObject)u.Value.DeepClone();
                    friend["IsOnline"] = IsOnline(u.Key);
                    return friend;
                });
                var chats = mChats.Values.Where(c => c["Participants"].Values<string>().Contains(username));
                return new JObject { ["Friends"] = new JArray(friends), ["ActiveChats"] = new JArray(chats) }.ToString(Formatting.None);
            }
        }
    }
}
