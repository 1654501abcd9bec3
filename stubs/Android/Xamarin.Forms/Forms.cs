// Stands in for Xamarin.Forms.Forms of the Xamarin.Forms Android platform (assembly
// Xamarin.Forms.Platform.Android): Init keeps the activity as Forms.Context and gives Xamarin.Forms
// its platform services - the main thread is the main Looper (Device.BeginInvokeOnMainThread,
// Device.StartTimer, animation ticks), RuntimePlatform is "Android" - and the system resources.
// There are no native renderers: pages and views exist only as Xamarin.Forms objects.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
            {
                return;
            }
            Device.PlatformServices = new AndroidPlatformServices();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new AndroidSystemResourcesProvider());
            // Registers the effects the assemblies export ([ExportEffect] with [ResolutionGroupName]);
            // there are no renderers to register.
            Registrar.RegisterAll(new Type[0]);
            IsInitialized = true;
        }

        sealed class AndroidPlatformServices : IPlatformServices
        {
            static readonly HttpClient http = new HttpClient();

            static Handler MainHandler => new Handler(Looper.MainLooper);

            public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

            public string RuntimePlatform => Device.Android;

            public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

            public void BeginInvokeOnMainThread(Action action)
            {
                MainHandler.Post(action);
            }

            /// <summary>
            /// The callback runs on the main thread every interval for as long as it returns true.
            /// </summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                var handler = MainHandler;
                var millis = (long)interval.TotalMilliseconds;
                Action tick = null;
                tick = () =>
                {
                    if (callback())
                    {
                        handler.PostDelayed(tick, millis);
                    }
                };
                handler.PostDelayed(tick, millis);
            }

            public Ticker CreateTicker()
            {
                return new LooperTicker();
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
                using (var md5 = MD5.Create())
                {
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
                }
            }

            /// <summary>
            /// Android's text sizes in dp.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro:
                        return 10;
                    case NamedSize.Small:
                        return 14;
                    case NamedSize.Medium:
                        return 17;
                    case NamedSize.Large:
                        return 22;
                    case NamedSize.Body:
                        return 16;
                    case NamedSize.Header:
                        return 96;
                    case NamedSize.Title:
                        return 24;
                    case NamedSize.Subtitle:
                        return 16;
                    case NamedSize.Caption:
                        return 12;
                    default:
                        return 14;
                }
            }

            public Color GetNamedColor(string name)
            {
                return Color.Default;
            }

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                var response = await http.GetAsync(uri, cancellationToken);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync();
            }

            public IIsolatedStorageFile GetUserStoreForApplication()
            {
                throw new NotSupportedException("No isolated storage on this platform stand-in.");
            }

            /// <summary>
            /// There is no browser: the link is printed as one stdout line "open-uri {...}".
            /// </summary>
            public void OpenUriAction(Uri uri)
            {
                global::Android.HostOutput.Line("open-uri", new { uri = uri.ToString() });
            }

            public void QuitApplication()
            {
                (Context as global::Android.App.Activity)?.Finish();
            }

            /// <summary>
            /// Without native views nothing has a measured size.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                return new SizeRequest(Size.Zero);
            }
        }

        /// <summary>
        /// Animation frames every 16 ms on the main thread while animations run.
        /// </summary>
        sealed class LooperTicker : Ticker
        {
            Timer timer;

            protected override void EnableTimer()
            {
                timer = new Timer(_ => new Handler(Looper.MainLooper).Post(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        sealed class AndroidSystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }
    }
}
