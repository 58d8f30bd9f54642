// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init: installs a platform with no display.
// Work for the UI thread goes to a queue that the one driving the app runs (see Screen); animations
// finish at once; dialogs are answered through Screen. The device is a phone, or a tablet where the
// environment variable ANDROID_IDIOM is Tablet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    /// <summary>
    /// Sets up platform services, device info, system resources, the property store and dialog
    /// routing for a platform with no display. Unlike Xamarin.Forms on Android, nothing here
    /// queries the device or creates native views.
    /// </summary>
    public static class Forms
    {
        static readonly object dialogSubscriber = new object();

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Screen.Start(activity);
            Device.PlatformServices = new PlatformServices();
            var tablet = string.Equals(Environment.GetEnvironmentVariable("ANDROID_IDIOM"), "Tablet", StringComparison.OrdinalIgnoreCase);
            Device.SetIdiom(tablet ? TargetIdiom.Tablet : TargetIdiom.Phone);
            Device.Info = new ScreenInfo(tablet);
            // Returns an empty dictionary here, so the Device.Styles keys that Android's provider
            // fills are missing.
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertyStore());
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });

            MessagingCenter.Unsubscribe<Page, AlertArguments>(dialogSubscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(dialogSubscriber, Page.ActionSheetSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(dialogSubscriber, Page.AlertSignalName, Screen.OnAlert);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(dialogSubscriber, Page.ActionSheetSignalName, Screen.OnActionSheet);
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => Environment.CurrentManagedThreadId != Screen.UiThreadId;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// Always Light here, where Android's platform services follow the night mode of the
            /// device configuration.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => Screen.Post(action);

            public Ticker CreateTicker() => new NoAnimationTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Union(new[] { typeof(Xaml.Extensions).Assembly }).ToArray();

            /// <summary>
            /// Android's text sizes in scaled pixels.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Caption: return 12;
                    default: return 14;
                }
            }

            /// <summary>
            /// Every view measures 40 by 20 here, whatever its content or constraints; on Android
            /// the view's renderer measures the native view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(40, 20));

            public void StartTimer(TimeSpan interval, Func<bool> callback) => Screen.StartTimer(interval, callback);

            public Color GetNamedColor(string name) => Color.Default;

            /// <summary>
            /// These members throw here, where Android computes hashes, downloads streams and opens
            /// links.
            /// </summary>
            public string GetHash(string input) => throw new NotSupportedException();

            public string GetMD5Hash(string input) => throw new NotSupportedException();

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            public void OpenUriAction(Uri uri) => throw new NotSupportedException();

            public void QuitApplication() => throw new NotSupportedException();
        }

        /// <summary>
        /// The screen in device-independent units: a phone of 360 x 640 held upright, or a tablet
        /// of 1280 x 800 held across, both at density 2.
        /// </summary>
        class ScreenInfo : DeviceInfo
        {
            /// <summary>
            /// Sizes are fixed here rather than read from the display metrics as on Android.
            /// </summary>
            public ScreenInfo(bool tablet)
            {
                ScaledScreenSize = tablet ? new Size(1280, 800) : new Size(360, 640);
                CurrentOrientation = tablet ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;
            }

            public override Size PixelScreenSize => new Size(ScaledScreenSize.Width * ScalingFactor, ScaledScreenSize.Height * ScalingFactor);

            public override Size ScaledScreenSize { get; }

            public override double ScalingFactor => 2;
        }

        /// <summary>
        /// Reports animations as switched off, so Forms runs each to its end at once.
        /// </summary>
        class NoAnimationTicker : Ticker
        {
            public override bool SystemEnabled => false;

            protected override void DisableTimer()
            {
            }

            protected override void EnableTimer()
            {
            }
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>
        /// Keeps Application.Properties in a file of the app's files folder, as Android does.
        /// </summary>
        class PropertyStore : IDeserializer
        {
            static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PropertyStore.forms");

            static DataContractSerializer Serializer => new DataContractSerializer(typeof(Dictionary<string, object>));

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                if (!File.Exists(FilePath))
                {
                    return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
                }
                using (var stream = File.OpenRead(FilePath))
                {
                    return Task.FromResult((IDictionary<string, object>)Serializer.ReadObject(stream));
                }
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                using (var stream = File.Create(FilePath))
                {
                    Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
                }
                return Task.CompletedTask;
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Sends continuations of awaits made on the UI thread back to the UI queue.
    /// </summary>
    class UiSynchronizationContext : System.Threading.SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Screen.Post(() => d(state));

        public override System.Threading.SynchronizationContext CreateCopy() => this;
    }
}
