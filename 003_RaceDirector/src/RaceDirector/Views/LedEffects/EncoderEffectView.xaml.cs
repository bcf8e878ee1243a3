/*
 * Edits an EncoderEffect that is bound as the DataContext. It shows the effect's chosen encoders
 * as colored tags, lets a modal picker set per-encoder and effect-wide colors, and copies three
 * numeric text fields into the effect. On load it finds the nearest ILedControl ancestor to choose
 * one of two label tables. It then subscribes to the effect's changes and to the static
 * label-click event, copies the effect's counts into the text fields, and sets the effect's
 * Editing flag; unloading undoes the subscriptions and clears the flag. Encoder toggles arrive
 * through RaiseEncoderLabelClicked and reach every loaded view, but they change only an effect in
 * editing mode, and every change ends with RefreshEncoderTags rebuilding the tag list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.LedEffects
{
    /// <summary>
    /// Interaction logic for EncoderEffectView.xaml
    /// </summary>
    public partial class EncoderEffectView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// One tag: the encoder index, its label from the selected name table, and the color the
        /// effect reports for that encoder.
        /// </summary>
        public class EncoderItem
        {
            public int Index { get; set; }
            public string DisplayName { get; set; }
            public Color Color { get; set; }
        }

        private ObservableCollection<EncoderItem> _encoderTags = new ObservableCollection<EncoderItem>();
        /// <summary>
        /// RefreshEncoderTags clears and refills this collection in place, so bindings see item
        /// changes; replacing it through the setter raises a property change instead.
        /// </summary>
        public ObservableCollection<EncoderItem> EncoderTags
        {
            get => _encoderTags;
            set
            {
                _encoderTags = value;
                OnPropertyChanged("EncoderTags");
            }
        }

        // Encoder index to display name mapping
        private static readonly Dictionary<int, string> MPXEncoderDisplayNames = new Dictionary<int, string>
        {
            { 1, "F1" }, { 2, "F2" }, { 3, "F3" }, { 4, "F4" }, { 5, "F5" },
            { 6, "S1" }, { 7, "S2" }, { 8, "S3" }, { 9, "S4" }
        };

        /// <summary>
        /// Has one fewer front encoder than the MPX table, so indices from 5 up get different
        /// labels: index 5 is S1 here but F5 in the MPX table.
        /// </summary>
        private static readonly Dictionary<int, string> RSREncoderDisplayNames = new Dictionary<int, string>
        {
            { 1, "F1" }, { 2, "F2" }, { 3, "F3" }, { 4, "F4" },
            { 5, "S1" }, { 6, "S2" }, { 7, "S3" }, { 8, "S4" }
        };

        /// <summary>
        /// Selects the RSR name table; it is set only in the Loaded handler and read by
        /// RefreshEncoderTags.
        /// </summary>
        private bool _isRSR = false;

        private string _rotationCountText = "1";
        /// <summary>
        /// The text is stored and announced even when it is not a number, but it reaches the
        /// effect's RotationCount only when int.TryParse succeeds, so "abc" or "" leaves the effect
        /// unchanged; no range is applied here.
        /// </summary>
        public string RotationCountText
        {
            get => _rotationCountText;
            set
            {
                if (_rotationCountText != value)
                {
                    _rotationCountText = value;
                    OnPropertyChanged("RotationCountText");
                    if (this.DataContext is EncoderEffect effect && int.TryParse(value, out int count))
                    {
                        effect.RotationCount = count;
                    }
                }
            }
        }

        private string _rotationSpeedText = "50";
        /// <summary>
        /// Same rule as RotationCountText: "120" sets RotationSpeed to 120, while "fast" changes
        /// only the displayed text.
        /// </summary>
        public string RotationSpeedText
        {
            get => _rotationSpeedText;
            set
            {
                if (_rotationSpeedText != value)
                {
                    _rotationSpeedText = value;
                    OnPropertyChanged("RotationSpeedText");
                    if (this.DataContext is EncoderEffect effect && int.TryParse(value, out int speed))
                    {
                        effect.RotationSpeed = speed;
                    }
                }
            }
        }

        private string _breathCountText = "2";
        /// <summary>
        /// Same rule again, feeding the effect's BreathCount.
        /// </summary>
        public string BreathCountText
        {
            get => _breathCountText;
            set
            {
                if (_breathCountText != value)
                {
                    _breathCountText = value;
                    OnPropertyChanged("BreathCountText");
                    if (this.DataContext is EncoderEffect effect && int.TryParse(value, out int count))
                    {
                        effect.BreathCount = count;
                    }
                }
            }
        }


        /// <summary>
        /// Static, so one raise reaches every view that is currently loaded. Each view subscribes
        /// on Loaded and unsubscribes on Unloaded, because the static event otherwise keeps holding
        /// the handler and its view.
        /// </summary>
        public static event Action<int> OnEncoderLabelClicked;

        public EncoderEffectView()
        {
            InitializeComponent();
            Loaded += EncoderEffectView_Loaded;
            Unloaded += EncoderEffectView_Unloaded;
        }

        private void EncoderEffectView_Loaded(object sender, RoutedEventArgs e)
        {
             // Loaded can run again for the same view, so the flag is reset and must reflect only
             // the ancestor found now.
             _isRSR = false; // Reset before check
            // Walk up the visual tree to find the ILedControl provider
            DependencyObject current = this;
            // Stops at the first ancestor that implements ILedControl; if none is found, or its
            // device has no ParentDevice, the MPX names stay in use.
            while (current != null)
            {
                if (current is ILedControl ledControl)
                {
                    var ledDevice = ledControl.GetLedDevice();
                    // Check if the effect's parent device is an RSR
                    if (ledDevice?.ParentDevice != null)
                    {
                         // The RSR table is chosen when the runtime type name of the parent device
                         // contains "911".
                         _isRSR = ledDevice.ParentDevice.GetType().Name.Contains("911");
                    }
                    break; // Found the LedControl
                }
                 current = VisualTreeHelper.GetParent(current);
            }
            // If not found, _isRSR remains false (defaults to MPX names)

            OnEncoderLabelClicked += HandleEncoderLabelClicked;

            var effect = this.DataContext as EncoderEffect;
            if (effect != null)
            {
                effect.PropertyChanged += Effect_PropertyChanged;
                // The name table is already chosen at this point; it must be, because
                // RefreshEncoderTags reads _isRSR.
                RefreshEncoderTags();
                
                // Initialize text values from the effect object
                _rotationCountText = effect.RotationCount.ToString();
                _rotationSpeedText = effect.RotationSpeed.ToString();
                _breathCountText = effect.BreathCount.ToString();
                // The fields above were set directly, bypassing the setters, so nothing is written
                // back to the effect; these notifications make bindings show the loaded values.
                OnPropertyChanged("RotationCountText");
                OnPropertyChanged("RotationSpeedText");
                OnPropertyChanged("BreathCountText");

                // While Editing is true, HandleEncoderLabelClicked may add or remove encoders on
                // this effect.
                effect.Editing = true;
            }
        }

        private void EncoderEffectView_Unloaded(object sender, RoutedEventArgs e)
        {
            OnEncoderLabelClicked -= HandleEncoderLabelClicked;

            var effect = this.DataContext as EncoderEffect;
            if (effect != null)
            {
                effect.PropertyChanged -= Effect_PropertyChanged;
                effect.Editing = false;
            }
        }

        /// <summary>
        /// Entry point for toggling an encoder from outside the view; with no view loaded the event
        /// has no handlers and nothing happens.
        /// </summary>
        public static void RaiseEncoderLabelClicked(int encoderIndex)
        {
            OnEncoderLabelClicked?.Invoke(encoderIndex);
        }

        private void Effect_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new effect color can change the colors GetEncoderColor reports, so the tags are
            // rebuilt.
            if (e.PropertyName == "EffectColor")
            {
                RefreshEncoderTags();
            }
        }

        private void HandleEncoderLabelClicked(int encoderIndex)
        {
            // Invoke runs the toggle synchronously on the UI thread, so it can be raised from
            // another thread and EncoderTags is changed only there. An encoder the effect already
            // handles is removed, otherwise it is added: raising 3 twice adds encoder 3 and then
            // removes it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var effect = this.DataContext as EncoderEffect;
                if (effect != null)
                {
                    if (effect.Editing)
                    {
                        if (effect.HandlesEncoder(encoderIndex))
                        {
                            effect.RemoveEncoder(encoderIndex);
                        }
                        else
                        {
                            effect.AddEncoder(encoderIndex);
                        }
                        RefreshEncoderTags();
                    }
                }
            });
        }

        private void RefreshEncoderTags()
        {
            var effect = this.DataContext as EncoderEffect;
            if (effect != null)
            {
                EncoderTags.Clear();

                // Select the correct dictionary
                var displayNames = _isRSR ? RSREncoderDisplayNames : MPXEncoderDisplayNames;

                foreach (var encoderIndex in effect.EncoderIndices)
                {
                    // Indices missing from the table fall back to "E" plus the number. With the
                    // MPX table, indices 2, 6 and 12 become F2, S1 and E12; with the RSR table, 9
                    // becomes E9.
                    string displayName = displayNames.TryGetValue(encoderIndex, out string name) ? name : $"E{encoderIndex}";
                    EncoderTags.Add(new EncoderItem
                    {
                        Index = encoderIndex,
                        DisplayName = displayName,
                        Color = effect.GetEncoderColor(encoderIndex)
                    });
                }
            }
        }

        /// <summary>
        /// Each circle's Canvas carries its encoder index in Tag, and only an int Tag is accepted.
        /// The chosen color is stored only when the dialog returns true, so cancelling leaves that
        /// encoder's color unchanged.
        /// </summary>
        private void EncoderCircle_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas canvas && canvas.Tag is int index)
            {
                var effect = this.DataContext as EncoderEffect;
                if (effect != null)
                {
                    var picker = new Modals_ColorPicker();
                    picker.Owner = System.Windows.Application.Current.MainWindow;
                    picker.SelectedColor = effect.GetEncoderColor(index);
                    picker.ShowDialog();

                    if (picker.DialogResult == true)
                    {
                        effect.SetEncoderColor(index, picker.SelectedColor);
                        RefreshEncoderTags();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the effect-wide color. The explicit refresh keeps the tags current whether or not
        /// the effect raises a change for EffectColor.
        /// </summary>
        private void ColorPicker_Click(object sender, MouseButtonEventArgs e)
        {
            var effect = this.DataContext as EncoderEffect;
            if (effect != null)
            {
                var picker = new Modals_ColorPicker();
                picker.Owner = System.Windows.Application.Current.MainWindow;
                picker.SelectedColor = effect.EffectColor;
                picker.ShowDialog();

                if (picker.DialogResult == true)
                {
                    effect.EffectColor = picker.SelectedColor;
                    RefreshEncoderTags();
                }
            }
        }

        /// <summary>
        /// Builds the help popup in code: a fixed-size container holding one wrapped text block
        /// styled with the FontStyleDark resource, shown modally over the main window.
        /// </summary>
        private void OpenHelp(object sender, MouseButtonEventArgs e)
        {
            popup popup = new popup();
            popup.popupTitle.Text = "Encoder Effect";
            popup.popupContainer.Width = 600;
            popup.popupContainer.Height = 520;
            TextBlock label = new TextBlock();
            label.Text = "Triggers LED animations when rotary encoders are turned or pushed.\n\n" +
                        "Encoder Selection:\n" +
                        "- Operate any encoder to toggle it (add/remove from this effect)\n" +
                        "- Click a circle to remove that encoder\n" +
                        "- F1-F5: Front encoders (individual LED rings)\n" +
                        "- S1-S4: Side encoders (LED groups)\n" +
                        "  Note: S1 & S2 share the same LEDs (Group A)\n" +
                        "  Note: S3 & S4 share the same LEDs (Group B)\n\n" +
                        "Actions:\n" +
                        "- Clockwise: Trigger effect when encoder rotated clockwise\n" +
                        "- Counter-CW: Trigger effect when encoder rotated counter-clockwise\n" +
                        "- Push: Trigger breath effect when encoder is pushed\n\n" +
                        "Color:\n" +
                        "Click the color circle (top right) to change the effect color.\n\n" +
                        "Overlay Mode:\n" +
                        "- OFF: Single LED moves with trail effect\n" +
                        "- ON: Chase effect over existing LED colors\n\n" +
                        "Rotations: Number of circular animation cycles (1-10).\n" +
                        "Speed: Delay in ms between LED steps (10-200).\n" +
                        "Breaths: Number of breath cycles for push action (1-10).";
            label.TextWrapping = TextWrapping.Wrap;
            label.Style = (Style)this.FindResource("FontStyleDark");
            popup.popupContent.Children.Add(label);
            popup.Owner = System.Windows.Application.Current.MainWindow;
            popup.ShowDialog();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers in this class pass the property name explicitly; CallerMemberName supplies it
        /// only when the argument is omitted.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
