// Stand-in for the Opus and VP8 codec wrappers of the IceLink Android examples as this app calls
// them. No media is encoded here; the echo canceller only keeps whether it runs.
using FM.IceLink.WebRTC;

namespace Xamarin.Android.Conference.WebRTC.Opus
{
    public class OpusEchoCanceller
    {
        public OpusEchoCanceller(int clockRate, int channels)
        {
            ClockRate = clockRate;
            Channels = channels;
        }

        public int ClockRate { get; private set; }
        public int Channels { get; private set; }
        public bool IsRunning { get; private set; }

        public void Start()
        {
            IsRunning = true;
        }

        public void Stop()
        {
            IsRunning = false;
        }
    }

    public class OpusCodec : AudioCodec
    {
        public OpusCodec(OpusEchoCanceller echoCanceller)
        {
            EchoCanceller = echoCanceller;
        }

        public OpusEchoCanceller EchoCanceller { get; private set; }
    }
}

namespace Xamarin.Android.Conference.WebRTC.VP8
{
    public class Vp8Codec : VideoCodec
    {
    }
}
