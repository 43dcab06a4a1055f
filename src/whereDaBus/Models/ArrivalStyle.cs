/*
 * Holds display settings for one arrival entry as bindable properties. Each setter stores the new
 * value in its backing field and then raises PropertyChanged with the property's name, so bound
 * views can refresh. Events fire on every assignment, even when the value is unchanged.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace whereDaBus.Models {
    public class ArrivalStyle : INotifyPropertyChanged {
        public bool StyleChoice { get => _styleChoice; set { _styleChoice = value; OnPropertyChanged(nameof(StyleChoice)); } }
        /// <summary>
        /// Both colour properties are typed as object, so any value is stored and announced without
        /// checks.
        /// </summary>
        public object BgColor { get => _bgColor; set { _bgColor = value; OnPropertyChanged(nameof(BgColor)); } }
        public object TextColor { get => _textColor; set { _textColor = value; OnPropertyChanged(nameof(TextColor)); } }
        public FontAttributes TextStyle { get => _textStyle; set { _textStyle = value; OnPropertyChanged(nameof(TextStyle)); } }
        public double MinTextSize { get => _minTextSize; set { _minTextSize = value; OnPropertyChanged(nameof(MinTextSize)); } }
        public double SecTextSize { get => _secTextSize; set { _secTextSize = value; OnPropertyChanged(nameof(SecTextSize)); } }
        public double ObjHeight { get => _objHeight; set { _objHeight = value; OnPropertyChanged(nameof(ObjHeight)); } }

        private bool _styleChoice;
        private object _bgColor;
        private object _textColor;
        private FontAttributes _textStyle;
        private double _minTextSize;
        private double _secTextSize;
        private double _objHeight;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The null-conditional invoke makes a change with no subscribers a no-op.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
