// Stand-in for the MAUI Maps package (Microsoft.Maui.Controls.Maps, Microsoft.Maui.Maps), which
// is not served here and needs a platform map: a map view that keeps its elements and the region
// it was last moved to. It draws nothing.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Maps;

namespace Microsoft.Maui.Maps
{
    public readonly struct Distance
    {
        Distance(double meters) => Meters = meters;

        public double Meters { get; }

        public static Distance FromMeters(double meters) => new(meters);
    }

    public class MapSpan(Location center, Distance radius)
    {
        public Location Center { get; } = center;
        public Distance Radius { get; } = radius;

        public static MapSpan FromCenterAndRadius(Location center, Distance radius) => new(center, radius);
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    public class MapElement : Element
    {
        public Color? StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
    }

    public class Polyline : MapElement
    {
        public IList<Location> Geopath { get; } = new List<Location>();
    }

    public class Map : View
    {
        public IList<MapElement> MapElements { get; } = new ObservableCollection<MapElement>();

        public MapSpan? VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;
    }
}
