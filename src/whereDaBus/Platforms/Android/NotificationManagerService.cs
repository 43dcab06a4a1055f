/*
 * Schedules and shows arrival reminders as Android notifications. The constructor records the
 * instance and creates the channel from the App's channel settings. SendNotification sets a
 * wake-up alarm whose broadcast carries the title and message. CancelNotification removes both the
 * pending alarm and any shown notification, and Show posts the notification, then raises
 * NotificationReceived.
 */
using Android.App;
using Android.Content;
using whereDaBus.Services;

namespace whereDaBus.Platforms.Android;

/// <summary>
/// Arrival reminders as Android notifications: an alarm at the reminder time broadcasts to
/// AlarmHandler, which calls Show.
/// </summary>
public class NotificationManagerService : INotificationManagerService
{
    /// <summary>
    /// Because every reminder uses the same request code and target, UpdateCurrent makes a new
    /// reminder replace the pending one rather than add a second.
    /// </summary>
    const int AlarmRequestCode = 0;
    /// <summary>
    /// The constructor and every notification method dereference this with !.
    /// </summary>
    readonly App? app = Microsoft.Maui.Controls.Application.Current as App;
    readonly Context context = global::Android.App.Application.Context;

    public static NotificationManagerService? Instance { get; private set; }

    public event EventHandler? NotificationReceived;

    public NotificationManagerService()
    {
        // Exposes the last constructed service statically, for code that has no injected
        // reference.
        Instance = this;
        var channel = new NotificationChannel(app!.CHANNEL_ID, app.CHANNEL_NAME, NotificationImportance.Default)
        {
            Description = app.CHANNEL_DESCRIPTION
        };
        Notifications.CreateNotificationChannel(channel);
    }

    NotificationManager Notifications => (NotificationManager)context.GetSystemService(Context.NotificationService)!;

    AlarmManager Alarms => (AlarmManager)context.GetSystemService(Context.AlarmService)!;

    public void SendNotification(string title, string message, DateTime? notifyTime = null)
    {
        var intent = new Intent(context, typeof(AlarmHandler));
        intent.PutExtra("title", title);
        intent.PutExtra("message", message);
        // A null time becomes now, so the alarm fires at once; the local time is converted through
        // DateTimeOffset to epoch milliseconds, as RtcWakeup expects.
        var triggerTime = new DateTimeOffset(notifyTime ?? DateTime.Now).ToUnixTimeMilliseconds();
        Alarms.Set(AlarmType.RtcWakeup, triggerTime, ReminderIntent(intent));
    }

    public void CancelNotification()
    {
        // Extras are ignored when Android matches intents, so a bare intent with the same target
        // and request code finds the scheduled alarm.
        Alarms.Cancel(ReminderIntent(new Intent(context, typeof(AlarmHandler))));
        Notifications.Cancel(app!.NOTI_ID);
    }

    public void Show(string? title, string? message)
    {
        var notification = new Notification.Builder(context, app!.CHANNEL_ID)
            .SetContentTitle(title)
            .SetContentText(message)
            .Build();
        // NOTI_ID is fixed, so each new notification replaces the one shown before it.
        Notifications.Notify(app.NOTI_ID, notification);
        NotificationReceived?.Invoke(this, new NotificationEventArgs { Title = title ?? string.Empty, Message = message ?? string.Empty });
    }

    PendingIntent ReminderIntent(Intent intent) =>
        PendingIntent.GetBroadcast(context, AlarmRequestCode, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
}
