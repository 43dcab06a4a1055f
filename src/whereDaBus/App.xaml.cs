/*
 * Holds app-wide state for the MAUI application. The constructor tracks the version, builds the
 * release-notes title and, on Android, runs a purchase check. CreateWindow supplies the shell,
 * OnResume posts a refresh message and OnStart handles the iOS tracking permission. Most settings
 * are properties that read and write Microsoft.Maui.Storage.Preferences directly under the string
 * keys declared at the top, so values survive restarts and every read goes back to storage rather
 * than to a cached field. The current stop is kept as a JSON string and converted to and from a
 * Stop object with Newtonsoft.Json on each access.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using whereDaBus.Models;
using CommunityToolkit.Mvvm.Messaging;
using whereDaBus.Services;
using whereDaBus.Controls;
using whereDaBus.Interfaces;

namespace whereDaBus;

public partial class App : Application
{
    /// <summary>
    /// Static, so shared by the whole process; both stay 0 until some other code assigns them.
    /// </summary>
    public static int screenHeight;
    public static int screenWidth;

    #region keys
    /// <summary>
    /// Each constant is the storage key for one persisted setting; renaming a key makes earlier
    /// stored values unreachable, since Get then falls back to its default.
    /// </summary>
    const string StopJsonVersionKey = "stopsVersion";
    const string LatestStopLocationsKey = "stopLocations";
    const string ReleaseNotesVersionViewedKey = "lastViewedReleaseNotes";
    const string PrivacyEnabledKey = "privacyMode";
    const string StyleEnabledKey = "styleChoice";
    const string RefreshEnabledKey = "refreshSpeed";
    const string SpotterEnabledKey = "spotterEnabled";
    const string HideSecondsKey = "hideSeconds";
    const string LastStopKey = "latest";
    const string AlarmIntervalKey = "alarmInterval";
    const string ArrivalTimeframeKey = "arrivalTimeframe";
    const string MySavedStopsAsStringKey = "mySavedStopsAsString";
    const string myHiddenRoutesKey = "hiddenRoutes";
    const string myPremiumUserKey = "premiumUser";
    const string AmStopKey = "amStop";
    const string PmStopKey = "pmStop";
    const string StopDiameterKey = "stopSearchDiameter";
    const string NumberOfLoadsKey= "numberOfLoads";
    const string alertRouteKey = "alertRoute";
    const string alertRouteTimeKey = "alertRouteTime";
    const string alertRouteAlarmDueTimeKey = "alertRouteDueTime";
    const string notificationSetAtKey = "notificationSetAtKey";
    const string timeForNotificationKey = "timeForNotification";
    #endregion

    #region credentials
    /// <summary>
    /// Exposed only through the AdUniqueID, SkuRemoveAds and UserUniqueId read-only properties
    /// below.
    /// </summary>
    const string AD_UNIQUE_ID = "YOUR_LICENSE_PUBLIC_KEY";
    const string SKU_REMOVE_ADS = "wheredabus_ad_removal";
    const string USER_UNIQUE_ID = "YOUR_USER_UNIQUE_ID";
    #endregion

    public int StopsSavedCount { get; set; }

    /// <summary>
    /// The constructor appends AppVer to this, so a version of 2.3 gives Release 2.3.
    /// </summary>
    public string ReleaseNotesTitle = "Release ";

    public string ReleaseNotes = "If no other stops are found, a default stop will be loaded. \r\nYou can remove this from 'My Stops' after adding at least one other stop.\r\n\r\nIf you updated from an older version you may find your stops have disappeared, you will need to add them again.\r\nThis is due to platform changes and are unfortunately unavoidable.\r\n\r\n1. Introduced drag and drop to organise your saved stops.\r\n2. Fix to address changes made to the Adeliade Metro feed.\r\n3. Layout and style consistency changes.\r\n\r\nTo report bugs or suggest improvements, use the feedback option or email feedback@busapp.example, play store reviews aren't monitored. \r\nwhereDaBus is a free app, and support is provided at the developer's discretion.";

    /// <summary>
    /// Each of these starts as a new, non-null instance, so callers can read members without a null
    /// check until something assigns null.
    /// </summary>
    public Stop RequestedStop { get; set; } = new Stop();
    public Stop StopToEdit { get; set; }= new Stop();
    public ShowBus ShowBus { get; set; } = new();

    public bool LoadFromCold { get; set; } = true;

    public bool AlarmHasSounded;

    public string TodaysWeather = "No data";

    /// <summary>
    /// Placing these around comma-separated stop objects produces a JSON object whose stops
    /// property is an array.
    /// </summary>
    public string validationStringStart = "{\n\"stops\":[";
    public string validationStringEnd = "]\n}";
    public int NOTI_ID = 101110;
    public string CHANNEL_ID = "whereDaBusReminders";
    public string CHANNEL_NAME = "Notifications";
    public string CHANNEL_DESCRIPTION = "whereDaBus Notification Channel";
    public string AppId = "com.wheredabus.app";
    public string UPDATESTOP_MSG_GOOD = "The metro information has been updated";
    public string UPDATESTOP_MSG_BAD = "The information has not been updated, there may be a network error";

    /// <summary>
    /// Property initializers run before the constructor body, so this value is read before
    /// VersionTracking.Track is called.
    /// </summary>
    public string AppVer { get
        ;
    } = VersionTracking.CurrentVersion;

    public App()
    {
        InitializeComponent();

        VersionTracking.Track();

        ReleaseNotesTitle += AppVer;

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            PaidUser();
        }
    }

    /// <summary>
    /// Builds a CheckFeatures, runs its purchase check from inside the constructor, and keeps no
    /// reference to the instance afterwards.
    /// </summary>
    private void PaidUser()
    {
        var checkFeatures = new CheckFeatures();
        checkFeatures.CheckPurchase();
    }


    /// <summary>
    /// Each call builds a fresh AppShell inside a new Window; the activation state is not used.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {


        return new Window(new AppShell());
    }

    protected override void OnResume()
    {
        base.OnResume();

        // Any recipient registered with the default WeakReferenceMessenger for
        // RefreshExpiredMessage receives this each time the app resumes.
        WeakReferenceMessenger.Default.Send(new RefreshExpiredMessage("expired"));
    }
    /// <summary>
    /// Only iOS does anything here: when tracking permission is not yet granted it requests it and
    /// hands the result to HandleTracking through the callback, otherwise it passes the granted
    /// status straight through.
    /// </summary>
    protected override async void OnStart()
    {
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            var appTrackingTransparencyService = DependencyService.Get<IAppTrackingTransparencyService>();
            var status = await appTrackingTransparencyService.CheckStatusAsync(); 

            if (status != PermissionStatus.Granted)
            {
                await appTrackingTransparencyService.RequestAsync(s =>
                {
                    HandleTracking(s);
                });
            }
            else
            {
                HandleTracking(status);
            }
        }
    }

    void HandleTracking(PermissionStatus status)
    {
    }
    /// <summary>
    /// Preferences.Get returns the given default when the key has never been written, so this is
    /// empty until a download is stored.
    /// </summary>
    public string DownloadedStopLocations
    {
        get => Preferences.Get(LatestStopLocationsKey, string.Empty);
        set => Preferences.Set(LatestStopLocationsKey, value);
    }


    public string StopJsonVersion
    {
        // Stored as a string; a device that never saved a version reads back 7.
        get => Preferences.Get(StopJsonVersionKey, "7");
        set => Preferences.Set(StopJsonVersionKey, value);
    }

    /// <summary>
    /// Starts at 0 on a fresh install; incrementing takes a read and a separate write, as each
    /// access goes to storage.
    /// </summary>
    public int NumberOfLoads
    {
        get => Preferences.Get(NumberOfLoadsKey, 0);
        set => Preferences.Set(NumberOfLoadsKey, value);
    }

    public string LastViewedReleaseNotesVersion
    {
        get => Preferences.Get(ReleaseNotesVersionViewedKey, string.Empty);
        set => Preferences.Set(ReleaseNotesVersionViewedKey, value);
    }
    
    /// <summary>
    /// AmStop and PmStop are plain strings, empty until set; nothing here ties them to CurrentStop.
    /// </summary>
    public string AmStop
    {
        get => Preferences.Get(AmStopKey, string.Empty);
        set => Preferences.Set(AmStopKey, value);
    }

    public string PmStop
    {
        get => Preferences.Get(PmStopKey, string.Empty);
        set => Preferences.Set(PmStopKey, value);
    }

    /// <summary>
    /// Every get deserializes a new Stop from storage, so changing fields on the returned object
    /// persists nothing until the whole object is assigned back; with nothing stored it returns an
    /// empty Stop. Assigning null stores the text null, which reads back as null rather than as a
    /// new Stop.
    /// </summary>
    public Stop CurrentStop
    {
        get
        {
            if(!string.IsNullOrEmpty(CurrentStopJSONString))
            {
                return JsonConvert.DeserializeObject<Stop>(CurrentStopJSONString);
            }
            return new Stop();
        }
        set
        {
            CurrentStopJSONString = JsonConvert.SerializeObject(value);
        }
    }


    /// <summary>
    /// Raw JSON behind CurrentStop; writing it directly skips serialization, so it must hold text
    /// that parses as a Stop or the CurrentStop getter throws.
    /// </summary>
    public string CurrentStopJSONString
    {
        get => Preferences.Get(LastStopKey, string.Empty);
        set => Preferences.Set(LastStopKey, value);
    }

    public string AdUniqueID => AD_UNIQUE_ID;

    public string SkuRemoveAds => SKU_REMOVE_ADS;

    public string UserUniqueId => USER_UNIQUE_ID;

    /// <summary>
    /// Empty when no stops were ever saved.
    /// </summary>
    public string MySavedStopsAsString
    {
        get => Preferences.Get(MySavedStopsAsStringKey, string.Empty);
        set => Preferences.Set(MySavedStopsAsStringKey, value);
    }



    /// <summary>
    /// Built from the two stored values on each read; with neither set it yields The vehicle will
    /// arrive in 0 minutes.
    /// </summary>
    public string AlertMessage
    {
        get => $"The {AlertRoute} will arrive in {AlertRouteTime} minutes";
    }


    public string AlertRoute
    {
        get => Preferences.Get(alertRouteKey, "vehicle"); 
        set => Preferences.Set(alertRouteKey, value);
    }

    public int AlertRouteTime
    {
        get => Preferences.Get(alertRouteTimeKey, 0);
        set => Preferences.Set(alertRouteTimeKey, value);
    }


    public string AlertRouteAlarmDueTime
    {
        get => Preferences.Get(alertRouteAlarmDueTimeKey, string.Empty);
        set => Preferences.Set(alertRouteAlarmDueTimeKey, value);
    }
    /// <summary>
    /// DateTime.MinValue is returned when nothing was stored, here and in TimeForNotification, so
    /// callers can compare against it to tell that no time was recorded.
    /// </summary>
    public DateTime  NotificationSetAt
    {
        get => Preferences.Get(notificationSetAtKey, DateTime.MinValue);
        set => Preferences.Set(notificationSetAtKey , value);
    }
    public DateTime TimeForNotification
    {
        get => Preferences.Get(timeForNotificationKey, DateTime.MinValue);
        set => Preferences.Set(timeForNotificationKey, value);
    }
    #region preferences
    public bool PrivacyEnabled
    {
        get =>Preferences.Get(PrivacyEnabledKey, false);
        set =>Preferences.Set(PrivacyEnabledKey, value);
    }

    public bool StyleChoiceEnabled
    {
        get =>Preferences.Get(StyleEnabledKey, false);
        set =>Preferences.Set(StyleEnabledKey, value);
    }

    /// <summary>
    /// Unlike the other toggles in this region, auto refresh defaults to on.
    /// </summary>
    public bool AutoRefreshEnabled
    {
        get => Preferences.Get(RefreshEnabledKey, true);
        set => Preferences.Set(RefreshEnabledKey, value);
    }
    public bool HideSecondsEnabled
    {
        get => Preferences.Get(HideSecondsKey, false);
        set => Preferences.Set(HideSecondsKey, value);
    }
    public bool SpotterEnabled
    {
        get => Preferences.Get(SpotterEnabledKey, false);
        set => Preferences.Set(SpotterEnabledKey, value);
    }
    /// <summary>
    /// The defaults of 40, 5 and 1000 in this region apply only until a value is first set; stored
    /// values are not range-checked on read or write.
    /// </summary>
    public int ArrivalTimeframeValue
    {
        get => Preferences.Get(ArrivalTimeframeKey, 40);
        set => Preferences.Set(ArrivalTimeframeKey, value);
    }

    public int AlarmIntervalValue
    {
        get => Preferences.Get(AlarmIntervalKey, 5);
        set => Preferences.Set(AlarmIntervalKey, value);
    }

    /// <summary>
    /// Kept as a single string; any structure inside it is up to the code that writes it.
    /// </summary>
    public string MyHiddenRoutes
    {
        get => Preferences.Get(myHiddenRoutesKey, string.Empty);
        set => Preferences.Set(myHiddenRoutesKey, value);
    }
    public bool IsPremiumUser
    {
        get => Preferences.Get(myPremiumUserKey, false);
        set => Preferences.Set(myPremiumUserKey, value);
    }

    public int StopDiameter
    {
        get => Preferences.Get(StopDiameterKey, 1000);
        set => Preferences.Set(StopDiameterKey, value);
    }

    #endregion
}
