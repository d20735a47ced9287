/*
 * Hosts the portal in a WebView behind a splash screen. Navigation to the portal host, its
 * subdomains and one payment domain stays inside the app, while other links open in the system
 * browser. The first successful page load hides the splash, strips target="_blank" from links so
 * they pass through the Navigating filter, and then asks once for notification permission. Once
 * permission is granted, a repeating 10-second timer calls the page's getNotifications() script
 * and raises a local Android notification when any count rises above the last value seen.
 * Separately, on Loaded, the page compares the installed version with the portal's and offers a
 * download link.
 */
using System.Text.Json;
using Lanvitra.Talnelor.Client.Models;
using Lanvitra.Talnelor.Client.Platforms.Android;
using Lanvitra.Talnelor.Client.Services;
using Java.Lang;
using Microsoft.Maui.ApplicationModel;

namespace Lanvitra.Talnelor.Client;

public partial class MainPage : ContentPage
{
    private readonly WebView _webView;
    /// <summary>
    /// The portal's address, from the PORTAL_URL setting; its host and subdomains stay in the app.
    /// </summary>
    private static readonly string PortalUrl = (Environment.GetEnvironmentVariable("PORTAL_URL") ?? "https://portal.example").TrimEnd('/');
    /// <summary>
    /// The trailing slash is trimmed above so that paths appended later, such as
    /// /client/androidversion, join with a single slash. PORTAL_URL must be an absolute URI, or
    /// this Uri constructor throws during static initialization.
    /// </summary>
    private static readonly string PortalHost = new Uri(PortalUrl).Host;
    private readonly RefreshView _refreshView;
    private readonly ContentView _splashView;
    private bool _notificationChecked;

    /// <summary>
    /// These hold the counts from the last poll and stay null until the first one. A lifted
    /// comparison such as 3 &gt; null is false, so the first poll only records a baseline and never
    /// notifies.
    /// </summary>
    private int? _previousAnnouncements;
    private int? _previousNotifications;
    private int? _previousTickets;

    public MainPage()
    {
        InitializeComponent();

        // WebView / Shell header: حذف عنوان منوی پایین (Home) برای نمایش اطلاعات صفحه داخل WebView
        Title = string.Empty;

        // SplashView
        _splashView = new ContentView
        {
            BackgroundColor = Color.FromArgb("#002B40"),
            Content = new Image
            {
                Source = "splash.svg",
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit
            }
        };

        // WebView
        _webView = new WebView
        {
            Source = PortalUrl,
            IsVisible = false
        };

        // IsRefreshing starts as true so the pull-to-refresh spinner shows during the first load;
        // only a successful Navigated turns it off.
        _refreshView = new RefreshView
        {
            Content = _webView,
            Command = new Command(OnRefresh),
            IsRefreshing = true
        };

        // The splash is added first, so it sits under the refresh view; because the WebView stays
        // hidden until the first successful load, the splash is what shows until then.
        var grid = new Grid();
        grid.Children.Add(_splashView);
        grid.Children.Add(_refreshView);
        Content = grid;

        // Loaded runs the version check, which does not wait for the WebView to load.
        Loaded += ContentPage_Loaded;

        _webView.Navigating += WebView_Navigating;
        _webView.Navigated += WebView_Navigated;
    }

    protected override bool OnBackButtonPressed()
    {
        // Consuming the press while the WebView has history makes back step through portal pages;
        // only on the first page does the system back action run.
        if (_webView.CanGoBack)
        {
            _webView.GoBack();
            return true;
        }
        return base.OnBackButtonPressed(); // سیستم عقب‌گرد
    }

    /// <summary>
    /// An exception from an async void handler cannot reach any caller, so each handler here
    /// catches it and shows it in an alert.
    /// </summary>
    private async void ContentPage_Loaded(object? sender, EventArgs e)
    {
        try
        {
            await GetAppVersionAsync();
        }
        catch (System.Exception ex)
        {
            await DisplayAlert("خطا در ContentPage_Loaded", ex.Message, "باشه");
        }
    }

