/*
 * Classes that the daily-forecast JSON deserializes into: the city, then for each list entry its
 * minimum and maximum temperature and its weather conditions.
 */
namespace whereDaBus.Models {
    /// <summary>
    /// The daily forecast JSON; the member names follow the feed's lower-case keys.
    /// </summary>
    public class DailyWeatherRootObject {
        public WeatherCity city { get; set; }
        public List<DailyForecast> list { get; set; }
    }

    public class WeatherCity {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class DailyForecast {
        public DailyTemperature temp { get; set; }
        public List<WeatherCondition> weather { get; set; }
    }

    public class DailyTemperature {
        public double min { get; set; }
        public double max { get; set; }
    }

    /// <summary>
    /// Only the condition id and its text description are mapped from each weather entry.
    /// </summary>
    public class WeatherCondition {
        public int id { get; set; }
        public string description { get; set; }
    }
}
