using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;
using whereDaBus.Controls;

namespace whereDaBus.Tests;

/// <summary>
/// The Arrivals page: live arrivals, refresh, route options, reminders, weather and hidden routes.
/// </summary>
public class ArrivalsTests
{
    /// <summary>
    /// A timetable for stop 13339 whose journeys are due the given minutes from now, each late by
    /// the minutes given (early when negative); a journey with a fleet number has a position.
    /// </summary>
    static FeedServer Due(params (string Route, double InMinutes, double MinutesLate)[] journeys) =>
        OnPhone.ServerWith("timetable.json", new JObject
        {
            ["stops"] = new JObject { ["13339"] = new JObject { ["name"] = "F2 Grenfell St", ["lat"] = -34.923472, ["lon"] = 138.603611 } },
            ["routes"] = new JArray(journeys.Select(j => new JObject
            {
                ["route"] = j.Route, ["destination"] = "Somewhere", ["stops"] = new JArray("13339"), ["minutesLate"] = j.MinutesLate,
                ["times"] = new JArray(DateTime.Now.AddMinutes(j.InMinutes - j.MinutesLate).ToString("HH:mm:ss")),
                ["vehicle"] = "1100", ["position"] = new JArray(-34.92, 138.61)
            }))
        }.ToString());

    [Fact]
    public void Arrivals_show_a_row_for_each_journey_due_with_countdown_punctuality_and_fleet_number()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("Mitcham Square");
            var feed = JObject.Parse(await new HttpClient().GetStringAsync(OnPhone.Server.BaseUrl + "sirism/SiriStopMonitoring.svc/json/SM?MonitoringRef=13339&PreviewInterval=40"));
            var rows = text.Split('\n').Where(l => Regex.IsMatch(l, @"^\d+\. .* \| ")).ToList();
            Assert.Equal(feed["StopMonitoringDelivery"]![0]!["MonitoredStopVisit"]!.Count(), rows.Count);
            Assert.Contains("Added by default\n13339\n", text);
            Assert.Matches(@"\. H30 \| Mitcham Square \| \(gps.png\) \| 1207 \| \d\d \| \d\d \| On time", text);
            Assert.Matches(@"\. G10 \| Marion Centre \| \(gps.png\) \| 2419 \| \d\d \| \d\d \| 3 min early", text);
            Assert.Matches(@"\. M44 \| Mile End \| \(nogps.png\) \| 1523 \| \d\d \| \d\d \| 5 min late", text);
        }, prefs: [("spotterEnabled", true)]);
    }

    [Fact]
    public void Punctuality_counts_a_whole_minute_early_but_not_a_whole_minute_late()
    {
        using var server = Due(("E1", 10, -1), ("L1", 12, 1), ("L2", 14, 1.5));
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("L2 |");
            Assert.Matches(@"E1 \|.*1 min early", text);
            Assert.Matches(@"L1 \|.*On time", text);
            Assert.Matches(@"L2 \|.*1 min late", text);
        }, server: server.BaseUrl);
    }

    [Fact]
    public void Clean_layout_counts_down_in_seconds_under_five_minutes_and_in_minutes_above()
    {
        using var server = Due(("S1", 0.5, 0), ("S2", 3.5, 0), ("S3", 75.5, 0));
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("S3 |");
            Assert.Matches(@"S1 \| Somewhere \| 1100 \| >1 \| min\n", text);
            Assert.Matches(@"S2 \| Somewhere \| 1100 \| 3: \| \d\d\n", text);
            Assert.Matches(@"S3 \| Somewhere \| 1100 \| 1: \| 15 \| min\n", text);
        }, server: server.BaseUrl, prefs: [("styleChoice", true), ("spotterEnabled", true), ("arrivalTimeframe", 90)]);
    }
}
