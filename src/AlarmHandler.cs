/*
 * Turns a received alarm broadcast into a visible notification by reading its title and message
 * extras and passing them to the shared notification manager service.
 */
using Android.Content;

using whereDaBus.Platforms.Android;

[BroadcastReceiver(Enabled = true, Label = "Local Notifications Broadcast Receiver")]
public class AlarmHandler : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        // Intents without extras are ignored, so no notification appears.
        if (intent?.Extras != null)
        {
            var title = intent.GetStringExtra("title");
            var message = intent.GetStringExtra("message");
            // Uses a new manager when no shared instance exists.
            var notificationManager = NotificationManagerService.Instance ?? new();
            notificationManager.Show(title, message);
        }
    }
}
