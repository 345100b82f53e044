/*
 * Wraps one WebSync client for chat and calling. Start connects and binds the local user as a
 * "user" record, Subscribe listens on the user's chat, presence and session channels, and the Send
 * methods publish to other users' channels. Attach and Detach join an IceLink conference to a
 * session channel, either through the WebSync conference helpers or, in the other mode, by sending
 * offers, answers and candidates as Notify messages tagged with the session id. The client, the
 * conference and the session id are shared fields, so Start must complete before any other call,
 * and Attach must come before Detach.
 */
using FM;
using FM.IceLink;
using FM.IceLink.WebSync;
using FM.WebSync;
using FM.WebSync.Subscribers;
using obdaro.Protocol;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;


namespace obdaro.xamarin.shared
{
    internal class Signalling : IDisposable
    {
        private ILogger _logger = LogManager.GetLogger("Signalling");
        private string mWebSyncServerUrl;
        private FM.WebSync.Client mWebSyncClient;
        private FM.IceLink.Conference mConference;
        private string mSessionId;
        /// <summary>
        /// Set to true and never changed within the class, so Attach, Detach and GetPeerName take
        /// their extension branch.
        /// </summary>
        private bool mUseWebSyncExtension = true;
        public Signalling(string websyncServerUrl)
        {
            // Only stores the URL; no connection is made until Start.
            this.mWebSyncServerUrl = websyncServerUrl;
        }
        /// <summary>
        /// The callback receives null only after the user record is bound; a failed connect or bind
        /// passes the error text.
        /// </summary>
        public void Start(Action<string> callback, User user)
        {
            // Each Start creates a new client and replaces the field.
            mWebSyncClient = new FM.WebSync.Client(mWebSyncServerUrl);
            // The timeout is in milliseconds, that is, 25 seconds.
            mWebSyncClient.RequestTimeout = 25000;
            mWebSyncClient.Connect(new ConnectArgs
            {
                OnSuccess = delegate (ConnectSuccessArgs e)
                {
                    // Bind this client's user info to the connection.
                    mWebSyncClient.Bind(new BindArgs("user", JsonConvert.SerializeObject(user))
                    {
                        OnSuccess = delegate (BindSuccessArgs be)
                        {
                            callback.Invoke(null);
                        },
                        OnFailure = delegate (BindFailureArgs be)
                        {
                            string logMessage = string.Format("Could not bind to record, Retry={0}, {1}",
                               be.Retry, be.Exception.Message);
                            _logger.Error(logMessage);
                            callback.Invoke(logMessage);
                        }
                    });
                },
                OnFailure = delegate (ConnectFailureArgs e)
                {
                    // Setting Retry to true asks WebSync to keep retrying the connect, but the
                    // error text for this attempt still goes to the callback.
                    e.Retry = true;
                    string logMessage = string.Format("WebSyncClient.Connect: Could not connect to WebSync, Retry={0}, {1}",
                      e.Retry, e.Exception.Message);
                    _logger.Error(logMessage);
                    callback.Invoke(logMessage);
                },
                OnStreamFailure = delegate (StreamFailureArgs e)
                {
                    // Stream failures are only logged, and the callback is not called for them.
                    string logMessage = string.Format("WebSyncClient.Connect: Stream Failure, Retry={0}, {1}",
                      e.Retry, e.Exception.Message);
                    _logger.Error(logMessage);
                },
            });
        }

