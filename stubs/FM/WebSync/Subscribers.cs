// Stand-in for the WebSync 4 subscribers extension as this app calls it: a subscriber can watch
// other clients subscribe to and unsubscribe from its channel.
namespace FM.WebSync.Subscribers
{
    public class ClientSubscribeArgs
    {
        public string Channel { get; set; }
        public ClientInfo SubscribedClient { get; set; }
    }

    public class ClientUnsubscribeArgs
    {
        public string Channel { get; set; }
        public ClientInfo UnsubscribedClient { get; set; }
    }

    public static class SubscribeArgsExtensions
    {
        public static SubscribeArgs SetOnClientSubscribe(this SubscribeArgs args, SingleAction<ClientSubscribeArgs> onClientSubscribe)
        {
            args.OnClientSubscribe = onClientSubscribe;
            return args;
        }

        public static SubscribeArgs SetOnClientUnsubscribe(this SubscribeArgs args, SingleAction<ClientUnsubscribeArgs> onClientUnsubscribe)
        {
            args.OnClientUnsubscribe = onClientUnsubscribe;
            return args;
        }
    }
}
