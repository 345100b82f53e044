// Stand-in for Mono.Android's Android.App and Android.Content types as this app calls them: an
// activity with its window, resources, system services and lifecycle, which DeviceHost drives.
using System;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Activity : Content.Context
    {
        public Activity()
        {
            Resources = new Resources(DeviceHost.Display);
            Window = new Window(this);
        }

        public Window Window { get; private set; }

        /// <summary>
        /// Empty in this stub. Android's OnCreate does framework setup and throws if an override
        /// never calls the base method.
        /// </summary>
        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";

        public Resources Resources { get; protected set; }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            // This stub knows only the connectivity service and gives null for any other name,
            // whereas Android also returns its other system services.
            return name == ConnectivityService ? new ConnectivityManager() : null;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public static class Build
    {
        /// <summary>
        /// The ABI of the machine this runs on, named as Android names it.
        /// </summary>
        public static string CpuAbi
        {
            get
            {
                // This comes from the host process architecture, not a device. Any architecture
                // not listed reports x86_64.
                switch (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture)
                {
                    case System.Runtime.InteropServices.Architecture.Arm64: return "arm64-v8a";
                    case System.Runtime.InteropServices.Architecture.Arm: return "armeabi-v7a";
                    case System.Runtime.InteropServices.Architecture.X86: return "x86";
                    default: return "x86_64";
                }
            }
        }
    }
}

namespace Android.Net
{
    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>
        /// Null when the host has switched the network off or the machine has no network up.
        /// </summary>
        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
                bool up = !DeviceHost.NetworkSwitchedOff && System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                return up ? new NetworkInfo { IsConnected = true } : null;
            }
        }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get; internal set; }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
    }
}
