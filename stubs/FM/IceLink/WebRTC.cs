// Stand-in for the IceLink 2 WebRTC extension as this app calls it: data channels and reliable
// data channels over linked conferences, audio and video streams, and local media. Cameras,
// microphone and screen are devices this machine lacks: UserMedia hands out a local stream over two
// cameras ("Front", "Back"), one microphone and a screen capture of a given view, whose state the
// app's calls change, and an Android view as its preview.
using System;
using System.Collections.Generic;
using System.Linq;
using AView = Android.Views.View;

namespace FM.IceLink.WebRTC
{
    public class DataChannelInfo
    {
        public DataChannelInfo(string label)
        {
            Label = label;
        }

        public string Label { get; private set; }
        public SingleAction<DataChannelReceiveArgs> OnReceive { get; set; }
    }

    public class DataChannelStream : Stream
    {
        public DataChannelStream(DataChannelInfo channel)
        {
            Channel = channel;
        }

        public DataChannelInfo Channel { get; private set; }
    }

    public class DataChannelReceiveArgs : BaseLinkArgs
    {
        internal DataChannelReceiveArgs(Link link) : base(link) { }

        public string Data { get; internal set; }
        public DataChannelInfo Channel { get; internal set; }
    }

    public class ReliableDataChannel
    {
        public ReliableDataChannel(bool isText, string label)
        {
            IsText = isText;
            Label = label;
        }

        public bool IsText { get; private set; }
        public string Label { get; private set; }
        public SingleAction<ReliableDataReceiveArgs> OnReceive { get; set; }
    }

    public class ReliableDataStream : Stream
    {
        public ReliableDataStream(ReliableDataChannel[] channels)
        {
            Channels = channels;
        }

        public ReliableDataChannel[] Channels { get; private set; }
    }

    public enum ReliableDataType
    {
        String,
        Bytes
    }

    public class ReliableDataReceiveArgs : BaseLinkArgs
    {
        internal ReliableDataReceiveArgs(Link link) : base(link) { }

        public ReliableDataChannel Channel { get; internal set; }
        public ReliableDataType DataType { get; internal set; }
        public string DataString { get; internal set; }
        public byte[] DataBytes { get; internal set; }
    }

    public static class ConferenceExtensions
    {
        /// <summary>
        /// Sends to the channel with the same label on every linked peer, or on the one peer
        /// given; false when no peer is linked.
        /// </summary>
        public static bool SendReliableString(this Conference conference, ReliableDataChannel channel, string data, string peerId = null)
        {
            return SendReliable(conference, channel, peerId, ReliableDataType.String, data, null);
        }

        public static bool SendReliableBytes(this Conference conference, ReliableDataChannel channel, byte[] data, string peerId = null)
        {
            return SendReliable(conference, channel, peerId, ReliableDataType.Bytes, null, data);
        }

        static bool SendReliable(Conference conference, ReliableDataChannel channel, string peerId, ReliableDataType dataType, string dataString, byte[] dataBytes)
        {
            var links = conference.GetLinks().Where(l => peerId == null || l.PeerId == peerId).ToArray();
            // The bytes are taken at send time, as a network send would; the sender may reuse its array.
            dataBytes = (byte[])dataBytes?.Clone();
            foreach (var link in links)
            {
                link.Post(() =>
                {
                    var peerChannel = link.Peer.Conference.Streams.OfType<ReliableDataStream>().SelectMany(s => s.Channels).FirstOrDefault(c => c.Label == channel.Label);
                    peerChannel?.OnReceive?.Invoke(new ReliableDataReceiveArgs(link.Peer) { Channel = peerChannel, DataType = dataType, DataString = dataString, DataBytes = dataBytes });
                }, null);
            }
            return links.Length > 0;
        }
    }

    public abstract class AudioCodec
    {
    }

    public abstract class VideoCodec
    {
    }

    public class AudioStream : Stream
    {
        static readonly Dictionary<string, Func<AudioCodec>> sCodecs = new Dictionary<string, Func<AudioCodec>>();

        public AudioStream(LocalMediaStream localStream)
        {
            LocalStream = localStream;
        }

        public LocalMediaStream LocalStream { get; private set; }

        /// <summary>
        /// The registered factories are never called and preferred is ignored, so no codec is
        /// negotiated or run here; in IceLink, the registered codecs are what a stream's audio is
        /// encoded and decoded with.
        /// </summary>
        public static void RegisterCodec(string encodingName, int clockRate, int channels, Func<AudioCodec> createCodec, bool preferred)
        {
            lock (sCodecs)
            {
                sCodecs[$"{encodingName}/{clockRate}/{channels}"] = createCodec;
            }
        }
    }

    public class VideoStream : Stream
    {
        static readonly Dictionary<string, Func<VideoCodec>> sCodecs = new Dictionary<string, Func<VideoCodec>>();

        public VideoStream(LocalMediaStream localStream)
        {
            LocalStream = localStream;
        }

        public LocalMediaStream LocalStream { get; private set; }

        /// <summary>
        /// As with audio, the stored factories are never called and preferred is ignored; IceLink
        /// encodes and decodes the stream's video with the registered codecs.
        /// </summary>
        public static void RegisterCodec(string encodingName, Func<VideoCodec> createCodec, bool preferred)
        {
            lock (sCodecs)
            {
                sCodecs[encodingName] = createCodec;
            }
        }
    }

    public static class DefaultProviders
    {
        public static Android.Content.Context AndroidContext { get; set; }
    }

    public abstract class VideoCaptureProvider
    {
        public abstract string[] GetDeviceNames();
    }

