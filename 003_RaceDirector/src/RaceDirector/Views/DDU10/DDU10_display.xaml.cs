/*
 * Builds the DDU10 display page as a thin UserControl. Its bound properties and XAML event
 * handlers all forward to a private BaseWheelDisplayControl subclass, which holds the device, the
 * dash, the brightness and the controller bindings. The constructor's order matters. The page's
 * DataContext must be set and its named elements must exist before Initialize runs, because
 * Initialize copies that DataContext and finds the panel by name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.DDUs;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views
{
    /// <summary>
    /// Interaction logic for DDU10_display.xaml: the display page of the DDU10, in the pattern of DDU_display.
    /// </summary>
    internal partial class DDU10_display : UserControl, INotifyPropertyChanged
    {
        private readonly BaseWheelDisplayControl<DDU10> _baseControl;

        /// <summary>
        /// These properties read through to the base control, so bindings see its current values.
        /// </summary>
        public DDU10 ActiveDevice => _baseControl.ActiveDevice;
        public DashMetadata ActiveDash
        {
            get => _baseControl.ActiveDash;
            set => _baseControl.ActiveDash = value;
        }
        public byte Brightness => _baseControl.Brightness;
        public DirectInputManager.ControllerBinding NextPageBinding => _baseControl.NextPageBinding;
        public DirectInputManager.ControllerBinding PreviousPageBinding => _baseControl.PreviousPageBinding;
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// XAML handlers pass their arguments on to the base control unchanged.
        /// </summary>
        public void OpenDashSelection(object sender, RoutedEventArgs e) => _baseControl.OpenDashSelection(sender, e);

        public void OpenMissingFonts(object sender, RoutedEventArgs e) => _baseControl.OpenMissingFonts(sender, e);

        public void OpenDashPreferences(object sender, RoutedEventArgs e) => _baseControl.OpenDashPreferences(sender, e);

        public void IdentifyScreen(object sender, RoutedEventArgs e) => _baseControl.IdentifyScreen(sender, e);

        public void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e) => _baseControl.ScreenSelectionChanged(sender, e);

        internal List<string> missingFonts => _baseControl.missingFonts;

        internal DDU10_display(DDU10 ddu10)
        {
            InitializeComponent();
            // The nested control keeps this page so it can use the page's namescope and
            // DataContext rather than its own.
            _baseControl = new DDU10DisplayControl(this);
            // Must come before Initialize, which copies this DataContext into the base control.
            DataContext = this;
            _baseControl.Initialize(ddu10);
        }

        /// <summary>
        /// The BaseWheelDisplayControl of the DDU10: the panel set up for the DDU10 (DisplayConfiguration.ForDDU10).
        /// </summary>
        private class DDU10DisplayControl : BaseWheelDisplayControl<DDU10>
        {
            private readonly UserControl _parentControl;

            public DDU10DisplayControl(UserControl parent)
            {
                _parentControl = parent;
            }

            protected override void ConfigureDisplayPanel(DisplayControlsPanel panel)
            {
                DisplayConfiguration.ForDDU10().ApplyTo(panel);
            }

            /// <summary>
            /// Replaces the base Initialize so that lookups and the data context come from the
            /// page.
            /// </summary>
            public override void Initialize(DDU10 device)
            {
                _displayHelper = new DisplayControlHelper<DDU10>(_parentControl);
                DataContext = _parentControl.DataContext;
                // The command is created before the panel is looked up, because it is handed to
                // that panel below.
                ControllerBindingCommand = new Wpf.Ui.Input.RelayCommand<DirectInputManager.ControllerBinding>(ControllerBindingClicked);
                _displayHelper.Initialize(device);

                _displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
                // If the XAML has no DisplayControlsPanel, the panel gets neither its DDU10
                // configuration nor the command, and no error is raised.
                if (_displayControlsPanel != null)
                {
                    ConfigureDisplayPanel(_displayControlsPanel);
                    _displayControlsPanel.ControllerBindingCommand = ControllerBindingCommand;
                }
            }
        }
    }
}
