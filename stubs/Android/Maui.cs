// Stand-in for MAUI's Android layer (MauiApplication, MauiAppCompatActivity, Platform.CurrentActivity):
// it builds the app, makes its window and gives the window, the Shell, the page and its WebView the
// phone's handlers, as MAUI does on a phone.
using System.Reflection;
using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformExtensions
    {
        static Activity? currentActivity;

        extension(Platform)
        {
            public static Activity? CurrentActivity { get => currentActivity; set => currentActivity = value; }
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        /// <summary>
        /// Handle and ownership are ignored here, whereas on Android they are passed to the base
        /// Java object.
        /// </summary>
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
        {
        }

        public static MauiApplication Current { get; private set; } = null!;
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            DispatcherProvider.SetCurrent(Phone.Looper.Prepare());
            Current = this;
            Context = this;
            Set(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
            Set(typeof(Launcher), "SetDefault", new PhoneBrowser());
            Set(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
        }

        static void Set(Type type, string setter, object value) =>
            type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [value]);
    }

    public class MauiAppCompatActivity : Activity
    {
        string? screen;

        /// <summary>The page on the screen.</summary>
        public Page Page { get; private set; } = null!;

        /// <summary>
        /// Handlers go only to the window, the Shell, the current page and its WebViews. MAUI gives
        /// every element on the page a platform handler.
        /// </summary>
        public virtual void OnCreate(Bundle? savedInstanceState)
        {
            ApplicationModel.Platform.CurrentActivity = this;
            var context = new MauiContext(new PhoneServices(MauiApplication.Current.Services));
            var window = (Window)MauiApplication.Current.Application.CreateWindow(new ActivationState(context));
            Attach(window, new PhoneElementHandler(), context);
            var shell = (Shell)window.Page!;
            Attach(shell, new PhoneViewHandler(), context);
            Page = (Page)((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            Attach(Page, new PhoneViewHandler(), context);
            foreach (var webView in Page.GetVisualTreeDescendants().OfType<WebView>())
                Attach(webView, new PhoneWebViewHandler(), context);
            Phone.Looper.Idle += Draw;
            Draw();
        }

        /// <summary>The back key goes to the page; the app is left when the page does not handle it.</summary>
        public void OnKeyDown(Keycode keyCode)
        {
            if (keyCode == Keycode.Back && !Page.SendBackButtonPressed())
                Finish();
        }

        /// <summary>Back from another app's screen: the window resumes, as MAUI's OnRestart does.</summary>
        public override void OnRestart() => ((IWindow)Page.Window).Resumed();

        static void Attach(IElement element, IElementHandler handler, IMauiContext context)
        {
            handler.SetMauiContext(context);
            element.Handler = handler;
        }

        /// <summary>The screen shows the splash until the WebView is visible, then the WebView's page.</summary>
        void Draw()
        {
            var views = Page.GetVisualTreeDescendants();
            var webView = views.OfType<WebView>().First();
            var now = webView.IsVisible ? ((PhoneWebViewHandler)webView.Handler!).Describe() : $"splash: {views.OfType<Image>().First().Source}";
            if (now != screen)
                Phone.Show(screen = now);
        }
    }

    /// <summary>The app's services, and the phone's alert dialog for DisplayAlert.</summary>
    sealed class PhoneServices(IServiceProvider services) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey is "Microsoft.Maui.Controls.DisplayAlert"
                ? new Func<Page, AlertArguments, Task<bool>>(async (_, alert) =>
                    await Phone.Ask($"alert: {alert.Title}: {alert.Message}", alert.Accept, alert.Cancel) == alert.Accept)
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType}.");
    }

    sealed class PhoneElementHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
    {
        protected override object CreatePlatformElement() => new();
    }

    sealed class PhoneViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>())
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>The installed package's name and version, from its manifest.</summary>
    sealed class PhoneAppInfo : IAppInfo
    {
        static PackageInfo Package => Android.App.Application.Context.PackageManager!.GetPackageInfo(Android.App.Application.Context.PackageName!, 0);

        public string PackageName => Package.PackageName!;
        public string Name => Package.PackageName!;
        public string VersionString => Package.VersionName!;
        public Version Version => Version.Parse(VersionString);
        /// <summary>
        /// Throws here, whereas MAUI gives the package's version code.
        /// </summary>
        public string BuildString => throw new NotSupportedException();
        /// <summary>
        /// Always Light here, whereas MAUI follows the system's dark mode setting.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        /// <summary>
        /// Throws here, whereas MAUI opens the app's settings screen.
        /// </summary>
        public void ShowSettingsUI() => throw new NotSupportedException();
    }

    /// <summary>The phone's browser: it opens web addresses, and nothing on the phone opens other schemes.</summary>
    sealed class PhoneBrowser : ILauncher
    {
        /// <summary>
        /// Only http and https open here. MAUI instead asks Android whether any installed app
        /// handles the address.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri.Scheme is "http" or "https");

        public async Task<bool> OpenAsync(Uri uri)
        {
            if (!await CanOpenAsync(uri))
                throw new InvalidOperationException($"No app on the phone opens {uri}.");
            Phone.Show($"browser: {uri}");
            return true;
        }

        public Task<bool> OpenAsync(OpenFileRequest request) => throw new NotSupportedException();

        public async Task<bool> TryOpenAsync(Uri uri) => await CanOpenAsync(uri) && await OpenAsync(uri);
    }

    sealed class PhoneDeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// These values are fixed here. MAUI reads the model, manufacturer, name and version from
        /// the device.
        /// </summary>
        public string Model => "Phone";
        public string Manufacturer => "Stand-in";
        public string Name => "Phone";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }
}
