// Stand-in for the app store's billing service: no purchase exists here, so every lookup answers
// "not bought". Only a test may put a subclass in Current that answers otherwise.
namespace StandIn.Billing;

public class BillingClient
{
    public static BillingClient Current { get; set; } = new();

    public virtual Task<bool> IsPurchasedAsync(string productId) => Task.FromResult(false);
}
