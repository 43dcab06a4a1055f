using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Dispatching;
using whereDaBus.Controls;

namespace whereDaBus.Services;

/// <summary>
/// The arrivals refresh countdown: each second on the UI dispatcher it sends the seconds elapsed,
/// and at the end it stops and sends RefreshExpiredMessage.
/// </summary>
public class RefreshArrivalManager
{
    public bool isRunning;
    IDispatcherTimer? _timer;

    public void Start(int seconds)
    {
        Cancel();
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.GetForCurrentThread();
        var timer = dispatcher!.CreateTimer();
        var elapsed = 0;
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (s, e) =>
        {
            if (_timer != timer)
            {
                return;
            }
            elapsed++;
            WeakReferenceMessenger.Default.Send(new RefreshCountdownMessage(elapsed));
            if (elapsed >= seconds)
            {
                Cancel();
                WeakReferenceMessenger.Default.Send(new RefreshExpiredMessage("expired"));
            }
        };
        _timer = timer;
        isRunning = true;
        timer.Start();
    }

    public void Cancel()
    {
        _timer?.Stop();
        _timer = null;
        isRunning = false;
    }
}
