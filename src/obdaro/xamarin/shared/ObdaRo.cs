/*
 * Runs one client object that keeps a signalling connection for chat, session and binary messages
 * and builds IceLink conferences over it. The conferences cover audio/video calls, a plain data
 * channel, and file transfers over raw SCTP streams or reliable data channels. Each conference
 * path creates its streams and wires handlers that capture the session ticket. It then builds a
 * Conference with the shared DTLS certificate and relay credentials, stores it in the Conference
 * field and hands it to Signalling.Attach so the peers can link up. Apart from
 * StartSCTPStreamConference1, which sends a file as one message, the transfers send a FileStatus
 * with the file length and CRC32c first, then chunks, and every receiver acknowledges each chunk
 * with its own FileStatus. StartSignalling has to run before any conference starter reaches
 * Attach, and StartLocalMedia before StartAudioVideoConference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using obdaro.Protocol;
using obdaro.xamarin.Messaging;
using obdaro.xamarin.WebRTC;
using FM.IceLink.WebRTC;
using NLog;
using RemoteController.Droid;
using Xamarin.Android.Conference.WebRTC.Opus;
using Xamarin.Android.Conference.WebRTC.VP8;
using Xamarin.Forms;
using SessionType = obdaro.Protocol.SessionType;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace obdaro.xamarin.shared
{
    class ObdaRo : CommonObdaRo, IObdaRo
    {
        #region singleton
        /// <summary>
        /// Lock object taken by the Instance getter when it reads the singleton reference.
        /// </summary>
        private static object AppLock = new object();
        #endregion

        #region variable

        #region webrtc listeners and callbacks
        /// <summary>
        /// Raised only by the string overload of LogLinkDown, which only the
        /// StartDataChannelConference conference uses. The argument is the session id, a comma and
        /// the link-down exception message.
        /// </summary>
        public event EventHandler<string> ConferenceLinkDown;
        #endregion

        /// <summary>
        /// Raised only by ReceiveMessage, with the chat message passed through unchanged.
        /// </summary>
        public event EventHandler<ChatMessage> NewMessageArrived;
        /// <summary>
        /// Raised by the SessionTicket overload of LogLinkDown, which the call, SCTP and
        /// reliable-data-channel conferences attach to OnLinkDown. It carries the ticket and the
        /// link-down exception message.
        /// </summary>
        public event EventHandler<SessionStateChanged> SessionEnded;

        // Chat
        private Signalling Signalling;

        #region Session
        /// <summary>
        /// Set from the ticket id by StartAudioVideoConference and cleared to empty by
        /// StopConference. StartDataChannelConference only reads it to label its data channel and
        /// its log lines, so it must already hold the session id when that method runs.
        /// </summary>
        public string SessionId { get; set; }
        #endregion

        /// <summary>
        /// Created by either StartLocalMedia overload and set to null by StopLocalMedia.
        /// StartAudioVideoConference builds both streams from its LocalMediaStream, and the video
        /// link handlers add and remove remote views in its LayoutManager.
        /// </summary>
        private LocalMedia LocalMedia;

        #region webrtc
        private FM.IceLink.WebRTC.AudioStream AudioStream;
        private FM.IceLink.WebRTC.VideoStream VideoStream;
        /// <summary>
        /// The single conference that Send, GetRemoteVideoSize, SendFile and the sender link-up
        /// handlers work on. Every Start*Conference method overwrites it, so only the most recent
        /// conference is reachable through this field.
        /// </summary>
        private FM.IceLink.Conference Conference;
        /// <summary>
        /// Assigned only by StartDataChannelConference and used by Send as the channel to write to.
        /// </summary>
        private FM.IceLink.WebRTC.DataChannelInfo DataChannelInfo;

        #region Video QualityControl

        /// <summary>
        /// Marks "no packet seen yet". DetectRTPPacketLoss compares sequence numbers only when the
        /// last one is above this value, so the first packet after a reset is recorded without any
        /// check.
        /// </summary>
        private const int PACKET_SEQUENCE_INIT_NUMBER = -1;
        /// <summary>
        /// Last RTP sequence number seen on the video stream. It is reset to -1 in
        /// StartAudioVideoConference so that a new call does not compare against the previous
        /// call's packets.
        /// </summary>
        private int _lastSequenceNumber = PACKET_SEQUENCE_INIT_NUMBER;
        /// <summary>
        /// Remote video streams keyed by the peer name from IceLinkUtil.GetPeerName, not by PeerId.
        /// HandleVideoStreamLinkUp fills it, the size getters read it, and StopConference clears
        /// it.
        /// </summary>
        private IDictionary<string, FM.IceLink.WebRTC.MediaStream> _remoteMediaStreams = new System.Collections.Concurrent.ConcurrentDictionary<string, FM.IceLink.WebRTC.MediaStream>();
        #endregion

        #region IceLink Event Handler
        /// <summary>
        /// These delegates are kept in fields, not written inline, so that StopConference can
        /// remove the same delegate instances with -=. Removing a freshly written lambda would
        /// match nothing and leave the handlers attached.
        /// </summary>
        private FM.SingleAction<FM.IceLink.StreamLinkInitArgs> OnVideoStreamLinkInit;
        private FM.SingleAction<FM.IceLink.StreamLinkUpArgs> OnVideoStreamLinkUp;
        private FM.SingleAction<FM.IceLink.StreamLinkDownArgs> OnVideoStreamLinkDown;
        private FM.SingleAction<FM.IceLink.StreamLinkReceiveRTPArgs> OnVideoStreamLinkReceiveRTP;

        private FM.SingleAction<FM.IceLink.LinkInitArgs> OnConferenceLinkInit;
        private FM.SingleAction<FM.IceLink.LinkUpArgs> OnConferenceLinkUp;
        private FM.SingleAction<FM.IceLink.LinkDownArgs> OnConferenceLinkDown;
        #endregion

        /// <summary>
        /// Opus parameters: 24000 Hz clock rate and 2 channels. The same rate and channel count go
        /// to both the OpusEchoCanceller constructor and the AudioStream codec registration, so the
        /// two must be changed together.
        /// </summary>
        private readonly string AUDIO_CODEC_NAME = "opus";
        private readonly int AUDIO_CLOCK_RATE = 24000;
        private readonly int AUDIO_CHANNEL = 2;

        /// <summary>
        /// Generated once in the constructor and set as DtlsCertificate on the call, SCTP and
        /// reliable-data-channel conferences, so every session of this instance presents the same
        /// certificate.
        /// </summary>
        private FM.IceLink.Certificate Certificate;

        /// <summary>
        /// In the two-stream SCTP transfer, index 0 carries FileStatus text and index 1 carries
        /// file bytes. The sender builder and the receiver builder must use the same numbers for
        /// the receiver's dispatch to work.
        /// </summary>
        private const int SCTP_STATUS_CHANNEL_INDEX = 0;
        private const int SCTP_DATA_CHANNEL_INDEX = 1;
        #endregion

        #endregion

        #region singleton
        private static ObdaRo _ObdaRo;

        /// <summary>
        /// Returns the most recently constructed ObdaRo, because the constructor overwrites
        /// _ObdaRo. It is null until the first construction.
        /// </summary>
        public static ObdaRo Instance
        {
            get
            {
                lock (AppLock)
                {
                    return _ObdaRo;
                }
            }
        }
        #endregion

        public bool IsConnected
        {
            // Reports false when StartSignalling has not run or StopSignalling has cleared the
            // field, and otherwise asks Signalling.
            get { return this.Signalling?.IsConnected() ?? false; }
        }


        /// <summary>
        /// Created and started for each call by StartAudioVideoConference. PauseLocalMedia and
        /// ResumeLocalMedia stop and restart it, and StopConference stops it and drops it.
        /// </summary>
        private OpusEchoCanceller OpusEchoCanceller;

        #region Constructor
        public ObdaRo()
        {
            // Each construction replaces the static singleton, so Instance always points at the
            // last object built.
            _ObdaRo = this;

            // One certificate per instance, shared by every conference this instance builds later.
            Certificate = FM.IceLink.Certificate.GenerateCertificate();
            // Routes IceLink library logging to the Android log at Info level for the whole
            // process.
            FM.Log.Provider = new FM.AndroidLogProvider(FM.LogLevel.Info);
        }
        #endregion

        #region Signalling
        /// <summary>
        /// Builds a new Signalling from the base class's server URL on every call, replacing any
        /// previous instance. The callback is passed straight to Start.
        /// </summary>
        public void StartSignalling(Action<string> callback)
        {
            this.Signalling = new Signalling(mWebSyncServerUrl);
            this.Signalling.Start(callback, obdaro.Protocol.User.GetUser());
        }

        /// <summary>
        /// When signalling was never started, nothing happens and the callback is not invoked.
        /// Otherwise the field is cleared right after Stop is called, not when its callback fires.
        /// </summary>
        public void StopSignalling(Action<string> callback)
        {
            if (this.Signalling != null)
            {
                this.Signalling.Stop(callback);
                this.Signalling = null;
            }
        }

        /// <summary>
        /// Forwards all callbacks to Signalling. Binary messages are routed through the base
        /// OnBinaryMessageReceived together with binaryMessageCallback rather than being passed on
        /// raw. Without Signalling, nothing is subscribed and no callback fires.
        /// </summary>
        public void Subscribe(string username, Action<string, bool> updateusercallback, Action<string, bool> chatwindowcallback,
            Action<string, string, string, long, bool> logMessagecallback, Action<string> sessionCallback, Action<string> errcallback, Action<string, string> binaryMessageCallback)
        {
            if (this.Signalling != null)
            {
                this.Signalling.Subscribe(username, updateusercallback, chatwindowcallback, logMessagecallback,
                    sessionCallback, errcallback, (s, r, binaryData) => { OnBinaryMessageReceived(s, r, binaryData, binaryMessageCallback); });
            }
        }

        /// <summary>
        /// Does nothing, and invokes neither callback, when signalling has not been started.
        /// </summary>
        public void SendMessage(ChatMessage sm, Action<string> successCallback, Action<string> errorCallback)
        {
            if (this.Signalling != null)
            {
                this.Signalling.SendMessage(sm, successCallback, errorCallback);
            }
        }

        /// <summary>
        /// Loads the whole file into memory and sends it as one binary message through Signalling.
        /// The success callback handed to SendBinaryMessage is null, so this method never invokes
        /// successCallback itself, and the logged elapsed time covers only the call into
        /// SendBinaryMessage.
        /// </summary>
        public void SendFileMessage(string recipient, string filePathName, Action successCallback, Action<string> errorCallback)
        {
            byte[] dataBytes = ReadBinaryFile(filePathName, errorCallback);
            // A zero-length file is rejected the same way as one that could not be read.
            if (dataBytes == null || dataBytes.Length == 0)
            {
                var error = $"SendFileMessage can not read file={filePathName}.";
                errorCallback?.Invoke(error);
                return;
            }
            // 3145728 bytes is 3 × 1024 × 1024. The test is strictly greater than, so a file of
            // exactly that size is still sent.
            if (dataBytes.Length > 3145728)
            {
                var error = $"{nameof(SendFileMessage)} can not send file exceeding 3145728";
                _logger.Error(() => error);
                errorCallback?.Invoke(error);
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            // The null-conditional call means that if signalling has been stopped, nothing is sent
            // and no error is reported, although the info line below is still logged.
            this.Signalling?.SendBinaryMessage(recipient, dataBytes, null, errorCallback);
            sw.Stop();
            _logger.Info(() => $"{nameof(SendFileMessage)}: Sent file message to {recipient}, file={filePathName}, size={dataBytes.Length}, elapsed={sw.ElapsedMilliseconds}");
        }

        public void Send(string message)
        {
            // Requires StartDataChannelConference to have run. Otherwise Conference and
            // DataChannelInfo are null or belong to a different session.
            this.Conference.SendData(this.DataChannelInfo, message);
        }

        #region Util
        public void ReceiveMessage(ChatMessage chat)
        {
            // Only raises NewMessageArrived with this instance as the sender.
            NewMessageArrived?.Invoke(this, chat);
        }
        #endregion
        #endregion

        #region Session
        /// <summary>
        /// Wraps both callbacks so that each outcome is logged with the ticket id before the
        /// caller's callback runs. Without signalling, nothing is sent and neither callback fires.
        /// </summary>
        public void SendSessionMessage(SessionTicket si, Action<string> successCallback, Action<string> errorCallback)
        {
            if (this.Signalling != null)
            {
                this.Signalling.SendSessionMessage(si, (string msg) =>
                 {
                     _logger.Info(()=>"[" + si.Id + "] send session message completed. " + msg);
                     successCallback?.Invoke(msg);
                 }, (string msg) =>
                 {
                     _logger.Error(()=>SId(si) + ": send session message failed. " + msg);
                     errorCallback?.Invoke(msg);
                 });
            }
        }
        #endregion

        #region Conference
        #region Webrtc
        public void StartLocalMedia(object videoContainer, Action<string> callback)
        {
            // The same callback serves both outcomes: it gets null on success and the error text
            // on failure. The two -1 values sit in the positions where the other overload passes
            // the ticket's screen width and height.
            this.LocalMedia = new LocalMedia();
            this.LocalMedia.Start(videoContainer, () => { callback.Invoke(null); }, callback, PACKET_SEQUENCE_INIT_NUMBER, PACKET_SEQUENCE_INIT_NUMBER);
        }

        /// <summary>
        /// for Sipvideo and SipPhone
        /// </summary>
        public void StartLocalMedia(object videoContainer, SessionTicket sessionTicket, bool doesProvideVideo, bool doesProvideAudio, bool doesProvideLocalScreenCapture, Action successCallback, Action<string> errorCallback)
        {
            // The three flags choose whether video, audio and local screen capture are provided,
            // and the ticket's screen size is passed through to Start.
            this.LocalMedia = new LocalMedia(doesProvideVideo, doesProvideAudio, doesProvideLocalScreenCapture);
            this.LocalMedia.Start(videoContainer, () =>
            {
                var defaultDevice = sessionTicket.DefaultLocalVideoDevice;
                // The switch to the rear camera happens only after LocalMedia has started and
                // before successCallback runs, so callers see the chosen device already in use.
                if (defaultDevice == LocalVideoDevice.REAR)
                {
                    this.LocalMedia.LocalMediaStream.UseRearVideoDevice();
                }

                successCallback?.Invoke();
            }, errorCallback, sessionTicket.LocalScreenWidth, sessionTicket.LocalScreenHeight);
        }

        public void StopLocalMedia(Action<string> callback)
        {
            // Requires a prior StartLocalMedia. The field is cleared right after Stop is called,
            // not when its callback fires.
            this.LocalMedia.Stop(callback);
            this.LocalMedia = null;
        }

        /// <summary>
        /// for Sipmessage
        /// </summary>
        public void StartDataChannelConference(string username, Action<string> callback)
        {
            // Create data channel
            this.DataChannelInfo = new FM.IceLink.WebRTC.DataChannelInfo(this.SessionId);

            // Data received on this channel is only logged with the peer name. It is not forwarded
            // to NewMessageArrived or to any callback.
            this.DataChannelInfo.OnReceive = new FM.SingleAction<FM.IceLink.WebRTC.DataChannelReceiveArgs>((e) =>
            {
                _logger.Info("{0} : {1}", IceLinkUtil.GetPeerName(e), e.Data);
            });

            FM.IceLink.WebRTC.DataChannelStream dataStream = new FM.IceLink.WebRTC.DataChannelStream(this.DataChannelInfo);

            // Create conference
            this.Conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, dataStream);
            // The relay user name comes from the caller here, while the other conference builders
            // use the ticket's LocalName.
            this.Conference.RelayUsername = username;
            this.Conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;

            // add event handler
            this.Conference.OnLinkInit += (e) =>
            {
                this.LogLinkInit(e, this.SessionId);
            };
            this.Conference.OnLinkUp += (e) =>
            {
                this.LogLinkUp(e, this.SessionId);
            };
            this.Conference.OnLinkDown += (e) =>
            {
                this.LogLinkDown(e, this.SessionId);
            };

            // The callback only receives failures from Attach; success is only logged. Link-down
            // on this conference raises ConferenceLinkDown rather than SessionEnded.
            this.Signalling.Attach(this.Conference, this.SessionId, () =>
            {
                _logger.Info(()=> SId(this.SessionId) + " data channel attachment completed.");
            }, callback);
        }

        /// <summary>
        /// for call
        /// </summary>
        public void StartAudioVideoConference(SessionTicket st, Action<string> callback)
        {
            this._logger.Info(()=> SId(st) + " Prepare to start audio video conference.");

            // Stored so that StopConference can clear it and StartDataChannelConference can reuse
            // it later.
            this.SessionId = st.Id;

            // The VP8 codec is registered on every call.
            FM.IceLink.WebRTC.VideoStream.RegisterCodec("VP8", () => new Vp8Codec(), true);

            // The canceller is created and started before the Opus codec is registered. The
            // factory lambda reads this.OpusEchoCanceller each time it builds a codec, not at
            // registration time, so a codec built after StopConference would receive null.
            this.OpusEchoCanceller = new OpusEchoCanceller(AUDIO_CLOCK_RATE, AUDIO_CHANNEL);
            this.OpusEchoCanceller.Start();

            FM.IceLink.WebRTC.AudioStream.RegisterCodec(AUDIO_CODEC_NAME, AUDIO_CLOCK_RATE, AUDIO_CHANNEL, () => new OpusCodec(this.OpusEchoCanceller), true);

            // Create streams
            this.AudioStream = new FM.IceLink.WebRTC.AudioStream(this.LocalMedia.LocalMediaStream);
            // Audio and video both draw from the LocalMediaStream of the started LocalMedia, so
            // StartLocalMedia must have completed first.
            this.VideoStream = new FM.IceLink.WebRTC.VideoStream(this.LocalMedia.LocalMediaStream);
            // Each handler captures this call's ticket, so remote views, link state and
            // packet-loss logs are tied to the session that was started.
            this.OnVideoStreamLinkInit = (e) =>
            {
                this.AddRemoteVideoControl(e, st);
            };
            this.VideoStream.OnLinkInit += this.OnVideoStreamLinkInit;
            this.OnVideoStreamLinkUp = (e) =>
            {
                this.HandleVideoStreamLinkUp(e, st);
            };
            this.VideoStream.OnLinkUp += this.OnVideoStreamLinkUp;
            this.OnVideoStreamLinkDown = (e) =>
            {
                this.RemoveRemoteVideoControl(e, st);
            };
            this.VideoStream.OnLinkDown += this.OnVideoStreamLinkDown;
            this.OnVideoStreamLinkReceiveRTP = (e) =>
            {
                this.DetectRTPPacketLoss(e, st);
            };
            this.VideoStream.OnLinkReceiveRTP += this.OnVideoStreamLinkReceiveRTP;
            // Reset here so that the first RTP packet of this call is only recorded, not compared
            // with a number left over from an earlier call.
            this._lastSequenceNumber = PACKET_SEQUENCE_INIT_NUMBER;

            // Create conference
            this.Conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, new FM.IceLink.Stream[] { this.AudioStream, this.VideoStream });
            // Uses the instance-wide certificate generated in the constructor.
            this.Conference.DtlsCertificate = this.Certificate;
            this.Conference.RelayUsername = st.LocalName;
            this.Conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;
            // IceLink timeout for this conference.
            this.Conference.Timeout = 60000;

            this.OnConferenceLinkInit = (e) =>
            {
                this.LogLinkInit(e, st.Id);
            };
            this.Conference.OnLinkInit += this.OnConferenceLinkInit;

            this.OnConferenceLinkUp = (e) =>
            {
                this.LogLinkUp(e, st.Id);
            };
            this.Conference.OnLinkUp += this.OnConferenceLinkUp;

            // Link-down on a call raises SessionEnded with the ticket, through the SessionTicket
            // overload of LogLinkDown.
            this.OnConferenceLinkDown = (e) =>
            {
                this.LogLinkDown(e, st);
            };
            this.Conference.OnLinkDown += this.OnConferenceLinkDown;

            // Signalling carries the conference's negotiation under the ticket id. The callback
            // only hears about failures.
            this.Signalling.Attach(this.Conference, st.Id, () =>
            {
                _logger.Info(()=>SId(st) + " reliable audio+video channel session=" + st.Id + " attachment completed.");
            }, callback);
        }

        /// <summary>
        /// Tears down the state of the call path. LocalMedia is not touched here, so StopLocalMedia
        /// remains a separate step.
        /// </summary>
        public void StopConference(Action<string> callback)
        {
            this.SessionId = string.Empty;// need to be put here.
            // Clearing the map before Detach means GetRemoteVideoSize already returns Size.Zero,
            // and logs an error, while the detach is still running.
            _remoteMediaStreams.Clear();

            // All unhooking happens only after Detach calls back. The callback's argument is
            // handed unchanged to the caller. Only the handlers held in the On*Link* fields are
            // removed, because those are the instances that can be matched.
            this.Signalling.Detach((string error) =>
            {
                if (this.Conference != null)
                {
                    this.Conference.OnLinkInit -= this.OnConferenceLinkInit;
                    this.Conference.OnLinkUp -= this.OnConferenceLinkUp;
                    this.Conference.OnLinkDown -= this.OnConferenceLinkDown;
                    this.Conference = null;
                }

                if (this.VideoStream != null)
                {
                    this.VideoStream.OnLinkInit -= this.OnVideoStreamLinkInit;
                    this.VideoStream.OnLinkUp -= this.OnVideoStreamLinkUp;
                    this.VideoStream.OnLinkDown -= this.OnVideoStreamLinkDown;
                    this.VideoStream.OnLinkReceiveRTP -= this.OnVideoStreamLinkReceiveRTP;

                    this.VideoStream = null;
                }

                if (this.OpusEchoCanceller != null)
                {
                    this.OpusEchoCanceller.Stop();
                    this.OpusEchoCanceller = null;
                }

                // AudioStream has no handlers attached in this class, so it is only dropped.
                this.AudioStream = null;

                // Done
                callback.Invoke(error);
            });
        }

        public void UseNextVideoDevice()
        {
            // Requires LocalMedia to have been started. It cycles the local stream to the next
            // camera.
            this.LocalMedia.LocalMediaStream.UseNextVideoDevice();
        }

        public void PauseLocalMedia()
        {
            // The echo canceller is paused along with capture and restarted by ResumeLocalMedia.
            // Both calls are skipped quietly when no call or local media exists.
            this.LocalMedia?.Pause();
            this.OpusEchoCanceller?.Stop();
        }

        public void ResumeLocalMedia()
        {
            this.LocalMedia?.Resume();
            this.OpusEchoCanceller?.Start();
        }

        #region PageStatus
        /// <summary>
        /// Looks up by peer name, the key HandleVideoStreamLinkUp uses. It returns Size.Zero for an
        /// empty name, for no conference, or for a peer whose video link is not up yet (the last
        /// case also logs an error).
        /// </summary>
        public Size GetRemoteVideoSize(string remoteName)
        {
            if (string.IsNullOrEmpty(remoteName))
                return Size.Zero;

            if (this.Conference == null)
                return Size.Zero;

            if (!_remoteMediaStreams.ContainsKey(remoteName))
            {
                _logger.Error(()=>remoteName + " have no related remote video stream");
                return Size.Zero;
            }

            var remoteVideoStream = _remoteMediaStreams[remoteName];

            _logger.Debug(()=>$"VideoStream={remoteVideoStream.VideoWidth}, {remoteVideoStream.VideoHeight}");
            return new Size(remoteVideoStream.VideoWidth, remoteVideoStream.VideoHeight);
        }

        /// <summary>
        /// Returns an empty list when there is no conference. With a conference but no remote video
        /// it logs a warning and still returns an empty list. The order follows the dictionary's
        /// enumeration, not the order in which peers joined.
        /// </summary>
        public List<Size> GetAllRemoteVideoSize()
        {
            if (this.Conference == null)
                return new List<Size>();

            if (_remoteMediaStreams.Count == 0)
            {
                _logger.Warn(()=>"No remote video");
            }

            // Each size is read from the stream at the time of the call, so the result is a
            // snapshot.
            return _remoteMediaStreams.Values.Select(rs => new Size(rs.VideoWidth, rs.VideoHeight)).ToList();
        }
        #endregion

        #region IceLink handler
        private void AddRemoteVideoControl(FM.IceLink.StreamLinkInitArgs e, SessionTicket st)
        {
            try
            {
                // Headless-server peers never get a view. Other peers get one only when IceLink
                // supplies a remote video control and NeedToAddRemoteVideoControl allows it.
                if (!IceLinkUtil.IsHeadlessServer(e))
                {
                    var remoteVideoControl = e.Link.GetRemoteVideoControl();
                    if (remoteVideoControl != null && NeedToAddRemoteVideoControl(st))
                    {
                        _logger.Debug(()=>"Add remote " + IceLinkUtil.GetPeerName(e) + " video control.");
                        // The native control is wrapped for Xamarin.Forms and registered under
                        // PeerId, the same key RemoveRemoteVideoControl uses when the link goes
                        // down.
                        this.LocalMedia.LayoutManager.AddRemoteVideoControl(e.PeerId,
                            FormsVideoControl.Wrap(remoteVideoControl));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so the link still comes up, just without a
                // remote view.
                _logger.Error(ex, "Could not add video control.");
            }
        }

        /// <summary>
        /// if someone transfers video call to audio call, no need to add remote video control
        /// </summary>
        /// <returns></returns>
        private bool NeedToAddRemoteVideoControl(SessionTicket st)
        {
            // Returns false only when both conditions hold. For example, an OUTGOING VIDEO_CALL
            // gets no remote view, while an INCOMING VIDEO_CALL, or any other session type, gets
            // one.
            if (st.Type.Equals(SessionType.VIDEO_CALL)
                && st.Direction.Equals(SessionDirection.OUTGOING))
                return false;
            return true;
        }

        private void RemoveRemoteVideoControl(FM.IceLink.StreamLinkDownArgs e, SessionTicket st)
        {
            this._logger.Info(()=> "[" + st.Id + "] VideoStream Link DOWN");
            this._logger.Info(()=>"[" + st.Id + "] prepare to remove remote video control");
            try
            {
                // LocalMedia may already have been stopped and set to null by the time the video
                // link drops, so the call is skipped in that case.
                if (this.LocalMedia != null && this.LocalMedia.LayoutManager != null)
                {
                    this.LocalMedia.LayoutManager.RemoveRemoteVideoControl(e.PeerId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not remote video control.");
            }
        }

        private void LogLinkInit(FM.IceLink.LinkInitArgs e, string sessionId)
        {
            _logger.Info(()=>SId(sessionId) + ": Link INIT, " + IceLinkUtil.GenerateLinkArgsMessage(e));

            // After the summary line, each key/value record bound on the peer client is logged on
            // its own line.
            foreach (var r in e.GetPeerClient().BoundRecords)
            {
                _logger.Info(()=> SId(sessionId) + ": " + r.Key + ", " + r.Value);
            }
        }

        private void LogLinkUp(FM.IceLink.LinkUpArgs e, string sessionId)
        {
            _logger.Info(()=> SId(sessionId) + " Link UP, " + IceLinkUtil.GenerateLinkArgsMessage(e));
        }

        private void LogLinkDown(FM.IceLink.LinkDownArgs e, string sessionId)
        {
            // Used only by the data-channel conference. The same text as the log line, minus the
            // link details, goes to ConferenceLinkDown subscribers.
            _logger.Info(()=> SId(sessionId) + " Link DOWN, " + e.Exception.Message + ", " + IceLinkUtil.GenerateLinkArgsMessage(e));
            this.ConferenceLinkDown?.Invoke(this, sessionId + ", " + e.Exception.Message);
        }

        private void LogLinkDown(FM.IceLink.LinkDownArgs e, SessionTicket st)
        {
            // Used by the call, SCTP and reliable-data-channel conferences. It ends the session
            // for listeners through SessionEnded.
            _logger.Info(()=> SId(st) + " Link DOWN, " + e.Exception.Message + ", " + IceLinkUtil.GenerateLinkArgsMessage(e));
            this.SessionEnded?.Invoke(this, new SessionStateChanged(st, e.Exception.Message));
        }

        private void LogLinkReceiveRTCP(FM.IceLink.LinkReceiveRTCPArgs arg)
        {
            // This and the following logging handlers are attached directly to the file-transfer
            // conferences and log at Debug level only.
            _logger.Debug(()=>"Link RECV RTCP, " + IceLinkUtil.GenerateLinkArgsMessage(arg));
        }

        private void LogLinkReceiveRTP(FM.IceLink.LinkReceiveRTPArgs arg)
        {
            _logger.Debug(()=> "Link RECV RTP, " + IceLinkUtil.GenerateLinkArgsMessage(arg));
        }

        private void LogLinkReceiveSCTP(FM.IceLink.LinkReceiveSCTPArgs arg, string sessionId)
        {
            _logger.Debug(()=> SId(sessionId) + ": Link RECV SCTP, " + IceLinkUtil.GenerateLinkArgsMessage(arg));
        }

        private void LogLinkSendRTCP(FM.IceLink.LinkSendRTCPArgs arg)
        {
            _logger.Debug(()=>"Link SEND RTCP, " + IceLinkUtil.GenerateLinkArgsMessage(arg));
        }

        private void LogLinkSendRTP(FM.IceLink.LinkSendRTPArgs arg)
        {
            _logger.Debug(()=>"Link SEND RTP, " + IceLinkUtil.GenerateLinkArgsMessage(arg));
        }

        private void HandleVideoStreamLinkUp(FM.IceLink.StreamLinkUpArgs e, SessionTicket st)
        {
            try
            {
                // The peer name becomes the key into _remoteMediaStreams that GetRemoteVideoSize
                // expects.
                var peerName = IceLinkUtil.GetPeerName(e);

                _logger.Info(()=> peerName + "'s video stream is UP.");

                this.LocalMedia?.LogLocalMediaStreamDetail();
                _logger.Debug(()=> $"Remote Video Width={e.Link.GetRemoteVideoWidth()}, Height={e.Link.GetRemoteVideoHeight()}");

                var remoteStream = e.Link.GetRemoteStream();
                // A link without a remote stream is left out of the map, so size queries for that
                // peer return Size.Zero.
                if (remoteStream == null)
                {
                    _logger.Warn(()=> $"{peerName} has no VideoStream {st}");
                    return;
                }
                _logger.Debug(()=> $"Remote Stream, Video Width={remoteStream?.VideoWidth}, Height={remoteStream?.VideoHeight}");

                // Add on the dictionary throws when the peer name is already present. The catch
                // below logs that case, and the stream stored first stays in place.
                this._remoteMediaStreams.Add(peerName, remoteStream);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private void DetectRTPPacketLoss(FM.IceLink.StreamLinkReceiveRTPArgs e, SessionTicket st)
        {
            // The library computes the distance between the two sequence numbers. A delta above 1
            // means numbers were skipped: for example, 101 after 100 passes silently, but 104
            // after 100 logs a warning because 101 to 103 never arrived.
            if (_lastSequenceNumber > PACKET_SEQUENCE_INIT_NUMBER
                && FM.IceLink.RTPPacket.GetSequenceNumberDelta(e.Packet.SequenceNumber, _lastSequenceNumber) > 1)
            {
                _logger.Warn(()=> $"Packetloss detected cur={e.Packet.SequenceNumber}, last={_lastSequenceNumber}");
            }

            // Every packet updates the last number, so each gap is reported once and checking
            // resumes from the new position.
            _lastSequenceNumber = e.Packet.SequenceNumber;
        }
       
        #endregion

        #region SctpStreamConference

        public void StartSCTPStreamConference2(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null, Action<string> duringOperationCallback = null, Action<string> fileReceivedCallback = null)
        {
            // The direction picks the builder: OUTGOING sends the file named in the ticket,
            // INCOMING receives it. Any other value reports an error and leaves Conference
            // untouched.
            if (si.Direction == SessionDirection.OUTGOING)
            {
                this.Conference = this.BuildSenderSCTPStreamConference(si, completeCallback, errorCallback, duringOperationCallback, fileReceivedCallback);
            }
            else if (si.Direction == SessionDirection.INCOMING)
            {
                this.Conference = this.BuildReceiverSCTPStreamConference(si, duringOperationCallback, fileReceivedCallback);
            }
            else
            {
                errorCallback?.Invoke($"Wrong session direction, session={si}.");
                return;
            }

            // The sender builder returns null when the file does not exist. In that case
            // errorCallback receives its "does not exist" text and then this "Building conference
            // failed" text, and Conference is left null.
            if (this.Conference != null)
            {
                this.Signalling.Attach(this.Conference, si.Id, () =>
                {
                    _logger.Info(()=> SId(si) + " SCTPStream Conference=" + si.Id + " attachment completed.");
                }, errorCallback);
            }
            else
            {
                errorCallback?.Invoke($"Building conference failed for session={si}.");
            }
        }

        /// <summary>
        /// Receives files over one SCTP stream. The status channel announces a file and the data
        /// channel fills it. Each peer has its own ReliableFile in reliableFiles, keyed by PeerId,
        /// so several senders can transfer at the same time.
        /// </summary>
        private FM.IceLink.Conference BuildReceiverSCTPStreamConference(SessionTicket si, Action<string> duringReceivingCallback, Action<string> fileReceivedCallback)
        {
            Dictionary<string, ReliableFile> reliableFiles = new Dictionary<string, ReliableFile>();
            // Create file data channel
            FM.IceLink.Stream receiveFileStream = FM.IceLink.Stream.CreateSctpStream();
            receiveFileStream.OnLinkReceiveSCTP += (arg) =>
            {
                var logName = $"Receiver.ReceiveFileStream.OnLinkReceiveSCTP[{arg.ChannelIndex}]";
                _logger.Debug(()=> $"{logName}{SId(si)}: LinkId={arg.Link.Conference.Id}, PeerId={arg.PeerId}, payloadSize={arg.Message.Payload.Length}");

                // The status channel carries FileStatus text and the data channel carries file
                // bytes, on the same indexes that BuildSenderSCTPStreamConference sends them on.
                if (arg.ChannelIndex == SCTP_STATUS_CHANNEL_INDEX)
                {
                    var payloadStr = Encoding.UTF8.GetString(arg.Message.Payload);
                    _logger.Debug(()=> logName + SId(si) + ": LinkId=" + arg.Link.Conference.Id + ", PeerId=" + arg.PeerId + ", payload=" + payloadStr);
                    // The payload is decoded as UTF-8 and parsed as a FileStatus.
                    FileStatus fileStatus = FileStatus.ParseString(payloadStr);

                    if (fileStatus.FileTransferInitiation)
                    {
                        // An initiation replaces any file the same peer had partly sent. The
                        // CRC32c function is the one the sender uses to build its FileStatus, so
                        // the checksums can be compared.
                        reliableFiles[arg.PeerId] = new ReliableFile(fileStatus, FM.IceLink.CRC32c.Compute);
                    }
                }
                else if (arg.ChannelIndex == SCTP_DATA_CHANNEL_INDEX)
                {
                    // Bytes from a peer that has not announced a file yet are ignored and not
                    // acknowledged.
                    if (reliableFiles.ContainsKey(arg.PeerId))
                    {
                        // AppendToFile returns a FileStatus that drives the branches below and is
                        // then sent back, as text, to this peer alone as the acknowledgement of
                        // the chunk.
                        var retMsg = reliableFiles[arg.PeerId].AppendToFile(arg.Message.Payload, IceLinkUtil.GetPeerName(arg));
                        var savePath = string.Empty;
                        if (retMsg.AllBytesReceived)
                        {
                            var allReceivedLog = string.Empty;
                            // The file is written to disk and fileReceivedCallback fires only when
                            // the checksum matches. On a mismatch, the bytes are only logged as
                            // failed.
                            if (retMsg.ChecksumValidated)
                            {
                                savePath = this.StoreReceivedFile(si, reliableFiles[arg.PeerId].FileBytes);
                                allReceivedLog = logName + SId(si) + ": All bytes received from " + IceLinkUtil.GetPeerName(arg) + ". Checksum validated. save to " + savePath;
                                _logger.Info(()=> allReceivedLog);
                                fileReceivedCallback?.Invoke(savePath);
                            }
                            else
                            {
                                allReceivedLog = logName + SId(si) + ": All bytes received from " + IceLinkUtil.GetPeerName(arg) + ". Checksum validation failed.";
                                _logger.Error(()=> allReceivedLog);
                            }

                            duringReceivingCallback?.Invoke(allReceivedLog);
                        }
                        else
                        {
                            // For example, after the first 4096 of 10000 bytes the progress text
                            // reads "4096 bytes/10000 bytes", assuming FileBytes is sized to the
                            // announced total.
                            var duringReceivingLog = $"{logName}{SId(si)} Received from {IceLinkUtil.GetPeerName(arg)}: {retMsg.ReceivedBytes} bytes/{reliableFiles[arg.PeerId].FileBytes.Length} bytes.";
                            _logger.Debug(()=> duringReceivingLog);
                            duringReceivingCallback?.Invoke(duringReceivingLog);
                        }

                        //notify sender, notify sender that a chunk is received.
                        SendSCTP(logName, si, arg.Conference, receiveFileStream, SCTP_STATUS_CHANNEL_INDEX, "recevierReport", Encoding.UTF8.GetBytes(retMsg.ToString()), null, null, null, null, arg.PeerId); // The receiver has to send the sctp message to the sender instead of all members, because other members does not know the inner channel index in this SessionTicket.
                    }
                    else
                    {
                        _logger.Debug(()=> logName + SId(si) + ": received data doesn't belong to me. Bypass it.");
                        return;
                    }
                }
            };

            // Create conference
            var conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, receiveFileStream);
            // This conference uses the instance certificate and the ticket's LocalName as relay
            // user.
            conference.DtlsCertificate = this.Certificate;
            conference.RelayUsername = si.LocalName;
            conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;

            // add event handler
            conference.OnLinkInit += (e) =>
            {
                this.LogLinkInit(e, si.Id);
            };
            conference.OnLinkUp += (e) =>
            {
                this.LogLinkUp(e, si.Id);
            };
            conference.OnLinkDown += (e) =>
            {
                this.LogLinkDown(e, si);
            };

            // RTCP, RTP and SCTP traffic is logged at Debug level. The SCTP handler also tags each
            // line with the session id.
            conference.OnLinkReceiveRTCP += this.LogLinkReceiveRTCP;
            conference.OnLinkReceiveRTP += this.LogLinkReceiveRTP;
            conference.OnLinkReceiveSCTP += (e) =>
            {
                this.LogLinkReceiveSCTP(e, si.Id);
            };

            conference.OnLinkSendRTCP += this.LogLinkSendRTCP;
            conference.OnLinkSendRTP += this.LogLinkSendRTP;

            return conference;
        }

        /// <summary>
        /// Builds the sending side of the SCTP transfer. It returns null when the file is missing.
        /// The file is read, announced and sent only when a link comes up, in the second OnLinkUp
        /// handler.
        /// </summary>
        private FM.IceLink.Conference BuildSenderSCTPStreamConference(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null, Action<string> duringOperationCallback = null, Action<string> fileReceivedCallback = null)
        {
            if (!File.Exists(si.FileName))
            {
                errorCallback?.Invoke("File " + si.FileName + " does not exist");
                return null;
            }

            // Per-peer completion flags, keyed by PeerId. Each link-up sets every current link to
            // false, and an acknowledgement with AllBytesReceived sets that peer to true.
            var fileTransferCompleteDic = new Dictionary<string, bool>();

            // Create file transfer status message channel
            FM.IceLink.Stream statusStream = FM.IceLink.Stream.CreateSctpStream();
            // Handles the receivers' acknowledgements. Each one is logged, and a final one updates
            // the completion flags.
            statusStream.OnLinkReceiveSCTP += (arg) =>
            {
                var logName = $"Sender.StatusStream.OnLinkReceiveSCTP[{arg.ChannelIndex}]";

                var payloadStr = Encoding.UTF8.GetString(arg.Message.Payload);
                this.Log(si.Id, logName + ": LinkId=" + arg.Link.Conference.Id + ", PeerId=" + arg.PeerId + ", message=" + payloadStr);
                var fileStatus = FileStatus.ParseString(payloadStr);

                if (fileStatus.AllBytesReceived)
                {
                    if (fileStatus.ChecksumValidated)
                    {
                        this.Log(si.Id, $"{logName} {IceLinkUtil.GetPeerName(arg)}: {fileStatus.ReceivedBytes} bytes/{fileStatus.TotalAdvertisedBytes} bytes. Checksum validated.");
                    }
                    else
                    {
                        this.Log(si.Id, $"{logName} by {IceLinkUtil.GetPeerName(arg)}: {fileStatus.ReceivedBytes} bytes/{fileStatus.TotalAdvertisedBytes} bytes. Checksum validation failed.");
                    }

                    // A peer counts as finished when all bytes arrived, whether or not its
                    // checksum matched. The base VerifyFileTransferCompleteToAll decides from the
                    // flags whether completeCallback fires.
                    fileTransferCompleteDic[arg.PeerId] = true;
                    if (this.VerifyFileTransferCompleteToAll(fileTransferCompleteDic))
                    {
                        completeCallback?.Invoke();
                    }

                }
                else
                {
                    this.Log(si.Id, $"{logName} Acknowledged by {IceLinkUtil.GetPeerName(arg)}: {fileStatus.ReceivedBytes} bytes/{fileStatus.TotalAdvertisedBytes} bytes.");
                }

                // A reported error is logged in addition to the progress handling above. It does
                // not change the completion flags.
                if (fileStatus.Error != null)
                {
                    this.Log(si.Id, logName + " Error reported by " + IceLinkUtil.GetPeerName(arg) + ": " + fileStatus.Error);
                }
            };

            FM.IceLink.Stream dataStream = FM.IceLink.Stream.CreateSctpStream();
            // Receivers never send on the data stream, so anything arriving here is only logged.
            dataStream.OnLinkReceiveSCTP += (sctpArgs) =>
            {
                this.Log(si.Id, "Sender.DataStream.OnLinkReceiveSCTP");
            };


            // Create conference
            var conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, new FM.IceLink.Stream[] { statusStream, dataStream });
            // The status stream and the data stream share this one conference, which is why
            // channel indexes, not separate conferences, tell them apart.
            conference.DtlsCertificate = this.Certificate;
            conference.RelayUsername = si.LocalName;
            conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;

            conference.OnLinkInit += (e) =>
            {
                this.LogLinkInit(e, si.Id);
            };
            conference.OnLinkUp += (e) =>
            {
                this.LogLinkUp(e, si.Id);
            };
            // Runs on every link-up. Each new peer link causes the file to be read again, every
            // link to be reset to not-complete, and the status and all chunks to be sent again.
            conference.OnLinkUp += (e) =>
            {
                var logName = "Sender.Conference.OnLinkUp";
                this.Log(si.Id, logName + " PREPARES to start transfering file=" + si.FileName);

                var payload = this.ReadBinaryFile(si.FileName, errorCallback);
                if (payload == null || payload.Length == 0)
                {
                    var error = "can not read file";
                    _logger.Error(error);
                    errorCallback?.Invoke(error);
                    return;
                }

                // this.Conference holds this same conference here, because
                // StartSCTPStreamConference2 stores the builder's return value before calling
                // Attach.
                var links = this.Conference.GetLinks();
                var peerNames = new string[links.Length];
                for (var i = 0; i < links.Length; i++)
                {
                    var peerState = (Dictionary<string, FM.WebSync.Record>)links[i].PeerState;
                    peerNames[i] = IceLinkUtil.GetPeerName(peerState);
                    // Setting the flag to false for every current link is what makes
                    // SendFileBinaryData report progress for each of them.
                    fileTransferCompleteDic[links[i].PeerId] = false;
                }

                Stopwatch sendingWatch = new Stopwatch();
                sendingWatch.Start();
                this.Log(si.Id, $"{logName} before transfer, filesize={payload.Length}");
                // The status carries the file length and the CRC32c of the whole payload.
                // Receivers create their ReliableFile from it and compare their checksum against
                // it.
                var fileStatus = new FileStatus(payload.Length, FM.IceLink.CRC32c.Compute(payload));
                var fileStatusMsg = fileStatus.ToString();
                // The chunks are sent only from the status send's success callback. A receiver
                // drops data from a peer that has not announced a file yet, so this order is
                // needed.
                SendSCTP(logName, si, this.Conference, statusStream, SCTP_STATUS_CHANNEL_INDEX, "first_file_status", Encoding.UTF8.GetBytes(fileStatusMsg), (string msg) =>
                 {
                     this.Log(si.Id, logName + " send file status is successful.");
                     SendFileBinaryData(logName, si, conference, dataStream, SCTP_DATA_CHANNEL_INDEX, payload, links, peerNames, fileTransferCompleteDic, completeCallback, errorCallback, duringOperationCallback);
                 }, () =>
                  {
                      sendingWatch.Stop();
                      this.Log(si.Id, $"{logName} send file status completed. elapsed={sendingWatch.ElapsedMilliseconds}");
                  }, (msg) =>
                   {
                       sendingWatch.Stop();
                       this.Log(si.Id, $"{logName} send file status failed. elapsed={sendingWatch.ElapsedMilliseconds}, reason={msg}");
                       errorCallback?.Invoke(msg);
                   }, duringOperationCallback);
                // This is logged once SendSCTP has returned, which can be before any of its
                // callbacks has run.
                this.Log(si.Id, logName + " starts to send file status.");
            };
            conference.OnLinkDown += (e) =>
            {
                this.LogLinkDown(e, si);
            };

            conference.OnLinkReceiveRTCP += this.LogLinkReceiveRTCP;
            conference.OnLinkReceiveRTP += this.LogLinkReceiveRTP;
            conference.OnLinkReceiveSCTP += (e) =>
            {
                this.LogLinkReceiveSCTP(e, si.Id);
            };
            conference.OnLinkSendRTCP += this.LogLinkSendRTCP;
            conference.OnLinkSendRTP += this.LogLinkSendRTP;

            return conference;
        }


        /// <summary>
        /// Sends the payload in chunks of the base class's ChunkSizeToSend. It starts a new chunk
        /// only after the previous send has reported OnComplete, and then sleeps
        /// IntervalBetweenChunks. It returns once the last chunk has completed.
        /// </summary>
        private void SendFileBinaryData(string sender, SessionTicket si, FM.IceLink.Conference conference, FM.IceLink.Stream sendingStream,int channelIndex, byte[] payload, FM.IceLink.Link[] links, string[] peerNames, Dictionary<string, bool> fileTransferCompleteDic , Action completeCallback, Action<string> errorCallback, Action<string> duringSendingCallback)
        {
            var sendingLogName = sender + ":SendFileBinaryData";
            this.Log(si.Id, sendingLogName + " starts to send binary data");

            var chunkSize = ChunkSizeToSend;
            var start = 0;
            // The buffer is reused for every full-size chunk.
            var chunk = new byte[chunkSize];
            bool lastSendingCompleted = true;
            var chunkCount = 0;
            while (start < payload.Length)
            {
                if (lastSendingCompleted)
                {
                    // For example, with 10000 bytes and a chunk size of 4096 the loop copies 4096,
                    // 4096 and then 1808 bytes.
                    var len = Math.Min(payload.Length - start, chunkSize);
                    if (len < chunkSize)
                    {
                        // Only the final, shorter piece gets a fresh buffer of the exact remaining
                        // length, so the last message is not padded with bytes from an earlier
                        // chunk.
                        chunk = new byte[len];
                    }

                    Buffer.BlockCopy(payload, start, chunk, 0, len);

                    // The flag is cleared before the send call, and OnComplete sets it back to
                    // true. The outer loop spins until that happens.
                    lastSendingCompleted = false;
                    // No peerId is passed, so each chunk goes conference-wide. The chunk1, chunk2
                    // and following names label the SendSCTP log lines.
                    SendSCTP(sendingLogName, si, conference, sendingStream, channelIndex, $"chunk{++chunkCount}", chunk, null, () =>
                    {
                        lastSendingCompleted = true;
                    }, null, duringSendingCallback);

                    // start now counts the bytes handed over so far, which is the figure used in
                    // the progress lines below.
                    start += len;

                    // Progress is reported once per chunk for each link whose peer has not yet
                    // confirmed completion. With two active peers, duringSendingCallback runs
                    // twice per chunk.
                    for (int i = 0; i < links.Length; i++)
                    {
                        if (fileTransferCompleteDic[links[i].PeerId] == false)
                        {
                            var duringSendingLog = $"{sendingLogName} Sending to {peerNames[i]}: {start} bytes/{payload.Length}";
                            this.Log(si.Id, duringSendingLog);
                            if (duringSendingCallback != null)
                            {
                                duringSendingCallback(duringSendingLog);
                            }
                        }
                    }
                    // IntervalBetweenChunks paces the loop after each send.
                    Thread.Sleep(IntervalBetweenChunks);

                }
            }

            // Polls every 5 ms and logs each poll until the last chunk's OnComplete has run.
            while (!lastSendingCompleted)
            {
                this.Log(si.Id, sendingLogName + " is waiting for last chuck is sent.");
                Thread.Sleep(5);
            }

        }

        private void SendSCTP(string sender, SessionTicket si, FM.IceLink.Conference conference, FM.IceLink.Stream sendingStream, int channelIndex, string payloadName, byte[] payload, Action<string> successCallback=null, Action completeCallback=null, Action<string> errorCallback=null, Action<string> duringSendingCallback=null, string peerId="")
        {
            // Wraps one SCTP message on the given stream and channel with callbacks that log with
            // the sender's name, the channel and the payload name.
            var loggerName = $"{sender}:{nameof(SendSCTP)}[{channelIndex}]";
            var sample = new FM.IceLink.SendSCTPArgs(sendingStream, channelIndex, new FM.IceLink.SCTPMessage(payload))
            {
                OnSuccess = (sctpArg) =>
                {
                    var logmsg = $"{loggerName}: OnSuccess, ci={sctpArg.ChannelIndex}, PayloadName={payloadName}, Length={payload.Length} bytes is sent";
                    this.Log(si.Id, logmsg);
                    // On success, the progress callback runs before the success callback and both
                    // get the same log text.
                    duringSendingCallback?.Invoke(logmsg);
                    successCallback?.Invoke(logmsg);
                },
                OnFailure = (sctpArg) =>
                {
                    var logmsg = $"{loggerName}: OnFailure, ci={sctpArg.ChannelIndex}, PayloadName={payloadName}, Length={payload.Length}, Reason={sctpArg?.Exception?.Message}";
                    this.Log(si.Id, logmsg);
                    errorCallback?.Invoke(logmsg);
                },
                OnComplete = (sctpArg) =>
                {
                    this.Log(si.Id, $"{loggerName}: OnComplete, ci={sctpArg.ChannelIndex}, PayloadName={payloadName}, Length={payload.Length}");
                    completeCallback?.Invoke();
                }
            };

            // An empty peerId sends to the conference as a whole. A given peerId sends to that one
            // peer, which is how receivers answer only the sender.
            if (string.IsNullOrEmpty(peerId))
            {
                conference.SendSCTP(sample);
            }
            else
            {
                conference.SendSCTP(sample,peerId);
            }
        }

        /// <summary>
        /// With no latency guarantees over the network, send file by SCTP stream is appropriate.
        /// SendSCTP sends as a whole payload byte array no matter how big the byte array is.
        /// Each receive delegate callback handles the fragment of the original byte array. And then
        /// all fragement are concatenated to a received byte array.
        /// </summary>
        public void StartSCTPStreamConference1(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null, Action<string> duringOperationCallback = null, Action<string> fileReceivedCallback = null)
        {
            // Only an OUTGOING ticket checks that the file exists. Every other direction, not just
            // INCOMING, is treated as receiving.
            if (si.Direction == SessionDirection.OUTGOING)
            {
                if (!File.Exists(si.FileName))
                {
                    errorCallback?.Invoke("File " + si.FileName + " does not exist");
                    return;
                }

                this.Log(si.Id, "StartSCTPStreamConference1 starts to send data.");
            }
            else
            {
                this.Log(si.Id, "StartSCTPStreamConference1 starts to receive data.");
            }

            // Started at setup on the receiving side and stopped when the first message arrives,
            // so its elapsed time runs from conference setup to receipt.
            Stopwatch receiveSw = new Stopwatch();
            var dataStream = FM.IceLink.Stream.CreateSctpStream();
            // Every received SCTP message is stored as a complete file of its own and reported
            // through the callbacks.
            dataStream.OnLinkReceiveSCTP += (e) =>
            {
                this.OnSCTPStreamFileTransferConferenceReceive(e, si, duringOperationCallback, fileReceivedCallback, receiveSw);
            };

            // Create data channel conference
            this.Conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, dataStream);
            this.Conference.DtlsCertificate = this.Certificate;
            this.Conference.RelayUsername = si.LocalName;
            this.Conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;


            // add event handler
            this.Conference.OnLinkInit += (e) =>
            {
                this.LogLinkInit(e, si.Id);
            };
            this.Conference.OnLinkUp += (e) =>
            {
                this.LogLinkUp(e, si.Id);
            };

            // Only the sender sends at link-up. Because the handler runs on each link-up, every
            // newly linked peer causes the file to be sent again.
            if (si.Direction == SessionDirection.OUTGOING)
            {
                this.Conference.OnLinkUp += (e) =>
                {
                    this.OnSCTPStreamFileTransferConferenceSend(e, si, dataStream, completeCallback, errorCallback, duringOperationCallback);
                };
            }
            else
            {
                receiveSw.Start();
            }

            this.Conference.OnLinkDown += (e) =>
            {
                this.LogLinkDown(e, si);
            };

            this.Conference.OnLinkReceiveRTCP += this.LogLinkReceiveRTCP;
            this.Conference.OnLinkReceiveRTP += this.LogLinkReceiveRTP;
            this.Conference.OnLinkReceiveSCTP += (e) =>
            {
                this.LogLinkReceiveSCTP(e, si.Id);
            };
            this.Conference.OnLinkSendRTCP += this.LogLinkSendRTCP;
            this.Conference.OnLinkSendRTP += this.LogLinkSendRTP;

            this.Signalling.Attach(this.Conference, si.Id, () =>
            {
                this.Log(si.Id, "SCTPStream Conference=" + si.Id + " attachment completed.");
            }, errorCallback);
        }

        private void OnSCTPStreamFileTransferConferenceSend(FM.IceLink.LinkUpArgs e, SessionTicket si, FM.IceLink.Stream sctpStream, Action operationCompletedCallback,
            Action<string> errorCallback = null, Action<string> duringSendingCallback = null)
        {
            this.Log(si.Id, "OnSCTPStreamFileTransferConferenceSend PREPARES to start transfering file=" + si.FileName);

            // Unlike the chunked paths, the whole file goes into a single SCTP message, so the
            // file must fit in memory at once.
            var payload = this.ReadBinaryFile(si.FileName, errorCallback);
            if (payload == null || payload.Length == 0)
            {
                var error = "can not read file";
                this.Log(si.Id, error);
                if (errorCallback != null)
                {
                    errorCallback.Invoke(error);
                }

                return;
            }

            Stopwatch sendingWatch = Stopwatch.StartNew();
            this.Log(si.Id, $"{nameof(OnSCTPStreamFileTransferConferenceSend)} before transfer, filesize={payload.Length}");
            // The message goes on channel index 0 to the whole conference. OnComplete hands
            // control back through operationCompletedCallback so that the caller can close the
            // conference.
            this.Conference.SendSCTP(new FM.IceLink.SendSCTPArgs(sctpStream, 0, new FM.IceLink.SCTPMessage(payload))
            {
                OnSuccess = (sctpArg) =>
                {
                    sendingWatch.Stop();
                    var logmsg = $"{nameof(OnSCTPStreamFileTransferConferenceSend)}: SendSCTP OnSuccess, {si.FileName}={payload.Length} bytes is sent, elapsed={sendingWatch.ElapsedMilliseconds}.";
                    this.Log(si.Id, logmsg);
                    duringSendingCallback?.Invoke(logmsg);
                },
                OnFailure = (sctpArg) =>
                {
                    this.Log(si.Id, $"{nameof(OnSCTPStreamFileTransferConferenceSend)}: SendSCTP OnFailure");
                    errorCallback?.Invoke("Conference.SendSCTP sent failed.");
                },
                OnComplete = (sctpArg) =>
                {
                    sendingWatch.Stop();
                    this.Log(si.Id, $"{nameof(OnSCTPStreamFileTransferConferenceSend)}: SendSCTP OnComplete, Notify upper level to close conference.");
                    operationCompletedCallback?.Invoke();
                }
            });

            // This is reported once SendSCTP has returned, which can be before the send has
            // finished.
            var message = $"{nameof(OnSCTPStreamFileTransferConferenceSend)} STARTS file transfer={si.FileName}";
            this.Log(si.Id, message);
            duringSendingCallback?.Invoke(message);
        }

        private void OnSCTPStreamFileTransferConferenceReceive(FM.IceLink.StreamLinkReceiveSCTPArgs e, SessionTicket si,
            Action<string> duringReceivingCallback = null, Action<string> fileReceiveCallback = null, Stopwatch receivingSw = null)
        {
            this.Log(si.Id, nameof(OnSCTPStreamFileTransferConferenceReceive) + " OnReceive, LinkId=" + e.Link.Conference.Id + ", PeerId=" + e.PeerId);

            // Each message's payload is written to its own new file, so two messages produce two
            // files.
            var savePath = this.StoreReceivedFile(si, e.Message.Payload);

            receivingSw.Stop();
            // The length appears as both received and total because one message carries the whole
            // file on this path.
            var duringReceivingLog = $"Received from {IceLinkUtil.GetPeerName(e)}: {e.Message.Payload.Length} bytes/{e.Message.Payload.Length} bytes, elapsed={receivingSw.ElapsedMilliseconds}";
            this.Log(si.Id, duringReceivingLog);
            if (duringReceivingCallback != null)
            {
                duringReceivingCallback(duringReceivingLog);
            }

            if (fileReceiveCallback != null)
            {
                fileReceiveCallback(savePath);
            }
        }
        #endregion

        #region ReliableDataChannelConference
        /// <summary>
        /// Same shape as StartSCTPStreamConference2, but over reliable data channels. Its progress
        /// callback receives the ticket, the bytes so far and the total instead of log text.
        /// </summary>
        public void StartReliableDataChannelConference2(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null,
            Action<SessionTicket, int, int> duringOperationCallback = null, Action<string> fileReceivedCallback = null)
        {
            if (si.Direction == SessionDirection.OUTGOING)
            {
                this.Conference = this.BuildSenderReliableDataChannelConference(si, completeCallback, errorCallback, duringOperationCallback, fileReceivedCallback);
            }
            else if (si.Direction == SessionDirection.INCOMING)
            {
                this.Conference = this.BuildReceiverReliableDataChannelConference(si, duringOperationCallback, fileReceivedCallback);
            }
            else
            {
                errorCallback?.Invoke($"Wrong session direction, session={si}.");
                return;
            }

            if (this.Conference != null)
            {
                this.Signalling.Attach(this.Conference, si.Id, () =>
                {
                    _logger.Info(()=> $"{SId(si)} attachment completed.");
                }, errorCallback);
            }
            else
            {
                errorCallback?.Invoke($"Building conference failed for session={si}.");
            }
        }

        private FM.IceLink.Conference BuildSenderReliableDataChannelConference(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null,
            Action<SessionTicket, int, int> duringOperationCallback = null, Action<string> fileReceivedCallback = null)
        {
            // The existence check happens when the conference is built. The file is read only
            // later, in SendFile at link-up.
            if (!File.Exists(si.FileName))
            {
                errorCallback?.Invoke("File " + si.FileName + " does not exist");
                return null;
            }

            var fileTransferCompleteDic = new Dictionary<string, bool>();

            // Create file transfer status message channel
            var reliableFileStatusChannel = new FM.IceLink.WebRTC.ReliableDataChannel(true, "reliable_file_transfer_status");
            // Processes the acknowledgements that receivers send back over the status channel. The
            // logging, completion flags and completeCallback logic match the SCTP sender's status
            // handler.
            reliableFileStatusChannel.OnReceive = (arg) =>
            {
                var logName = "Sender.FileStatusChannel.OnReceive";
                var payloadStringMessage = arg.DataString; // since sharing reliable messages results in message out-of-order, don't assume each message arrives before each reliable file chunk.

                this.Log(si.Id, logName + ": LinkId=" + arg.Link.Conference.Id + ", PeerId=" + arg.PeerId + ", message=" + payloadStringMessage);
                FileStatus fileStatus = FileStatus.ParseString(payloadStringMessage);

                if (fileStatus.AllBytesReceived)
                {
                    if (fileStatus.ChecksumValidated)
                    {
                        this.Log(si.Id, $"{logName} {IceLinkUtil.GetPeerName(arg)}: {fileStatus.ReceivedBytes} bytes/{fileStatus.TotalAdvertisedBytes} bytes. Checksum validated.");
                    }
                    else
                    {
                        this.Log(si.Id, $"{logName} by {IceLinkUtil.GetPeerName(arg)}: {fileStatus.ReceivedBytes} bytes/{fileStatus.TotalAdvertisedBytes} bytes. Checksum validation failed.");
                    }

                    // A peer is marked done even when its checksum failed. Completion means "all
                    // bytes arrived", not "file accepted".
                    fileTransferCompleteDic[arg.PeerId] = true;
                    if (this.VerifyFileTransferCompleteToAll(fileTransferCompleteDic))
                    {
                        completeCallback?.Invoke();
                    }
                }
                else
                {
                    this.Log(si.Id, $"{logName} Acknowledged by {IceLinkUtil.GetPeerName(arg)}: {fileStatus.ReceivedBytes} bytes/{fileStatus.TotalAdvertisedBytes} bytes.");
                }

                if (fileStatus.Error != null)
                {
                    this.Log(si.Id, logName + " Error reported by " + IceLinkUtil.GetPeerName(arg) + ": " + fileStatus.Error);
                }
            };

            // Create file data channel
            var reliableFileDataChannel = new FM.IceLink.WebRTC.ReliableDataChannel(false, "reliable_data_channel");
            // Receivers never write on the data channel from this side's point of view, so
            // anything arriving here is only logged.
            reliableFileDataChannel.OnReceive = (e) =>
            {
                var logName = "Sender.FileDataChannel.OnReceive";
                _logger.Debug(()=>logName + SId(si) + " Should not receive message.");
            };


            // Create reliable data stream and conference
            var fileStream = new FM.IceLink.WebRTC.ReliableDataStream(new FM.IceLink.WebRTC.ReliableDataChannel[] { reliableFileStatusChannel, reliableFileDataChannel });
            // Both channels ride one ReliableDataStream, with the status channel listed first and
            // the data channel second, the same order the receiver builder uses.
            var conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, fileStream);
            conference.DtlsCertificate = this.Certificate;
            conference.RelayUsername = si.LocalName;
            conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;

            conference.OnLinkInit += (e) =>
            {
                this.LogLinkInit(e, si.Id);
            };
            conference.OnLinkUp += (e) =>
            {
                this.LogLinkUp(e, si.Id);
            };
            // Each link-up starts a full SendFile, which announces and sends the file to every
            // current link again.
            conference.OnLinkUp += (e) =>
            {
                this.SendFile(e, si, fileTransferCompleteDic, reliableFileDataChannel, reliableFileStatusChannel, completeCallback, errorCallback, duringOperationCallback);
            };
            conference.OnLinkDown += (e) =>
            {
                this.LogLinkDown(e, si);
            };

            conference.OnLinkReceiveRTCP += this.LogLinkReceiveRTCP;
            conference.OnLinkReceiveRTP += this.LogLinkReceiveRTP;
            conference.OnLinkReceiveSCTP += (e) =>
            {
                this.LogLinkReceiveSCTP(e, si.Id);
            };
            conference.OnLinkSendRTCP += this.LogLinkSendRTCP;
            conference.OnLinkSendRTP += this.LogLinkSendRTP;

            return conference;
        }

        /// <summary>
        /// Receiving side of the two-channel reliable transfer. The status channel creates a
        /// per-peer ReliableFile, and the shared ReceiverFileDataChannelOnReceive appends the bytes
        /// and acknowledges them.
        /// </summary>
        private FM.IceLink.Conference BuildReceiverReliableDataChannelConference(SessionTicket si,
            Action<SessionTicket, int, int> duringReceivingCallback, Action<string> fileReceivedCallback)
        {
            Dictionary<string, ReliableFile> reliableFiles = new Dictionary<string, ReliableFile>();
            // Measures from the first status message to the point where the file is stored.
            var receivingWatch = new Stopwatch();
            // Create file transfer status message channel
            var reliableFileStatusChannel = new FM.IceLink.WebRTC.ReliableDataChannel(true, "reliable_file_transfer_status");
            reliableFileStatusChannel.OnReceive = (arg) =>
            {
                // Start on an already running Stopwatch has no effect, so only the first status
                // message starts the timing.
                receivingWatch.Start();
                var logName = "Receiver.FileStatusChannel.OnReceive";
                _logger.Debug(()=> $"{logName}{SId(si)} receive message by {arg.Channel.Label}, dataType={arg.DataType}");

                string payloadStr = arg.DataString;
                _logger.Debug(()=> logName + SId(si) + " LinkId=" + arg.Link.Conference.Id + ", PeerId=" + arg.PeerId + ", payload=" + payloadStr);
                FileStatus fileStatus = FileStatus.ParseString(payloadStr);

                // Only initiation messages matter on the receiving side. A new initiation from the
                // same peer discards that peer's partial file.
                if (fileStatus.FileTransferInitiation)
                {
                    reliableFiles[arg.PeerId] = new ReliableFile(fileStatus, FM.IceLink.CRC32c.Compute);
                }

            };

            // Create file data channel
            var reliableFileDataChannel = new FM.IceLink.WebRTC.ReliableDataChannel(false, "reliable_data_channel");
            reliableFileDataChannel.OnReceive = (arg) =>
            {
                // The file-received callback is wrapped so that the caller is notified first and
                // the timing is then stopped and logged.
                this.ReceiverFileDataChannelOnReceive(arg, si, reliableFiles, reliableFileStatusChannel, duringReceivingCallback, (msg) =>
                {
                    fileReceivedCallback?.Invoke(msg);
                    receivingWatch.Stop();
                    _logger.Info(()=> $"{SId(si)} Received file {msg}, elapsed={receivingWatch.ElapsedMilliseconds}" );
                });
            };


            // Create reliable data stream and conference
            var fileStream = new FM.IceLink.WebRTC.ReliableDataStream(new FM.IceLink.WebRTC.ReliableDataChannel[] { reliableFileStatusChannel, reliableFileDataChannel });
            var conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, fileStream);
            conference.DtlsCertificate = this.Certificate;
            conference.RelayUsername = si.LocalName;
            conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;

            conference.OnLinkInit += (e) =>
            {
                this.LogLinkInit(e, si.Id);
            };
            conference.OnLinkUp += (e) =>
            {
                this.LogLinkUp(e, si.Id);
            };
            conference.OnLinkDown += (e) =>
            {
                this.LogLinkDown(e, si);
            };

            conference.OnLinkReceiveRTCP += this.LogLinkReceiveRTCP;
            conference.OnLinkReceiveRTP += this.LogLinkReceiveRTP;
            conference.OnLinkReceiveSCTP += (e) =>
            {
                this.LogLinkReceiveSCTP(e, si.Id);
            };
            conference.OnLinkSendRTCP += this.LogLinkSendRTCP;
            conference.OnLinkSendRTP += this.LogLinkSendRTP;

            return conference;
        }
        #endregion

        /// <summary>
        /// One builder for both directions. A single status channel serves both roles: it creates
        /// receive buffers on initiation and tracks the receivers' acknowledgements when sending.
        /// Only the outgoing side gets the SendFile handler.
        /// </summary>
        public void StartReliableDataChannelConference(SessionTicket si, Action successCallback = null, Action<string> errorCallback = null, Action<SessionTicket, int, int> duringSendingCallback = null,
            Action<string> fileReceivedCallback = null)
        {
            if (si.Direction == SessionDirection.OUTGOING)
            {
                if (!File.Exists(si.FileName))
                {
                    errorCallback?.Invoke("File " + si.FileName + " does not exist");
                    return;
                }
                this.Log(si.Id, "StartReliableDataChannelConference starts to send data.");
            }
            else
            {
                this.Log(si.Id, "StartReliableDataChannelConference starts to receive data.");
            }

            // Both dictionaries are shared by the status channel and the data channel through
            // these closures, so each transfer starts with empty maps.
            var reliableFiles = new Dictionary<string, ReliableFile>();
            var fileTransferCompleteDic = new Dictionary<string, bool>();

            // Create file transfer status message channel
            FM.IceLink.WebRTC.ReliableDataChannel reliableFileStatusChannel = this.CreateFileTransferStatusMessageChannel(si.Id, reliableFiles, fileTransferCompleteDic, successCallback);

            // Create file data channel
            FM.IceLink.WebRTC.ReliableDataChannel reliableFileDataChannel = this.CreateReliableFileDataChannel(si, reliableFiles, reliableFileStatusChannel, duringSendingCallback, fileReceivedCallback);

            // Create reliable data stream and conference
            var fileStream = new FM.IceLink.WebRTC.ReliableDataStream(new FM.IceLink.WebRTC.ReliableDataChannel[] { reliableFileDataChannel, reliableFileStatusChannel });// Important! StartReliableDataChannelConference2 reliableFileStatus is initialized before reliableFileData.
            this.Conference = new FM.IceLink.Conference(this.mIceLinkServerAddress, fileStream);
            this.Conference.DtlsCertificate = this.Certificate;
            this.Conference.RelayUsername = si.LocalName;
            this.Conference.RelayPassword = ICE_LINK_RELAY_PASSWORD;

            this.Conference.OnLinkInit += (e) =>
            {
                this.LogLinkInit(e, si.Id);
            };
            this.Conference.OnLinkUp += (e) =>
            {
                this.LogLinkUp(e, si.Id);
            };
            // A receiving conference only reacts to incoming status and data messages and never
            // sends at link-up.
            if (si.Direction == SessionDirection.OUTGOING)
            {
                this.Conference.OnLinkUp += (e) =>
                {
                    this.SendFile(e, si, fileTransferCompleteDic, reliableFileDataChannel, reliableFileStatusChannel, successCallback, errorCallback, duringSendingCallback);
                };
            }
            this.Conference.OnLinkDown += (e) =>
            {
                this.LogLinkDown(e, si);
            };

            this.Conference.OnLinkReceiveRTCP += this.LogLinkReceiveRTCP;
            this.Conference.OnLinkReceiveRTP += this.LogLinkReceiveRTP;
            this.Conference.OnLinkReceiveSCTP += (e) =>
            {
                this.LogLinkReceiveSCTP(e, si.Id);
            };
            this.Conference.OnLinkSendRTCP += this.LogLinkSendRTCP;
            this.Conference.OnLinkSendRTP += this.LogLinkSendRTP;

            this.Signalling.Attach(this.Conference, si.Id, () =>
            {
                this.Log(si.Id, "reliable data channel session=" + si.Id + " attachment completed.");
            }, errorCallback);
        }

        /// <summary>
        /// Builds the status channel for StartReliableDataChannelConference. Its handler checks
        /// FileTransferInitiation first, so an initiation message is never treated as an
        /// acknowledgement, even when it arrives at the sending side.
        /// </summary>
        private FM.IceLink.WebRTC.ReliableDataChannel CreateFileTransferStatusMessageChannel(string sessionId, Dictionary<string, ReliableFile> reliableFiles, Dictionary<string, bool> fileTransferComplete, Action successCallback)
        {
            var reliableFileStatusChannel = new FM.IceLink.WebRTC.ReliableDataChannel(true, "reliable_file_transfer_status");
            reliableFileStatusChannel.OnReceive = (e) =>
            {
                this.Log(sessionId, "CreateFileTransferStatusMessageChannel OnReceive, LinkId=" + e.Link.Conference.Id + ", PeerId=" + e.PeerId + ", message=" + e.DataString);
                FileStatus fileStatus = FileStatus.ParseString(e.DataString);

                if (fileStatus.FileTransferInitiation)
                {
                    // The CRC32c function must match the one SendFile uses for the announced
                    // checksum.
                    reliableFiles[e.PeerId] = new ReliableFile(fileStatus, FM.IceLink.CRC32c.Compute);
                }
                else if (fileStatus.AllBytesReceived)
                {
                    if (fileStatus.ChecksumValidated)
                    {
                        this.Log(sessionId, string.Format("{0}: {1} bytes/{2} bytes. Checksum validated.", IceLinkUtil.GetPeerName(e), fileStatus.ReceivedBytes, fileStatus.TotalAdvertisedBytes));
                    }
                    else
                    {
                        this.Log(sessionId, string.Format("by {0}: {1} bytes/{2} bytes. Checksum validation failed.", IceLinkUtil.GetPeerName(e), fileStatus.ReceivedBytes, fileStatus.TotalAdvertisedBytes));
                    }
                    // A peer is marked done regardless of the checksum result, and successCallback
                    // fires when the base check over all flags passes.
                    fileTransferComplete[e.PeerId] = true;
                    if (this.VerifyFileTransferCompleteToAll(fileTransferComplete))
                    {
                        successCallback?.Invoke();
                    }
                }
                else
                {
                    this.Log(sessionId, string.Format("Acknowledged by {0}: {1} bytes/{2} bytes.", IceLinkUtil.GetPeerName(e), fileStatus.ReceivedBytes, fileStatus.TotalAdvertisedBytes));
                }

                if (fileStatus.Error != null)
                {
                    this.Log(sessionId, "Error reported by " + IceLinkUtil.GetPeerName(e) + ": " + fileStatus.Error);
                }
            };

            return reliableFileStatusChannel;
        }

        /// <summary>
        /// The data channel only delegates to ReceiverFileDataChannelOnReceive, which appends the
        /// bytes and acknowledges them on the status channel passed in here.
        /// </summary>
        private FM.IceLink.WebRTC.ReliableDataChannel CreateReliableFileDataChannel(SessionTicket si, Dictionary<string, ReliableFile> reliableFiles, FM.IceLink.WebRTC.ReliableDataChannel reliableFileStatusChannel,
            Action<SessionTicket, int, int> duringReceivingCallback, Action<string> fileReceivedCallback)
        {
            var reliableFileDataChannel = new FM.IceLink.WebRTC.ReliableDataChannel(false, "reliable_data_channel");
            reliableFileDataChannel.OnReceive = (e) =>
            {
                this.ReceiverFileDataChannelOnReceive(e, si, reliableFiles, reliableFileStatusChannel, duringReceivingCallback, fileReceivedCallback);
            };

            return reliableFileDataChannel;
        }

        /// <summary>
        /// Sends the file over the reliable channels on a link-up. It first announces the length
        /// and CRC32c on the status channel, then writes the bytes in chunks with a sleep between
        /// them. It runs on whichever thread raised OnLinkUp and holds it for the whole transfer.
        /// </summary>
        private void SendFile(FM.IceLink.LinkUpArgs e, SessionTicket st, Dictionary<string, bool> fileTransferComplete, FM.IceLink.WebRTC.ReliableDataChannel reliableFileDataChannel, FM.IceLink.WebRTC.ReliableDataChannel reliableFileStatusChannel,
             Action completeCallBack,
            Action<string> errorCallback, Action<SessionTicket, int, int> duringSendingCallback)
        {
            Log(st.Id, "SendFileOnLinkUp");

            // Only the outgoing side is supposed to reach this method. Any other direction reports
            // an error and sends nothing.
            if (st.Direction != SessionDirection.OUTGOING)
            {
                var errorMsg = SId(st) + " Not outgoing conference, why does this handler be called?";
                _logger.Error(()=> errorMsg);
                if (errorCallback != null)
                {
                    errorCallback(errorMsg);
                }
                return;
            }

            var payload = this.ReadBinaryFile(st.FileName, errorCallback);
            if (payload == null || payload.Length == 0)
            {
                // The message is prefixed with the class name (ObdaRo) and the ticket id.
                if (errorCallback != null)
                    errorCallback(MethodBase.GetCurrentMethod().DeclaringType.Name + "[" + st.Id + "]: " + "can not read file.");
                return;
            }

            // Every current link is reset to not-complete, so a link-up later in the same
            // conference restarts the completion tracking for all peers.
            var links = this.Conference.GetLinks();
            var peerNames = new string[links.Length];
            for (int i = 0; i < links.Length; i++)
            {
                var peerState = (Dictionary<string, FM.WebSync.Record>)links[i].PeerState;
                peerNames[i] = IceLinkUtil.GetPeerName(peerState);
                fileTransferComplete[links[i].PeerId] = false;
            }

            var sw = Stopwatch.StartNew();
            var fileStatus = new FileStatus(payload.Length, FM.IceLink.CRC32c.Compute(payload));

            // The status goes out first and must be accepted. When SendReliableString returns
            // false, the method reports the error and stops before any bytes are sent, so
            // receivers never see data without an announcement from this call.
            var fileStatusMsg = fileStatus.ToString();
            //Send file info.
            if (!this.Conference.SendReliableString(reliableFileStatusChannel, fileStatusMsg))
            {
                var message = string.Format("{0} sending {1} failed.", SId(st), fileStatus.ToString());
                _logger.Error(()=> message);
                if (errorCallback != null)
                {
                    errorCallback(message);
                }
                return;
            }
            this.Log(st.Id, "sent file status " + fileStatus.ToString());

            // Send file content. Chunking is necessary so that big fileStatus are not bundled into the same network packet.
            var chunkSize = CommonObdaRo.ChunkSizeToSend;
            var start = 0;
            var chunk = new byte[chunkSize];
            // For example, with 10000 bytes and a chunk size of 4096, the loop sends 4096, 4096
            // and 1808 bytes and reports start values of 4096, 8192 and 10000.
            while (start < payload.Length)
            {
                var len = Math.Min(payload.Length - start, chunkSize);
                if (len < chunkSize)
                {
                    // Only the last, shorter piece gets its own buffer of exactly the remaining
                    // length.
                    chunk = new byte[len];
                }

                Buffer.BlockCopy(payload, start, chunk, 0, len);
                // The call's return value is not checked, so a failed chunk does not stop the
                // loop.
                this.Conference.SendReliableBytes(reliableFileDataChannel, chunk);
                start += len;

                // duringSendingCallback receives the ticket, the bytes sent so far and the total
                // once per chunk for each peer that has not yet confirmed completion.
                for (int i = 0; i < links.Length; i++)
                {
                    if (fileTransferComplete[links[i].PeerId] == false)
                    {
                        var msg = $"{SId(st)} Sending to {peerNames[i]}: {start} bytes/{payload.Length}"; 
                        _logger.Debug(()=>msg);
                        if (duringSendingCallback != null)
                        {
                            duringSendingCallback(st, start, payload.Length); // Progress report
                        }
                    }
                }

                // The pause between chunks uses the base class's IntervalBetweenChunks and blocks
                // this thread each time.
                Thread.Sleep(IntervalBetweenChunks);
            }

            // Logs "All bytes sent" only for peers whose final acknowledgement has not already
            // arrived while the chunks were going out.
            for (int i = 0; i < links.Length; i++)
            {
                if (fileTransferComplete[links[i].PeerId] == false)
                {
                    this.Log(st.Id, "All bytes sent to " + peerNames[i] + ".");
                }
            }

            sw.Stop();
            Log(st.Id, $"SendFile completed. elapsed={sw.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Handles one chunk on the receiving side. It appends the chunk to that peer's
        /// ReliableFile, stores the file when the checksum validates, reports progress and sends
        /// the resulting FileStatus back to that peer alone.
        /// </summary>
        private void ReceiverFileDataChannelOnReceive(FM.IceLink.WebRTC.ReliableDataReceiveArgs arg, SessionTicket si, Dictionary<string, ReliableFile> reliableFiles,
            FM.IceLink.WebRTC.ReliableDataChannel reliableFileStatusChannel,
            Action<SessionTicket, int, int> duringReceivingCallback, Action<string> fileReceivedCallback)
        {
            var logName = "Receiver.FileDataChannel.OnReceive";
            _logger.Debug(()=>  $"{logName}{SId(si)} receive message by {arg.Channel.Label}, dataType={arg.DataType}");
            _logger.Debug(()=> logName + SId(si) + " LinkId=" + arg.Link.Conference.Id + ", PeerId=" + arg.PeerId);

            // Chunks from a peer with no announced file are dropped without an acknowledgement.
            if (reliableFiles.ContainsKey(arg.PeerId))
            {
                FileStatus fileStatus = reliableFiles[arg.PeerId].AppendToFile(arg.DataBytes, IceLinkUtil.GetPeerName(arg));
                var savePath = string.Empty;
                // The size of the peer's buffer is reported as the total in every progress
                // callback.
                int fileLen = reliableFiles[arg.PeerId].FileBytes.Length;
                if (fileStatus.AllBytesReceived)
                {
                    var allReceivedLog = string.Empty;
                    // The file is written and fileReceivedCallback fires only when the checksum
                    // matches. A mismatch is only logged, and then the progress callback still
                    // reports a full transfer.
                    if (fileStatus.ChecksumValidated)
                    {
                        savePath = this.StoreReceivedFile(si, reliableFiles[arg.PeerId].FileBytes);
                        allReceivedLog = SId(si) + " All bytes received from " + IceLinkUtil.GetPeerName(arg) + ". Checksum validated. save to " + savePath + ".";
                        _logger.Info(()=> allReceivedLog);

                        fileReceivedCallback?.Invoke(savePath);
                    }
                    else
                    {
                        allReceivedLog = SId(si) + " All bytes received from " + IceLinkUtil.GetPeerName(arg) + ". Checksum validation failed";
                        _logger.Info(()=> allReceivedLog);
                    }

                    // Completion is reported as the buffer length received out of the buffer
                    // length.
                    duringReceivingCallback?.Invoke(si, fileLen, fileLen);
                }
                else
                {
                    var duringReceivingLog = $"{SId(si)} Received from {IceLinkUtil.GetPeerName(arg)}: {fileStatus.ReceivedBytes} bytes/{fileLen} bytes.";
                    _logger.Debug(()=> duringReceivingLog);
                    duringReceivingCallback?.Invoke(si, fileStatus.ReceivedBytes, fileLen);// Progress report
                }

                // Sent to arg.PeerId only, so each sender receives acknowledgements for its own
                // file and no one else's.
                arg.Conference.SendReliableString(reliableFileStatusChannel, fileStatus.ToString(), arg.PeerId);
            }
            else
            {
                _logger.Debug(()=> logName + SId(si) + " received data doesn't belong to me. Bypass it.");
                return;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Writes the bytes to the MyDocuments folder under a random base name that keeps the
        /// ticket file name's extension, and returns the full path.
        /// </summary>
        protected override string StoreReceivedFile(SessionTicket si, byte[] receivedBytes)
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // For example, a random name of "k3d9x2qa.tmp" and a ticket file name of "photo.jpg"
            // give "k3d9x2qa.jpg", so two received files with the same name do not collide.
            var localFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + Path.GetExtension(si.FileName);
            var localPath = Path.Combine(appDataPath, localFileName);
            // WriteAllBytes creates the file, or overwrites a file that already has the same name.
            File.WriteAllBytes(localPath, receivedBytes);
            this.Log(si.Id, "save received file to " + localPath);

            return localPath;
        }

        /// <summary>
        /// Logs the name and IPv4 address of every unicast address on Wi-Fi and Ethernet
        /// interfaces. Other interface types and IPv6 addresses are skipped.
        /// </summary>
        private void ShowIpAddress()
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            for (var i = 0; i < nics.Length; i++)
            {
                var netInterface = nics[i];

                if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                    || netInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    foreach (var address in netInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            var ipAddress = address.Address;
                            _logger.Info(()=> $"{netInterface.Name} {ipAddress.AddressFamily} {ipAddress.MapToIPv4().ToString()}");
                        }
                    }
                }
            }
        }
    }
}
