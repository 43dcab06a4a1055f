using Microsoft.Maui.Controls;

namespace whereDaBus.Tests;

/// <summary>
/// Settings, the stop-data update, the map and feedback.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void Settings_switches_and_steppers_are_kept_in_preferences_beside_the_version_labels()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab Settings");
            var text = await screen.Shows("Version: 3.0");
            Assert.Contains("Current version: 7", text);
            // Switches 1 to 3 and steppers 1 to 3 map, in order, to the App properties checked
            // below.
            await screen.Do("switch 1 on");
            await screen.Do("switch 2 on");
            await screen.Do("switch 3 on");
            await screen.Do("set 1 10");
            await screen.Do("set 2 60");
            await screen.Do("set 3 1500");
            var app = (App)phone.App;
            Assert.True(app.PrivacyEnabled && app.StyleChoiceEnabled && app.SpotterEnabled);
            Assert.Equal((10, 60, 1500), (app.AlarmIntervalValue, app.ArrivalTimeframeValue, app.StopDiameter));
        });
    }

    [Fact]
    public void Map_in_privacy_mode_says_sorry_and_returns_to_Arrivals()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab Map");
            await phone.Answer("\"Privacy Mode\" enabled", "Ok");
            // The bracketed tab is the selected one, so the app has returned to Arrivals.
            await screen.Shows("-- [Arrivals]");
        }, prefs: [("privacyMode", true)]);
    }

    [Fact]
    public void Map_pins_the_stops_within_the_distance_and_loads_a_tapped_one_else_goes_to_Search()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab Map");
            await phone.Answer("Allow whereDaBus to use this phone's location?", "Allow");
            var text = await screen.Shows("[map centre -34.9285,138.6007, radius 500 m]");
            Assert.Contains("1. 13339 | F2 Grenfell St | (stoppin)", text);
            Assert.Contains("8. 14106 | D1 Victoria Square | (stoppin)\n9. You | (stickman)", text);
            Assert.DoesNotContain("H2 Grenfell St", text);   // 1012 m away
            await screen.Do("row 8");
            await phone.Answer("'D1 Victoria Square': 'Load Stop' will go to this stop", "Load Stop");
            await screen.Shows("No live data for 14106");
        });
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab Map");
            await phone.Answer("Allow whereDaBus to use this phone's location?", "Don't allow");
            // Denying location switches to the Search tab rather than staying on the map.
            await screen.Shows("-- Arrivals  My Stops  Map  [Search]");
            await Task.Delay(200);   // the Map page, once left, goes no further
            // Reaches the Map tab's page through its Shell content, because it is no longer the
            // current page, so that its Pins can still be checked.
            var map = (Views.MapPage)((IShellContentController)phone.Shell.CurrentItem.Items.First(s => s.Title == "Map").CurrentItem).Page;
            Assert.Empty(map.Pins);
        });
    }

    [Fact]
    public void Stop_data_update_is_found_stored_and_used_by_Search()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab Settings");
            await screen.Do("tap Check now");
            await phone.Answer("Some stop locations have changed", "Update now");
            await phone.Answer("The metro information has been updated", "Ok");
            // The stored version rises from 7 to 8, and Search then finds a stop that exists only
            // in the new data.
            await screen.Shows("Current version: 8");
            await screen.Do("tab Search");
            await screen.Do("type Port Rd");
            await screen.Shows("1. Stop 14 Port Rd - Hindmarsh | 17046");
        });
        // With numberOfLoads at 20, the update prompt appears at start without tapping Check now,
        // and Later dismisses it.
        OnPhone.Run(async (phone, screen) =>
            await phone.Answer("Some stop locations have changed", "Later"),
            prefs: [("numberOfLoads", 20)]);
    }

    [Fact]
    public void Stop_data_update_is_refused_when_the_list_does_not_validate()
    {
        // The stops list holds a plain string instead of stop objects, so the update must fail
        // validation.
        using var server = OnPhone.ServerWith("stopdata.json", "{\"version\":\"9\",\"stops\":[\"not a stop\"]}");
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab Settings");
            await screen.Do("tap Check now");
            await phone.Answer("Some stop locations have changed", "Update now");
            await phone.Answer("The information has not been updated", "Ok");
            // Both the version and the downloaded locations keep their earlier values, "7" and
            // empty.
            Assert.Equal(("7", ""), (((App)phone.App).StopJsonVersion, ((App)phone.App).DownloadedStopLocations));
        }, server: server.BaseUrl);
    }

    [Fact]
    public void Feedback_opens_a_mail_with_category_and_message_then_returns_to_Arrivals_and_refuses_an_empty_one()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab Feedback");
            await screen.Do("tap Send");
            // An empty message is refused before any mail is launched.
            await phone.Answer("Please enter your feedback.", "OK");
            await screen.Do("pick Bug Report");
            await screen.Do("type Map is blank");
            await screen.Do("tap Send");
            await screen.Shows("-- [Arrivals]");
            // The subject and body are percent-encoded: %20 is a space, %3A the colon after
            // "Category selected" and %0A the line break before the message. Exactly one link is
            // launched.
            Assert.Equal("mailto:feedback@company.example?subject=Feedback%20for%20whereDaBus&body=Category%20selected%3ABug%20Report%0AMap%20is%20blank",
                Assert.Single(phone.Launched).OriginalString);
        });
    }
}
