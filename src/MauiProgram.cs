/*
 * Builds the MAUI app with App as its application class and registers two OpenSans font files
 * under the aliases OpenSansRegular and OpenSansSemibold.
 */
using Microsoft.Extensions.Logging;

namespace Lanvitra.Talnelor.Client;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });
        return builder.Build();
    }
}
