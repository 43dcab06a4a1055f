namespace whereDaBus.Models {
    /// <summary>
    /// A bus and the stop it is heading for, handed from Arrivals to the map.
    /// </summary>
    public class ShowBus {
        public string BusNumber { get; set; } = string.Empty;
        public string StopName { get; set; } = string.Empty;
        public double BusLat { get; set; }
        public double BusLon { get; set; }
        public double StopLat { get; set; }
        public double StopLon { get; set; }
    }
}
