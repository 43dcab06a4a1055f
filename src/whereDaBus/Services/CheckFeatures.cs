using StandIn.Billing;

namespace whereDaBus.Services;

/// <summary>
/// Looks up the ad-removal purchase with the store's billing service.
/// </summary>
public class CheckFeatures
{
    readonly App? app = Application.Current as App;

    /// <summary>
    /// Stores in App.IsPremiumUser whether the ad removal was bought; any failure counts as not
    /// bought.
    /// </summary>
    public async void CheckPurchase()
    {
        if (app == null)
        {
            return;
        }
        try
        {
            app.IsPremiumUser = await BillingClient.Current.IsPurchasedAsync(app.SkuRemoveAds);
        }
        catch (Exception)
        {
            app.IsPremiumUser = false;
        }
    }
}
