using dorvoria.Services;
using obdaro.xamarin.WebRTC;

namespace dorvoria.RemoteController
{
    /// <summary>
    /// The app's chat service, over the IObdaRo it is given.
    /// </summary>
    public class ChatService
    {
        readonly IObdaRo mObdaRo;
        readonly ILogService mLogService;

        public ChatService(IObdaRo obdaRo, ILogService logService)
        {
            mObdaRo = obdaRo;
            mLogService = logService;
        }
    }
}