        /// <summary>
        /// The field is cleared right after Disconnect is issued, before it completes, so any later
        /// call that uses the client, other than Dispose, fails until Start runs again.
        /// </summary>
        public void Stop(Action<string> callback)
        {
            // Requires a prior Start, since the client field is non-null only between Start and
            // Stop.
            mWebSyncClient.Disconnect(new DisconnectArgs
            {
                OnComplete = delegate (DisconnectCompleteArgs e)
                {
                    // Runs when the disconnect completes, after the field below has already been
                    // set to null.
                    callback.Invoke(null);
                }

            });
            mWebSyncClient = null;
        }
        public bool IsConnected()
        {
            // Returns false when no client exists, for example before Start or after Stop.
            return mWebSyncClient?.IsConnected ?? false;
        }
        public void Attach(FM.IceLink.Conference conference, string sessionId, Action successCallback, Action<string> errorCallback)
        {
            _logger.Debug(() => $"Starting attachment of {sessionId}");

            // Stored for the signalling handlers and for Detach, which reuse the conference and
            // build the channel name from the session id.
            mConference = conference;
            mSessionId = sessionId;

            if (mUseWebSyncExtension)
            {
                // The session channel is "/" followed by the session id, so session abc uses
                // channel /abc; Detach leaves the same channel.
                mWebSyncClient.JoinConference(new FM.IceLink.WebSync.JoinConferenceArgs("/" + mSessionId, conference)
                {
                    OnSuccess = delegate (JoinConferenceSuccessArgs e)
                    {
                        // Called after the current client joins the conference successfully.
                        successCallback?.Invoke();
                    },
                    OnFailure = delegate (JoinConferenceFailureArgs e)
                    {
                        // Called if an error occurs while the current client is trying 
                        // to join the conference.
                        errorCallback?.Invoke($"Could not attach signalling to conference {mSessionId}. {e.Exception.Message}");
                    }
                });
            }
            else
            {
                // Using Subscribe, Unsubscribe and Notify commands.
                mWebSyncClient.OnStreamFailure += this.StreamFailure;

                // Link new peers when they subscribe.
                mConference.OnLinkOfferAnswer += new SingleAction<FM.IceLink.LinkOfferAnswerArgs>(this.SendOfferAnswer);
                // Outgoing IceLink signalling goes out through SendOfferAnswer and SendCandidate,
                // and incoming Notify messages come back in through ReceiveOfferAnswerOrCandidate;
                // Detach removes these three handlers.
                mConference.OnLinkCandidate += new SingleAction<FM.IceLink.LinkCandidateArgs>(this.SendCandidate);
                mWebSyncClient.OnNotify += new SingleAction<NotifyReceiveArgs>(this.ReceiveOfferAnswerOrCandidate);

                // In this mode errorCallback reports both outcomes, an error text on failure and
                // null on success, and successCallback is not called.
                mWebSyncClient.Subscribe(new SubscribeArgs("/" + mSessionId)
                {
                    OnFailure = delegate (SubscribeFailureArgs e)
                    {
                        errorCallback.Invoke($"Could not attach signalling to conference {mSessionId}. {e.Exception.Message}");
                    },
                    OnReceive = delegate (SubscribeReceiveArgs e)
                    {
                        // Do nothing. Clients coming and going are observed through the
                        // OnClientSubscribe and OnClientUnsubscribe settings instead.
                    },
                    OnSuccess = delegate (SubscribeSuccessArgs e)
                    {
                        // Once the client is subscribed to the channel, it will also observe when
                        // other clients subscribe and unsubscribe.
                        errorCallback.Invoke(null);
                    }

                }.SetOnClientSubscribe(
                    delegate (ClientSubscribeArgs e)
                    {
                        // Within the function that is invoked when an event subscribes to your channel...
                        // Note that you could restrict linking to certain peers here based on the e.SubscribedClient.BoundRecords property.
                        string peerId = e.SubscribedClient.ClientId.ToString();
                        // The subscriber's client id becomes the IceLink peer id, so later Notify
                        // messages from that client, which carry the same id, reach the matching
                        // link.
                        var boundRecords = e.SubscribedClient.BoundRecords;
                        mConference.Link(peerId, boundRecords);
                    }
                ).SetOnClientUnsubscribe(
                    delegate (ClientUnsubscribeArgs e)
                    {
                        // Within the function that is invoked when an event unsubscribes from your channel...
                        string peerId = e.UnsubscribedClient.ClientId.ToString();
                        // Unlinks by the same client-id string that was used to link.
                        mConference.Unlink(peerId);
                    }
                ));
            }
        }
        private void SendOfferAnswer(FM.IceLink.LinkOfferAnswerArgs e)
        {
            // The IceLink peer id is the WebSync client id, so it parses back into the Guid that
            // Notify addresses. The tag carries the session id so that the receiver can tell
            // offers from candidates and skip other sessions.
            mWebSyncClient.Notify(new NotifyArgs(new Guid(e.PeerId), e.OfferAnswer.ToJson(), "offeranswer:" + mSessionId));
        }
        private void SendCandidate(FM.IceLink.LinkCandidateArgs e)
        {
            mWebSyncClient.Notify(new NotifyArgs(new Guid(e.PeerId), e.Candidate.ToJson(), "candidate:" + mSessionId));
        }
        private void ReceiveOfferAnswerOrCandidate(NotifyReceiveArgs e)
        {
            string notifierClientId = e.NotifyingClient.ClientId.ToString();
            var boundRecords = e.NotifyingClient.BoundRecords;
            // Tags that match neither form for the current session, including tags for another
            // session, are ignored.
            if (e.Tag == "offeranswer:" + mSessionId)
            {
                mConference.ReceiveOfferAnswer(OfferAnswer.FromJson(e.DataJson), notifierClientId, boundRecords);
            }
            else if (e.Tag == "candidate:" + mSessionId)
            {
                // Candidates are passed on without the notifier's bound records.
                mConference.ReceiveCandidate(Candidate.FromJson(e.DataJson), notifierClientId);
            }
        }
        private void StreamFailure(StreamFailureArgs e)
        {
            // A stream failure drops every peer link in the conference.
            this.mConference.UnlinkAll();
        }
        public void Detach(Action<string> callback)
        {
            if (mUseWebSyncExtension)
            {
                // The callback gets null only after leaving succeeds and the conference and
                // session id have been cleared; on failure both stay set.
                mWebSyncClient.LeaveConference(new FM.IceLink.WebSync.LeaveConferenceArgs("/" + mSessionId)
                {
                    OnFailure = delegate (LeaveConferenceFailureArgs e)
                    {
                        callback.Invoke($"Could not detach signalling from conference {mSessionId}. {e.Exception.Message}");
                    },
                    OnSuccess = delegate (LeaveConferenceSuccessArgs e)
                    {
                        // Called after the current client leaves the conference successfully.
                        if (mConference != null) mConference = null;
                        mSessionId = null;
                        callback.Invoke(null);
                    }
                });
            }
            else
            {
                mWebSyncClient.Unsubscribe(new UnsubscribeArgs("/" + mSessionId)
                {
                    OnFailure = delegate (UnsubscribeFailureArgs e)
                    {
                        callback.Invoke($"Could not detach signalling from conference {mSessionId}. {e.Exception.Message}");
                    },
                    OnSuccess = delegate (UnsubscribeSuccessArgs e)
                    {
                        // Removing with new delegates works because delegate equality compares the
                        // target instance and the method.
                        this.mConference.OnLinkOfferAnswer -= new SingleAction<FM.IceLink.LinkOfferAnswerArgs>(this.SendOfferAnswer);
                        this.mConference.OnLinkCandidate -= new SingleAction<FM.IceLink.LinkCandidateArgs>(this.SendCandidate);
                        this.mWebSyncClient.OnNotify -= new SingleAction<NotifyReceiveArgs>(this.ReceiveOfferAnswerOrCandidate);
                        if (mConference != null) mConference = null;
                        mSessionId = null;
                        callback.Invoke(null);
                    }
                });
            }
        }
        /// <summary>
        /// Reads the "name" record from the peer's bound records, or from its peer state in the
        /// Notify mode, and deserializes it as a JSON string. The key must be present, because the
        /// indexer is used rather than a lookup.
        /// </summary>
        public string GetPeerName(FM.IceLink.BaseLinkArgs e)
        {
            return FM.Serializer.DeserializeString(
              (mUseWebSyncExtension ?
                          e.GetPeerClient().BoundRecords :
                          (Dictionary<string, Record>)e.PeerState)["name"].ValueJson);
        }

