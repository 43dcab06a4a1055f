// Stand-in for the web services the app calls, on 127.0.0.1: the Adelaide Metro real-time
// stop-monitoring feed (computed from data/timetable.json and the clock), the daily weather
// forecast (data/weather.json) and the app's stop-data update server (data/stopdata.json).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class FeedServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _dataDir;

    public FeedServer(string dataDir, int port = 0)
    {
        _dataDir = dataDir;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string BaseUrl { get; }

    readonly List<string> _requests = new();

    /// <summary>
    /// How many requests so far had a path and query holding the text.
    /// </summary>
    public int Served(string text) { lock (_requests) return _requests.Count(r => r.Contains(text)); }

    public void Dispose() => _listener.Close();

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            lock (_requests) _requests.Add(context.Request.Url!.PathAndQuery);
            int status;
            string body;
            try { (status, body) = Answer(context.Request); }
            catch (Exception e) { (status, body) = (500, e.Message); }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = body.StartsWith('{') ? "application/json" : "text/plain";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    (int, string) Answer(HttpListenerRequest request)
    {
        var query = request.QueryString;
        return request.Url!.AbsolutePath switch
        {
            "/sirism/SiriStopMonitoring.svc/json/SM" =>
                int.TryParse(query["MonitoringRef"], out _) && int.TryParse(query["PreviewInterval"] ?? "30", out var minutes)
                    ? (200, StopMonitoring(query["MonitoringRef"]!, minutes, DateTime.Now))
                    : (400, "MonitoringRef must be a stop number"),
            "/data/2.5/forecast/daily" => Forecast(query["id"], int.TryParse(query["cnt"], out var days) ? days : 1),
            "/stopdata/version" => (200, Data("stopdata.json")["version"]!.ToString()),
            "/stopdata/stops" => (200, string.Join(",", Data("stopdata.json")["stops"]!.AsArray().Select(s => s!.ToJsonString()))),
            _ => (404, "not found")
        };
    }

    JsonNode Data(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDir, file)))!;

    /// <summary>
    /// Each journey of the timetable due at the stop within the next minutes, as the SIRI feed
    /// gives it: aimed time from the timetable, expected time moved by the route's minutes late.
    /// </summary>
    string StopMonitoring(string stopNumber, int minutes, DateTime now)
    {
        var timetable = Data("timetable.json");
        var stop = timetable["stops"]![stopNumber];
        var visits = new JsonArray();
        foreach (var route in stop == null ? [] : timetable["routes"]!.AsArray().Where(r => r!["stops"]!.AsArray().Any(s => (string?)s == stopNumber)))
        {
            var late = (double?)route!["minutesLate"] ?? 0;
            foreach (var aimed in ScheduledTimes(route, now))
            {
                var expected = aimed.AddMinutes(late);
                if (expected <= now || expected > now.AddMinutes(minutes)) continue;
                var position = route["position"]?.AsArray();
                visits.Add(new JsonObject
                {
                    ["MonitoredVehicleJourney"] = new JsonObject
                    {
                        ["LineRef"] = Value((string?)route["route"]),
                        ["DestinationName"] = new JsonArray(Value((string?)route["destination"])),
                        ["VehicleRef"] = Value((string?)route["vehicle"]),
                        ["FramedVehicleJourneyRef"] = new JsonObject { ["DatedVehicleJourneyRef"] = $"{route["route"]}-{aimed:yyyyMMddHHmm}" },
                        ["ConfidenceLevel"] = position == null ? 0 : 1,
                        ["VehicleLocation"] = new JsonObject { ["Items"] = new JsonArray(position?[0]?.DeepClone(), position?[1]?.DeepClone()) },
                        ["MonitoredCall"] = new JsonObject
                        {
                            ["AimedArrivalTime"] = aimed.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                            ["LatestExpectedArrivalTime"] = expected.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                            ["StopPointRef"] = Value(stopNumber),
                            ["StopPointName"] = new JsonArray(Value((string?)stop!["name"])),
                            ["VehicleLocationAtStop"] = new JsonObject { ["Items"] = new JsonArray((double?)stop["lat"], (double?)stop["lon"]) }
                        }
                    }
                });
            }
        }
        var delivery = new JsonObject { ["ResponseTimestamp"] = now.ToString("yyyy-MM-ddTHH:mm:sszzz") };
        if (visits.Count > 0) delivery["MonitoredStopVisit"] = visits;
        return new JsonObject { ["StopMonitoringDelivery"] = new JsonArray(delivery) }.ToJsonString();
    }

    static JsonObject Value(string? value) => new() { ["Value"] = value };

    /// <summary>
    /// The route's times from yesterday to tomorrow: every headwayMinutes from firstMinute past
    /// midnight, or its listed "HH:mm" times.
    /// </summary>
    static IEnumerable<DateTime> ScheduledTimes(JsonNode route, DateTime now)
    {
        for (var day = now.Date.AddDays(-1); day <= now.Date.AddDays(1); day = day.AddDays(1))
        {
            if (route["times"] is JsonArray times)
                foreach (var time in times) yield return day + TimeSpan.Parse((string)time!);
            else
                for (var t = (double)route["firstMinute"]!; t < 24 * 60; t += (double)route["headwayMinutes"]!) yield return day.AddMinutes(t);
        }
    }

    (int, string) Forecast(string? cityId, int days)
    {
        // Only id and cnt are read here: appid is not checked and units is ignored, so
        // temperatures come back exactly as stored in weather.json. OpenWeatherMap, by contrast,
        // answers a missing or wrong appid with 401 and converts temperatures according to units,
        // giving Kelvin when units is absent.
        if (Data("weather.json")[cityId ?? ""] is not JsonObject city) return (404, "{\"cod\":\"404\",\"message\":\"city not found\"}");
        var list = city["list"]!.AsArray().Take(days).Select(d => d!.DeepClone());
        return (200, new JsonObject { ["city"] = city["city"]!.DeepClone(), ["cnt"] = days, ["list"] = new JsonArray([.. list]) }.ToJsonString());
    }
}
