/*
 * Display settings view that hands almost all its work to a nested subclass of the shared wheel
 * display control. Its properties read through to that object, and its XAML event handlers pass
 * straight to it. The constructor builds the view, creates the helper with this control as parent,
 * sets itself as data context, then initializes the helper with the device. Initializing finds the
 * named controls panel, hides its dash button, preferences, display selection and extra bindings,
 * and shows the dash binding and helper text. After each binding change the panel is told to
 * refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Hardware;
using static RaceDirector.Classes.DirectInputManager;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.GTSL_Pro
{
    internal partial class GTSL_Ultimate_display : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the device, dash, brightness and binding state; every public member here reads
        /// through to it, and ActiveDash writes through too.
        /// </summary>
        private readonly BaseWheelDisplayControl<Alnonor_GTSL_Ultimate> _baseControl;

        public Alnonor_GTSL_Ultimate ActiveDevice => _baseControl.ActiveDevice;
        public DashMetadata ActiveDash
        {
            get => _baseControl.ActiveDash;
            set => _baseControl.ActiveDash = value;
        }
        public byte Brightness => _baseControl.Brightness;
        public ControllerBinding NextPageBinding => _baseControl.NextPageBinding;
        public ControllerBinding PreviousPageBinding => _baseControl.PreviousPageBinding;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal GTSL_Ultimate_display(Alnonor_GTSL_Ultimate gtslUltimate)
        {
            InitializeComponent();
            _baseControl = new GTSLUltimateDisplayControl(this);
            // Must come before Initialize, which copies this control's DataContext into the
            // helper.
            DataContext = this; 
            _baseControl.Initialize(gtslUltimate);
        }

        public void OpenDashSelection(object sender, RoutedEventArgs e) => _baseControl.OpenDashSelection(sender, e);
        public void OpenMissingFonts(object sender, RoutedEventArgs e) => _baseControl.OpenMissingFonts(sender, e);
        public void OpenDashPreferences(object sender, RoutedEventArgs e) => _baseControl.OpenDashPreferences(sender, e);
        public void IdentifyScreen(object sender, RoutedEventArgs e) => _baseControl.IdentifyScreen(sender, e);
        public void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e) => _baseControl.ScreenSelectionChanged(sender, e);

        internal List<string> missingFonts => _baseControl.missingFonts;

        private class GTSLUltimateDisplayControl : BaseWheelDisplayControl<Alnonor_GTSL_Ultimate>
        {
            /// <summary>
            /// The outer view, used for name lookups and as the display helper's parent.
            /// </summary>
            private readonly UserControl _parentControl;

            public GTSLUltimateDisplayControl(UserControl parent)
            {
                _parentControl = parent;
            }

            protected override void ConfigureDisplayPanel(DisplayControlsPanel panel)
            {
                panel.ShowDashButton = false;
                panel.ShowDashBinding = true;
                panel.ShowDashPreferences = false; 
                panel.ShowDisplayDeviceSelection = false;  
                panel.ShowAdditionalBindings = false;
                panel.ShowHelperText = true;  
                panel.DashSectionTitle = "Current dash settings";
                panel.HelperText = "Press button to assign action.";
            }

            public override void Initialize(Alnonor_GTSL_Ultimate device)
            {
                // Replaces the base set-up without calling base.Initialize: the helper is built on
                // the outer view, and the DataContext is copied from it, so the outer view must
                // set it first.
                _displayHelper = new DisplayControlHelper<Alnonor_GTSL_Ultimate>(_parentControl);
                DataContext = _parentControl.DataContext;
                ControllerBindingCommand = new Wpf.Ui.Input.RelayCommand<ControllerBinding>(ControllerBindingClicked);

                _displayHelper.Initialize(device);

                // If the XAML has no element named DisplayControlsPanel, panel setup and command
                // wiring are skipped without error.
                _displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
                if (_displayControlsPanel != null)
                {
                    ConfigureDisplayPanel(_displayControlsPanel);
                    // The panel gets the same command, so its binding buttons call
                    // ControllerBindingClicked.
                    _displayControlsPanel.ControllerBindingCommand = ControllerBindingCommand;
                }
            }

            protected override void NotifyBindingPropertyChanged(Action action)
            {
                base.NotifyBindingPropertyChanged(action);
                // Finds the panel by name again and refreshes it after the base notification, so
                // it shows the new binding values.
                var panel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
                panel?.RefreshPropertiesExternal();
            }
        }
    }
}
