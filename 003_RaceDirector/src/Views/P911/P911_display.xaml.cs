/*
 * Code-behind for the Porsche 911 RSR display page. It hands almost all of its work to a nested
 * BaseWheelDisplayControl subclass. Its public properties and XAML event handlers only forward to
 * that object, so bindings through this control's DataContext see the base control's state. The
 * nested class sets up the shared display panel for this wheel: it shows the dash binding and a
 * helper line and hides the dash button, dash preferences, display device selection and additional
 * bindings. The panel is found by name, so that setup applies only if the XAML has an element
 * named DisplayControlsPanel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Annotations;
using RaceDirector.Classes;
using static RaceDirector.Classes.DirectInputManager;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Properties;

namespace RaceDirector.Views.P911
{
    /// <summary>
    /// Interaction logic for P911_display.xaml
    /// </summary>
    internal partial class P911_display : UserControl, INotifyPropertyChanged
    {
        private readonly Shared.BaseWheelDisplayControl<Porsche_911_RSR> _baseControl;

        public Porsche_911_RSR ActiveDevice => _baseControl.ActiveDevice;
        public DashMetadata ActiveDash 
        { 
            get => _baseControl.ActiveDash; 
            set => _baseControl.ActiveDash = value; 
        }
        public byte Brightness => _baseControl.Brightness;
        public ControllerBinding NextPageBinding => _baseControl.NextPageBinding;
        public ControllerBinding PreviousPageBinding => _baseControl.PreviousPageBinding;

        public event PropertyChangedEventHandler PropertyChanged;

        // OnPropertyChanged will raise the PropertyChanged event, passing a source property that is called.
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region c'tor
        /// <summary>
        /// The order matters. InitializeComponent creates the named elements the nested control
        /// looks up later. DataContext must be set before Initialize, because Initialize copies the
        /// parent's DataContext at that moment.
        /// </summary>
        internal P911_display(Porsche_911_RSR p911)
        {
            InitializeComponent();
            
            // Passing this lets the nested control find named elements in this control's XAML and
            // read its DataContext.
            _baseControl = new P911DisplayControl(this);
            DataContext = this;
            
            _baseControl.Initialize(p911);
        }

        #endregion

        #region Event Handlers

        public void OpenDashSelection(object sender, RoutedEventArgs e) => _baseControl.OpenDashSelection(sender, e);
        public void OpenMissingFonts(object sender, RoutedEventArgs e) => _baseControl.OpenMissingFonts(sender, e);
        public void OpenDashPreferences(object sender, RoutedEventArgs e) => _baseControl.OpenDashPreferences(sender, e);
        public void IdentifyScreen(object sender, RoutedEventArgs e) => _baseControl.IdentifyScreen(sender, e);
        public void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e) => _baseControl.ScreenSelectionChanged(sender, e);

        #endregion
        
        /// <summary>
        /// Exposes the base control's list of missing fonts to other code in the assembly.
        /// </summary>
        internal List<string> missingFonts => _baseControl.missingFonts;


        // P911-specific implementation of BaseWheelDisplayControl
        private class P911DisplayControl : Shared.BaseWheelDisplayControl<Porsche_911_RSR>
        {
            private readonly UserControl _parentControl;

            public P911DisplayControl(UserControl parent)
            {
                _parentControl = parent;
            }

            protected override void ConfigureDisplayPanel(Shared.DisplayControlsPanel panel)
            {
                panel.ShowDashButton = false;
                panel.ShowDashBinding = true;
                panel.ShowDashPreferences = false;
                panel.ShowDisplayDeviceSelection = false;
                panel.ShowAdditionalBindings = false;
                panel.ShowHelperText = true;
                panel.DashSectionTitle = "Dash settings";
                panel.HelperText = "Press button to assign action.";
            }

            /// <summary>
            /// Replaces the base initialization. It builds the display helper, copies the parent's
            /// DataContext, creates the binding command and initializes the helper with the device.
            /// The command exists before the panel lookup so it can be handed to the panel. If the
            /// panel is not found, panel setup is skipped without error.
            /// </summary>
            public override void Initialize(Porsche_911_RSR device)
            {
                // Set up display helper first
                _displayHelper = new Shared.DisplayControlHelper<Porsche_911_RSR>(_parentControl);
                DataContext = _parentControl.DataContext;
                
                // Create controller binding command
                ControllerBindingCommand = new Wpf.Ui.Input.RelayCommand<ControllerBinding>(ControllerBindingClicked);
                
                _displayHelper.Initialize(device);
                
                // Configure display panel if it exists
                _displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as Shared.DisplayControlsPanel;
                if (_displayControlsPanel != null)
                {
                    ConfigureDisplayPanel(_displayControlsPanel);
                    _displayControlsPanel.ControllerBindingCommand = ControllerBindingCommand;
                }
            }

            /// <summary>
            /// After the base notification, the panel is asked to refresh its properties so a
            /// changed binding shows up in it. The panel is looked up again on every call and
            /// skipped if absent.
            /// </summary>
            protected override void NotifyBindingPropertyChanged(Classes.DirectInputManager.Action action)
            {
                base.NotifyBindingPropertyChanged(action);
                
                // Explicitly refresh the DisplayControlsPanel properties
                var displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as 
                    Shared.DisplayControlsPanel;
                displayControlsPanel?.RefreshPropertiesExternal();
            }
        }
    }
}
