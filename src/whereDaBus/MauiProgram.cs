/*
 * Builds the MAUI app with App as its root; the notification service is registered for constructor
 * injection and the tracking-consent service with DependencyService.
 */
using whereDaBus.Interfaces;
using whereDaBus.Platforms.Android;
using whereDaBus.Platforms.iOS;
using whereDaBus.Services;

namespace whereDaBus;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddSingleton<INotificationManagerService, NotificationManagerService>();
        DependencyService.Register<IAppTrackingTransparencyService, AppTrackingTransparencyService>();
        return builder.Build();
    }
}
