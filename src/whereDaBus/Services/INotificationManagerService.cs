namespace whereDaBus.Services;

public interface INotificationManagerService
{
    event EventHandler NotificationReceived;

    /// <summary>
    /// Shows the notification at notifyTime, or now when none is given.
    /// </summary>
    void SendNotification(string title, string message, DateTime? notifyTime = null);

    void CancelNotification();
}
