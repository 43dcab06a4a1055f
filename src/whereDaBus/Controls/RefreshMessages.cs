using CommunityToolkit.Mvvm.Messaging.Messages;

namespace whereDaBus.Controls {
    public class RefreshExpiredMessage(string value) : ValueChangedMessage<string>(value) { }

    public class RefreshCancelledMessage(string value) : ValueChangedMessage<string>(value) { }

    /// <summary>
    /// Carries the length of the countdown in seconds.
    /// </summary>
    public class StartRefreshMessage(int value) : ValueChangedMessage<int>(value) { }

    /// <summary>
    /// Carries the seconds elapsed in the countdown.
    /// </summary>
    public class RefreshCountdownMessage(double value) : ValueChangedMessage<double>(value) { }

    public class ArrivalNotificationStartMessage(DateTime value) : ValueChangedMessage<DateTime>(value) { }

    public class ArrivalNotificationCancelledMessage(string value) : ValueChangedMessage<string>(value) { }
}
