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

    /// <summary>
    /// Uses the default server data, so rows are counted against the same SIRI feed that the test
    /// fetches itself rather than against a fixed number.
    /// </summary>
    [Fact]
    public void Arrivals_show_a_row_for_each_journey_due_with_countdown_punctuality_and_fleet_number()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("Mitcham Square");
            // The same request the app makes for stop 13339. Its MonitoredStopVisit count is the
            // number of rows expected on screen.
            var feed = JObject.Parse(await new HttpClient().GetStringAsync(OnPhone.Server.BaseUrl + "sirism/SiriStopMonitoring.svc/json/SM?MonitoringRef=13339&PreviewInterval=40"));
            // Keeps only list rows, which are a number, a dot and a space, then text followed by "
            // | ". Headings and other labels are left out.
            var rows = text.Split('\n').Where(l => Regex.IsMatch(l, @"^\d+\. .* \| ")).ToList();
            Assert.Equal(feed["StopMonitoringDelivery"]![0]!["MonitoredStopVisit"]!.Count(), rows.Count);
            // With no saved stops, stop 13339 is shown under "Added by default".
            Assert.Contains("Added by default\n13339\n", text);
            // The gps.png and nogps.png columns differ per journey: M44 is shown without a
            // position, and the map test later expects the same.
            Assert.Matches(@"\. H30 \| Mitcham Square \| \(gps.png\) \| 1207 \| \d\d \| \d\d \| On time", text);
            Assert.Matches(@"\. G10 \| Marion Centre \| \(gps.png\) \| 2419 \| \d\d \| \d\d \| 3 min early", text);
            Assert.Matches(@"\. M44 \| Mile End \| \(nogps.png\) \| 1523 \| \d\d \| \d\d \| 5 min late", text);
        }, prefs: [("spotterEnabled", true)]);
    }

    [Fact]
    public void Punctuality_counts_a_whole_minute_early_but_not_a_whole_minute_late_and_follows_a_journey_given_again()
    {
        // The aimed time is now plus InMinutes minus MinutesLate. E1, aimed at 11 min and 1 early,
        // shows early. L1, exactly 1 late, still shows On time. L2, 1.5 late, shows 1 min late.
        // Both J1 entries are aimed at now+16 (16−0 and 21−5), so they are one journey.
        using var server = Due(("E1", 10, -1), ("L1", 12, 1), ("L2", 14, 1.5), ("J1", 16, 0), ("J1", 21, 5));
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("L2 |");
            Assert.Matches(@"E1 \|.*1 min early", text);
            Assert.Matches(@"L1 \|.*On time", text);
            Assert.Matches(@"L2 \|.*1 min late", text);
            // Only the second J1 entry survives: its countdown is 21 min, matched as 2\d, and it
            // shows 5 min late.
            Assert.Matches(@"\. J1 \| Somewhere \| \(gps.png\) \| 2\d \| \d\d \| 5 min late\n", text);   // one row, from its later entry
            Assert.Single(Regex.Matches(text, @"\. J1 \|"));
        }, server: server.BaseUrl);
    }

    [Fact]
    public void Arrivals_list_journeys_without_a_reference_or_live_estimate_and_an_empty_delivery_alerts()
    {
        // The feed is fetched once from this server, edited, and then served unchanged by
        // Answering.
        using var server = Due(("N1", 10, 5), ("N2", 20, 0));   // aimed 5 and 20 minutes ahead
        var feed = JObject.Parse(new HttpClient().GetStringAsync(server.BaseUrl + "sirism/SiriStopMonitoring.svc/json/SM?MonitoringRef=13339&PreviewInterval=40").Result);
        var visits = feed["StopMonitoringDelivery"]![0]!["MonitoredStopVisit"]!;
        // Removes the journey reference and the live estimate from every visit, so no row has
        // either.
        foreach (var visit in visits)
        {
            var journey = (JObject)visit["MonitoredVehicleJourney"]!;
            journey.Remove("FramedVehicleJourneyRef");
            ((JObject)journey["MonitoredCall"]!).Remove("LatestExpectedArrivalTime");
        }
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("N2 |");
            // Multiline anchors force "On time" to be the last column of each row. Both rows must
            // have it, because there is no estimate to compare against.
            Assert.Equal(2, Regex.Matches(text, @"^\d+\. \w+ \| .* \| On time$", RegexOptions.Multiline).Count);
        }, server: OnPhone.Answering(feed.ToString()));
        // A second phone gets a delivery array with no entries and must answer with the 'No
        // arrivals due' alert.
        OnPhone.Run(async (phone, screen) =>
            await phone.Answer("'No arrivals due': Adelaide metro data feed cannot be contacted", "OK"),
            server: OnPhone.Answering("{\"StopMonitoringDelivery\":[]}"));
    }

    [Fact]
    public void Clean_layout_counts_down_in_seconds_under_five_minutes_and_in_minutes_above()
    {
        // S1 is due in 30 s and shows ">1 min". S2 is due in 3.5 min and counts minutes and
        // seconds. S3 is due in 75.5 min and shows hours and minutes, "1: | 15 | min".
        using var server = Due(("S1", 0.5, 0), ("S2", 3.5, 0), ("S3", 75.5, 0));
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("S3 |");
            Assert.Matches(@"S1 \| Somewhere \| 1100 \| >1 \| min\n", text);
            Assert.Matches(@"S2 \| Somewhere \| 1100 \| 3: \| \d\d\n", text);
            Assert.Matches(@"S3 \| Somewhere \| 1100 \| 1: \| 15 \| min\n", text);
        }, server: server.BaseUrl, prefs: [("styleChoice", true), ("spotterEnabled", true), ("arrivalTimeframe", 90)]);
    }

    [Fact]
    public void Arrivals_reload_when_the_countdown_ends_on_resume_on_screen_on_and_on_pull_but_not_once_left()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            // Counts the requests served for stop 13339. Each reload adds one, so a rise in the
            // count proves a reload happened.
            int Loads() => OnPhone.Server.Served("MonitoringRef=13339");
            // Records the count, runs the action, then waits until the count rises.
            async Task Reloads(Func<Task> action, int timeoutMs = 10000)
            {
                var loads = Loads();
                await action();
                await PhoneHost.Until(() => Loads() > loads, timeoutMs);
            }
            await screen.Shows("Mitcham Square");
            // Waits for the refresh countdown to reach its end. It gets a longer limit than the
            // other reloads because the countdown has to run down first.
            await Reloads(async () => await screen.Shows("[refresh 10%]"), 35000);
            await Reloads(async () => phone.Resume());
            await Reloads(() => screen.Do("screen on"));
            var list = phone.Shell.CurrentPage.FindByName<ListView>("ThisArrivalList");
            // The list's IsRefreshing flag is read after the pull so the test can wait for the
            // pull to finish.
            await Reloads(() => screen.Do("pull"));
            // Lets the pull refresh end before leaving, so its reload cannot be taken for a
            // countdown tick.
            await PhoneHost.Until(() => !list.IsRefreshing);

            var ticks = 0;
            // Counts RefreshCountdownMessage ticks from here on. After the tab change and 2.5 s of
            // waiting, none may arrive, which shows the countdown stops once the page is left.
            WeakReferenceMessenger.Default.Register<RefreshCountdownMessage>(this, (r, m) => ticks++);
            await screen.Do("tab Search");
            await Task.Delay(2500);
            Assert.Equal(0, ticks);
        });
    }

    /// <summary>
    /// Exercises three route options on the default data: hiding, clearing the hidden list, and
    /// showing a bus on the map. Each step waits on App state or on the screen before the next
    /// starts.
    /// </summary>
    [Fact]
    public void Route_options_hide_a_route_clear_the_filters_and_show_the_bus_on_the_map()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Shows("Marion Centre");
            await Options(phone, screen, "G10", "Hide this route");
            await phone.Answer("Hide G10 from view?", "Yes");
            await PhoneHost.Until(() => ((App)phone.App).MyHiddenRoutes.Contains("G10"));
            // Hiding stores G10 but does not redraw the list, so a pull reload is needed before
            // G10 can disappear.
            await screen.Do("pull");
            await PhoneHost.Until(() => !screen.Text().Contains("G10") && screen.Text().Contains("Mitcham Square"));

            await Options(phone, screen, "H30", "Clear filters");
            // The clear alert lists the hidden routes, and "Clear list?" is the button that
            // empties them.
            await phone.Answer("G10", "Clear list?");
            await PhoneHost.Until(() => !((App)phone.App).MyHiddenRoutes.Contains("G10"));
            await screen.Do("pull");
            await screen.Shows("Marion Centre");

            await Options(phone, screen, "M44", "Show on map");
            // M44 has no position in the feed, so the map is refused with an alert.
            await phone.Answer("The location of M44 has not been provided", "Ok");
            await Options(phone, screen, "G10", "Show on map");
            await phone.Answer("Allow whereDaBus to use this phone's location?", "Allow");
            // The map draws a line from the bus position to stop 13339's coordinates. Its rows are
            // the bus marker and the stop pin.
            var map = await screen.Shows("[line -34.924722,138.619444 to -34.923472,138.603611]");
            Assert.Contains("1. G10 | (redbus)\n2. F2 Grenfell St | F2 Grenfell St | (stoppin)\n", map);
            await screen.Do("row 2");
            await Task.Delay(200);
            Assert.Empty(phone.Pending);   // pins are not for loading in bus mode
        });
    }

    /// <summary>
    /// Finds the row for the route and reads its list number, the text before the first '.'. It
    /// taps that row and picks the option in the "Route options" alert.
    /// </summary>
    static async Task Options(PhoneHost phone, Screen screen, string route, string option)
    {
        var rows = (await screen.Shows($". {route} |")).Split('\n');
        await screen.Do("row " + rows.First(r => r.Contains($". {route} |")).Split('.')[0]);
        await phone.Answer("Route options", option);
    }

    const string Banner = "Arrival Reminder running, tap to cancel";

    /// <summary>
    /// Context.GetSystemService caches each manager by name, so every call returns the instance
    /// that context created and the app used.
    /// </summary>
    static Android.App.AlarmManager Alarms(PhoneHost phone) => (Android.App.AlarmManager)phone.AndroidContext.GetSystemService("alarm")!;

    static Android.App.NotificationManager Notifications(PhoneHost phone) => (Android.App.NotificationManager)phone.AndroidContext.GetSystemService("notification")!;

    [Fact]
    public void Reminder_alerts_in_the_app_and_posts_a_notification_at_its_time()
    {
        // R1 is due in 66/60 min, that is 66 s, so a 1-minute reminder falls due a few seconds
        // after it is set.
        using var server = Due(("R1", 66 / 60d, 0));
        OnPhone.Run(async (phone, screen) =>
        {
            await Options(phone, screen, "R1", "1 min alarm");
            await screen.Shows(Banner);
            Assert.Equal(1, Alarms(phone).Pending);
            await phone.Answer("The R1 will arrive in 1 minute(s)", "Dismiss");
            // When the alarm fires, the app shows an in-app alert. After that alert is dismissed,
            // the test waits for a posted notification.
            await PhoneHost.Until(() => Notifications(phone).Posted.Count == 1);
            // Posted is keyed by the id the app passes to Notify.
            Assert.Equal("R1 is arriving in 1 min", Notifications(phone).Posted[101110].Text);
            Assert.DoesNotContain(Banner, screen.Text());
        }, server: server.BaseUrl);
    }

    [Fact]
    public void Reminder_is_refused_too_late_or_beyond_30_minutes_and_cancelled_from_the_banner()
    {
        // R3 is under 5 minutes away and R38 is over 30 minutes away; both are refused. R20 is
        // accepted.
        using var server = Due(("R3", 3, 0), ("R38", 38, 0), ("R20", 20, 0));
        OnPhone.Run(async (phone, screen) =>
        {
            await Options(phone, screen, "R3", "Set arrival alarm");
            await phone.Answer("There is less than 5 minutes until this arrival", "Ok");
            await Options(phone, screen, "R38", "Set arrival alarm");
            await phone.Answer("Alarms must be within 30 minutes of arrival", "Ok");
            Assert.DoesNotContain(Banner, screen.Text());

            await Options(phone, screen, "R20", "Set arrival alarm");
            await screen.Shows(Banner);
            // Tapping the banner offers to cancel. Pending dropping to 0 shows that
            // AlarmManager.Cancel disposed the timer.
            await screen.Do("banner");
            await phone.Answer("This will cancel the arrival reminder for R20", "Yes");
            await PhoneHost.Until(() => Alarms(phone).Pending == 0);
            Assert.DoesNotContain(Banner, screen.Text());
            await Options(phone, screen, "R20", "Set arrival alarm");
            await screen.Shows(Banner);
            // A second path to cancelling: the route option itself changes to a cancel entry while
            // a reminder is set.
            await Options(phone, screen, "R20", "❌ Cancel reminder alarm");
            await phone.Answer("Cancel arrival reminder?", "Yes");
            await PhoneHost.Until(() => Alarms(phone).Pending == 0 && !screen.Text().Contains(Banner));
        }, server: server.BaseUrl);
    }

    [Fact]
    public void Weather_icon_follows_the_forecast_shows_its_summary_and_hides_on_failure()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            // The default forecast gives the cloudsun icon, and tapping it shows min, max and the
            // summary.
            await screen.Shows("[cloudsun.png]");
            await screen.Do("weather");
            await phone.Answer("Min: 15c\nMax: 27c\n\nFew Clouds", "Close");
        });
        // A weather.json holding an empty object stands for a failed forecast. The icon must then
        // be hidden, not left showing an old image.
        using var server = OnPhone.ServerWith("weather.json", "{}");
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Shows("Mitcham Square");
            Assert.False(phone.Shell.CurrentPage.FindByName<ImageButton>("weatherIcon").IsVisible);
        }, server: server.BaseUrl);
    }

    [Fact]
    public void Hidden_routes_are_left_out_listed_by_the_filter_icon_and_cleared_there()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("Mitcham Square");
            Assert.DoesNotContain("G10", text);
            Assert.DoesNotContain("M44", text);
            await screen.Do("filter");
            // The filter alert lists the routes stored in the hiddenRoutes preference, one per
            // line.
            await phone.Answer("'Hidden routes': G10\nM44", "Clear list?");
            // Clearing leaves an empty Routes array in place of removing the value.
            await PhoneHost.Until(() => ((App)phone.App).MyHiddenRoutes == "{\"Routes\":[]}");
            await screen.Do("filter");
            await phone.Answer("No routes hidden from view", "Ok");
        }, prefs: [("hiddenRoutes", "{\"Routes\":[{\"RouteNumber\":\"G10\"},{\"RouteNumber\":\"M44\"}]}")]);
    }

    [Fact]
    public void Feed_errors_retry_twice_then_alert_and_no_visits_offer_the_timetable()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await phone.Answer("There is a network error", "OK");
            // Three requests means the first try plus two retries. The trailing & stops the match
            // from counting longer stop numbers that start with X1.
            Assert.Equal(3, OnPhone.Server.Served("MonitoringRef=X1&"));
        }, prefs: [OnPhone.Saved(("X1", "Nowhere", 1))]);
        OnPhone.Run(async (phone, screen) =>
        {
            await phone.Answer("'No real-time data': This stop has no live arrivals", "Yes");
            // This stop is also retried to three requests, but it ends in the no-real-time alert.
            // Answering Yes opens the stop's web page.
            Assert.Equal(3, OnPhone.Server.Served("MonitoringRef=12151&"));
            await PhoneHost.Until(() => phone.Launched.Any(u => u.ToString() == "http://www.adelaidemetro.com.au/stops/view/12151"));
            Assert.Contains("No live data for 12151", screen.Text());
        }, prefs: [OnPhone.Saved(("12151", "H2 Grenfell St", 1))]);
        // With the server pointed at a loopback port that gives no feed, the alert is 'Data
        // Error'.
        OnPhone.Run(async (phone, screen) =>
            await phone.Answer("'Data Error': No information was received", "OK"),
            server: "http://127.0.0.1:9/");
    }

    [Fact]
    public void Stop_choice_takes_the_AM_stop_before_noon_the_PM_stop_from_noon_else_the_first_saved()
    {
        // 12150 is listed first although its Position is 2. The first run therefore shows that
        // "first saved" means first in the stored list.
        var saved = OnPhone.Saved(("12150", "G2 Grenfell St", 2), ("13339", "F2 Grenfell St", 1));
        OnPhone.Run(async (phone, screen) => await screen.Shows("G2 Grenfell St\n12150"), prefs: [saved]);
        // Computed from the test's own clock. The run that follows expects the AM stop before
        // 12:00 and the PM stop from then on.
        var expected = DateTime.Now.Hour < 12 ? "G2 Grenfell St\n12150" : "F2 Grenfell St\n13339";
        OnPhone.Run(async (phone, screen) => await screen.Shows(expected), prefs: [saved, ("amStop", "12150"), ("pmStop", "13339")]);
    }
}
