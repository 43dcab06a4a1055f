namespace whereDaBus.Models {
    /// <summary>
    /// The parts of the SIRI stop-monitoring feed that the Arrivals page reads.
    /// </summary>
    public class RootObject {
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
        public object[] Items { get; set; }
    }

    public class MonitoredCall {
        public DateTime AimedArrivalTime { get; set; }
        public DateTime LatestExpectedArrivalTime { get; set; }
        public SiriValue StopPointRef { get; set; }
        public List<SiriValue> StopPointName { get; set; }
        public VehicleLocation VehicleLocationAtStop { get; set; }
    }

    public class MonitoredVehicleJourney {
        public SiriValue LineRef { get; set; }
        public List<SiriValue> DestinationName { get; set; }
        public SiriValue VehicleRef { get; set; }
        public FramedVehicleJourneyRef FramedVehicleJourneyRef { get; set; }
        public int ConfidenceLevel { get; set; }
        public VehicleLocation VehicleLocation { get; set; }
        public MonitoredCall MonitoredCall { get; set; }

        #region display
        public bool HrsVisible { get; set; }
        public ArrivalStyle ThisStyle { get; set; }
        public string GPSImageName { get; set; }
        public bool SpotterView { get; set; }
        public string HourUntilArrive { get; set; }
        public string MinUntilArrive { get; set; }
        public string SecondsUntilArrive { get; set; }
        public string LateText { get; set; }
        public string LateColor { get; set; }
        #endregion
    }
}
