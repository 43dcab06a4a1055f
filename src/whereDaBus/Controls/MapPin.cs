using Microsoft.Maui.Devices.Sensors;

namespace whereDaBus.Controls {
    /// <summary>
    /// A pin on MapEx; the map calls OnPinClicked when the pin is tapped.
    /// </summary>
    public class MapPin {
        readonly Action<MapPin> _clicked;

        public MapPin(Action<MapPin> clicked) {
            _clicked = clicked;
        }

        public Location Position { get; set; } = new Location();
        public string StopNumber { get; set; } = string.Empty;
        public string StopName { get; set; } = string.Empty;
        public string IconSrc { get; set; } = string.Empty;

        public void OnPinClicked() => _clicked(this);
    }
}
