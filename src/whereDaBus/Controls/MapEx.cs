
namespace whereDaBus.Controls {
    /// <summary>
    /// The map of MapPage, with the pins it shows as a bindable list.
    /// </summary>
    public class MapEx : Microsoft.Maui.Controls.Maps.Map {
        public static readonly BindableProperty CustomPinsProperty =
            BindableProperty.Create(nameof(CustomPins), typeof(List<MapPin>), typeof(MapEx), new List<MapPin>());

        public List<MapPin> CustomPins {
            get => (List<MapPin>)GetValue(CustomPinsProperty);
            set => SetValue(CustomPinsProperty, value);
        }
    }
}
