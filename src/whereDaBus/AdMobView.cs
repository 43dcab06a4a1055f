/*
 * An empty ContentView: its constructor adds no content or properties.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace whereDaBus
{
    public class AdMobView : ContentView
    {
        public AdMobView()
        {
        }
    }
}
