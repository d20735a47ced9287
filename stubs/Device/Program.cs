// The phone (stand-in): Android starts the app's [Application] class, then its launcher [Activity];
// then the console is the phone's screen and touch. A typed line answers the dialog on the screen,
// else it is a touch: "tap N" (link N of the page), "back", "refresh" (pull to refresh).
using System.Reflection;
using System.Text;
using Android;
using Android.App;
using Android.Runtime;
using Android.Views;
using Microsoft.Maui;

Console.OutputEncoding = new UTF8Encoding(false);
Console.InputEncoding = new UTF8Encoding(false);
var app = Assembly.Load("Lanvitra.Talnelor.Client").GetTypes();
var application = (Android.App.Application)Activator.CreateInstance(app.Single(t => t.IsDefined(typeof(ApplicationAttribute))), IntPtr.Zero, JniHandleOwnership.DoNotTransfer)!;
application.OnCreate();
var activity = (MauiAppCompatActivity)Activator.CreateInstance(app.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true))!;
activity.OnCreate(null);

new Thread(() =>
{
    while (Console.ReadLine()?.Trim() is { } line)
        Phone.Looper.Dispatch(() => Touch(line));
    Environment.Exit(0);
}) { IsBackground = true }.Start();
Phone.Looper.Loop();

void Touch(string line)
{
    if (Phone.Answer(line))
        return;
    var views = activity.Page.GetVisualTreeDescendants();
    if (line == "back")
        activity.OnKeyDown(Keycode.Back);
    else if (line == "refresh")
        views.OfType<RefreshView>().First().IsRefreshing = true;
    else if (line.StartsWith("tap ") && int.TryParse(line[4..], out var n))
        ((PhoneWebViewHandler)views.OfType<WebView>().First().Handler!).Tap(n);
}