        public void SendMessage(ChatMessage sm, Action<string> successCallback, Action<string> errorCallback)
        {
            // Chat messages go to the recipient's chat channel, so recipient bob gives
            // /users/chat/bob, which that user listens to through Subscribe.
            string publishTo = $"/users/chat/{sm.Recipient}";
            string jsonString = JsonConvert.SerializeObject(sm);
            mWebSyncClient.Publish(new FM.WebSync.PublishArgs(publishTo, jsonString)
            {
                OnSuccess = delegate (PublishSuccessArgs e)
                {
                    successCallback?.Invoke(e.DataJson);
                },
                OnFailure = delegate (PublishFailureArgs e)
                {
                    errorCallback?.Invoke($"The client could not publish to {publishTo} ... {e.Exception.Message}");
                }
            });
        }
        public void SendSessionMessage(SessionTicket si, Action<string> successCallback, Action<string> errorCallback)
        {
            // Session tickets go to /users/session/ followed by the remote name, and a receiving
            // Subscribe hands them to its sessionCallback as raw JSON.
            string publishTo = $"/users/session/{si.RemoteName}";
            string jsonString = JsonConvert.SerializeObject(si);
            mWebSyncClient.Publish(new FM.WebSync.PublishArgs(publishTo, jsonString)
            {
                OnSuccess = delegate (PublishSuccessArgs e)
                {
                    successCallback?.Invoke(e.DataJson);
                },
                OnFailure = delegate (PublishFailureArgs e)
                {
                    errorCallback?.Invoke($"The client could not publish to {publishTo} ... {e.Exception.Message}");
                }
            });
        }
        public void SendBinaryMessage(string recipient, byte[] binaryData, Action<string> successCallback, Action<string> errorCallback)
        {
            string publishTo = $"/users/chat/{recipient}";
            // Shares the chat channel with SendMessage, and receivers tell the two apart by
            // IsBinary. No success handler is attached, so successCallback is never called.
            mWebSyncClient.Publish(new FM.WebSync.PublishArgs(publishTo, binaryData)
            {
                OnFailure = delegate (PublishFailureArgs e)
                {
                    errorCallback?.Invoke(e.ErrorMessage);
                }
            });
        }
        public void Subscribe(
            string username,
            Action<string, bool> updateusercallback,
            Action<string, bool> chatwindowcallback,
            Action<string, string, string, long, bool> logMessagecallback,
            Action<string> sessionCallback,
            Action<string> errcallback = null,
            Action<string, string, byte[]> binaryMessageCallback = null
            )
        {
            // One call subscribes to four channels for the user, and OnReceive picks a handler
            // from the channel path.
            mWebSyncClient.Subscribe(
                                                           new FM.WebSync.SubscribeArgs(new[] { $"/users/chat/{username}",
                                                                                                $"/users/online/{username}",
                                                                                                $"/users/offline/{username}",
                                                                                                $"/users/session/{username}"})
                                                           {
                                                               OnSuccess = delegate (FM.WebSync.SubscribeSuccessArgs e)
                                                               {
                                                                       //this subscription is going to receive the metadata for initial communications
                                                                       var initialState = JsonConvert.DeserializeObject<InitialState>(e.MetaJson);
                                                                   // Reports each friend's online state first, then
                                                                   // rebuilds each active chat window and replays its
                                                                   // messages.
                                                                   for (int i = 0; i < initialState.Friends.Count; i++)
                                                                   {
                                                                       User f = initialState.Friends[i];
                                                                       updateusercallback.Invoke(f.Username, f.IsOnline);
                                                                   }
                                                                   for (int i = 0; i < initialState.ActiveChats.Count(); i++)
                                                                   {
                                                                       Chat c = initialState.ActiveChats.ToArray()[i];
                                                                       string target = null;
                                                                       // The chat target is the first participant other
                                                                       // than the user; if every participant is the user,
                                                                       // target stays null.
                                                                       for (int j = 0; j < c.Participants.Count; j++)
                                                                       {
                                                                           if (c.Participants.ToArray()[j] != username)
                                                                           {
                                                                               target = c.Participants.ToArray()[j];
                                                                               break;
                                                                           }
                                                                       }
                                                                       // A chat is active unless the user appears in
                                                                       // EndedFor, and the same flag goes to every replayed
                                                                       // message of that chat.
                                                                       bool active = c.EndedFor.ToList().IndexOf(username) == -1;
                                                                       chatwindowcallback.Invoke(target, active);
                                                                       for (int j = 0; j < c.Messages.Count; j++)
                                                                       {
                                                                           ChatMessage m = c.Messages[j];
                                                                           string s = m.Speaker;
                                                                           // The recipient is the other side of each message:
                                                                           // the target when the user spoke, otherwise the
                                                                           // user. For example, for alice in a chat with bob,
                                                                           // alice's lines log as alice to bob and bob's lines
                                                                           // as bob to alice.
                                                                           string d = string.Equals(s, username) ? target : username;
                                                                           long t = m.TimeStamp;
                                                                           logMessagecallback.Invoke(s, d, m.Text, t, active);
                                                                       }
                                                                   }

                                                               },
                                                               OnFailure = delegate (FM.WebSync.SubscribeFailureArgs e)
                                                               {
                                                                   // Errors are dropped when errcallback is null.
                                                                   errcallback?.Invoke($"WebSyncClient.Subscribe: The client could not subscribe...{e.Exception.Message}");
                                                               },
                                                               OnReceive = delegate (FM.WebSync.SubscribeReceiveArgs e)
                                                               {
                                                                       //does things differently depending on what channel it gets the message on
                                                                       //online is for when a new connection is signalled
                                                                       if (e.Channel.IndexOf("/online/") > -1)
                                                                   {
                                                                       // On presence channels the payload is the username
                                                                       // as a JSON string.
                                                                       updateusercallback.Invoke(FM.Serializer.DeserializeString(e.DataJson), true);
                                                                   }
                                                                       //offline is for when a connection is severed
                                                                       else if (e.Channel.IndexOf("/offline/") > -1)
                                                                   {
                                                                       updateusercallback.Invoke(FM.Serializer.DeserializeString(e.DataJson), false);
                                                                   }
                                                                   else if (e.Channel.IndexOf($"/session/") > -1)
                                                                   {
                                                                       // Session payloads are passed on as raw JSON without
                                                                       // parsing.
                                                                       sessionCallback?.Invoke(e.DataJson);
                                                                   }
                                                                   else
                                                                   {
                                                                       // Anything else arrives on the chat channel. Text is
                                                                       // parsed as a ChatMessage and logged as addressed to
                                                                       // this user and active, while binary data is passed
                                                                       // on with empty sender and recipient strings.
                                                                       if (!e.IsBinary)
                                                                       {
                                                                           ChatMessage im = JsonConvert.DeserializeObject<ChatMessage>(e.DataJson);
                                                                           string recipient = username;
                                                                           logMessagecallback.Invoke(im.Speaker, recipient, im.Text, im.TimeStamp, true);
                                                                       }
                                                                       else
                                                                       {
                                                                           binaryMessageCallback?.Invoke(string.Empty, string.Empty, e.DataBytes);
                                                                       }
                                                                   }

                                                               }
                                                           }
                                                       );
        }
        /// <summary>
        /// Does nothing if Stop has already cleared the client.
        /// </summary>
        public void Dispose()
        {
            this.mWebSyncClient?.Disconnect();
        }
    }
}
