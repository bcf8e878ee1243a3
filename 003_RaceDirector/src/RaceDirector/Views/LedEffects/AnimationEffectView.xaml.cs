/*
 * An editor panel for an animation LED effect that is bound through DataContext. On load it
 * subscribes to the effect's PropertyChanged and starts a one-second timer that rebuilds
 * StatusText from the current sim presence and the effect's IsActiveNow. On unload it stops the
 * timer and drops the subscription. A change to AnimationColor, whether made through the
 * colour-picker dialog or elsewhere, pushes the effect's target colours to the owning device as a
 * preview, and a change to ActiveWhen refreshes the status at once. The choice list,
 * DetectedStatus and ShowEditorPreview are shared with the text effect editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.LedEffects
{
    public partial class AnimationEffectView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Internal and static so MldTextEffectView can copy this list and append its own
        /// OnCondition entry; the order here is the order the drop-down shows.
        /// </summary>
        internal static readonly List<KeyValuePair<AnimationActiveWhen, string>> ActiveWhenChoices = new List<KeyValuePair<AnimationActiveWhen, string>>
        {
            new KeyValuePair<AnimationActiveWhen, string>(AnimationActiveWhen.PreviewOnly, "Only while editing"),
            new KeyValuePair<AnimationActiveWhen, string>(AnimationActiveWhen.NoSim, "Sim not active"),
            new KeyValuePair<AnimationActiveWhen, string>(AnimationActiveWhen.NotInCar, "Not in car (sim active)"),
            new KeyValuePair<AnimationActiveWhen, string>(AnimationActiveWhen.NotDriving, "Sim not active or not in car"),
            new KeyValuePair<AnimationActiveWhen, string>(AnimationActiveWhen.Always, "Always")
        };

        private string _statusText;
        private AnimationEffect _subscribedEffect;
        /// <summary>
        /// Instance wrapper so XAML bindings on the view can reach the static list.
        /// </summary>
        public List<KeyValuePair<AnimationActiveWhen, string>> ActiveWhenOptions => ActiveWhenChoices;

        /// <summary>What "Only while ..." actually resolves to right now, plus whether
        /// the effect plays while the editor is closed. Refreshes once a second.</summary>
        public string StatusText
        {
            get => _statusText;
            private set
            {
                // Returning early on an equal value keeps the once-a-second refresh from raising
                // PropertyChanged when nothing has changed.
                if (_statusText == value) return;
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public List<KeyValuePair<AnimationStyle, string>> StyleOptions { get; } = new List<KeyValuePair<AnimationStyle, string>>
        {
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.StartupLoop, "Startup loop"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.RaceStart, "Race start lights"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.RevDemo, "Rev demo"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Scanner, "Scanner"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Rainbow, "Rainbow flow"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.MatrixRain, "Matrix rain"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Fire, "Fire"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Twinkle, "Twinkle"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Ripple, "Ripple"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Clock, "Digital clock"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.YellowFlag, "Yellow flag"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.CheckeredFlag, "Checkered flag"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Pacman, "Pac-Man"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.LapTimer, "Lap timer with delta"),
            new KeyValuePair<AnimationStyle, string>(AnimationStyle.Mixed, "Mixed (all, one after another)")
        };

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so the Tick handler can set bound properties
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public AnimationEffectView()
        {
            InitializeComponent();
            // The timer is started only in Loaded and stopped in Unloaded, so ticks happen only
            // while the view is loaded.
            _statusTimer.Tick += (s, e) => RefreshStatus();
            Loaded += AnimationEffectView_Loaded;
            Unloaded += AnimationEffectView_Unloaded;
        }

        private void AnimationEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext is read here at load time and cast; anything that is not an
            // AnimationEffect subscribes to nothing.
            SubscribeEffect(DataContext as AnimationEffect);
            RefreshStatus();
            _statusTimer.Start();
        }

        private void AnimationEffectView_Unloaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Stop();
            // Passing null detaches the handler, so the effect's event no longer references this
            // unloaded view.
            SubscribeEffect(null);
        }

        private void RefreshStatus()
        {
            // If the DataContext is not an AnimationEffect, the previous status text is left in
            // place.
            if (!(DataContext is AnimationEffect effect)) return;
            StatusText = DetectedStatus(effect.IsActiveNow());
        }

        /// <summary>Shared by the animation editor views: what the detection resolves to
        /// right now. Used by the MLD text editor too.</summary>
        internal static string DetectedStatus(bool activeNow)
        {
            string detected;
            // Example: with SimPresence.Current at NotInCar and activeNow true, this returns
            // "Detected now: sim active, not in car, plays when closed". Any state other than
            // NoSim and NotInCar is reported as "in car".
            switch (SimPresence.Current)
            {
                case SimPresenceState.NoSim: detected = "sim not active"; break;
                case SimPresenceState.NotInCar: detected = "sim active, not in car"; break;
                default: detected = "in car"; break;
            }
            return "Detected now: " + detected + ", " + (activeNow ? "plays when closed" : "off when closed");
        }

        private void SubscribeEffect(AnimationEffect effect)
        {
            // Passing the same effect again, including null twice, does nothing, so the handler is
            // never attached twice to one effect.
            if (ReferenceEquals(_subscribedEffect, effect)) return;
            if (_subscribedEffect != null) _subscribedEffect.PropertyChanged -= Effect_PropertyChanged;
            _subscribedEffect = effect;
            if (_subscribedEffect != null) _subscribedEffect.PropertyChanged += Effect_PropertyChanged;
        }

        private void Effect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only AnimationColor and ActiveWhen are acted on; all other property changes are
            // ignored.
            if (e.PropertyName == nameof(AnimationEffect.AnimationColor))
                RefreshDeviceImage(sender as AnimationEffect);
            else if (e.PropertyName == nameof(AnimationEffect.ActiveWhen))
                RefreshStatus();
        }

        private void RefreshDeviceImage(AnimationEffect effect)
            => ShowEditorPreview(this, effect);

        /// <summary>Shows the editor colours on this device while the editor is open, so
        /// you see exactly what you're configuring instead of the live effect underneath.</summary>
        internal static void ShowEditorPreview(DependencyObject view, LedEffect effect)
        {
            // Nothing is shown unless the effect is in editing mode.
            if (effect == null || !effect.Editing) return;
            var owner = view;
            // Walks up the visual tree from the view until it reaches an ILedControl; if no
            // ancestor is one, owner ends as null and the method returns without showing anything.
            while (owner != null && !(owner is ILedControl))
                owner = System.Windows.Media.VisualTreeHelper.GetParent(owner);
            var device = (owner as ILedControl)?.GetLedDevice();
            if (device == null) return;
            device.BlockLeds();
            device.ShowPreview(effect.TargetColours);
        }

        private void ColorPicker_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The dialog opens preloaded with the current colour.
            if (!(DataContext is AnimationEffect effect)) return;
            var picker = new Modals_ColorPicker();
            picker.SelectedColor = effect.AnimationColor;
            picker.Owner = Application.Current.MainWindow;
            // The colour is written back only when the dialog returns true; cancelling leaves the
            // effect unchanged.
            if (picker.ShowDialog() == true)
                effect.AnimationColor = picker.SelectedColor;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