    /// <summary>
    /// The handler returns control to the WebView at its first await, so e.Cancel is set before
    /// awaiting Launcher; setting it after the await would be too late to stop the load.
    /// </summary>
    private async void WebView_Navigating(object? sender, WebNavigatingEventArgs e)
    {
        try
        {
            // جلوگیری از null
            if (string.IsNullOrEmpty(e.Url))
                return;

            // اجازه نمایش blob داخل WebView (دانلود CSV و ...)
            if (e.Url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
                return;

            // A non-empty URL that is not absolute makes this constructor throw, and the catch
            // below reports it in an alert.
            var uri = new Uri(e.Url);

            // چک دامنه‌های مجاز
            bool isAllowed =
                uri.Host.Equals(PortalHost, StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith("." + PortalHost, StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("zarinpal.com", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".zarinpal.com", StringComparison.OrdinalIgnoreCase); // درگاه پرداخت معتبر

            // Suffix checks on "." + PortalHost accept any subdomain but not a host that merely
            // ends with the same letters.
            if (isAllowed)
                return;

            // لینک خارجی → جلوگیری از نمایش داخل WebView
            e.Cancel = true;

            // باز کردن در کروم یا مرورگر دیفالت
            await Launcher.OpenAsync(uri);
        }
        catch (System.Exception ex)
        {
            await DisplayAlert("خطا در WebView_Navigated", ex.Message, "باشه");
        }
    }

    private async void WebView_Navigated(object? sender, WebNavigatedEventArgs e)
    {
        try
        {
            // A load that Navigating cancelled (its host goes to the browser) is no failure.
            if (e.Result == WebNavigationResult.Cancel)
                return;

            // Any other non-success result, such as a load that fails without a network, keeps the
            // splash up and asks the user to retry or quit.
            if (e.Result != WebNavigationResult.Success)
            {
                await AskUserToReloadOrExit();
                return;
            }

            // بعد از موفقیت:
            _refreshView.IsRefreshing = false;
            _webView.IsVisible = true;
            _splashView.IsVisible = false;

            // This runs after every successful load so links on each new page are rewritten; the
            // monitoring call returns at once after its first run.
            await EnableExternalLinksInNavigating();
            await SetupNotificationMonitoringAsync();
        }
        catch (System.Exception ex)
        {
            await DisplayAlert("خطا در WebView_Navigated", ex.Message, "باشه");
        }
    }

    /// <summary>
    /// Pull-to-refresh reloads the current page; its spinner stops in WebView_Navigated on success.
    /// </summary>
    void OnRefresh()
    {
        _webView.Reload();
    }

    /// <summary>
    /// Opens this app's system details screen. NewTask is needed because the application context,
    /// not an activity, starts it.
    /// </summary>
    private static async Task OpenAppSettingsAsync()
    {
        var context = Android.App.Application.Context;

        var intent = new Android.Content.Intent(
            Android.Provider.Settings.ActionApplicationDetailsSettings,
            Android.Net.Uri.Parse("package:" + context.PackageName)
        );

        intent.AddFlags(Android.Content.ActivityFlags.NewTask);

        context.StartActivity(intent);
    }

    /// <summary>
    /// Retry reloads the page, which fires Navigated again and may show this prompt again; the
    /// other button ends the process immediately through the OS.
    /// </summary>
    private async Task AskUserToReloadOrExit()
    {
        bool reload = await DisplayAlert(
            "عدم دسترسی به اینترنت",
            "شما به اینترنت دسترسی ندارید. آیا می‌خواهید دوباره تلاش کنید؟",
            "تلاش مجدد",
            "بستن برنامه"
        );

        if (reload)
        {
            _webView.Reload();
        }
        else
        {
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }
    }

    private async Task SetupNotificationMonitoringAsync()
    {
        if (_notificationChecked)
            return;

        // The flag is set before the permission prompt so later Navigated events, which fire on
        // every page load, never prompt again or start a second timer, even when permission was
        // refused.
        _notificationChecked = true;

        var allowed = await HandleNotificationPermissionAsync();
        if (!allowed)
            return;

        // اول بار فوراً چک کن
        await CheckWebViewNotifications();

        // سپس مانیتورینگ هر 10 ثانیه
        Dispatcher.StartTimer(TimeSpan.FromSeconds(10), () =>
        {
            // The timer callback queues the async check on the main thread instead of awaiting it,
            // and returns true at once so the timer keeps repeating; nothing here stops it.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await CheckWebViewNotifications();
                }
                catch (System.Exception ex)
                {
                    await DisplayAlert("خطا در BeginInvokeOnMainThread", ex.Message, "باشه");
                }
            });

            return true;
        });
    }

