using Newtonsoft.Json;

namespace whereDaBus.Models {
    /// <summary>
    /// A bus stop as saved in My Stops. The strings start empty, never null, so callers can
    /// compare them with Equals.
    /// </summary>
    public class Stop {
        public string StopNumber { get; set; } = string.Empty;
        public string StopName { get; set; } = string.Empty;
        public string Lat { get; set; } = string.Empty;
        public string Lon { get; set; } = string.Empty;
        public string CustomName { get; set; } = string.Empty;
        /// <summary>
        /// "", "am" or "pm".
        /// </summary>
        public string AmPmBlank { get; set; } = string.Empty;
        /// <summary>
        /// Place in the saved list; 0 means not ordered yet.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// The alias when one is set, else the stop name.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrEmpty(CustomName) ? StopName : CustomName;

        public Stop Clone() => (Stop)MemberwiseClone();
    }

    public class MyStopsRoot {
        public List<Stop> Stops { get; set; } = [];
    }
}
