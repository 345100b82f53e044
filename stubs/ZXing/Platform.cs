// Stand-in for ZXing.Net.Mobile's Android and Forms platform hooks as this app calls them; this
// device has no camera to scan with, so there is nothing to set up.
using Permission = global::Android.Content.PM.Permission;

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init()
        {
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
