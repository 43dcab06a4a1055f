// Stand-in for the MTAdmob ad plugin (Plugin.MauiMTAdmob), which is not served here and needs a
// platform ad service: the banner is a plain view that shows no ad.
using Microsoft.Maui.Controls;

namespace Plugin.MauiMTAdmob
{
    /// <summary>
    /// The ad service the banner would load from; here it has none to offer.
    /// </summary>
    public static class CrossMauiMTAdmob
    {
        public static bool IsSupported => false;
    }
}

namespace Plugin.MauiMTAdmob.Controls
{
    public class MTAdView : ContentView
    {
        public static readonly BindableProperty AdsIdProperty =
            BindableProperty.Create(nameof(AdsId), typeof(string), typeof(MTAdView), string.Empty);

        public string AdsId
        {
            get => (string)GetValue(AdsIdProperty);
            set => SetValue(AdsIdProperty, value);
        }
    }
}
