// Stand-in for XLabs.Platform.Device as this app calls it: the current Android device with its
// display and network.
namespace XLabs.Platform.Device
{
    public interface IDevice
    {
        IDisplay Display { get; }
        INetwork Network { get; }
    }

    public interface IDisplay
    {
    }

    public interface INetwork
    {
    }

    public class AndroidDevice : IDevice
    {
        static readonly AndroidDevice sCurrentDevice = new AndroidDevice();

        public static IDevice CurrentDevice
        {
            get { return sCurrentDevice; }
        }

        public IDisplay Display { get; } = new AndroidDisplay();
        public INetwork Network { get; } = new AndroidNetwork();

        class AndroidDisplay : IDisplay
        {
        }

        class AndroidNetwork : INetwork
        {
        }
    }
}
