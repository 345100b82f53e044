// Stand-in for Xamarin.Forms.Platform.Android's Forms class and platform services: Init gives
// Xamarin.Forms its platform (a main thread that is the calling thread, timers, assemblies to scan,
// system resources) and registers the app's ExportRenderer attributes; DependencyService finds
// the Dependency attributes in the same assemblies.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
            {
                return;
            }
            Device.PlatformServices = new AndroidPlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }

        class TimerTicker : Ticker
        {
            Timer mTimer;

            protected override void EnableTimer()
            {
                mTimer = new Timer(_ => SendSignals(-1), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }

        class AndroidPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired
            {
                get { return false; }
            }

            public OSAppTheme RequestedTheme
            {
                // This stub always answers Light, whereas the real Android service reads the
                // night-mode bits of the current configuration.
                get { return OSAppTheme.Light; }
            }

            public string RuntimePlatform
            {
                get { return Device.Android; }
            }

            public void BeginInvokeOnMainThread(Action action)
            {
                action();
            }

            public Ticker CreateTicker()
            {
                return new TimerTicker();
            }

            public Assembly[] GetAssemblies()
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public string GetHash(string input)
            {
                return GetMD5Hash(input);
            }

            public string GetMD5Hash(string input)
            {
                return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Large: return 22;
                    default: return 18;
                }
            }

            public Color GetNamedColor(string name)
            {
                return Color.Default;
            }

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    // A failing HTTP status throws here through GetByteArrayAsync, whereas the
                    // real Android service logs the status and returns null.
                    return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
                }
            }

            public IIsolatedStorageFile GetUserStoreForApplication()
            {
                // Throws in this stub, whereas the real Android service returns the app's isolated
                // storage.
                throw new NotSupportedException("There is no isolated storage on this device.");
            }

            public void OpenUriAction(Uri uri)
            {
                // Throws in this stub, whereas the real Android service starts a view intent for
                // the URI.
                throw new NotSupportedException("There is no browser on this device.");
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    if (!callback())
                    {
                        timer.Dispose();
                    }
                }, null, interval, interval);
            }

            public void QuitApplication()
            {
            }

            /// <summary>
            /// Native views here have no content of their own to measure, so they ask for the size
            /// the element requests.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                return new SizeRequest(new Size(Math.Max(0, view.WidthRequest), Math.Max(0, view.HeightRequest)));
            }
        }
    }
}
