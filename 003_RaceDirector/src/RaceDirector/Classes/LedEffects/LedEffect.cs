/*
 * Base class for LED effects. It holds the settings that are saved with Json.NET (name, enabled
 * flag, gear, page, binding and target colours) and raises PropertyChanged when they change.
 * Subclasses implement Update to return the LED index to colour pairs for the current moment.
 * Preview calls Update with Previewing set, so effects that check that flag produce output
 * whatever their binding says. Expression is not serialised and is assigned apart from Binding.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace RaceDirector.Classes.LedEffects
{
    public abstract class LedEffect : INotifyPropertyChanged
    {
        private string _name;
        private bool _enabled;
        private bool _editing;
        private int _gear;
        private int _page;
        private string _binding;

        public abstract string EffectName { get; }
        /// <summary>
        /// An empty collection means the effect lights nothing on this call.
        /// </summary>
        public abstract ObservableCollection<KeyValuePair<int, Color>> Update();

        public string Name
        {
            get { return _name; }
            set { SetField(ref _name, value); }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { SetField(ref _enabled, value); }
        }

        /// <summary>
        /// Not serialised, so it is always false after loading. The setter does the same equality
        /// check and notification as SetField, written inline.
        /// </summary>
        [JsonIgnore]
        public bool Editing
        {
            get { return _editing; }
            set
            {
                if(_editing != value)
                {
                    _editing = value;
                    OnPropertyChanged();
                }
            }
        }

        [JsonProperty]
        public int Gear
        {
            get { return _gear; }
            set { SetField(ref _gear, value); }
        }

        [JsonProperty]
        public int Page
        {
            get { return _page; }
            set { SetField(ref _page, value); }
        }

        [JsonProperty]
        public string Binding
        {
            get
            {
                return _binding;
            }
            set
            {
                SetField(ref _binding, value);
            }
        }

        /// <summary>
        /// Parses the CurrentGear binding value to an int.
        /// Returns: -2 = Reverse, -1 = Neutral, 0 = unknown, 1-8 = real gear.
        /// </summary>
        public static int ParseCurrentGear(string gearString)
        {
            if (string.IsNullOrEmpty(gearString))
                return 0;
            if (gearString == "N")
                return -1;
            if (gearString == "R")
                return -2;
            // Numbers outside 1 to 8 fall through to 0, so "3" gives 3 but "10" and "-1" give 0.
            if (int.TryParse(gearString, out int g) && g >= 1 && g <= 8)
                return g;
            return 0;
        }

        /// <summary>
        /// Each pair's Key is an LED index and its Value the colour the effect uses for that LED.
        /// </summary>
        [JsonProperty]
        public ObservableCollection<KeyValuePair<int, Color>> TargetColours { get; set; }

        /// <summary>
        /// Not serialised, so it is null after deserialisation unless set elsewhere; the subclasses
        /// here check for null before using it.
        /// </summary>
        [JsonIgnore]
        public LedBindings.ElementBinding Expression { get; set; }

        /// <summary>
        /// Whether this effect can be meaningfully previewed on a device.
        /// </summary>
        [JsonIgnore]
        public virtual bool SupportsDevicePreview => false;

        /// <summary>
        /// True while Preview() is building this effect's colours.
        /// Kept separate from the Editing property.
        /// </summary>
        protected bool Previewing { get; private set; }

        public ObservableCollection<KeyValuePair<int, Color>> Preview()
        {
            // Resetting the flag in finally means an exception thrown by Update cannot leave the
            // effect stuck in preview mode.
            Previewing = true;
            try
            {
                return Update();
            }
            finally
            {
                Previewing = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Works with no subscribers attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values, by the default comparer (value equality for strings), raise no event
            // and return false. This stops notification loops in two-way bindings.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
