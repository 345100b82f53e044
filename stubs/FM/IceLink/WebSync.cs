// Stand-in for the IceLink 2 WebSync extension as this app calls it: a client joins a conference on
// a channel of the WebSync server, and is linked with every conference already joined there, with
// each side's bound records as the peer state; leaving unlinks it from them.
using System;
using System.Collections.Generic;
using System.Linq;
using FM.WebSync;

namespace FM.IceLink.WebSync
{
    public class JoinConferenceArgs
    {
        public JoinConferenceArgs(string conferenceChannel, Conference conference)
        {
            ConferenceChannel = conferenceChannel;
            Conference = conference;
        }

        public string ConferenceChannel { get; private set; }
        public Conference Conference { get; private set; }
        public SingleAction<JoinConferenceSuccessArgs> OnSuccess { get; set; }
        public SingleAction<JoinConferenceFailureArgs> OnFailure { get; set; }
    }

    public class JoinConferenceSuccessArgs { }

    public class JoinConferenceFailureArgs : FailureArgs { }

    public class LeaveConferenceArgs
    {
        public LeaveConferenceArgs(string conferenceChannel)
        {
            ConferenceChannel = conferenceChannel;
        }

        public string ConferenceChannel { get; private set; }
        public SingleAction<LeaveConferenceSuccessArgs> OnSuccess { get; set; }
        public SingleAction<LeaveConferenceFailureArgs> OnFailure { get; set; }
    }

    public class LeaveConferenceSuccessArgs { }

    public class LeaveConferenceFailureArgs : FailureArgs { }

    public static class ClientExtensions
    {
        public static void JoinConference(this Client client, JoinConferenceArgs args)
        {
            client.Request(server =>
            {
                List<(Client Client, Conference Conference)> members;
                lock (server.SyncRoot)
                {
                    if (!server.Conferences.TryGetValue(args.ConferenceChannel, out members))
                    {
                        members = server.Conferences[args.ConferenceChannel] = new List<(Client, Conference)>();
                    }
                    members.Add((client, args.Conference));
                    members = members.Where(m => m.Client != client).ToList();
                }
                args.OnSuccess?.Invoke(new JoinConferenceSuccessArgs());
                foreach (var member in members)
                {
                    // The two conferences are linked at once in this process, with no offers or
                    // candidates exchanged over the channel as IceLink's signalling would.
                    Conference.LinkPair(member.Conference, client.ClientId.ToString(), client.BoundRecords,
                        args.Conference, member.Client.ClientId.ToString(), member.Client.BoundRecords);
                }
            }, ex => args.OnFailure?.Invoke(new JoinConferenceFailureArgs { Exception = ex }));
        }

        public static void LeaveConference(this Client client, LeaveConferenceArgs args)
        {
            client.Request(server =>
            {
                Leave(server, client, args.ConferenceChannel);
                args.OnSuccess?.Invoke(new LeaveConferenceSuccessArgs());
            }, ex => args.OnFailure?.Invoke(new LeaveConferenceFailureArgs { Exception = ex }));
        }

        internal static void Leave(WebSyncServer server, Client client, string conferenceChannel)
        {
            List<Conference> left;
            lock (server.SyncRoot)
            {
                List<(Client Client, Conference Conference)> members;
                if (!server.Conferences.TryGetValue(conferenceChannel, out members))
                {
                    return;
                }
                left = members.Where(m => m.Client == client).Select(m => m.Conference).ToList();
                members.RemoveAll(m => m.Client == client);
            }
            foreach (var conference in left)
            {
                conference.UnlinkAll();
            }
        }
    }
}
