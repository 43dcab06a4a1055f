namespace whereDaBus.Models {
    /// <summary>
    /// The stop list, {"stops":[ ... ]}, bundled with the app or downloaded by UpdateStopData.
    /// </summary>
    public class StopPinsRootObject {
        public List<StopPins> Stops { get; set; } = [];
    }

    public class StopPins {
        public string StopNumber { get; set; } = string.Empty;
        public string StopName { get; set; } = string.Empty;
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
