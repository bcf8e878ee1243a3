using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.DDUs;
using RaceDirector.Views.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RaceDirector.Views.DDU
{
    /// <summary>
    /// Interaction logic for DDU_display.xaml
    /// </summary>
    internal partial class DDU_display : UserControl, INotifyPropertyChanged
    {
        // The DDU5 display control that handles the UI logic
        private readonly BaseWheelDisplayControl<DDU5> _baseControl;
        
        // Device and settings properties that delegate to the base control
        public DDU5? ActiveDevice => _baseControl.ActiveDevice;
        public DashMetadata? ActiveDash
        {
            get => _baseControl.ActiveDash;
            set => _baseControl.ActiveDash = value;
        }
        public byte Brightness => _baseControl.Brightness;
        public Classes.DirectInputManager.ControllerBinding NextPageBinding => _baseControl.NextPageBinding;
        public Classes.DirectInputManager.ControllerBinding PreviousPageBinding => _baseControl.PreviousPageBinding;
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Called when the user clicks "Select screen" button
        /// </summary>
        public void OpenDashSelection(object sender, RoutedEventArgs e) => _baseControl.OpenDashSelection(sender, e);

        /// <summary>
        /// Called when the user clicks "Missing fonts" button
        /// </summary>
        public void OpenMissingFonts(object sender, RoutedEventArgs e) => _baseControl.OpenMissingFonts(sender, e);

        /// <summary>
        /// Called when the user clicks "Dash preferences" button
        /// </summary>
        public void OpenDashPreferences(object sender, System.Windows.RoutedEventArgs e) => _baseControl.OpenDashPreferences(sender, e);
        
        public void IdentifyScreen(object sender, System.Windows.RoutedEventArgs e) => _baseControl.IdentifyScreen(sender, e);
                
        public void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e) => _baseControl.ScreenSelectionChanged(sender, e);
                
        internal List<string> missingFonts => _baseControl.missingFonts;

        internal DDU_display(DDU5 ddu5)
        {
            InitializeComponent();
            
            // Create the base control
            _baseControl = new DDU5DisplayControl(this);
            
            // Setup the datacontext after initialization
            DataContext = this;  // Setup the datacontext in a simple way as we are only showing properties with boxes
            
            // Connect the data
            _baseControl.Initialize(ddu5);
        }

        /// <summary>
        /// Extension of the BaseWheelDisplayControl for DDU5 devices
        /// </summary>
        private class DDU5DisplayControl : BaseWheelDisplayControl<DDU5>
        {
            private readonly UserControl _parentControl;
            
            public DDU5DisplayControl(UserControl parent)
            {
                _parentControl = parent;
            }
            
            protected override void ConfigureDisplayPanel(DisplayControlsPanel panel)
            {
                // Configure the display controls panel for DDU5
                panel.ShowDashButton = false; // DDU5 doesn't show dash button
                panel.ShowDashBinding = true; // DDU5 shows dash binding
                panel.ShowDashPreferences = false; // DDU5 doesn't show preferences
                panel.ShowDisplayDeviceSelection = false; // We're handling display here directly
                panel.ShowAdditionalBindings = false; // DDU5 doesn't show additional bindings
                panel.ShowHelperText = true; // DDU5 shows helper text
                panel.DashSectionTitle = "Dash settings";
                panel.HelperText = "Press button to assign action.";
            }
            
            public override void Initialize(DDU5 device)
            {
                _displayHelper = new DisplayControlHelper<DDU5>(_parentControl);

                // Set the DataContext of this control to the DataContext of the parent control
                // to trigger the device availability check
                this.DataContext = _parentControl.DataContext;

                // Create and initialize the command
                ControllerBindingCommand = new Wpf.Ui.Input.RelayCommand<Classes.DirectInputManager.ControllerBinding>(ControllerBindingClicked);
                
                // Initialize the base helper
                _displayHelper.Initialize(device);
                
                // Find the display control panel
                _displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
                if (_displayControlsPanel != null)
                {
                    // Configure the panel
                    ConfigureDisplayPanel(_displayControlsPanel);
                    
                    // Set data context
                    _displayControlsPanel.ControllerBindingCommand = ControllerBindingCommand;
                }
            }
            
            protected override void NotifyBindingPropertyChanged(RaceDirector.Classes.DirectInputManager.Action action)
            {
                // Call base implementation
                base.NotifyBindingPropertyChanged(action);
                
                // Refresh the UI in the DisplayControlsPanel
                var panel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
                panel?.RefreshPropertiesExternal();
            }
        }
    }
}
