/*
 * Reacts to screen-on and device-unlock broadcasts by publishing a refresh-expired message on the
 * default weak-reference messenger and constructing a StopArrivals instance. Screen-off broadcasts
 * reach the receiver but trigger nothing.
 */
using Android.Content;

using CommunityToolkit.Mvvm.Messaging;

using whereDaBus.Controls;
using whereDaBus.Views;

[BroadcastReceiver(Enabled = true, Exported = true)]
[IntentFilter(["android.intent.action.SCREEN_ON", "android.intent.action.SCREEN_OFF", "android.intent.action.USER_PRESENT"])]
public class ScreenStateReceiver : BroadcastReceiver
{
    #region Methods

    public override void OnReceive(Context? context, Intent? intent)
    {
        // A null intent has no action to switch on, so the method returns early.
        if (intent is null)
        {
            return;
        }
        // Any action outside the three listed cases leaves the switch without effect.
        switch (intent.Action)
        {
            case Intent.ActionScreenOn:
                StartTimers();
                break;

            case Intent.ActionScreenOff:
                break;

            case Intent.ActionUserPresent:
                StartTimers();
                break;
        }
    }

    void StopTimers() => WeakReferenceMessenger.Default.Send(new RefreshCancelledMessage("cancelled"));
    void StartTimers()
    {
        // The default messenger delivers this only to recipients registered for the message type,
        // and it holds them by weak reference.
        WeakReferenceMessenger.Default.Send(new RefreshExpiredMessage("expired"));
        // The new instance is discarded, so only its constructor's effects matter.
        _ = new StopArrivals();
    }
    #endregion
}