    public abstract class AudioCaptureProvider
    {
        public abstract string[] GetDeviceNames();
    }

    public class NullVideoCaptureProvider : VideoCaptureProvider
    {
        public override string[] GetDeviceNames()
        {
            return new string[0];
        }
    }

    public class NullAudioCaptureProvider : AudioCaptureProvider
    {
        public override string[] GetDeviceNames()
        {
            return new string[0];
        }
    }

    public class AndroidScreenCaptureProvider : VideoCaptureProvider
    {
        public AndroidScreenCaptureProvider(AView view)
        {
            View = view;
        }

        public AView View { get; private set; }

        public override string[] GetDeviceNames()
        {
            return new[] { "Screen" };
        }
    }

    class CameraCaptureProvider : VideoCaptureProvider
    {
        public override string[] GetDeviceNames()
        {
            return new[] { "Front", "Back" };
        }
    }

    class MicrophoneCaptureProvider : AudioCaptureProvider
    {
        public override string[] GetDeviceNames()
        {
            return new[] { "Microphone" };
        }
    }

    public class MediaStream
    {
        public int VideoWidth { get; protected set; }
        public int VideoHeight { get; protected set; }
    }

    public class LocalMediaStream : MediaStream
    {
        internal LocalMediaStream(VideoCaptureProvider videoCaptureProvider, AudioCaptureProvider audioCaptureProvider, int videoWidth, int videoHeight)
        {
            VideoCaptureProvider = videoCaptureProvider;
            AudioCaptureProvider = audioCaptureProvider;
            if (!(videoCaptureProvider is NullVideoCaptureProvider))
            {
                VideoWidth = videoWidth;
                VideoHeight = videoHeight;
            }
        }

        public VideoCaptureProvider VideoCaptureProvider { get; private set; }
        public AudioCaptureProvider AudioCaptureProvider { get; private set; }
        public string[] AudioTargetPeerIds { get; set; } = new string[0];
        public int VideoDeviceNumber { get; private set; }
        public bool IsVideoPaused { get; private set; }
        public bool IsAudioPaused { get; private set; }
        public bool IsStopped { get; private set; }

        public string[] GetVideoDeviceNames()
        {
            return VideoCaptureProvider.GetDeviceNames();
        }

        public string[] GetAudioDeviceNames()
        {
            return AudioCaptureProvider.GetDeviceNames();
        }

        public void PauseVideo()
        {
            IsVideoPaused = true;
        }

        public void ResumeVideo()
        {
            IsVideoPaused = false;
        }

        public void PauseAudio()
        {
            IsAudioPaused = true;
        }

        public void ResumeAudio()
        {
            IsAudioPaused = false;
        }

        /// <summary>
        /// Only a flag is set here; IceLink's Stop ends capture on the stream's devices.
        /// </summary>
        public void Stop()
        {
            IsStopped = true;
        }

        public void UseNextVideoDevice()
        {
            var count = GetVideoDeviceNames().Length;
            if (count > 0)
            {
                VideoDeviceNumber = (VideoDeviceNumber + 1) % count;
            }
        }

        public void UseRearVideoDevice()
        {
            var rear = Array.IndexOf(GetVideoDeviceNames(), "Back");
            if (rear >= 0)
            {
                VideoDeviceNumber = rear;
            }
        }
    }

    public enum LayoutScale
    {
        Contain,
        Cover,
        Stretch
    }

    public class GetMediaArgs
    {
        public GetMediaArgs(bool audio, bool video)
        {
            Audio = audio;
            Video = video;
        }

        public bool Audio { get; private set; }
        public bool Video { get; private set; }
        public int VideoWidth { get; set; }
        public int VideoHeight { get; set; }
        public int VideoFrameRate { get; set; }
        public LayoutScale DefaultVideoPreviewScale { get; set; }
        public LayoutScale DefaultVideoScale { get; set; }
        public VideoCaptureProvider VideoCaptureProvider { get; set; }
        public AudioCaptureProvider AudioCaptureProvider { get; set; }
        public SingleAction<GetMediaSuccessArgs> OnSuccess { get; set; }
        public SingleAction<GetMediaFailureArgs> OnFailure { get; set; }
    }

    public class GetMediaSuccessArgs
    {
        public LocalMediaStream LocalStream { get; internal set; }

        /// <summary>
        /// The camera preview, when a camera is captured.
        /// </summary>
        public object LocalVideoControl { get; internal set; }
    }

    public class GetMediaFailureArgs
    {
        public Exception Exception { get; internal set; }
    }

    public static class UserMedia
    {
        /// <summary>
        /// Captures what the args ask for: the given providers, else the cameras for video and
        /// the microphone for audio.
        /// </summary>
        public static void GetMedia(GetMediaArgs args)
        {
            // No device is opened, nothing can fail, so OnFailure is never called, and the frame
            // rate and scale settings are not read; IceLink's GetMedia opens the devices and calls
            // OnFailure when it cannot.
            var video = args.VideoCaptureProvider ?? (args.Video ? new CameraCaptureProvider() : (VideoCaptureProvider)new NullVideoCaptureProvider());
            var audio = args.AudioCaptureProvider ?? (args.Audio ? new MicrophoneCaptureProvider() : (AudioCaptureProvider)new NullAudioCaptureProvider());
            args.OnSuccess?.Invoke(new GetMediaSuccessArgs
            {
                LocalStream = new LocalMediaStream(video, audio, args.VideoWidth, args.VideoHeight),
                LocalVideoControl = video is CameraCaptureProvider ? new AView(DefaultProviders.AndroidContext) : null
            });
        }
    }
}
