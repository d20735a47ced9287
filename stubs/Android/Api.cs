// Stand-in for Android's API (Android.*, AndroidX.*, Java.Lang) as the app calls it: called members
// only, each doing the phone's work (see Phone).
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

/// <summary>
/// Stand-in for System.OperatingSystem's Android check: the phone's API level answers it.
/// </summary>
public static class OperatingSystem
{
    /// <summary>
    /// Only the API level is compared here, and minor, build and revision are ignored. .NET's own
    /// check compares those parts of the version as well.
    /// </summary>
    public static bool IsAndroidVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) =>
        (int)Build.VERSION.SdkInt >= major;
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
        public class Drawable
        {
            public const int notification_icon_background = 0x7f080001;
        }
    }
}

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Views
{
    public enum Keycode { Back = 4 }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 34 here, whereas Android reports the device's level. Every SdkInt check
            /// in this stub therefore takes the API 33 and above path.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        /// <summary>
        /// The pid is ignored and the whole process ends with code 0, whereas Android kills only
        /// the process with that pid.
        /// </summary>
        public static void KillProcess(int pid)
        {
            Phone.Show("app: exit");
            Environment.Exit(0);
        }
    }

    public class Bundle
    {
    }
}

namespace Android.Net
{
    public class Uri(string text)
    {
        public static Uri Parse(string text) => new(text);

        public override string ToString() => text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000 }

    public class Intent
    {
        public Intent(Context context, Type type) => Component = type.FullName;

        public Intent(string action, Android.Net.Uri? uri)
        {
            Action = action;
            Data = uri;
        }

        public string? Action { get; }
        public string? Component { get; }
        public Android.Net.Uri? Data { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags) => SetFlags(Flags | flags);
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";

        public string? PackageName => PackageManager.Installed.PackageName;

        public PackageManager? PackageManager { get; } = new();

        /// <summary>
        /// Only the notification service is known here, and any other name gives null. Android
        /// returns its other system services.
        /// </summary>
        public object? GetSystemService(string name) => name == NotificationService ? NotificationManager.Instance : null;

        /// <summary>
        /// The phone opens the screen that the intent names over the app: there the user may allow the
        /// app's notifications, and back restarts the app's activity.
        /// </summary>
        public async void StartActivity(Intent intent)
        {
            while (await Phone.Ask($"screen: {intent.Action ?? intent.Component} {intent.Data}", "allow notifications", "back") != "back")
                Phone.Granted.Add(Android.Manifest.Permission.PostNotifications);
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity?.OnRestart();
        }

        public Permission CheckSelfPermission(string permission) =>
            Phone.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum PackageInfoFlags { Permissions = 0x1000 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    public class PackageInfo
    {
        public string? PackageName { get; init; }
        public string? VersionName { get; init; }
        public IList<string>? RequestedPermissions { get; init; }
    }

    public class PackageManager
    {
        /// <summary>The installed package, as the app's AndroidManifest.xml beside the built app declares it.</summary>
        internal static readonly PackageInfo Installed = Read(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));

        /// <summary>
        /// The flags are ignored, so RequestedPermissions is always filled. An unknown package
        /// throws ArgumentException here, whereas Android throws
        /// PackageManager.NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) =>
            packageName == Installed.PackageName ? Installed : throw new ArgumentException($"{packageName} is not installed.");

        static PackageInfo Read(string path)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(path).Root!;
            return new()
            {
                PackageName = (string?)manifest.Attribute("package"),
                VersionName = (string?)manifest.Attribute(android + "versionName"),
                RequestedPermissions = manifest.Elements("uses-permission").Select(p => (string)p.Attribute(android + "name")!).ToList()
            };
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; protected set; } = null!;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        /// <summary>
        /// The system dialog asks for each permission that is declared and not yet granted; the result
        /// comes back later on the UI thread, as on a phone.
        /// </summary>
        public async void RequestPermissions(string[] permissions, int requestCode)
        {
            await Task.Yield();
            var results = new Permission[permissions.Length];
            for (int i = 0; i < permissions.Length; i++)
            {
                var permission = permissions[i];
                if (CheckSelfPermission(permission) != Permission.Granted && PackageManager.Installed.RequestedPermissions!.Contains(permission))
                    (await Phone.Ask($"permission: allow {PackageName} {permission}?", "allow", "deny") == "allow" ? Phone.Granted : Phone.Denied).Add(permission);
                results[i] = CheckSelfPermission(permission);
            }
            OnRequestPermissionsResult(requestCode, permissions, results);
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public virtual void OnRestart()
        {
        }

        public bool ShouldShowRequestPermissionRationale(string permission) => Phone.Denied.Contains(permission);

        /// <summary>
        /// Ends the whole process. Android's Finish closes only this activity and leaves the
        /// process running.
        /// </summary>
        public void Finish()
        {
            Phone.Show("app: closed");
            Environment.Exit(0);
        }
    }

    public enum NotificationImportance { Default = 3 }

    public class NotificationChannel(string id, string name, NotificationImportance importance)
    {
        public string Id => id;
        public string Name => name;
        public NotificationImportance Importance => importance;
    }

    public class NotificationManager
    {
        internal static readonly NotificationManager Instance = new();
        internal readonly Dictionary<string, NotificationChannel> Channels = [];

        /// <summary>
        /// A channel with an existing id is replaced whole here. Android keeps the existing
        /// channel's importance and updates only its name and description.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) => Channels[channel.Id] = channel;
    }

    public record Notification(string ChannelId, string? Title, string? Text, int SmallIcon, PendingIntent? ContentIntent, bool AutoCancel);

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public class PendingIntent(Intent intent)
    {
        public Intent Intent => intent;

        /// <summary>
        /// Context, request code and flags are ignored here. Android returns the existing
        /// PendingIntent for an equal intent and request code instead of a new one.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            activity.RequestPermissions(permissions, requestCode);

        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) =>
            activity.ShouldShowRequestPermissionRationale(permission);
    }

    public static class NotificationCompat
    {
        public class Builder
        {
            readonly string channelId;
            string? title, text;
            int icon;
            PendingIntent? intent;
            bool autoCancel;

            public Builder(Context context, string channelId) => this.channelId = channelId;

            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentText(string text) { this.text = text; return this; }
            public Builder SetSmallIcon(int icon) { this.icon = icon; return this; }
            public Builder SetContentIntent(PendingIntent intent) { this.intent = intent; return this; }
            public Builder SetAutoCancel(bool autoCancel) { this.autoCancel = autoCancel; return this; }

            public Notification Build() => new(channelId, title, text, icon, intent, autoCancel);
        }
    }

    public class NotificationManagerCompat(Context context)
    {
        public static NotificationManagerCompat From(Context context) => new(context);

        /// <summary>
        /// Shows the notification in the phone's shade, in place of the one with the same id. Nothing is
        /// posted without its channel or, on API 33 and above, without the POST_NOTIFICATIONS grant.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            if (!NotificationManager.Instance.Channels.ContainsKey(notification.ChannelId) ||
                (int)Build.VERSION.SdkInt >= 33 && context.CheckSelfPermission(Android.Manifest.Permission.PostNotifications) != Permission.Granted)
                return;
            Android.Phone.Show($"notification {id}: {notification.Title}: {notification.Text?.ReplaceLineEndings(" | ")}");
        }
    }
}
