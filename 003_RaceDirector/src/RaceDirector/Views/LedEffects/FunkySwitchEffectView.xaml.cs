/*
 * Edits a FunkySwitchEffect bound as the DataContext. The chosen switches appear as colored tags,
 * a modal picker sets the colors, and two text fields feed the effect's breath and rotation
 * counts. Loading subscribes to the effect and to a static click event, copies the effect's counts
 * into the text fields and sets Editing; unloading undoes all three. Switch toggles raised through
 * RaiseFunkyLabelClicked reach every loaded view but change only an effect in editing mode, and
 * each change ends with RefreshFunkyTags rebuilding the tag list.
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
using RaceDirector.Views.popups;

namespace RaceDirector.Views.LedEffects
{
    /// <summary>
    /// Interaction logic for FunkySwitchEffectView.xaml
    /// </summary>
    public partial class FunkySwitchEffectView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// One tag: the switch index, its L or R label (or a fallback), and the color the effect
        /// reports for that switch.
        /// </summary>
        public class FunkyItem
        {
            public int Index { get; set; }
            public string DisplayName { get; set; }
            public Color Color { get; set; }
        }

        private ObservableCollection<FunkyItem> _funkyTags = new ObservableCollection<FunkyItem>();
        /// <summary>
        /// RefreshFunkyTags clears and refills this collection in place; assigning a new collection
        /// through the setter raises a property change instead.
        /// </summary>
        public ObservableCollection<FunkyItem> FunkyTags
        {
            get => _funkyTags;
            set
            {
                _funkyTags = value;
                OnPropertyChanged("FunkyTags");
            }
        }

        // Funky switch index to display name mapping
        private static readonly Dictionary<int, string> FunkyDisplayNames = new Dictionary<int, string>
        {
            { 1, "L" }, { 2, "R" }
        };

        /// <summary>
        /// Static, so one raise reaches every loaded view; the Loaded and Unloaded handlers add and
        /// remove this view's handler so that the event does not keep holding a detached view.
        /// </summary>
        public static event Action<int> OnFunkyLabelClicked;

        /// <summary>
        /// With no loaded view the event has no handlers and the call does nothing.
        /// </summary>
        public static void RaiseFunkyLabelClicked(int funkyIndex)
        {
            OnFunkyLabelClicked?.Invoke(funkyIndex);
        }

        private string _breathCountText = "3";
        /// <summary>
        /// The text is always stored and announced, but it reaches BreathCount only when it parses
        /// as an int, so "5" sets 5 while "five" leaves the effect unchanged.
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
                    if (this.DataContext is FunkySwitchEffect effect && int.TryParse(value, out int count))
                    {
                        effect.BreathCount = count;
                    }
                }
            }
        }

        private string _rotationCountText = "1";
        /// <summary>
        /// Same rule as BreathCountText, feeding RotationCount; no range is applied here.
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
                    if (this.DataContext is FunkySwitchEffect effect && int.TryParse(value, out int count))
                    {
                        effect.RotationCount = count;
                    }
                }
            }
        }

        public FunkySwitchEffectView()
        {
            InitializeComponent();
            Loaded += FunkySwitchEffectView_Loaded;
            Unloaded += FunkySwitchEffectView_Unloaded;
        }

        private void FunkySwitchEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            OnFunkyLabelClicked += HandleFunkyLabelClicked;

            var effect = this.DataContext as FunkySwitchEffect;
            if (effect != null)
            {
                effect.PropertyChanged += Effect_PropertyChanged;
                // Refreshing first shows the switches the effect already handles.
                RefreshFunkyTags();
                
                // Populate fields from existing effect
                _rotationCountText = effect.RotationCount.ToString();
                // Both counts are written to the backing fields rather than through the setters,
                // so nothing is pushed back to the effect; the notifications below make bindings
                // show them.
                _breathCountText = effect.BreathCount.ToString();

                // Notify UI
                OnPropertyChanged("RotationCountText");
                OnPropertyChanged("BreathCountText");

                // While Editing is true, HandleFunkyLabelClicked may add or remove switches on
                // this effect.
                effect.Editing = true;
            }
        }

        private void FunkySwitchEffectView_Unloaded(object sender, RoutedEventArgs e)
        {
            OnFunkyLabelClicked -= HandleFunkyLabelClicked;

            var effect = this.DataContext as FunkySwitchEffect;
            if (effect != null)
            {
                effect.PropertyChanged -= Effect_PropertyChanged;
                effect.Editing = false;
            }
        }

        private void Effect_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new effect color can change what GetFunkyColor reports, so the tags are rebuilt.
            if (e.PropertyName == "EffectColor")
            {
                RefreshFunkyTags();
            }
        }

        private void HandleFunkyLabelClicked(int funkyIndex)
        {
            // Invoke runs synchronously on the UI thread, so callers on other threads are allowed
            // and FunkyTags is changed only there. A switch already handled is removed, otherwise
            // it is added: raising 1 twice adds L and then removes it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var effect = this.DataContext as FunkySwitchEffect;
                if (effect != null)
                {
                    if (effect.Editing)
                    {
                        if (effect.HandlesFunky(funkyIndex))
                        {
                            effect.RemoveFunky(funkyIndex);
                        }
                        else
                        {
                            effect.AddFunky(funkyIndex);
                        }
                        RefreshFunkyTags();
                    }
                }
            });
        }

        private void RefreshFunkyTags()
        {
            var effect = this.DataContext as FunkySwitchEffect;
            if (effect != null)
            {
                FunkyTags.Clear();

                foreach (var funkyIndex in effect.FunkyIndices)
                {
                    // Indices outside the table fall back to "F" plus the number: 1 gives L, 2
                    // gives R, and 3 gives F3.
                    string displayName = FunkyDisplayNames.TryGetValue(funkyIndex, out string name) ? name : $"F{funkyIndex}";
                    FunkyTags.Add(new FunkyItem
                    {
                        Index = funkyIndex,
                        DisplayName = displayName,
                        Color = effect.GetFunkyColor(funkyIndex)
                    });
                }
            }
        }

        /// <summary>
        /// Tag may hold an int or text, such as a value set in XAML; a Tag of "2" parses to 2,
        /// while text that does not parse as an int ends the handler without showing a dialog.
        /// </summary>
        private void FunkyCircle_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas canvas && canvas.Tag != null)
            {
                int index;
                if (canvas.Tag is int idx)
                {
                    index = idx;
                }
                else if (!int.TryParse(canvas.Tag.ToString(), out index))
                {
                    return;
                }
                var effect = this.DataContext as FunkySwitchEffect;
                if (effect != null)
                {
                    var picker = new Modals_ColorPicker();
                    picker.Owner = System.Windows.Application.Current.MainWindow;
                    picker.SelectedColor = effect.GetFunkyColor(index);
                    picker.ShowDialog();

                    // Only a true result stores the color; closing or cancelling leaves the
                    // switch's color as it was.
                    if (picker.DialogResult == true)
                    {
                        effect.SetFunkyColor(index, picker.SelectedColor);
                        RefreshFunkyTags();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the effect-wide color; the explicit refresh keeps the tags current whether or not
        /// the effect raises a change for EffectColor.
        /// </summary>
        private void ColorPicker_Click(object sender, MouseButtonEventArgs e)
        {
            var effect = this.DataContext as FunkySwitchEffect;
            if (effect != null)
            {
                var picker = new Modals_ColorPicker();
                picker.Owner = System.Windows.Application.Current.MainWindow;
                picker.SelectedColor = effect.EffectColor;
                picker.ShowDialog();

                if (picker.DialogResult == true)
                {
                    effect.EffectColor = picker.SelectedColor;
                    RefreshFunkyTags();
                }
            }
        }

        /// <summary>
        /// Builds the help popup in code with a fixed size and one wrapped, FontStyleDark-styled
        /// text block, shown modally over the main window.
        /// </summary>
        private void OpenHelp(object sender, MouseButtonEventArgs e)
        {
            popup popup = new popup();
            popup.popupTitle.Text = "7 Way Switch Effect";
            popup.popupContainer.Width = 600;
            popup.popupContainer.Height = 480;
            TextBlock label = new TextBlock();
            label.Text = "Triggers LED effects when 7 way switches are used.\n\n" +
                        "7 Way Switch Selection:\n" +
                        "- Use any 7 way switch action to toggle it (add/remove)\n" +
                        "- Click a circle to remove that 7 way switch\n" +
                        "- L: Left 7 way switch\n" +
                        "- R: Right 7 way switch\n\n" +
                        "Directions (Up/Right/Down/Left):\n" +
                        "Breath effect on LEDs corresponding to the direction.\n\n" +
                        "Push:\n" +
                        "Breath effect on all LEDs simultaneously.\n\n" +
                        "Rotate CW/CCW:\n" +
                        "LEDs rotate in sequence.\n\n" +
                        "Rotations: Number of full rotation cycles.\n" +
                        "Breaths: Number of breath cycles for direction and push.";
            label.TextWrapping = TextWrapping.Wrap;
            label.Style = (Style)this.FindResource("FontStyleDark");
            popup.popupContent.Children.Add(label);
            popup.Owner = System.Windows.Application.Current.MainWindow;
            popup.ShowDialog();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The property names are passed explicitly in this class; CallerMemberName applies only
        /// when the argument is omitted.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
