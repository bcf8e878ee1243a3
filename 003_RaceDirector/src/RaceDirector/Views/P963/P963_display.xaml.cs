/*
 * Shows the dash display settings for the Porsche 963 by handing almost all work to a nested
 * BaseWheelDisplayControl subclass. The outer control is the DataContext, and its properties and
 * click handlers forward to _baseControl, so XAML binds only to this control. The order of
 * construction matters: InitializeComponent first builds the named elements, then the nested
 * control is created with a reference to this control and DataContext is set. Only after that does
 * Initialize run, which copies that DataContext and looks up DisplayControlsPanel by name. The
 * nested class chooses which panel sections are shown and refreshes the panel whenever binding
 * properties change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using static RaceDirector.Classes.DirectInputManager;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;
using Wpf.Ui.Input;

namespace RaceDirector.Views.P963
{
    internal partial class P963_display : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the device, dash, brightness and page bindings; every public property here reads
        /// through it, and it is assigned before DataContext.
        /// </summary>
        private readonly BaseWheelDisplayControl<Porsche_963> _baseControl;

        // Delegate properties to base control
        public Porsche_963 ActiveDevice => _baseControl.ActiveDevice;
        
        public DashMetadata ActiveDash 
        { 
            get => _baseControl.ActiveDash;
            // ActiveDash is the only writable property here, and it writes straight through to the
            // base control.
            set => _baseControl.ActiveDash = value;
        }
        
        public byte Brightness => _baseControl.Brightness;
        
        public ControllerBinding NextPageBinding => _baseControl.NextPageBinding;
        public ControllerBinding PreviousPageBinding => _baseControl.PreviousPageBinding;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling member's name when no name is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal P963_display(Porsche_963 p963)
        {
            InitializeComponent();
            // Created after InitializeComponent, so the FindName lookups inside Initialize can
            // find the named panel.
            _baseControl = new P963DisplayControl(this);
            DataContext = this;
            // Runs after DataContext = this, so the nested control copies this control as its own
            // DataContext.
            _baseControl.Initialize(p963);
        }

        // Delegate event handlers to base control
        public void OpenDashSelection(object sender, RoutedEventArgs e) => _baseControl.OpenDashSelection(sender, e);
        public void OpenMissingFonts(object sender, RoutedEventArgs e) => _baseControl.OpenMissingFonts(sender, e);
        public void OpenDashPreferences(object sender, RoutedEventArgs e) => _baseControl.OpenDashPreferences(sender, e);
        public void IdentifyScreen(object sender, RoutedEventArgs e) => _baseControl.IdentifyScreen(sender, e);
        public void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e) => _baseControl.ScreenSelectionChanged(sender, e);
        /// <summary>
        /// A read-through view of the base control's list; no copy is made here.
        /// </summary>
        internal System.Collections.Generic.List<string> missingFonts => _baseControl.missingFonts;

        // Specific control implementation for P963
        private class P963DisplayControl : BaseWheelDisplayControl<Porsche_963>
        {
            /// <summary>
            /// Named XAML elements belong to the outer control, so FindName and DataContext are
            /// taken from this reference.
            /// </summary>
            private readonly UserControl _parentControl;

            public P963DisplayControl(UserControl parent)
            {
                _parentControl = parent;
            }

            protected override void ConfigureDisplayPanel(DisplayControlsPanel panel)
            {
                // Of the panel's sections, only the dash binding section and the helper text are
                // shown; the dash button, preferences, display device choice and extra bindings
                // stay hidden.
                panel.ShowDashButton = false;
                panel.ShowDashBinding = true;
                panel.ShowDashPreferences = false;
                panel.ShowDisplayDeviceSelection = false;
                panel.ShowAdditionalBindings = false;
                panel.ShowHelperText = true;
                panel.DashSectionTitle = "Current dash settings";
                panel.HelperText = "Press button to assign action.";
            }

            public override void Initialize(Porsche_963 device)
            {
                _displayHelper = new Shared.DisplayControlHelper<Porsche_963>(_parentControl);
                DataContext = _parentControl.DataContext; // Delegate DataContext
                // The command is created before the panel lookup, so the panel receives a command
                // that is not null.
                ControllerBindingCommand = new RelayCommand<ControllerBinding>(ControllerBindingClicked);
                _displayHelper.Initialize(device);
                
                _displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
                // If no DisplayControlsPanel is found, configuration and command wiring are
                // skipped without any error.
                if (_displayControlsPanel is not null)
                {
                    ConfigureDisplayPanel(_displayControlsPanel);
                    _displayControlsPanel.ControllerBindingCommand = ControllerBindingCommand;
                }
            }

            protected override void NotifyBindingPropertyChanged(Action action)
            {
                base.NotifyBindingPropertyChanged(action);
                
                // Force refresh of any UI that's bound to dash properties
                if (_parentControl.FindName("DisplayControlsPanel") is DisplayControlsPanel panel)
                {
                    panel.RefreshPropertiesExternal();
                }
            }
        }
    }
}
