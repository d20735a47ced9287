/*
 * Tests call the notification permission code directly against a fresh MainActivity, then answer
 * each system dialog it raises with "deny" through Phone.Answer, allowing up to five seconds.
 */
using Android;
using Android.Content.PM;
using Lanvitra.Talnelor.Client.Platforms.Android;
using Lanvitra.Talnelor.Client.Services;

namespace Lanvitra.Talnelor.Client.Tests;

/// <summary>Rules with no screen of their own, called directly; each answers the phone's dialogs it causes.</summary>
public class NotificationPermissionTests
{
    [Fact]
    public void RequestNotificationPermission_ShowsTheSystemDialogWhileTheGrantIsMissing()
    {
        Platform.CurrentActivity = new MainActivity();
        LocalNotificationService.RequestNotificationPermission();
        Assert.True(SpinWait.SpinUntil(() => Phone.Answer("deny"), 5000));
    }

    [Fact]
    public async Task Results_IgnoreOtherRequestCodes_CountEmptyAsDenied_AndANewRequestCancelsTheOld()
    {
        Platform.CurrentActivity = new MainActivity();
        var first = new NotificationPermission().RequestAsync();
        var second = new NotificationPermission().RequestAsync();
        // Starting a second request cancels the task of the one still pending.
        Assert.True(first.IsCanceled);
        // A result under request code 0 is ignored, so the pending request stays open.
        NotificationPermission.OnRequestPermissionsResult(0, [], [Permission.Granted]);
        Assert.False(second.IsCompleted);
        // Under code 10042, empty grant results count as Denied.
        NotificationPermission.OnRequestPermissionsResult(10042, [], []);
        Assert.Equal(PermissionStatus.Denied, await second);
        // Both requests showed a dialog, so two denials are needed.
        for (int i = 0; i < 2; i++)
            Assert.True(SpinWait.SpinUntil(() => Phone.Answer("deny"), 5000));
    }
}
