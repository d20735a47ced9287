/*
 * Custom MAUI permission for Android's POST_NOTIFICATIONS, which needs a runtime grant only on API
 * 33 and later; on earlier versions, checks and requests report Granted. RequestAsync shows the
 * system prompt and returns a task held in a static TaskCompletionSource, which completes when
 * MainActivity forwards OnRequestPermissionsResult. Only one request can be pending at a time:
 * starting another cancels the earlier task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Microsoft.Maui.ApplicationModel;

namespace Lanvitra.Talnelor.Client.Services;

public class NotificationPermission : Permissions.BasePermission
{
    /// <summary>
    /// A distinct code ensures that results from other requests, such as the code-0 request in
    /// LocalNotificationService, are ignored.
    /// </summary>
    private const int RequestCode = 10042;
    /// <summary>
    /// The field is static so the static result callback can reach a request started from any
    /// instance; it stays null until the first request.
    /// </summary>
    static TaskCompletionSource<PermissionStatus>? _tcs;

    public (string androidPermission, bool isRuntime)[] RequiredPermissions =>
        new[] { ("android.permission.POST_NOTIFICATIONS", true) };

    public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
    {
        if (requestCode != RequestCode || _tcs is null)
            return;

        // An empty result array, which Android delivers when a request is interrupted, counts as
        // Denied.
        bool granted = grantResults.Length > 0 && grantResults[0] == Permission.Granted;
        _tcs.TrySetResult(granted ? PermissionStatus.Granted : PermissionStatus.Denied);
    }

    public override Task<PermissionStatus> CheckStatusAsync()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            var ctx = Android.App.Application.Context;
            var granted = ContextCompat.CheckSelfPermission(ctx, "android.permission.POST_NOTIFICATIONS") == Permission.Granted;
            return Task.FromResult(granted ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        return Task.FromResult(PermissionStatus.Granted);
    }

    public override Task<PermissionStatus> RequestAsync()
    {
        if (!OperatingSystem.IsAndroidVersionAtLeast(33))
            return Task.FromResult(PermissionStatus.Granted);

        var activity = Platform.CurrentActivity;
        if (activity is null)
            throw new InvalidOperationException("CurrentActivity در دسترس نیست.");

        // Cancelling makes an earlier caller's await throw TaskCanceledException instead of
        // hanging.
        if (_tcs is not null && !_tcs.Task.IsCompleted)
            _tcs.TrySetCanceled();

        _tcs = new TaskCompletionSource<PermissionStatus>();

        ActivityCompat.RequestPermissions(
            activity,
            new[] { "android.permission.POST_NOTIFICATIONS" },
            RequestCode
        );

        return _tcs.Task;
    }

    public override void EnsureDeclared()
    {
        if (!OperatingSystem.IsAndroidVersionAtLeast(33))
            return;

        var context = Android.App.Application.Context;
        var pm = context.PackageManager;
        var pkg = pm?.GetPackageInfo(context.PackageName!, PackageInfoFlags.Permissions);

        // The != true comparison also throws when the package info or its permission list is null.
        if (pkg?.RequestedPermissions?.Contains("android.permission.POST_NOTIFICATIONS") != true)
        {
            throw new PermissionException("مجوز POST_NOTIFICATIONS در AndroidManifest.xml تعریف نشده است.");
        }
    }

    /// <summary>
    /// Returns false when there is no current activity.
    /// </summary>
    public override bool ShouldShowRationale()
    {
        var activity = Platform.CurrentActivity;
        return activity is not null && ActivityCompat.ShouldShowRequestPermissionRationale(activity, "android.permission.POST_NOTIFICATIONS");
    }
}
