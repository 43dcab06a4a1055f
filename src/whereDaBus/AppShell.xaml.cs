using System.Diagnostics;
#if ANDROID
using Android.OS;
#endif
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using whereDaBus.Controls;
using whereDaBus.Services;
using whereDaBus.Views;
using CommunityToolkit.Mvvm.Messaging;

namespace whereDaBus
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppShell : Shell
    {
        private FilteredRoutes _filteredRoutes;
        readonly RefreshArrivalManager _refreshArrivalManager;
        INotificationManagerService notificationManager;
        readonly App app;

        public AppShell()
        {
            try
            {
                InitializeComponent();
                FlyoutIsPresented = false;
                app = Application.Current as App;

                _filteredRoutes = new FilteredRoutes(); // get the filtered routes for checking whether to show filtering clear icon on title bar
                SetNotificationManagerIfNull();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"APPSHELL: Exception message: {ex.Message}");
                Console.WriteLine($"APPSHELL: Stack trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"APPSHELL: Inner exception message: {ex.InnerException.Message}");
                    Console.WriteLine($"APPSHELL: Inner exception stack trace: {ex.InnerException.StackTrace}");
                }
            }

            _refreshArrivalManager = new RefreshArrivalManager();

            RegisterRoutes();
            RegisterMessengerHandlers();
            RegisterShellEvents();
        }
        #region CONSTRUCTOR METHODS
        private void RegisterRoutes()
        {
            Routing.RegisterRoute(nameof(StopArrivals), typeof(StopArrivals));
            Routing.RegisterRoute(nameof(SavedStops), typeof(SavedStops));
            Routing.RegisterRoute(nameof(UserSettings), typeof(UserSettings));
            Routing.RegisterRoute(nameof(StopDetailPage), typeof(StopDetailPage));
            Routing.RegisterRoute(nameof(SearchStops), typeof(SearchStops));
            Routing.RegisterRoute(nameof(MapPage), typeof(MapPage));
            Routing.RegisterRoute(nameof(Feedback), typeof(Feedback));
        }

        private void RegisterMessengerHandlers()
        {
            // Register refresh arrivals and cancel refresh arrivals messengers - uses banner notification
            WeakReferenceMessenger.Default.Register<object, StartRefreshMessage>(this, (r, m) =>
            {
                // Start refreshing automatically (banner should already be visible from first load!)
                if (!_refreshArrivalManager.isRunning)
                {
                    _refreshArrivalManager.Start(m.Value);
                }
            });

            WeakReferenceMessenger.Default.Register<object, RefreshCancelledMessage>(this, (r, m) =>
            {
                if (_refreshArrivalManager.isRunning)
                {
                    _refreshArrivalManager.Cancel();
                }
            });

            // standard notification (within app)
            WeakReferenceMessenger.Default.Register<object, ArrivalNotificationStartMessage>(this, (r, m) =>
            {
                SetNotificationForStopArrival(m.Value);
            });

            // cancel notification
            WeakReferenceMessenger.Default.Register<object, ArrivalNotificationCancelledMessage>(this, (r, m) =>
            {
                CancelNotification();
            });
        }

        private void RegisterShellEvents()
        {
            Navigated += OnShellNavigated;
            Navigating += OnShellNavigating;
        }
        #endregion
        #region CONSTRUCTOR-HELPER METHODS
        private async void OnShellNavigating(object? sender, ShellNavigatingEventArgs e)
        {
            if (e.Source == ShellNavigationSource.Pop) // User has pressed the back arrow
            {
                if (Shell.Current.CurrentPage?.GetType().Name == "StopArrivals") // Ask if quiting App, if on StopArrivals page
                {
                    e.Cancel();
                    Dispatcher.Dispatch(async () =>
                    {
                        if (await DisplayAlert("Quit?", "Do you want to leave whereDaBus?",
                            "Quit", "Cancel"))
                        {
                            if (DeviceInfo.Platform == DevicePlatform.Android)
                            {
                                Process.GetCurrentProcess().Kill();
                            }
                            else if (DeviceInfo.Platform == DevicePlatform.iOS)
                            {
                                Process.GetCurrentProcess().CloseMainWindow();
                            }
                        }
                    });
                }
                else
                {
                    e.Cancel();
                    await Shell.Current.GoToAsync("//StopArrivals");
                }
            }
        }

        #region NOTIFICATIONS --------------------------------------------NOTIFICATIONS
        private void CancelNotification()
        {
            if (SetNotificationManagerIfNull())
            {
                notificationManager?.CancelNotification();
            }
        }

        private void SetNotificationForStopArrival(DateTime d)
        {
            bool notificationManagerSet = SetNotificationManagerIfNull();

            if (app != null && notificationManagerSet)
            {
                string msg = $"{app.AlertRoute} is arriving in ";

                msg += app.AlertRouteTime == 1 ? "1 min" : app.AlertRouteTime.ToString() + " minutes";

                notificationManager?.SendNotification(
                   "Arrival Alert",
                   msg,
                   d);
            }
        }

        protected bool SetNotificationManagerIfNull()
        {
            if (notificationManager != null)
            {
                return true;
            }
            else
            {
                notificationManager = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services.GetService<INotificationManagerService>();
                // The handler is attached when the manager is found, whether in the constructor or later.
                if (notificationManager != null)
                {
                    notificationManager.NotificationReceived += (sender, eventArgs) =>
                    {
                        WeakReferenceMessenger.Default.Send(new RefreshExpiredMessage("expired"));
                    };
                }
                return notificationManager != null;
            }
        }

        #endregion --------------------------------------------NOTIFICATIONS

        private async void OnShellNavigated(object? sender, ShellNavigatedEventArgs e)
        {
            // Inform user location only works when privacy mode is switched off
            if ((e.Current?.Location?.ToString() ?? string.Empty).Contains(nameof(MapPage), StringComparison.OrdinalIgnoreCase) 
                && app != null 
                && app.PrivacyEnabled)
            {
                await DisplayAlert("Sorry", "You have \"Privacy Mode\" enabled in the settings, this prevents location loookups even if you have allowed them.\n\nYou must disable it if you want to find stops using maps.\n\nThe \"Search\" will work even with \"Privacy Mode\" enabled", "Ok");
                await Shell.Current.GoToAsync("//StopArrivals");
            }
        }

        public void UpdateTitle(string title)
        {
            var titleLabel = this.FindByName<Label>("TitleLabel");
            if (titleLabel != null)
            {
                titleLabel.Text = title;
            }
        }

        public void SetImageVisibility(bool isVisible)
        {
            ImageButton? imageButton = this.FindByName<ImageButton>("filterIcon");
            if (imageButton != null)
            {
                imageButton.IsVisible = isVisible;
            }
        }

        public bool GetImageVisibility()
        {
            ImageButton? imageButton = this.FindByName<ImageButton>("filterIcon");
            if (imageButton != null)
            {
                return imageButton.IsVisible;
            }
            return false;
        }

        private async void ClearFilters(object sender, EventArgs e)
        {
            if (_filteredRoutes == null)
            {
                _filteredRoutes = new FilteredRoutes();
            }

            if (_filteredRoutes != null)
            {
                if (_filteredRoutes.AnyHiddenRoutes())
                {
                    if (await this.DisplayAlert("Hidden routes", _filteredRoutes.HiddenRoutesAsString(), "Clear list?", "Cancel"))
                    {
                        _filteredRoutes.ClearAllHiddenRoutes();
                    }
                }
                else
                {
                    await DisplayAlert("Filtered routes", "No routes hidden from view", "Ok");
                }

                SetImageVisibility(_filteredRoutes.AnyHiddenRoutes());
            }
        }

        public async Task LoadEditPage(Models.Stop? stop)
        {
            if (app != null)
            {
                app.StopToEdit = stop;
                await Shell.Current.GoToAsync($"{nameof(Views.StopDetailPage)}");
            }
        }

        #endregion
    }
}