    /// <summary>
    /// Returns true only when permission ends up granted: it was already granted, was granted in
    /// the system prompt, or was turned on in settings. Answering No in the app's own dialog
    /// returns false without showing any system prompt.
    /// </summary>
    private async Task<bool> HandleNotificationPermissionAsync()
    {
        var status = await Permissions.CheckStatusAsync<NotificationPermission>();

        // اگر قبلاً داده شده
        if (status == PermissionStatus.Granted)
            return true;

        // نمایش پیام درخواست مجوز
        bool userAccepted = await DisplayAlert(
            "درخواست مجوز اعلان",
            "برای اطلاع‌رسانی رویدادها و پیام‌های مهم، نیاز به فعال‌سازی اعلان‌ها داریم. آیا مایلید مجوز اعلان را فعال کنید؟",
            "بله",
            "خیر"
        );

        if (!userAccepted)
            return false;

        // درخواست مجوز از کاربر
        var newStatus = await Permissions.RequestAsync<NotificationPermission>();

        if (newStatus == PermissionStatus.Granted)
            return true;

        // اگر کاربر رد کرد، پیشنهاد ورود به تنظیمات
        bool goToSettings = await DisplayAlert(
            "مجوز داده نشد",
            "برای فعال‌سازی اعلان‌ها باید از تنظیمات اقدام کنید.",
            "رفتن به تنظیمات",
            "انصراف"
        );

        if (goToSettings)
        {
            // The window resumes when the user comes back from the settings screen.
            var returned = new TaskCompletionSource();
            // The handler is attached before settings open so the resume cannot be missed, and it
            // is removed afterwards so later resumes leave the completed source alone.
            EventHandler onResumed = (_, _) => returned.TrySetResult();
            Window.Resumed += onResumed;
            await OpenAppSettingsAsync();
            await returned.Task;
            Window.Resumed -= onResumed;
        }

        // پس از بازگشت از تنظیمات، دوباره وضعیت چک شود
        var checkAgain = await Permissions.CheckStatusAsync<NotificationPermission>();
        // This is also reached when the user declines the settings dialog; in that case it just
        // rechecks the unchanged status.
        return checkAgain == PermissionStatus.Granted;
    }

    private async Task CheckWebViewNotifications()
    {
        // The portal page must define a getNotifications() function; an empty or whitespace result
        // ends this poll with no change to the stored counts.
        string json = await _webView.EvaluateJavaScriptAsync("getNotifications()");
        if (string.IsNullOrWhiteSpace(json))
            return;

        // Removes the wrapping quotes and unescapes the inner quotes so a string-encoded result
        // becomes plain JSON; for example, a quoted {\"Tickets\":2} becomes {"Tickets":2}.
        json = json.Trim('"').Replace("\\\"", "\"");

        // By default, System.Text.Json matches property names case-sensitively, so the script's
        // keys must be IsEnable, Notifications, Tickets and Announcements. Malformed JSON throws
        // to the caller's catch.
        NotificationsJsonData? data = JsonSerializer.Deserialize<NotificationsJsonData>(json);

        if (data == null)
            return;

        if (!data.IsEnable)
            return;

        // اگر مقدار جدید بزرگ‌تر از قبلی باشد
        if (data.Announcements > _previousAnnouncements ||
            data.Notifications > _previousNotifications ||
            data.Tickets > _previousTickets)
        {
            // Any rise in a count triggers one notification whose body lists every nonzero count,
            // not just the one that rose. For example, with previous values of 2 announcements, 0
            // notifications and 1 ticket, and current values of 3, 0 and 1, the body has a ticket
            // line and an announcement line.
            var notifMessages = new List<string>();

            if (data.Notifications != 0)
                notifMessages.Add($"{data.Notifications} پیام از کاربران دارید");

            if (data.Tickets != 0)
                notifMessages.Add($"{data.Tickets} پیام از پشتیبانی دارید");

            if (data.Announcements != 0)
                notifMessages.Add($"{data.Announcements} اطلاعیه جدید ثبت شده");

            string body = string.Join("\n", notifMessages);

            var service = new LocalNotificationService();
            // LocalNotificationService posts with a fixed id, so each notification replaces the
            // one before it.
            service.ShowNotification("ثروتمندی", body);
        }

        // Disabled data returned above, so the baseline freezes while IsEnable is false.
        _previousAnnouncements = data.Announcements;
        _previousNotifications = data.Notifications;
        _previousTickets = data.Tickets;
    }

