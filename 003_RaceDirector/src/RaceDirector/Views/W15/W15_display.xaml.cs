/*
 * Hosts the display settings page for a Mercedes_W15 wheel and hands almost all work to a private
 * BaseWheelDisplayControl subclass. The outer control makes itself the DataContext and exposes the
 * base control's device, dash, brightness and binding values as properties. It also forwards its
 * event handlers to the base control unchanged. The nested class hides unused parts of the
 * DisplayControlsPanel, offers three bindable actions, and wires its binding command into that
 * panel during Initialize.
 */
using RaceDirector.Classes;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using static RaceDirector.Classes.DirectInputManager;
using MenuItem = System.Windows.Controls.MenuItem;

namespace RaceDirector.Views.W15
{
    /// <summary>
    /// Interaction logic for W15_display.xaml
    /// </summary>
    internal partial class W15_display : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor; every property and handler below reads through it.
        /// </summary>
        private readonly BaseWheelDisplayControl<Mercedes_W15> _baseControl;

        public Mercedes_W15 ActiveDevice => _baseControl.ActiveDevice;
        /// <summary>
        /// The setter writes straight through, so the base control holds the selected dash.
        /// </summary>
        public DashMetadata ActiveDash 
        { 
            get => _baseControl.ActiveDash; 
            set => _baseControl.ActiveDash = value; 
        }
        public byte Brightness => _baseControl.Brightness;

        public ControllerBinding NextPageBinding => _baseControl.NextPageBinding;
        public ControllerBinding PreviousPageBinding => _baseControl.PreviousPageBinding;

        public ControllerBinding LaunchPracticeBinding => _baseControl.LaunchPracticeBinding;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Order matters: InitializeComponent must run before Initialize looks up
        /// DisplayControlsPanel by name, and DataContext must already be this, because Initialize
        /// copies the parent's DataContext at that moment.
        /// </summary>
        internal W15_display(Mercedes_W15 w15)
        {
            InitializeComponent();
            _baseControl = new W15DisplayControl(this);
            DataContext = this;
            _baseControl.Initialize(w15);
        }

        /// <summary>
        /// Each handler below passes its arguments unchanged to the base control.
        /// </summary>
        public void OpenDashSelection(object sender, RoutedEventArgs e)
        {
            _baseControl.OpenDashSelection(sender, e);
        }

        public void OpenMissingFonts(object sender, RoutedEventArgs e)
        {
            _baseControl.OpenMissingFonts(sender, e);
        }

        public void OpenDashPreferences(object sender, RoutedEventArgs e)
        {
            _baseControl.OpenDashPreferences(sender, e);
        }

        public void IdentifyScreen(object sender, RoutedEventArgs e)
        {
            _baseControl.IdentifyScreen(sender, e);
        }

        public void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _baseControl.ScreenSelectionChanged(sender, e);
        }

        #region Dash Configuration
        internal List<string> missingFonts => _baseControl.missingFonts;

        /// <summary>
        /// Wheel-specific implementation of BaseWheelDisplayControl
        /// </summary>
        private class W15DisplayControl : BaseWheelDisplayControl<Mercedes_W15>
        {
            /// <summary>
            /// The outer UserControl, used for the name lookup, the display helper and the copied
            /// DataContext.
            /// </summary>
            private readonly UserControl _parentControl;

            public W15DisplayControl(UserControl parent)
            {
                _parentControl = parent;
            }

            protected override void ConfigureDisplayPanel(DisplayControlsPanel panel)
            {
                // Only dash bindings, additional bindings and the helper text stay visible; the
                // dash button, dash preferences and display device selection are hidden.
                panel.ShowDashButton = false;
                panel.ShowDashBinding = true; // W15 supports dash bindings
                panel.ShowDashPreferences = false;
                panel.ShowDisplayDeviceSelection = false;
                panel.ShowAdditionalBindings = true; // W15 supports additional bindings
                panel.ShowHelperText = true; // W15 shows helper text
                panel.DashSectionTitle = "Dash settings";
                panel.HelperText = "Press button to assign action.";
            }

            protected override DirectInputManager.Action[] GetSupportedActions()
            {
                // These three actions are the ones offered for assignment on this wheel; only the
                // last gets an extra notification below.
                return
                [
                    DirectInputManager.Action.DASH_NEXT_PAGE,
                    DirectInputManager.Action.DASH_PREVIOUS_PAGE,
                    DirectInputManager.Action.W15_LAUNCH_PRACTICE_ACTIVE
                ];
            }

            protected override void NotifyBindingPropertyChanged(DirectInputManager.Action action)
            {
                // After the base notifications, W15_LAUNCH_PRACTICE_ACTIVE also raises a change
                // for LaunchPracticeBinding on this nested object.
                base.NotifyBindingPropertyChanged(action);
                
                // W15-specific property notifications
                if (action == DirectInputManager.Action.W15_LAUNCH_PRACTICE_ACTIVE)
                {
                    OnPropertyChanged(nameof(LaunchPracticeBinding));
                }
            }

            /// <summary>
            /// Replaces the base initialization without calling it, building the display helper,
            /// the binding command and the panel wiring itself, in that order.
            /// </summary>
            public override void Initialize(Mercedes_W15 device)
            {
                _displayHelper = new DisplayControlHelper<Mercedes_W15>(_parentControl);
                this.DataContext = _parentControl.DataContext;

                // The command routes a clicked ControllerBinding to ControllerBindingClicked; it
                // exists before the panel lookup, so the panel receives a non-null command.
                ControllerBindingCommand = new Wpf.Ui.Input.RelayCommand<DirectInputManager.ControllerBinding>(
                    new Action<DirectInputManager.ControllerBinding>(ControllerBindingClicked)
                );
                
                _displayHelper.Initialize(device);
                
                // Set up the DisplayControlsPanel command binding for the XAML bindings
                _displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
                // If no element named DisplayControlsPanel exists, panel configuration and command
                // wiring are skipped without error.
                if (_displayControlsPanel != null)
                {
                    ConfigureDisplayPanel(_displayControlsPanel);
                    _displayControlsPanel.ControllerBindingCommand = ControllerBindingCommand;
                }
            }
        }
        #endregion
    }
}
