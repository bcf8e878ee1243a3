using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RaceDirector.Views.DDS {
    /**
     * <summary>
     * One on/off row of a DDS setting group.
     * </summary>
     */
    internal partial class DdsToggleRow : UserControl {
        /**
         * <summary>
         * Fires after any check or uncheck that was not made through SetSilently.
         * </summary>
         */
        public event Action<DdsToggleRow>? Toggled;

        // Set while code changes the toggle, so the event stays for user clicks.
        private bool _silent;

        public DdsToggleRow() {
            InitializeComponent();
            Toggle.Checked += (_, _) => RaiseToggled();
            Toggle.Unchecked += (_, _) => RaiseToggled();
        }

        /**
         * <summary>
         * Sets the toggle without firing Toggled.
         * </summary>
         */
        public void SetSilently(bool isChecked) {
            _silent = true;
            try { Toggle.IsChecked = isChecked; } finally { _silent = false; }
        }

        private void RaiseToggled() {
            if (!_silent) { Toggled?.Invoke(this); }
        }

        /**
         * <summary>
         * The label text.
         * </summary>
         */
        public string Label {
            get => LabelText.Text;
            set => LabelText.Text = value;
        }

        /**
         * <summary>
         * The help tooltip, or null/empty for no help icon.
         * </summary>
         */
        public string? HelpText {
            get => HelpIcon.ToolTip as string;
            set {
                HelpIcon.ToolTip = value;
                HelpIcon.Visibility = string.IsNullOrEmpty(value)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        /**
         * <summary>
         * Whether the toggle is on.
         * </summary>
         */
        public bool IsChecked {
            get => Toggle.IsChecked == true;
            set => Toggle.IsChecked = value;
        }

        /**
         * <summary>
         * An optional control in the right column, left of the toggle.
         * </summary>
         */
        public object? Accessory {
            get => AccessoryHost.Content;
            set => AccessoryHost.Content = value;
        }

        /**
         * <summary>
         * Whether the toggle is bound to a shared toggle. It is then updated on its
         * own, so the local click handlers must not apply the change again.
         * </summary>
         */
        public bool IsBound { get; private set; }

        /**
         * <summary>
         * Mirrors a shared toggle: its check state and its enabled state.
         * </summary>
         */
        public void BindTo(ToggleButton? source) {
            if (source == null) { return; }
            Toggle.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsChecked") {
                Source = source,
                Mode = System.Windows.Data.BindingMode.TwoWay
            });
            SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") {
                Source = source,
                Mode = System.Windows.Data.BindingMode.OneWay
            });

            IsBound = true;
        }

        private void Help_Click(object sender, MouseButtonEventArgs e) {
            if (sender is not FrameworkElement icon || icon.ToolTip == null) { return; }
            // ToolTipService shows a string tooltip only on hover, so our own
            // ToolTip object is opened explicitly on the click.
            if (icon.ToolTip is System.Windows.Controls.ToolTip tooltip) {
                tooltip.IsOpen = true;
                return;
            }
            icon.ToolTip = new System.Windows.Controls.ToolTip {
                Content = icon.ToolTip,
                IsOpen = true,
                StaysOpen = false,
                MaxWidth = 300
            };
        }
    }
}