    /// <summary>
    /// Versions are compared numerically by component, so 1.10.0 counts as newer than 1.9.0. Any
    /// failure to fetch or parse the latest version ends the check without telling the user.
    /// </summary>
    private async Task GetAppVersionAsync()
    {
        // Unlike the fetched value, an installed version string that cannot be parsed throws here
        // and surfaces as the Loaded alert.
        Version currentVersion = Version.Parse(AppInfo.Current.VersionString);

        string? latest;
        try
        {
            // CustomFetchAsync throws on network errors and on non-success status codes; both are
            // swallowed here.
            latest = await CustomFetchAsync($"{PortalUrl}/client/androidversion");
        }
        catch (System.Exception)
        {
            return; // بدون دخالت کاربر
        }

        if (latest == null)
            return;

        if (!Version.TryParse(latest, out Version? latestVersion))
            return;

        if (currentVersion < latestVersion)
        {
            bool updateNow = await DisplayAlert(
                "به روز رسانی",
                $"نسخه {latest} در دسترس شده، مایل به دانلود آن هستید؟",
                "بله",
                "بعداً"
            );

            if (updateNow)
            {
                try
                {
                    // The download URL is fetched only after the user agrees. A failure while
                    // fetching it lands in the outer catch; a failure while opening it lands in
                    // the inner one.
                    string? downloadUrl = await CustomFetchAsync($"{PortalUrl}/client/androidurl");

                    if (downloadUrl != null)
                    {
                        // فقط در صورت Yes بودن، در یک try مجزا دانلود رو انجام بده
                        try
                        {
                            // Launcher hands the URL to the system; no download happens inside the
                            // app itself.
                            await Launcher.OpenAsync(downloadUrl);
                        }
                        catch (System.Exception ex)
                        {
                            await DisplayAlert("خطا",
                                $"متاسفانه خطایی در دریافت نسخه جدید رخ داد: {ex.Message}\n\nدر صورت تداوم مشکل، لطفاً نسخه جدید را مستقیماً از وب‌سایت ثروتمندی دریافت و نصب کنید.",
                                "باشه");
                        }
                    }
                    else
                    {
                        await DisplayAlert("خطا", "مشکلی در دریافت نسخه جدید رخ داد.\n\nدر صورت تداوم مشکل، لطفاً نسخه جدید را مستقیماً از وب‌سایت ثروتمندی دریافت و نصب کنید.", "باشه");
                    }
                }
                catch (System.Exception ex)
                {
                    await DisplayAlert("خطا", $"خطایی در دریافت نسخه جدید رخ داد: {ex.Message}\n\nدر صورت تداوم مشکل، لطفاً نسخه جدید را مستقیماً از وب‌سایت ثروتمندی دریافت و نصب کنید.", "باشه");
                }
            }
        }
    }

    /// <summary>
    /// Removing target="_blank" makes such links load in this WebView, so they pass through
    /// WebView_Navigating and off-domain links still go to the browser. Links added to the page
    /// later keep their target.
    /// </summary>
    private async Task EnableExternalLinksInNavigating()
    {
        await _webView.EvaluateJavaScriptAsync(@"var links = document.querySelectorAll('a[target=""_blank""]');
links.forEach(function(link) {
    link.removeAttribute('target');
});");
    }

    /// <summary>
    /// Each call uses a fresh HttpClient that is disposed afterwards. EnsureSuccessStatusCode turns
    /// any non-2xx response into an HttpRequestException, and the body is returned untrimmed.
    /// </summary>
    private static async Task<string?> CustomFetchAsync(string url)
    {
        using var client = new HttpClient();
        var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }
}
