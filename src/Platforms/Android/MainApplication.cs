/*
 * Android application entry point that hands app construction to MauiProgram.CreateMauiApp.
 */
using Android.App;
using Android.Runtime;

namespace Lanvitra.Talnelor.Client.Platforms.Android
{
    [Application]
    public class MainApplication : MauiApplication
    {
        /// <summary>
        /// The Android runtime uses this handle constructor to create the managed object.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
        {
            return MauiProgram.CreateMauiApp();
        }
    }
}
