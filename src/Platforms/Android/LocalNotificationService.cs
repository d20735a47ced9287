/*
 * Posts Android notifications on a "default" channel; tapping one reopens MainActivity. A separate
 * static helper asks for the POST_NOTIFICATIONS permission on Android 13 and later.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using Lanvitra.Talnelor.Client.Services;
using Microsoft.Maui.ApplicationModel;

namespace Lanvitra.Talnelor.Client.Platforms.Android
{
    public class LocalNotificationService : ILocalNotificationService
    {
        public void ShowNotification(string title, string message)
        {
            // Creating a channel whose id already exists leaves the existing channel in place, so
            // repeating this on every call does not add channels.
            var channel = new NotificationChannel("default", "General", NotificationImportance.Default);
            var manager = (NotificationManager?)global::Android.App.Application.Context.GetSystemService(Context.NotificationService);
            manager!.CreateNotificationChannel(channel);

            var intent = new Intent(global::Android.App.Application.Context, typeof(MainActivity));
            // Together with MainActivity's SingleTop launch mode, these flags bring the running
            // activity forward instead of starting another one.
            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);

            // Android 12 and later require an explicit mutability flag on a PendingIntent;
            // UpdateCurrent refreshes an existing pending intent for request code 0 with this
            // intent's data.
            PendingIntent pendingIntent = PendingIntent.GetActivity(global::Android.App.Application.Context, 0, intent, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);

            // نوتیف با آیکون استاندارد Android
            var builder = new NotificationCompat.Builder(global::Android.App.Application.Context, "default")
                .SetContentTitle(title)
                .SetContentText(message)
                .SetSmallIcon(Resource.Drawable.notification_icon_background)
                .SetContentIntent(pendingIntent)
                .SetAutoCancel(true);

            var nm = NotificationManagerCompat.From(global::Android.App.Application.Context);
            // The fixed id 1 means a new notification replaces any that is still shown.
            nm.Notify(1, builder.Build());
        }

        /// <summary>
        /// This uses request code 0, so NotificationPermission, which completes only for its own
        /// code, ignores the result.
        /// </summary>
        public static void RequestNotificationPermission()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            {
                if (Platform.CurrentActivity?.CheckSelfPermission(global::Android.Manifest.Permission.PostNotifications) != Permission.Granted)
                {
                    Platform.CurrentActivity?.RequestPermissions(new[] { global::Android.Manifest.Permission.PostNotifications }, 0);
                }
            }
        }
    }
}
