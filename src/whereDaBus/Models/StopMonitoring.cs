/*
 * Classes that the stop-monitoring JSON deserializes into, from the delivery list down to each
 * vehicle journey and its call at the stop. Only MonitoredVehicleJourney adds behaviour: besides
 * the feed fields, it has display fields that the arrivals page fills in after parsing. The feed
 * fields are plain auto-properties that raise nothing, so changing only them does not redraw a
 * bound row. The display fields each raise PropertyChanged through OnPropertyChanged.
 */
using System.ComponentModel;

namespace whereDaBus.Models {
    /// <summary>
    /// The parts of the SIRI stop-monitoring feed that the Arrivals page reads.
    /// </summary>
    public class RootObject {
        /// <summary>
        /// Null when the key is missing from the JSON, because the deserializer leaves unmatched
        /// properties at their defaults.
        /// </summary>
        public List<StopMonitoringDelivery> StopMonitoringDelivery { get; set; }
    }

    public class StopMonitoringDelivery {
        public List<MonitoredStopVisit> MonitoredStopVisit { get; set; }
    }

    public class MonitoredStopVisit {
        public MonitoredVehicleJourney MonitoredVehicleJourney { get; set; }
    }

    /// <summary>
    /// A text or reference value, written in the feed as {"Value": ...}.
    /// </summary>
    public class SiriValue {
        public string Value { get; set; }
    }

    public class FramedVehicleJourneyRef {
        public string DatedVehicleJourneyRef { get; set; }
    }

    /// <summary>
    /// Items holds latitude then longitude; either may be null when the feed has no position.
    /// </summary>
    public class VehicleLocation {
        /// <summary>
        /// Declared as object so a slot can hold the feed's value or the string "NA" that the
        /// arrivals page writes in place of a null.
        /// </summary>
        public object[] Items { get; set; }
    }

    public class MonitoredCall {
        public DateTime AimedArrivalTime { get; set; }
        /// <summary>
        /// A default DateTime means the feed gave no value; the arrivals page then copies the aimed
        /// time into this field.
        /// </summary>
        public DateTime LatestExpectedArrivalTime { get; set; }
        public SiriValue StopPointRef { get; set; }
        public List<SiriValue> StopPointName { get; set; }
        public VehicleLocation VehicleLocationAtStop { get; set; }
    }

    /// <summary>
    /// The display values raise PropertyChanged, so a row updated in place by a later poll shows
    /// its new values.
    /// </summary>
    public class MonitoredVehicleJourney : INotifyPropertyChanged {
        public SiriValue LineRef { get; set; }
        public List<SiriValue> DestinationName { get; set; }
        public SiriValue VehicleRef { get; set; }
        public FramedVehicleJourneyRef FramedVehicleJourneyRef { get; set; }
        /// <summary>
        /// The arrivals page clamps negatives to 0 and shows gps.png only when this equals 1; every
        /// other value shows nogps.png.
        /// </summary>
        public int ConfidenceLevel { get; set; }
        public VehicleLocation VehicleLocation { get; set; }
        public MonitoredCall MonitoredCall { get; set; }

        #region display
        public bool HrsVisible { get => _hrsVisible; set { _hrsVisible = value; OnPropertyChanged(nameof(HrsVisible)); } }
        /// <summary>
        /// Replacing the whole style notifies, which refreshes the row's bindings to ThisStyle.*
        /// paths.
        /// </summary>
        public ArrivalStyle ThisStyle { get => _thisStyle; set { _thisStyle = value; OnPropertyChanged(nameof(ThisStyle)); } }
        public string GPSImageName { get => _gpsImageName; set { _gpsImageName = value; OnPropertyChanged(nameof(GPSImageName)); } }
        public bool SpotterView { get => _spotterView; set { _spotterView = value; OnPropertyChanged(nameof(SpotterView)); } }
        public string HourUntilArrive { get => _hourUntilArrive; set { _hourUntilArrive = value; OnPropertyChanged(nameof(HourUntilArrive)); } }
        public string MinUntilArrive { get => _minUntilArrive; set { _minUntilArrive = value; OnPropertyChanged(nameof(MinUntilArrive)); } }
        public string SecondsUntilArrive { get => _secondsUntilArrive; set { _secondsUntilArrive = value; OnPropertyChanged(nameof(SecondsUntilArrive)); } }
        public string LateText { get => _lateText; set { _lateText = value; OnPropertyChanged(nameof(LateText)); } }
        public string LateColor { get => _lateColor; set { _lateColor = value; OnPropertyChanged(nameof(LateColor)); } }

        private bool _hrsVisible;
        private ArrivalStyle _thisStyle;
        private string _gpsImageName;
        private bool _spotterView;
        private string _hourUntilArrive;
        private string _minUntilArrive;
        private string _secondsUntilArrive;
        private string _lateText;
        private string _lateColor;
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no subscribers the event is null, so nothing is raised.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
