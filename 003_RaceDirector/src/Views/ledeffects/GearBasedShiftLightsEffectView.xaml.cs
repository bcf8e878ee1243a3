/*
 * Edits the fallback settings of a gear-based shift-light effect: a minimum percent, a maximum
 * percent and whether the fallback profile is used. The control works with whichever of seven
 * effect types is its DataContext. When the control loads, it copies the effect's three values
 * straight into the backing fields and raises change notifications so the bindings refresh. After
 * that, each property setter checks the new value, notifies the UI and writes the value back to
 * the effect through a type switch. Every type is handled by its own switch case, so all four
 * switches must list the same types. A help button opens a modal popup with scrolling
 * instructions.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes.LedEffects;

namespace RaceDirector.Views.LedEffects
{
    public partial class GearBasedShiftLightsEffectView : UserControl, INotifyPropertyChanged
    {
        // Backing fields
        private double _fallbackMin = 76.0;
        /// <summary>
        /// With the 76 minimum above, these defaults match the help text and stay in force when the
        /// DataContext is none of the known effect types.
        /// </summary>
        private double _fallbackMax = 95.0;
        /// <summary>
        /// Starts true, so the fallback settings are shown until the effect's real value is loaded.
        /// </summary>
        private bool _useFallbackProfile = true;

        // Public Properties with PropertyChanged support
        public double FallbackMin
        {
            get => _fallbackMin;
            set
            {
                // Only a changed value from 0 to 100 inclusive is accepted; 120 or -5 is dropped
                // with no field change, no notification and no write to the effect.
                if (_fallbackMin != value && value >= 0 && value <= 100)
                {
                    _fallbackMin = value;
                    OnPropertyChanged(nameof(FallbackMin));
                    // The write-back comes after the notification; if the DataContext is not a
                    // known effect type, the value lives only in this view.
                    SetEffectFallbackMin(value);
                }
            }
        }

        public double FallbackMax
        {
            get => _fallbackMax;
            set
            {
                // Uses the same 0–100 and changed-value check as FallbackMin, applied to this
                // value on its own.
                if (_fallbackMax != value && value >= 0 && value <= 100)
                {
                    _fallbackMax = value;
                    OnPropertyChanged(nameof(FallbackMax));
                    SetEffectFallbackMax(value);
                }
            }
        }

        public bool UseFallbackProfile
        {
            get => _useFallbackProfile;
            set
            {
                if (_useFallbackProfile != value)
                {
                    _useFallbackProfile = value;
                    OnPropertyChanged(nameof(UseFallbackProfile));
                    // FallbackSettingsVisible is computed from this flag, so it needs its own
                    // notification or the settings panel would keep its old visibility.
                    OnPropertyChanged(nameof(FallbackSettingsVisible));
                    SetEffectUseFallbackProfile(value);
                }
            }
        }

        /// <summary>
        /// Collapsed rather than Hidden, so the hidden settings also give up their layout space.
        /// </summary>
        public Visibility FallbackSettingsVisible => UseFallbackProfile ? Visibility.Visible : Visibility.Collapsed;

        public GearBasedShiftLightsEffectView()
        {
            InitializeComponent();
            // Values are read on Loaded, not here, so a DataContext that is inherited or assigned
            // after construction is the one that gets read.
            Loaded += GearBasedShiftLightsEffectView_Loaded;
        }

        private void GearBasedShiftLightsEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            // Load current values from the effect
            LoadEffectValues();
        }

        /// <summary>
        /// Writes the backing fields directly instead of through the setters, which skips their
        /// range check and the write-back to the effect; loaded values are taken exactly as stored.
        /// </summary>
        private void LoadEffectValues()
        {
            // Get the effect from DataContext
            switch (DataContext)
            {
                // The members are read by concrete type, so supporting a new effect type needs a
                // case here and in each of the three Set methods below.
                case GearBasedShiftLightsEffect effect:
                    _fallbackMin = effect.FallbackMinPercent;
                    _fallbackMax = effect.FallbackMaxPercent;
                    _useFallbackProfile = effect.UseFallbackProfile;
                    break;
                case GearBasedShiftLightsEffectW15 w15Effect:
                    _fallbackMin = w15Effect.FallbackMinPercent;
                    _fallbackMax = w15Effect.FallbackMaxPercent;
                    _useFallbackProfile = w15Effect.UseFallbackProfile;
                    break;
                case GearBasedShiftLightsEffectDDU5 ddu5:
                    _fallbackMin = ddu5.FallbackMinPercent;
                    _fallbackMax = ddu5.FallbackMaxPercent;
                    _useFallbackProfile = ddu5.UseFallbackProfile;
                    break;
                case GearBasedShiftLightsEffectDDU10 ddu10:
                    _fallbackMin = ddu10.FallbackMinPercent;
                    _fallbackMax = ddu10.FallbackMaxPercent;
                    _useFallbackProfile = ddu10.UseFallbackProfile;
                    break;
                case GearBasedShiftLightsEffectGTSL_Pro gtslPro:
                    _fallbackMin = gtslPro.FallbackMinPercent;
                    _fallbackMax = gtslPro.FallbackMaxPercent;
                    _useFallbackProfile = gtslPro.UseFallbackProfile;
                    break;
                case GearBasedShiftLightsEffectGTSL_Ultimate gtslUltimate:
                    _fallbackMin = gtslUltimate.FallbackMinPercent;
                    _fallbackMax = gtslUltimate.FallbackMaxPercent;
                    _useFallbackProfile = gtslUltimate.UseFallbackProfile;
                    break;
                case GearBasedShiftLightsEffectP963 p963Effect:
                    _fallbackMin = p963Effect.FallbackMinPercent;
                    _fallbackMax = p963Effect.FallbackMaxPercent;
                    _useFallbackProfile = p963Effect.UseFallbackProfile;
                    break;
                // Returns before the notifications, so the fields keep their defaults (or earlier
                // values) and the UI is not refreshed.
                default:
                    // Unknown effect type, use defaults
                    return;
            }

            // Notify UI of property changes
            OnPropertyChanged(nameof(FallbackMin));
            // All four names are raised because the fields were set without their setters, which
            // would otherwise have raised them.
            OnPropertyChanged(nameof(FallbackMax));
            OnPropertyChanged(nameof(UseFallbackProfile));
            OnPropertyChanged(nameof(FallbackSettingsVisible));
        }

        /// <summary>
        /// Has no default case: for an unknown DataContext the new value does not reach any effect.
        /// </summary>
        private void SetEffectUseFallbackProfile(bool value)
        {
            switch (DataContext)
            {
                case GearBasedShiftLightsEffect effect:
                    effect.UseFallbackProfile = value;
                    break;
                case GearBasedShiftLightsEffectW15 w15Effect:
                    w15Effect.UseFallbackProfile = value;
                    break;
                case GearBasedShiftLightsEffectDDU5 ddu5:
                    ddu5.UseFallbackProfile = value;
                    break;
                case GearBasedShiftLightsEffectDDU10 ddu10:
                    ddu10.UseFallbackProfile = value;
                    break;
                case GearBasedShiftLightsEffectGTSL_Pro gtslPro:
                    gtslPro.UseFallbackProfile = value;
                    break;
                case GearBasedShiftLightsEffectGTSL_Ultimate gtslUltimate:
                    gtslUltimate.UseFallbackProfile = value;
                    break;
                case GearBasedShiftLightsEffectP963 p963Effect:
                    p963Effect.UseFallbackProfile = value;
                    break;
            }
        }

        /// <summary>
        /// Called only from the FallbackMin setter, after the 0–100 check, so the effect only gets
        /// range-checked values through this view.
        /// </summary>
        private void SetEffectFallbackMin(double value)
        {
            switch (DataContext)
            {
                case GearBasedShiftLightsEffect effect:
                    effect.FallbackMinPercent = value;
                    break;
                case GearBasedShiftLightsEffectW15 w15Effect:
                    w15Effect.FallbackMinPercent = value;
                    break;
                case GearBasedShiftLightsEffectDDU5 ddu5:
                    ddu5.FallbackMinPercent = value;
                    break;
                case GearBasedShiftLightsEffectDDU10 ddu10:
                    ddu10.FallbackMinPercent = value;
                    break;
                case GearBasedShiftLightsEffectGTSL_Pro gtslPro:
                    gtslPro.FallbackMinPercent = value;
                    break;
                case GearBasedShiftLightsEffectGTSL_Ultimate gtslUltimate:
                    gtslUltimate.FallbackMinPercent = value;
                    break;
                case GearBasedShiftLightsEffectP963 p963Effect:
                    p963Effect.FallbackMinPercent = value;
                    break;
            }
        }

        /// <summary>
        /// Mirror of SetEffectFallbackMin for the maximum percent, called only from the FallbackMax
        /// setter.
        /// </summary>
        private void SetEffectFallbackMax(double value)
        {
            switch (DataContext)
            {
                case GearBasedShiftLightsEffect effect:
                    effect.FallbackMaxPercent = value;
                    break;
                case GearBasedShiftLightsEffectW15 w15Effect:
                    w15Effect.FallbackMaxPercent = value;
                    break;
                case GearBasedShiftLightsEffectDDU5 ddu5:
                    ddu5.FallbackMaxPercent = value;
                    break;
                case GearBasedShiftLightsEffectDDU10 ddu10:
                    ddu10.FallbackMaxPercent = value;
                    break;
                case GearBasedShiftLightsEffectGTSL_Pro gtslPro:
                    gtslPro.FallbackMaxPercent = value;
                    break;
                case GearBasedShiftLightsEffectGTSL_Ultimate gtslUltimate:
                    gtslUltimate.FallbackMaxPercent = value;
                    break;
                case GearBasedShiftLightsEffectP963 p963Effect:
                    p963Effect.FallbackMaxPercent = value;
                    break;
            }
        }

        // INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName would fill in the caller's name, but every call here passes nameof
        /// explicitly, because several calls raise names other than the calling member.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds the help popup in code and shows it modally; ShowDialog blocks until the user
        /// closes it.
        /// </summary>
        private void OpenHelp(object sender, RoutedEventArgs e)
        {
            // Create popup window for help instructions
            var popup = new RaceDirector.Views.popups.popup
            {
                popupTitle = { Text = "Gear-Based Shift Lights" },
                popupContainer = { Width = 600, Height = 450 }
            };

            // Add instructions text block
            var instructionsText = new TextBlock
            {
                Text = "Database driven LED's to match up the ingame car LED's.\n\n" +
                       "How It Works\n" +
                       "When driving a car that's in the database:\n" +
                       "- Uses exact RPM shift points specific to each gear\n" +
                       "- LEDs light teh same as visually in game\n" +
                       "- Automatically adjusts for each gear change\n\n" +

                       "When driving an unknown car:\n" +
                       "- Falls back to percentage-based thresholds\n" +

                       "Settings\n\n" +
                       "Fallback Min/Max %:\n" +
                       "- Used when car is not in database\n" +
                       "- Min = RPM% where first LED lights (default 76%)\n" +
                       "- Max = RPM% where all LEDs are lit (default 95%)\n\n" +

                       "Database Updates\n" +
                       "The car database updates automatically when you start the app. " +
                       "New cars are added regularly.\n\n" +

        "Sim support\n" +
        "At this moment the following sims are supported, this will be expanded in the future.\n" +
        "- iRacing (92 cars)\n",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource("FontStyleDark")
            };

            // Capped at 350 inside the 450-high popup, so the long instruction text scrolls
            // instead of stretching the window.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 350,
                Content = instructionsText
            };

            popup.popupContent.Children.Add(scrollViewer);
            // Owning the dialog to the main window keeps it above that window while it is open.
            popup.Owner = Application.Current.MainWindow;
            popup.ShowDialog();
        }
    }
}
