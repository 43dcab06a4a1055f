/*
 * Pairs a MonitoredVehicleJourney with an ArrivalStyle for binding, raising PropertyChanged
 * whenever either reference is reassigned.
 */
using System.ComponentModel;

namespace whereDaBus.Models {
    public class MonitoredVehicleJourneyWithStyle : INotifyPropertyChanged {
        public MonitoredVehicleJourney Journey { get => _journey; set { _journey = value; OnPropertyChanged(nameof(Journey)); } }
        /// <summary>
        /// Edits inside the ArrivalStyle are announced on that object's own event, not on this one.
        /// </summary>
        public ArrivalStyle ThisStyle { get => _style; set { _style = value; OnPropertyChanged(nameof(ThisStyle)); } }

        private MonitoredVehicleJourney _journey;
        private ArrivalStyle _style;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
