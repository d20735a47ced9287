using static Lanvitra.Talnelor.Client.Tests.PhoneRun;

namespace Lanvitra.Talnelor.Client.Tests;

/// <summary>The app's jobs, as a user does them on the phone.</summary>
public class AppOnPhoneTests
{
    [Fact]
    public void Start_ShowsTheSplash_ThenThePortalsPage()
    {
        using var phone = new PhoneRun(Page("<a href='news.html'>News</a>"));
        Assert.StartsWith("splash:", phone.Until("splash:")[0]);
        // Describe prints each link's resolved Href, so the relative news.html shows under the
        // portal's address.
        Assert.Equal("  [1] News -> " + phone.Url + "/news.html", phone.Until("[1] News", NoNotifications)[^1]);
    }

    [Fact]
    public void LinkFilter_KeepsPortalLinks_SendsOthersToTheBrowser_AndAlertsOnABadAddress()
    {
        using var phone = new PhoneRun(Page("<a href='https://example.org/'>Out</a><a href='news.html'>News</a>"));
        // The host a..b.com has an empty label between its dots, so tapping it must raise the
        // app's alert naming WebView_Navigated and Invalid URI.
        phone.Write("news.html", Page("<a href='http://a..b.com/'>Bad</a>"));
        phone.Until("[2] News", NoNotifications);
        // Link 1 is the outside address, so it must produce PhoneBrowser's "browser: " line
        // instead of loading in the WebView.
        phone.Type("tap 1");
        phone.Until("browser: https://example.org/");
        phone.Type("tap 2");
        Assert.Equal($"page: {phone.Url}/news.html", phone.Until("page: ")[^1]);
        phone.Type("tap 1");
        phone.Until("alert: خطا در WebView_Navigated: Invalid URI");
    }

    [Fact]
    public void FailedLoad_RetryReloads_AndCloseEndsTheApp()
    {
        // Nothing is expected to answer on port 1 of the loopback address, so the load fails and
        // Go reports Failure.
        using var phone = new PhoneRun(Page("<a href='http://127.0.0.1:1/'>Down</a>"));
        phone.Until("[1] Down", NoNotifications);
        phone.Type("tap 1");
        phone.Until("alert: عدم دسترسی به اینترنت");
        // Typing the retry button's text answers the alert. The reload fails again, so the same
        // alert must come back.
        phone.Type("تلاش مجدد");
        phone.Until("alert: عدم دسترسی به اینترنت");
        phone.Type("بستن برنامه");
        // In the stubs, only Process.KillProcess prints "app: exit".
        phone.Until("app: exit");
    }

    [Fact]
    public void PullToRefresh_ReloadsThePage()
    {
        using var phone = new PhoneRun(Page("<a href='news.html'>News</a>"));
        phone.Until("[1] News", NoNotifications);
        // The index is rewritten after the first load, so only a reload can show the FAQ link.
        phone.Write("index.html", Page("<a href='faq.html'>FAQ</a>"));
        phone.Type("refresh");
        phone.Until("[1] FAQ");
    }

    [Fact]
    public void Back_GoesThroughTheHistory_ThenLeavesTheApp()
    {
        using var phone = new PhoneRun(Page("<a href='news.html'>News</a>"));
        phone.Write("news.html", Page("<a href='index.html'>Home</a>"));
        phone.Until("[1] News", NoNotifications);
        phone.Type("tap 1");
        phone.Until("[1] Home");
        phone.Type("back");
        phone.Until("[1] News");
        // The history is now empty, so the page does not take the back key, and Finish prints
        // "app: closed".
        phone.Type("back");
        phone.Until("app: closed");
    }

    [Fact]
    public void AfterLoad_LinksLoseTargetBlank()
    {
        using var phone = new PhoneRun(Page("<a href='https://example.org/' target='_blank'>Out</a>"));
        // Describe adds " target=" only when the attribute is present, so its absence shows that
        // the app removed it after loading.
        Assert.DoesNotContain("target=", phone.Until("[1] Out", NoNotifications)[^1]);
    }

    [Fact]
    public void UpdateCheck_OffersTheNewerVersion_AndOpensItsDownloadAddress()
    {
        using var phone = new PhoneRun(Page(""), "2.0");
        phone.Write("client/androidurl", "https://example.org/app.apk");
        phone.Until("alert: به روز رسانی: نسخه 2.0 در دسترس شده", NoNotifications);
        phone.Type("بله");
        phone.Until("browser: https://example.org/app.apk", NoNotifications);
    }

    [Fact]
    public void UpdateCheck_StaysSilentWhenTheVersionIsTheSame()
    {
        using var phone = new PhoneRun(Page("<a href='news.html'>News</a>"));
        phone.Until("[1] News", NoNotifications);
        phone.Type("back");
        Assert.DoesNotContain(phone.Until("app: closed"), line => line.Contains("به روز رسانی"));
    }

    [Theory]
    [InlineData(null, "alert: خطا: خطایی در دریافت نسخه جدید رخ داد: Response status code does not indicate success: 404")]
    [InlineData("", "alert: خطا: متاسفانه خطایی در دریافت نسخه جدید رخ داد")]
    public void UpdateCheck_AlertsWhenTheDownloadAddressFails(string? address, string alert)
    {
        using var phone = new PhoneRun(Page(""), "2.0");
        // With null, no androidurl file exists and the portal answers 404. With an empty string,
        // the file exists but is empty.
        if (address is not null)
            phone.Write("client/androidurl", address);
        phone.Until("alert: به روز رسانی", NoNotifications);
        phone.Type("بله");
        phone.Until(alert, NoNotifications);
    }

    [Fact]
    public void NotificationPermission_Refused_OffersTheAppsSettings()
    {
        using var phone = new PhoneRun(Page(""));
        phone.Until("permission: allow com.lanvitra.talnelor.client android.permission.POST_NOTIFICATIONS", (AskPermission, "بله"));
        phone.Type("deny");
        phone.Until("alert: مجوز داده نشد");
        phone.Type("رفتن به تنظیمات");
        // The settings button reaches Context.StartActivity, which shows the intent's action and
        // package URI as a "screen: " line.
        phone.Until("screen: android.settings.APPLICATION_DETAILS_SETTINGS package:com.lanvitra.talnelor.client");
    }

    [Fact]
    public void Polling_PostsOneNotificationWhenACountRises_AndNoneWhileDisabled()
    {
        using var phone = new PhoneRun(Page("<a href='inbox.html'>Inbox 1</a>", "{ IsEnable: true, Notifications: 1 }"));
        phone.Until("permission:", (AskPermission, "بله"));
        phone.Type("allow");
        Thread.Sleep(1000);
        phone.Write("index.html", Page("<a href='inbox.html'>Inbox 5</a>", "{ IsEnable: false, Notifications: 5 }"));
        phone.Type("refresh");
        phone.Until("[1] Inbox 5");
        // The wait lasts more than ten seconds, so the app's polling can read the disabled state,
        // in which the rise to 5 must post nothing.
        Thread.Sleep(11000);
        phone.Write("index.html", Page("<a href='inbox.html'>Inbox 2</a>", "{ IsEnable: true, Notifications: 2, Tickets: 0 }"));
        phone.Type("refresh");
        // Only the last notification line is checked, and it must carry id 1.
        Assert.Equal("notification 1: ثروتمندی: 2 پیام از کاربران دارید", phone.Until("notification ")[^1]);
    }
}
