/*
 * Holds one virtual LED's position and colour for binding. Only Color raises change notifications,
 * through SetField, so later X or Y changes do not reach bound views.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace RaceDirector.Views.DDU
{
    public class DDU5_VirtualLed : INotifyPropertyChanged
    {
        public double X { get; set; }
        public double Y { get; set; }

        private SolidColorBrush _color;

        public SolidColorBrush Color
        {
            get => _color;
            set => SetField(ref _color, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the old by default equality,
        /// so assigning the same brush again causes no refresh.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
