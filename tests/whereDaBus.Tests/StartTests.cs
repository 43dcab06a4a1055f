/*
 * Drives the app through OnPhone.Run, which gives each test a phone host and a screen that takes
 * text commands and reads back as text. The tests cover first start, the back button, the ad row
 * and tracking consent. Runs that share a data folder act as successive launches, and the billing
 * client is a static that one test swaps out and back.
 */
using AppTrackingTransparency;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using StandIn.Billing;

namespace whereDaBus.Tests;

/// <summary>
/// Start, the back button, the purchase check and the tracking consent.
/// </summary>
public class StartTests
{
    [Fact]
    public void Start_opens_Arrivals_of_six_tabs_with_release_notes_until_dismissed()
    {
        // One temporary folder is passed to all three runs, so each run acts as a relaunch that
        // sees what the earlier run stored.
        var data = Directory.CreateTempSubdirectory("phone").FullName;
        OnPhone.Run(async (phone, screen) =>
        {
            var text = await screen.Shows("Release 3.0");
            // The bracketed tab is the selected one; the test expects these six tabs in this
            // order.
            Assert.Contains("-- [Arrivals]  My Stops  Map  Search  Settings  Feedback", text);
            await screen.Do("tap Later");
            Assert.DoesNotContain("Release 3.0", screen.Text());
        }, dataDir: data);
        // Later only hides the notes for that launch, so this second run still expects them; after
        // Dismiss, the third run expects arrivals with no notes.
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Shows("Release 3.0");
            await screen.Do("tap Dismiss");
        }, dataDir: data);
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Shows("Mitcham Square");
            Assert.DoesNotContain("Release 3.0", screen.Text());
        }, dataDir: data);
    }

    [Fact]
    public void Back_asks_to_quit_on_Arrivals_and_returns_to_Arrivals_elsewhere()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("back");
            await phone.Answer("Quit?", "Cancel");
            await screen.Do("tab Search");
            await screen.Do("back");
            await screen.Shows("-- [Arrivals]");
        });
    }

    [Fact]
    public void Purchase_check_shows_the_ad_row_unless_ad_removal_was_bought()
    {
        bool AdShown(PhoneHost phone) => phone.Shell.CurrentPage.FindByName<View>("whereDaBusAd").IsVisible;
        OnPhone.Run(async (phone, screen) => Assert.True(AdShown(phone)));
        // Current is static, so the finally block puts back a plain client; without it, later
        // tests would start as paid.
        BillingClient.Current = new Paid();
        try
        {
            OnPhone.Run(async (phone, screen) => Assert.False(AdShown(phone)));
        }
        finally
        {
            BillingClient.Current = new BillingClient();
        }
    }

    class Paid : BillingClient
    {
        /// <summary>
        /// Only the ad-removal product reports as bought.
        /// </summary>
        public override Task<bool> IsPurchasedAsync(string productId) => Task.FromResult(productId == "wheredabus_ad_removal");
    }

    [Fact]
    public void Tracking_consent_is_asked_on_iOS_start()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await phone.Answer("Allow whereDaBus to track your activity", "Allow");
            // Answering Allow on the iOS prompt must leave the static authorization status at
            // Authorized.
            Assert.Equal(ATTrackingManagerAuthorizationStatus.Authorized, ATTrackingManager.TrackingAuthorizationStatus);
        }, platform: DevicePlatform.iOS);
    }
}
