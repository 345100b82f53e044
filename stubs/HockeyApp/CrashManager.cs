// Stand-in for the HockeyApp crash reporting SDK as this app calls it; no crash-report service is
// reached from here, so registering does nothing.
using Context = global::Android.Content.Context;

namespace HockeyApp.Android
{
    public static class CrashManager
    {
        public static void Register(Context context, string appId)
        {
        }
    }
}
