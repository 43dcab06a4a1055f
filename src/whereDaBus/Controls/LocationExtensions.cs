/*
 * Gives the straight-line distance between two locations as a Distance, converting the kilometre
 * result to metres.
 */
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Maps;

namespace whereDaBus.Controls {
    public static class LocationExtensions {
        public static Distance DistanceTo(this Location from, Location to) =>
            Distance.FromMeters(Location.CalculateDistance(from, to, DistanceUnits.Kilometers) * 1000d);
    }
}
