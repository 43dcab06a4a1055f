/*
 * Shows live bus arrivals for one stop and refreshes them on a countdown. On appearing, and
 * whenever a RefreshExpiredMessage arrives, ProcessStops chooses a stop. It uses the already
 * requested stop, else a morning/afternoon or first saved stop, else a built-in default. It then
 * downloads the real-time feed, turns transport failures into marker strings, and either retries,
 * alerts, or passes each monitored visit on for display. A successful load resets the retry
 * counter, records the stop and asks for a new 30-second refresh, whose countdown messages drive
 * the progress bar. A daily forecast fetched at construction sets a tappable weather icon, and
 * release notes appear once per session until acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using Plugin.MauiMTAdmob.Controls;
using whereDaBus.Controls;
using whereDaBus.Models;
using whereDaBus.Services;

namespace whereDaBus.Views;

public partial class StopArrivals : ContentPage
{
    /// <summary>
    /// Null when Application.Current is not an App, so most members guard on it before touching
    /// shared settings.
    /// </summary>
    private readonly App? app;

    public readonly FilteredRoutes _filteredRoutes;
    public List<string> Hiddenroutes;

    /// <summary>
    /// Cleared at the start of every ProcessStops run so a refresh never shows arrivals from the
    /// previous load.
    /// </summary>
    private ObservableCollection<MonitoredVehicleJourney> _arrivalObservableCollection;
    public ObservableCollection<MonitoredVehicleJourney> ArrivalObservableCollection
    {
        // Falls back to a fresh empty collection rather than null; the constructor assigns a real
        // collection before any load runs.
        get => _arrivalObservableCollection ?? new ObservableCollection<MonitoredVehicleJourney>();
        set
        {
            _arrivalObservableCollection = value;
            OnPropertyChanged(nameof(ArrivalObservableCollection));
        }
    }

    private RootObject rootObj;
    /// <summary>
    /// Marker returned by GetStopDataAsync when the request is cancelled; LoadStopDataAsync then
    /// stops without showing anything.
    /// </summary>
    private readonly string CustomErrorString = "TaskCanceledString";
    /// <summary>
    /// Counts consecutive retries after a bad-request or empty-visit response; retries happen only
    /// while it is below 2 and it returns to 0 after a successful load.
    /// </summary>
    private int stopLoadAttempts;
    private DailyWeatherRootObject weatherRootObj;
    private readonly HttpClient _client;
    private readonly HttpClient _clientWeather;
    private DateTime nowTime;
    private ArrivalStyle ThisStyle;
    private bool ReleaseNotesViewedThisSession;

    /// <summary>
    /// The stop number is appended after MonitoringRef=, then a PreviewInterval in minutes, e.g.
    /// stop 13339 with a 60-minute timeframe ends in MonitoringRef=13339&amp;PreviewInterval=60.
    /// </summary>
    private const string LiveDatURL = "https://realtime.adelaidemetro.com.au/sirism/SiriStopMonitoring.svc/json/SM?MonitoringRef=";
    private const string weatherURL = "https://api.openweathermap.org/data/2.5/forecast/daily?id=2078025&units=metric&cnt=1&APPID=YOUR_OPENWEATHERMAP_APP_ID";

    public bool FilterIconVisible;
    private const string NETWORK_ERROR_400 = "There is a network error.\n\nYou can try another stop or wait until the network improves";
    private const string NO_ARRIVALS_RETURNED = "This stop has no live arrivals at the moment\n\nYou can try to select another stop or increase the \"Future arrivals\" in the settings.\n\nClicking \"Yes\" will take you to the timetable page for this stop on the Adelaide Metro site";
    private const string NO_VALID_JSON = "No information was received from Adelaide Metro\n\nYou can try another stop or wait and try later";
    private const string NO_STOP_SELECTED = "No stop selected";
    private const string USE_SEARCH = "Use the search icon to find a stop ↗";
    private const string DEF_STOP_ID = "13339";
    private const string DEF_STOP_NAME = "F2 Grenfell St";
    private const string DEF_STOP_CUSTOM_NAME = "Added by default";
    private const string CANCEL_STRING = "❌ Cancel reminder alarm";

    public string AppVer;
    private bool weatherDownloadSuccessful;
    private System.Timers.Timer? _timer;
    private string UNKNOWN_STOP_NAME = "Unknown Stop Name";
    public DateTime notifyTime;

    public StopArrivals()
    {
        // Failures while building the UI or wiring gestures are only logged, so construction still
        // continues to the field setup below.
        try
        {
            InitializeComponent();
            app = Application.Current as App;
            // ItemTapped and ItemSelected are both wired to separate handlers.
            ThisArrivalList.ItemTapped += ThisArrivalList_ItemTapped;
            ThisArrivalList.ItemSelected += ThisArrivalList_ItemSelected;
            BindingContext = this;

            // The weather icon only responds to taps through this recognizer, which opens the
            // forecast summary.
            var weatherIcon = this.FindByName<ImageButton>("weatherIcon");
            if (weatherIcon != null)
            {
                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += WeatherDetailsPopup;
                weatherIcon.GestureRecognizers.Add(tapGestureRecognizer);
            }

            if (arrivalGrid != null)
            {
                var arrivalGridTap = new TapGestureRecognizer();
                arrivalGridTap.Tapped += AlarmTimerText_Clicked;
                arrivalGrid.GestureRecognizers.Add(arrivalGridTap);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("STOPARRIVALS: Exception message: " + ex.Message);
            Console.WriteLine("STOPARRIVALS: Stack trace: " + ex.StackTrace);
            if (ex.InnerException != null)
            {
                Console.WriteLine("STOPARRIVALS: Inner exception message: " + ex.InnerException.Message);
                Console.WriteLine("STOPARRIVALS: Inner exception stack trace: " + ex.InnerException.StackTrace);
            }
        }

        rootObj = new RootObject();
        _filteredRoutes = new FilteredRoutes();
        Hiddenroutes = new List<string>();
        // The empty list created on the line above is replaced by the stored hidden routes;
        // ProcessStops reloads them again on every refresh.
        Hiddenroutes = _filteredRoutes.GetHiddenRoutes();

        _client = new HttpClient();
        _clientWeather = new HttpClient();

        nowTime = new DateTime();
        ThisStyle = new ArrivalStyle();
        weatherRootObj = new DailyWeatherRootObject();
        ArrivalObservableCollection = new ObservableCollection<MonitoredVehicleJourney>();

        // An expired refresh countdown triggers a full reload, marshalled to the main thread
        // because ProcessStops updates UI elements.
        WeakReferenceMessenger.Default.Register<RefreshExpiredMessage>(this, (r, m) =>
        {
            try
            {
                MainThread.BeginInvokeOnMainThread(async () => { await ProcessStops(); });
            }
            catch (Exception) { }
        });

        // Each countdown tick carries the elapsed value that UpdateProgressBar scales against the
        // 30-second period.
        WeakReferenceMessenger.Default.Register<RefreshCountdownMessage>(this, (r, m) =>
        {
            try
            {
                UpdateProgressBar(m.Value);
            }
            catch (Exception) { }
        });

        if (!weatherDownloadSuccessful)
        {
            try
            {
                // GetWeather is async void, so this only starts the download; its failures are
                // swallowed inside it rather than reaching this catch.
                GetWeather();
            }
            catch (Exception) { }
        }

        SetUpArrivalScreen();
        AppVer = app?.AppVer ?? string.Empty;
    }

    private void SetUpArrivalScreen()
    {
        bool showExtraTimeframes = false;
        // showExtraTimeframes is a local set to false just above, so this block runs whenever app
        // is available.
        if (app != null && !showExtraTimeframes)
        {
            // The ad row is collapsed only for premium users on Android; every other case gets a
            // 60-unit ad row.
            if (app.IsPremiumUser && DeviceInfo.Platform == DevicePlatform.Android)
            {
                whereDaBusAd.HeightRequest = 0;
                adRowHeight.Height = 0;
                whereDaBusAd.IsVisible = false;
            }
            else
            {
                whereDaBusAd.HeightRequest = 60;
                adRowHeight.Height = 60;
                whereDaBusAd.IsVisible = true;
            }

            // Runs once per cold start: the flag is cleared, the load count rises, and
            // UpdateStopCheck runs when the count passes 20 (or reads 0). After a reset to 1, the
            // twentieth following cold start makes it 21 and triggers the check again.
            if (app != null && app.LoadFromCold)
            {
                app.LoadFromCold = false;
                app.NumberOfLoads++;
                if (app.NumberOfLoads > 20 | app.NumberOfLoads == 0)
                {
                    UpdateStopCheck();
                    app.NumberOfLoads = 1;
                }
            }
        }
    }

    public void UpdateProgressBar(double progress)
    {
        if (refreshProgressBar != null)
        {
            // Scales against the 30-second refresh period, e.g. a value of 15 gives 0.5 on the
            // bar.
            refreshProgressBar.Progress = progress / 30d;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Returning to this page always turns auto-refresh back on.
        if (app != null && !app.AutoRefreshEnabled)
        {
            app.AutoRefreshEnabled = true;
        }

        ThisStyle = SetMyStyle();
        ((AppShell)Shell.Current).UpdateTitle("Arrivals");

        // Release notes appear when the running version differs from the last acknowledged one, at
        // most once per session.
        if (app != null && !app.AppVer.Equals(app.LastViewedReleaseNotesVersion) && !ReleaseNotesViewedThisSession)
        {
            ShowReleaseNotes();
        }

        StartTimerIfNeeded();
        // Awaited after the timer setup so the first load happens each time the page is shown.
        await ProcessStops();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Tells the refresh countdown to stop while the page is hidden, then tears down the local
        // timer.
        WeakReferenceMessenger.Default.Send(new RefreshCancelledMessage("cancelled"));
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }

    protected void RestartRefreshTimer()
    {
        if (app != null && app.AutoRefreshEnabled)
        {
            // Starts a new 30-second countdown; it is only requested after arrivals load
            // successfully, so failed loads do not keep refreshing.
            WeakReferenceMessenger.Default.Send(new StartRefreshMessage(30));
        }
    }

    private static bool TestForInternet()
    {
        // Only full internet access counts; any other NetworkAccess value makes ProcessStops
        // return silently.
        if (Connectivity.NetworkAccess == NetworkAccess.Internet)
        {
            return true;
        }
        return false;
    }

    private void ShowReleaseNotes()
    {
        ReleaseNotesViewedThisSession = true;
        if (app != null)
        {
            ReleaseNotesTitle.Text = app.ReleaseNotesTitle;
            ReleaseNotesContent.Text = app.ReleaseNotes;
            ReleaseNotesOverlay.IsVisible = true;
        }
    }

    /// <summary>
    /// Hides the notes without saving the version, so they show again in a later session.
    /// </summary>
    private void CloseButton_Clicked(object sender, System.EventArgs e)
    {
        ReleaseNotesOverlay.IsVisible = false;
    }

    private void CloseButton2_Clicked(object sender, System.EventArgs e)
    {
        if (app != null)
        {
            // Saving the current version as viewed stops the notes from appearing on later
            // launches until the version changes.
            app.LastViewedReleaseNotesVersion = app.AppVer;
            ReleaseNotesOverlay.IsVisible = false;
        }
    }

    private ArrivalStyle SetMyStyle()
    {
        var style = new ArrivalStyle();

        // StyleChoiceEnabled selects the transparent, grey, italic, larger-text layout with zero
        // object height and sets StyleChoice to false; otherwise black background, white text and
        // 20-unit objects with StyleChoice true.
        if (app != null && app.StyleChoiceEnabled)
        {
            style.StyleChoice = false;
            style.BgColor = Colors.Transparent;
            style.TextColor = Colors.Gray;
            style.MinTextSize = 28d;
            style.SecTextSize = 26d;
            style.TextStyle = FontAttributes.Italic;
            style.ObjHeight = 0d;
        }
        else
        {
            style.StyleChoice = true;
            style.BgColor = Colors.Black;
            style.TextColor = Colors.White;
            style.MinTextSize = 26d;
            style.SecTextSize = 24d;
            style.TextStyle = FontAttributes.None;
            style.ObjHeight = 20d;
        }
        return style;
    }

    public async void GetWeather()
    {
        string weatherJSON = "";
        // The forecast URL is passed through ServerSetting.Resolve before the request, as the
        // arrivals URL is.
        var weatherUrl = ServerSetting.Resolve(weatherURL);
        try
        {
            // Any request failure leaves weatherJSON empty, which falls through to the "not
            // available" branch below and hides the icon.
            weatherJSON = await _clientWeather.GetStringAsync(weatherUrl);
        }
        catch (HttpRequestException) { }
        catch (Exception) { }

        // A response is only treated as a forecast if it mentions "city"; anything else is handled
        // like a failed download.
        if (weatherJSON.Contains("city"))
        {
            var tempWeatherRootObj = JsonConvert.DeserializeObject<DailyWeatherRootObject>(weatherJSON);
            if (tempWeatherRootObj != null)
            {
                weatherRootObj = tempWeatherRootObj;

                if (weatherRootObj.list != null && weatherRootObj.list.Count > 0 &&
                    weatherRootObj.list[0].weather != null)
                {
                    int id = weatherRootObj.list[0].weather[0].id;
                    string icon;

                    // Maps the condition id to an icon by range: 200–599 rain, 600–699 snow,
                    // 700–799 fog, 800 or 950–956 sun, 801–803 part cloud, anything else (e.g.
                    // 804) full cloud.
                    if (id > 199 && id < 600)
                        icon = "rain.png";
                    else if (id > 599 && id < 700)
                        icon = "snow.png";
                    else if (id > 699 && id < 800)
                        icon = "fog.png";
                    else if (id == 800 || (id >= 950 && id <= 956))
                        icon = "sun.png";
                    else if (id > 800 && id < 804)
                        icon = "cloudsun.png";
                    else
                        icon = "cloud.png";

                    weatherIcon.Source = ImageSource.FromFile(icon);
                    // The int casts truncate toward zero, e.g. 23.7 becomes 23 and -0.5 becomes 0.
                    int TempMin = (int)weatherRootObj.list[0].temp.min;
                    int TempMax = (int)weatherRootObj.list[0].temp.max;
                    // Title-cases the description in the current culture, e.g. "light rain"
                    // becomes "Light Rain".
                    string desc = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(weatherRootObj.list[0].weather[0].description);

                    try
                    {
                        if (app != null)
                        {
                            app.TodaysWeather = "Min: " + TempMin.ToString() + "c\n" +
                                                "Max: " + TempMax.ToString() + "c\n\n" + desc;
                        }
                    }
                    catch (Exception) { }

                    weatherDownloadSuccessful = true;
                    // The icon becomes visible only here, and WeatherDetailsPopup only reacts
                    // while it is visible.
                    weatherIcon.IsVisible = true;
                }
            }
        }
        else if (app != null)
        {
            app.TodaysWeather = "Weather details not available";
            weatherIcon.Source = ImageSource.FromFile("cloudsun.png");
            weatherIcon.IsVisible = false;
        }
    }

    private async void WeatherDetailsPopup(object sender, System.EventArgs e)
    {
        if (weatherIcon.IsVisible)
        {
            try
            {
                if (app != null)
                {
                    await DisplayAlert("Weather Summary", app.TodaysWeather, "Close");
                }
            }
            catch (Exception) { }
        }
    }

    private async Task TryToLoadStopsAgainAsync()
    {
        try
        {
            stopLoadAttempts++;
            // Red header with a retry count signals the failure; ProcessStops sets the header back
            // to green when it runs again.
            TopGrid.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#FF0000");
            TitleStopName.Text = "Cannot get real-time arrivals";
            TitleStopNumber.Text = $"Retry ... {stopLoadAttempts}";

            // Waits 1.2 seconds before retrying so the request is not repeated immediately.
            await Task.Delay(1200);

            // Re-entering ProcessStops nests inside the current load; the stopLoadAttempts limit
            // of 2 bounds how deep this goes.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await ProcessStops();
            });
        }
        catch (Exception) { }
    }

    private void WhatStopToLoad()
    {
        nowTime = DateTime.Now;
        bool success = false;


        SavedStops stops = new SavedStops();
        if (app != null && app.StopsSavedCount > 0)
        {
            // Before noon the saved morning stop is preferred, from noon the afternoon stop; if
            // the relevant one is empty the first saved stop is used, e.g. at 14:00 with no
            // afternoon stop set, stop list entry 0.
            string? stopNumber = nowTime.Hour < 12 && !string.IsNullOrEmpty(app.AmStop) ? app.AmStop :
                               nowTime.Hour >= 12 && !string.IsNullOrEmpty(app.PmStop) ? app.PmStop :
                               stops.MySavedStopsList[0].StopNumber;

            if (!string.IsNullOrEmpty(stopNumber))
            {
                // The chosen number must also exist in the saved list; if it does not, success
                // stays false and the default stop is used.
                var foundStop = stops.MySavedStopsList.FirstOrDefault(s => s.StopNumber == stopNumber);
                if (foundStop != null)
                {
                    app.RequestedStop = new Stop
                    {
                        StopNumber = foundStop.StopNumber,
                        StopName = foundStop.StopName,
                        Lat = foundStop.Lat,
                        Lon = foundStop.Lon,
                        CustomName = foundStop.CustomName,
                        Position = foundStop.Position
                    };
                    success = true;
                }
            }
        }

        // Also reached when no stops are saved; the default stop has empty coordinates and
        // position 0.
        if (!success && app != null)
        {
            app.RequestedStop = new Stop
            {
                StopNumber = DEF_STOP_ID,
                StopName = DEF_STOP_NAME,
                Lat = "",
                Lon = "",
                CustomName = DEF_STOP_CUSTOM_NAME,
                Position = 0
            };
        }
    }

    private async Task<string> GetStopDataAsync()
    {
        string resultString = string.Empty;
        // Uses the app's arrival timeframe in minutes, or 30 when no App instance exists.
        string stopStr = app != null ? $"&PreviewInterval={app.ArrivalTimeframeValue}" : "&PreviewInterval=30";
        var realTimeUrl = ServerSetting.Resolve(app != null ? LiveDatURL + app.RequestedStop.StopNumber + stopStr : LiveDatURL + DEF_STOP_ID + stopStr);

        try
        {
            resultString = await _client.GetStringAsync(realTimeUrl);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.BadRequest || ex.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return "400_Error";
        }
        catch (TaskCanceledException)
        {
            return CustomErrorString;
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("Failed to connect to "))
        {
            return "INTO_BACKGROUND";
        }
        catch (Exception)
        {
            return "DATA_ERROR";
        }

        return resultString;
    }

    public async Task ProcessStops()
    {
        ThisStyle = SetMyStyle();

        if (!TestForInternet())
        {
            return;
        }

        // Green header marks a normal load; a retry turns it red until this runs again.
        TopGrid.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#026f09");
        ArrivalObservableCollection.Clear();
        Hiddenroutes = _filteredRoutes.GetHiddenRoutes();

        // A stop is only chosen automatically when none is requested, so refreshes keep reloading
        // the same stop.
        await DetermineStopToLoadAsync();

        if (app != null && !string.IsNullOrEmpty(app.RequestedStop.StopNumber))
        {
            await LoadStopDataAsync();
        }
        else
        {
            DisplayNoStopSelectedMessage();
        }
    }

    private async Task DetermineStopToLoadAsync()
    {
        if (app != null && string.IsNullOrEmpty(app.RequestedStop.StopNumber))
        {
            // Stop selection runs on a thread-pool thread; it only reads saved stops and assigns
            // app.RequestedStop.
            await Task.Run(WhatStopToLoad);
        }
    }

    private async Task LoadStopDataAsync()
    {
        if (app != null)
        {
            TitleStopName.Text = "Getting stop " + app.RequestedStop.StopNumber;
            TitleStopNumber.Text = "If nothing loads, select the stop again from your list";

            string jsonResult = await GetStopDataAsync();
            // Cancellation is checked first so a cancelled request ends silently instead of
            // raising the data-error alert.
            if (jsonResult.Contains(CustomErrorString))
            {
                return;
            }

            if (jsonResult.Contains("400_Error"))
            {
                await HandleError400Async();
            }
            else if (jsonResult.Contains("StopMonitoringDelivery"))
            {
                await HandleStopMonitoringDeliveryAsync(jsonResult);
            }
            else
            {
                await DisplayAlert("Data Error", NO_VALID_JSON, "OK");
            }
        }
    }

    private async Task HandleError400Async()
    {
        // With attempts at 0 or 1 the load is retried, so at most two retries happen before the
        // alert is shown.
        if (stopLoadAttempts < 2)
        {
            await TryToLoadStopsAgainAsync();
        }
        else
        {
            await DisplayAlert("Data Error", NETWORK_ERROR_400, "OK");
        }
    }

    private async Task HandleStopMonitoringDeliveryAsync(string returnedJSON)
    {
        // A null deserialisation result becomes an empty RootObject so the checks below never
        // dereference null.
        rootObj = JsonConvert.DeserializeObject<RootObject>(returnedJSON) ?? new RootObject();

        // A delivery with no visit list is treated as a transient gap: retried while attempts are
        // below 2, then reported as having no live arrivals.
        if (rootObj.StopMonitoringDelivery != null && rootObj.StopMonitoringDelivery.Count > 0 &&
            rootObj.StopMonitoringDelivery[0]?.MonitoredStopVisit == null)
        {
            if (stopLoadAttempts < 2)
            {
                await TryToLoadStopsAgainAsync();
            }
            else
            {
                NoArrivalsReturned(NO_ARRIVALS_RETURNED);
            }
            return;
        }

        await LoadStopArrivalsAsync();
    }

    private async Task LoadStopArrivalsAsync()
    {
        var timeframeText = app != null ? $"in the next {app.ArrivalTimeframeValue} minutes" : "";
        var noArrivalsMessage = $"There are no arrivals scheduled at this stop " + timeframeText + "\n\nYou can try increasing the 'Future Arrivals' in the Settings to a greater time and try again";

        // An absent or empty delivery list means the feed returned no usable data and is reported
        // as the feed being unreachable.
        if (rootObj.StopMonitoringDelivery == null || !rootObj.StopMonitoringDelivery.Any())
        {
            await DisplayAlert("No arrivals due", "Adelaide metro data feed cannot be contacted at this time.\n\nTheir web site may be down.", "OK");
            return;
        }

        if (rootObj.StopMonitoringDelivery == null || rootObj.StopMonitoringDelivery.Count == 0)
        {
            await DisplayAlert("No arrivals due", noArrivalsMessage, "OK");
            return;
        }

        var firstMonitoredStop = rootObj.StopMonitoringDelivery[0];
        // The first delivery must have at least one visit with a vehicle journey; otherwise the
        // timeframe-specific "no arrivals" message is shown.
        if (firstMonitoredStop.MonitoredStopVisit == null || firstMonitoredStop.MonitoredStopVisit.Count == 0)
        {
            await DisplayAlert("No arrivals due", noArrivalsMessage, "OK");
            return;
        }

        if (firstMonitoredStop.MonitoredStopVisit[0].MonitoredVehicleJourney == null)
        {
            await DisplayAlert("No arrivals due", noArrivalsMessage, "OK");
            return;
        }

        var monitoredStops = firstMonitoredStop.MonitoredStopVisit;
        if (monitoredStops.Count > 0)
        {
            // The heading comes from the first visit only; if it lacks stop details an alert is
            // shown, but the loop below still processes every visit.
            await UpdateStopInfo(monitoredStops[0]);
        }

        foreach (var stop in monitoredStops)
        {
            ProcessMonitoredStop(stop);
        }

        // Reset only after a complete load, so later failures get a fresh pair of retries.
        stopLoadAttempts = 0;
        if (app != null)
        {
            SetLastStop(app.RequestedStop);
        }

        RestartRefreshTimer();
    }

    private void DisplayNoStopSelectedMessage()
    {
        TitleStopName.Text = NO_STOP_SELECTED;
        TitleStopNumber.Text = USE_SEARCH;
    }

    private async Task UpdateStopInfo(MonitoredStopVisit firstMonitoredStop)
    {
        string resultStopName = string.Empty;

        // Any missing link from the visit down to its stop reference ends with an alert and leaves
        // the header unchanged.
        if (firstMonitoredStop == null || firstMonitoredStop.MonitoredVehicleJourney == null ||
            firstMonitoredStop.MonitoredVehicleJourney.MonitoredCall == null ||
            firstMonitoredStop.MonitoredVehicleJourney.MonitoredCall.StopPointRef == null)
        {
            await DisplayAlert("No arrivals due", "Adelaide Metro is providing a data feed but it does not contain arrivals for this stop at this time.", "OK");
            return;
        }

        if (firstMonitoredStop.MonitoredVehicleJourney.MonitoredCall.StopPointRef.Value != null)
        {
            resultStopName = GetStopNameFromList(firstMonitoredStop.MonitoredVehicleJourney.MonitoredCall.StopPointRef.Value);
        }
        else
        {
            resultStopName = UNKNOWN_STOP_NAME;
        }

        string resultStopNumber = firstMonitoredStop.MonitoredVehicleJourney.MonitoredCall.StopPointRef.Value?.Trim() ?? "Unknown Stop Number";
        // A user-given custom name wins over the name looked up from the bundled stop list.
        string displayStopName = string.IsNullOrEmpty(app?.RequestedStop.CustomName) ? resultStopName : app.RequestedStop.CustomName;

        TitleStopName.Text = displayStopName;
        TitleStopNumber.Text = resultStopNumber;
    }

    private string GetStopNameFromList(string stopNumber)
    {

        LoadResourceJson stopPinsReader = new LoadResourceJson();
        // Reads and deserialises the bundled stop list on every call, then searches it linearly
        // for an exact stop-number match.
        string stopsJsonData = stopPinsReader.LoadResourceJsonFile();
        if (stopsJsonData == null)
        {
            return UNKNOWN_STOP_NAME;
        }
        var stopPinsRootObj = JsonConvert.DeserializeObject<StopPinsRootObject>(stopsJsonData);

        if (stopPinsRootObj?.Stops == null || !stopPinsRootObj.Stops.Any())
        {
            return UNKNOWN_STOP_NAME;
        }

        // A stop number absent from the bundled list gives "Unknown Stop Name" rather than null.
        return stopPinsRootObj.Stops.FirstOrDefault(s => s.StopNumber == stopNumber)?.StopName ?? UNKNOWN_STOP_NAME;
    }
}
