/*
 * Shows a map page that either draws a single bus and its stop or pins every known stop near the
 * user. Each time the page appears (unless privacy mode is on) it loads stop data from a bundled
 * JSON resource, makes sure location permission is granted, gets the device position and builds
 * the pins. A bus request left in the shared App object takes priority and is cleared once drawn.
 * Tapping a numeric stop pin saves it as the requested stop, broadcasts it and moves to the
 * arrivals page.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Devices.Sensors;
using whereDaBus.Controls;
using whereDaBus.Models;
using whereDaBus.Services;
using Colors = Microsoft.Maui.Graphics.Colors;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui.ApplicationModel;

namespace whereDaBus.Views;

public partial class MapPage : INotifyPropertyChanged
{
    private StopPinsRootObject rootStopPins;
    private List<StopPins> myStopPins;
    List<MapPin> _pins = new List<MapPin>();
    private Location _me = new Location();
    bool BusLocationOnly;
    private  App app;

    /// <summary>
    /// Callers replace the whole list rather than adding to it, because only the setter raises a
    /// change notification and a plain List gives none.
    /// </summary>
    public List<MapPin> Pins
    {
        get  { return _pins; }
        set { _pins = value;  OnPropertyChanged(nameof(Pins)); }
    }


    public new event PropertyChangedEventHandler PropertyChanged;

    public MapPage()
    {
        this.app = Application.Current as App;
        InitializeComponent();
        BindingContext = this;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((AppShell)Shell.Current).UpdateTitle("Find on Map");

        // The map grid stays hidden while privacy mode is on, and nothing is loaded.
        mapGrid.IsVisible = app != null && !app.PrivacyEnabled;

        if (app.PrivacyEnabled == false)
        {
            mapLoadingIndicator.IsVisible = true;
            mapLoadingIndicator.IsRunning = true;
            Pins = new List<MapPin>();
            InitializeAsync();
        }
    }
    
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Cleared here so that pins are tappable again on the next visit after a bus was shown.
        BusLocationOnly = false;
    }
    
    private async void InitializeAsync()
    {
        // Runs synchronously before any await, so the stop list is filled before CreateMap reads
        // it.
        DownloadPinData();
        // Any denial has already sent the user to the search page, so no map is built.
        if (!await CheckAndRequestLocationPermission()) return;
        _me = await FindMyPos();
        if (_me != null)
        {
            CreateMap(_me);
        }
    }
    
    private async Task<Location?> FindMyPos()
    {
        var myLoc = new Location();
        // One retry is offered through the alert if this returns null.
        if (myLoc != null) myLoc = await Geolocation.GetLocationAsync();
        if (myLoc !=  null) return myLoc;
        if (await DisplayAlert("Location Error", "Sorry, I cannot find your location, click OK to force a location update or Cancel to quit", "OK", "Cancel"))
        {
            myLoc = await Geolocation.GetLocationAsync();
            if (myLoc != null)
                return myLoc;
        }
        await Shell.Current.GoToAsync("////SearchStops");
        // Null tells the caller not to build the map, as the page has been left.
        return myLoc;
    }

    private void DownloadPinData()
    {
        var loadResource = new LoadResourceJson();
        string jsonStr = loadResource.LoadResourceJsonFile();
        
        if (jsonStr != null)
        {
            rootStopPins = Newtonsoft.Json.JsonConvert.DeserializeObject<StopPinsRootObject>(jsonStr);
            myStopPins =  rootStopPins.Stops.ToList();
        }
    }
   
    /// <summary>
    /// Asks the user only when the permission is not already granted, and leaves for the search
    /// page if it is still refused.
    /// </summary>
    private async Task<bool> CheckAndRequestLocationPermission()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
        if (status != PermissionStatus.Granted)
        {
            Console.WriteLine("Location permission denied");
            await Shell.Current.GoToAsync("////SearchStops");
        }
        return status == PermissionStatus.Granted;
    }
    
    private void CreateMap(Location results)
    {
        Distance distance;
        List<MapPin> locations = new List<MapPin>();
        // A bus line from an earlier visit is taken off before this visit's map is drawn.
        customMap.MapElements.Clear();
        // A nonzero bus latitude means a bus was requested on another page, so only that bus, its
        // stop and a line between them are drawn.
        if (double.TryParse(app.ShowBus.BusLat.ToString(), out var busLocation) && busLocation != 0)
        {
            BusLocationOnly = true;
            Location stopLocation = new  Location(app.ShowBus.StopLat, app.ShowBus.StopLon);
            Location busLocationLocation = new  Location(app.ShowBus.BusLat, app.ShowBus.BusLon);
            distance = stopLocation.DistanceTo(busLocationLocation);

            var busToStop = new List<Location>()
            {
                busLocationLocation,stopLocation
            };
            var busLine = new Polyline()
            {
                StrokeColor = Colors.Blue,
                StrokeWidth = 5
            };
            foreach (var location in busToStop)
            {
                busLine.Geopath.Add(location);
            }

            locations.Add(new MapPin(MapPinClicked){Position = busLocationLocation, 
                StopNumber = app.ShowBus.BusNumber, StopName = "", IconSrc = "redbus"});
            locations.Add(new MapPin(MapPinClicked){Position = stopLocation, 
                StopNumber = app.ShowBus.StopName, StopName = app.ShowBus.StopName, IconSrc="stoppin"});
            Pins = locations;
            customMap.MapElements.Add(busLine);
            // The region's radius equals the bus-to-stop distance, so a circle centred on the stop
            // also takes in the bus.
            customMap.MoveToRegion (MapSpan.FromCenterAndRadius(stopLocation, distance));
            // Replacing the request means it is drawn only once and is not shown again on the next
            // visit.
            app.ShowBus = new ShowBus();
        }
        else
        {
            foreach (var stop in myStopPins) 
            {
                var location = new Location(stop.Lat, stop.Lon);
                distance = _me.DistanceTo(location);
                // Stops closer than StopDiameter metres get pins. For example, with 1000, a stop
                // 800 m away is pinned but lies outside the initial view, whose radius is half
                // that value (500 m).
                if (distance.Meters < app.StopDiameter)
                    locations.Add(new MapPin(MapPinClicked){StopName = stop.StopName, StopNumber = stop.StopNumber, 
                        Position = new Location(stop.Lat, stop.Lon), IconSrc = "stoppin"});
            }

            // The user's pin has the non-numeric number "You", so MapPinClicked ignores taps on
            // it.
            locations.Add(new MapPin(MapPinClicked){Position = new Location(results.Latitude, results.Longitude), 
                StopNumber = "You", StopName = "", IconSrc = "stickman"});

            Pins = locations;

            customMap.MoveToRegion(MapSpan.FromCenterAndRadius( _me, Distance.FromMeters(app.StopDiameter/2)));
        }
        
        mapLoadingIndicator.IsVisible = false;
        mapLoadingIndicator.IsRunning = false;

    }

    private async void MapPinClicked(MapPin pin)
    {
        // Taps are ignored in bus mode, and on pins whose number is not an integer.
        if (BusLocationOnly || !IsNumeric(pin.StopNumber))  return;

        if (await DisplayAlert(pin.StopName, "'Load Stop' will go to this stop and also save it in your MyList\n\nClick cancel to ignore", "Load Stop", "Cancel"))
        {
            var newStop = new Stop
            {
                StopName = pin.StopName,
                StopNumber = pin.StopNumber,
                Lat = pin.Position.Latitude.ToString(),
                Lon = pin.Position.Longitude.ToString()
            };
                
            // The stop is both stored on App and sent as a message, so the arrivals page can read
            // it either way.
            app.RequestedStop = newStop;
            WeakReferenceMessenger.Default.Send(new RequestedStopMessage(newStop));
            await Shell.Current.GoToAsync("//StopArrivals");
        }
    }
    
    public bool IsNumeric(string value)
    {
        // Only whole numbers within int range pass. "1234" is true, while "12a", "" and null are
        // false.
        return int.TryParse(value, out _);
    }
    
    protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);
        // Raises the page's own PropertyChanged event as well as the base notification, because
        // the event declared here hides the inherited one.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

}
