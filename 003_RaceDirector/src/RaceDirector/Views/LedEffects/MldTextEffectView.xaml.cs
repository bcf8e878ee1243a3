/*
 * An editor panel for a text effect on the display units, bound through DataContext. Like the
 * animation editor, it subscribes to the effect while loaded and refreshes a status line every
 * second. It also resubscribes when the DataContext changes after loading, shows a hint when
 * static text still scrolls, and pushes a device preview when text, colour or layout properties
 * change. A condition editor turns a chosen property, an operator and a value into a "[dd.Name] op
 * value" string, which it writes to the effect's Binding and evaluates into its Expression.
 * LoadCondition parses that string back into the editor fields whenever an effect is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.LedEffects
{
    public partial class MldTextEffectView : UserControl, INotifyPropertyChanged
    {
        private string _statusText;
        private bool _showTooLongHint;
        private MldTextEffect _subscribedEffect;

        /// <summary>
        /// Set once in the constructor; LoadCondition looks properties up here by RealPropertyName.
        /// </summary>
        public List<PropertyInfo> AvailableProperties { get; }

        /// <summary>Detected status: what the displayed condition is doing right now and
        /// whether the lines play while the editor is closed. Refreshes once a second.</summary>
        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText == value) return;
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>Shown when static text is too long and scrolls anyway.</summary>
        public bool ShowTooLongHint
        {
            get => _showTooLongHint;
            private set
            {
                if (_showTooLongHint == value) return;
                _showTooLongHint = value;
                OnPropertyChanged(nameof(ShowTooLongHint));
            }
        }

        public List<KeyValuePair<TextDisplayMode, string>> ModeOptions { get; } = new List<KeyValuePair<TextDisplayMode, string>>
        {
            new KeyValuePair<TextDisplayMode, string>(TextDisplayMode.Scroll, "Scroll"),
            new KeyValuePair<TextDisplayMode, string>(TextDisplayMode.Static, "Static (centered)")
        };

        /// <summary>
        /// Copies the shared animation choices and appends OnCondition, so the shared static list
        /// itself is left unchanged.
        /// </summary>
        public List<KeyValuePair<AnimationActiveWhen, string>> ActiveWhenOptions { get; } = new List<KeyValuePair<AnimationActiveWhen, string>>(AnimationEffectView.ActiveWhenChoices)
        {
            new KeyValuePair<AnimationActiveWhen, string>(AnimationActiveWhen.OnCondition, "On condition")
        };

        private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public MldTextEffectView()
        {
            InitializeComponent();
            AvailableProperties = PropertyInfo.GetAllProperties();
            // AvailableProperties is assigned after InitializeComponent, so the change is
            // announced for any binding that read it before assignment.
            OnPropertyChanged(nameof(AvailableProperties));

            _statusTimer.Tick += (s, e) => RefreshStatus();
            Loaded += MldTextEffectView_Loaded;
            Unloaded += MldTextEffectView_Unloaded;
            DataContextChanged += (s, e) =>
            {
                // Before Loaded, changes are ignored because the Loaded handler performs the same
                // three steps.
                if (!IsLoaded) return;
                SubscribeEffect(DataContext as MldTextEffect);
                // LoadCondition resets the editor and then parses the new effect's binding, so the
                // condition fields match the effect being shown.
                LoadCondition(DataContext as MldTextEffect);
                RefreshStatus();
            };
        }

        private void MldTextEffectView_Loaded(object sender, RoutedEventArgs e)
        {
            SubscribeEffect(DataContext as MldTextEffect);
            LoadCondition(DataContext as MldTextEffect);
            RefreshStatus();
            _statusTimer.Start();
        }

        private void MldTextEffectView_Unloaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Stop();
            SubscribeEffect(null);
        }

        private void RefreshStatus()
        {
            if (!(DataContext is MldTextEffect effect)) return;
            // For condition-driven effects the status reports whether the condition holds now;
            // otherwise it uses the shared sim-presence text.
            if (effect.UsesCondition)
                StatusText = effect.IsActiveNow()
                    ? "Condition met now, shows when closed"
                    : "Condition not met now, off when closed";
            else
                StatusText = AnimationEffectView.DetectedStatus(effect.IsActiveNow());
        }

        private void SubscribeEffect(MldTextEffect effect)
        {
            // Unlike the animation view, a call with the same effect still falls through to
            // RefreshTooLongHint, so Loaded and DataContextChanged always recompute the hint.
            if (!ReferenceEquals(_subscribedEffect, effect))
            {
                if (_subscribedEffect != null) _subscribedEffect.PropertyChanged -= Effect_PropertyChanged;
                _subscribedEffect = effect;
                if (_subscribedEffect != null) _subscribedEffect.PropertyChanged += Effect_PropertyChanged;
            }
            RefreshTooLongHint();
        }

        private void Effect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MldTextEffect.Text):
                case nameof(MldTextEffect.TextColor):
                case nameof(MldTextEffect.DisplayMode):
                case nameof(MldTextEffect.ContinueOnOtherUnits):
                // Each of these can change what the device shows or whether static text overflows,
                // so both the hint and the preview are refreshed.
                case nameof(MldTextEffect.Scrolls):
                    RefreshTooLongHint();
                    AnimationEffectView.ShowEditorPreview(this, sender as MldTextEffect);
                    break;
                case nameof(MldTextEffect.ActiveWhen):
                    RefreshStatus();
                    break;
            }
        }

        /// <summary>Static text scrolls when it is too long for its row range.</summary>
        private void RefreshTooLongHint()
        {
            var effect = _subscribedEffect;
            // Example: DisplayMode Static with Scrolls true shows the hint. Scroll mode never
            // shows it, and neither does a null effect.
            ShowTooLongHint = effect != null
                && effect.DisplayMode == TextDisplayMode.Static
                && effect.Scrolls;
        }

        private void ColorPicker_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(DataContext is MldTextEffect effect)) return;
            var picker = new Modals_ColorPicker();
            picker.SelectedColor = effect.TextColor;
            picker.Owner = Application.Current.MainWindow;
            if (picker.ShowDialog() == true)
                effect.TextColor = picker.SelectedColor;
        }

        #region Condition editor

        /// <summary>
        /// LoadCondition writes these backing fields directly so that the setters' side effects do
        /// not run while a binding is being read.
        /// </summary>
        private PropertyInfo _selectedProperty;
        private List<string> _availableOperators;
        private string _selectedOperator;
        /// <summary>
        /// Defaults to "0", so a numeric condition has a value before the user types one.
        /// </summary>
        private string _numericValue = "0";
        private List<KeyValuePair<int, string>> _predefinedValuesList;
        private int? _selectedPredefinedValue;

        public PropertyInfo SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                if (ReferenceEquals(_selectedProperty, value)) return;
                _selectedProperty = value;
                OnPropertyChanged(nameof(SelectedProperty));

                if (value != null)
                {
                    // A DataType of "bool" switches the operators to True/False; every other type
                    // gets the numeric comparisons.
                    bool isBoolean = value.DataType == "bool";
                    AvailableOperators = isBoolean ? BooleanOperators : NumericOperators;
                    // The SelectedOperator setter calls UpdateExpressionBinding, so the binding
                    // can be rewritten several times inside this setter; the call at the end
                    // produces the final value.
                    SelectedOperator = AvailableOperators.FirstOrDefault();

                    if (value.HasPredefinedValues)
                    {
                        PredefinedValuesList = value.PredefinedValues.ToList();
                        // The SelectedPredefinedValue setter copies the key into the numeric
                        // value; for example, a first entry with key 2 gives NumericValue "2".
                        if (PredefinedValuesList.Count > 0)
                            SelectedPredefinedValue = PredefinedValuesList[0].Key;
                        // Predefined values are compared only with "=". The operator is forced
                        // through its field, and the operator combo is hidden.
                        _selectedOperator = "=";
                        OnPropertyChanged(nameof(SelectedOperator));
                        UpdateControlVisibility(showPredefinedCombo: true, hideOperator: true);
                    }
                    else
                    {
                        PredefinedValuesList = null;
                        SelectedPredefinedValue = null;
                        UpdateControlVisibility(showPredefinedCombo: false);
                    }
                }
                else
                {
                    // With no property selected, the lists are cleared. UpdateExpressionBinding
                    // then returns early, so the effect's Binding keeps its previous text.
                    AvailableOperators = new List<string>();
                    SelectedOperator = null;
                    PredefinedValuesList = null;
                    SelectedPredefinedValue = null;
                }

                UpdateExpressionBinding();
            }
        }

        public List<string> AvailableOperators
        {
            get => _availableOperators;
            set
            {
                if (ReferenceEquals(_availableOperators, value)) return;
                _availableOperators = value;
                OnPropertyChanged(nameof(AvailableOperators));
            }
        }

        public string SelectedOperator
        {
            get => _selectedOperator;
            set
            {
                if (_selectedOperator == value) return;
                _selectedOperator = value;
                OnPropertyChanged(nameof(SelectedOperator));
                UpdateExpressionBinding();
            }
        }

        public string NumericValue
        {
            get => _numericValue;
            set
            {
                if (_numericValue == value) return;
                _numericValue = value;
                OnPropertyChanged(nameof(NumericValue));
                UpdateExpressionBinding();
            }
        }

        public List<KeyValuePair<int, string>> PredefinedValuesList
        {
            get => _predefinedValuesList;
            set
            {
                if (ReferenceEquals(_predefinedValuesList, value)) return;
                _predefinedValuesList = value;
                OnPropertyChanged(nameof(PredefinedValuesList));
            }
        }

        public int? SelectedPredefinedValue
        {
            get => _selectedPredefinedValue;
            set
            {
                if (_selectedPredefinedValue == value) return;
                _selectedPredefinedValue = value;
                OnPropertyChanged(nameof(SelectedPredefinedValue));
                // Setting this to null leaves NumericValue and the binding as they are. A real
                // value is written to the field rather than the NumericValue setter, which avoids
                // a second rebuild.
                if (value.HasValue)
                {
                    _numericValue = value.Value.ToString();
                    OnPropertyChanged(nameof(NumericValue));
                    UpdateExpressionBinding();
                }
            }
        }

        /// <summary>
        /// The selected string is placed verbatim in the condition text, so "=" produces "[dd.Name]
        /// = 5" rather than "==".
        /// </summary>
        public List<string> NumericOperators { get; } = new List<string> { ">", "<", "=", ">=", "<=" };
        public List<string> BooleanOperators { get; } = new List<string> { "True", "False" };

        private void UpdateControlVisibility(bool showPredefinedCombo, bool hideOperator = false)
        {
            if (showPredefinedCombo)
            {
                NumericTextBox.Visibility = System.Windows.Visibility.Collapsed;
                PredefinedValueComboBox.Visibility = System.Windows.Visibility.Visible;
                OperatorComboBox.Visibility = hideOperator ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            else
            {
                // Boolean properties need no value box, so the box is collapsed for them and also
                // when no property is selected.
                NumericTextBox.Visibility = (_selectedProperty != null && _selectedProperty.DataType != "bool")
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                PredefinedValueComboBox.Visibility = System.Windows.Visibility.Collapsed;
                OperatorComboBox.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void UpdateExpressionBinding()
        {
            LedEffect effect;
            // The method needs a property, an operator and a LedEffect DataContext; if any is
            // missing, Binding and Expression stay untouched.
            if (_selectedProperty == null || _selectedOperator == null || (effect = DataContext as LedEffect) == null) return;

            string field = "[dd." + _selectedProperty.RealPropertyName + "]";
            // Example: a bool property with operator "False" gives "[dd.Name] == False". A numeric
            // property with ">" and NumericValue "5000" gives "[dd.Name] > 5000", with the value
            // inserted as typed.
            string condition = _selectedProperty.DataType == "bool"
                ? field + " == " + (_selectedOperator == "True" ? "True" : "False")
                : field + " " + _selectedOperator + " " + _numericValue;

            effect.Binding = condition;
            // Binding keeps the text that LoadCondition parses later, and Expression holds the
            // form LedBindings evaluates; both are set in the same call.
            effect.Expression = LedBindings.EvaluateExpression(condition);
            RefreshStatus();
        }

        /// <summary>Pre-fill the condition editor from the effect's binding expression, eg
        /// "[dd.Engine.Revs] > 5000".</summary>
        private void LoadCondition(MldTextEffect effect)
        {
            // All condition state is reset first, so an effect with no binding, or one that cannot
            // be parsed, shows an empty editor instead of the previous effect's condition.
            _selectedProperty = null;
            _selectedOperator = null;
            _numericValue = "0";
            _selectedPredefinedValue = null;
            AvailableOperators = new List<string>();
            PredefinedValuesList = null;
            UpdateControlVisibility(showPredefinedCombo: false);
            OnPropertyChanged(nameof(SelectedProperty));
            OnPropertyChanged(nameof(SelectedOperator));
            OnPropertyChanged(nameof(NumericValue));
            OnPropertyChanged(nameof(SelectedPredefinedValue));

            if (effect == null || string.IsNullOrEmpty(effect.Binding)) return;

            string binding = effect.Binding;
            int open = binding.IndexOf("[dd.");
            if (open < 0) return;
            // The method takes the first "]" after the opening; if there is none, the editor stays
            // empty.
            int close = binding.IndexOf("]", open);
            if (close <= open) return;

            // The offset 4 skips "[dd.". Example: for "[dd.Engine.Revs] > 5000", open is 0 and
            // close is 15, which gives a length of 11, "Engine.Revs".
            string propertyName = binding.Substring(open + 4, close - open - 4);
            _selectedProperty = AvailableProperties.Find(p => p.RealPropertyName == propertyName);
            // A name not found in AvailableProperties leaves the editor in its reset state.
            if (_selectedProperty == null) return;

            bool isBoolean = _selectedProperty.DataType == "bool";
            AvailableOperators = isBoolean ? BooleanOperators : NumericOperators;

            string rest = binding.Substring(close + 1).Trim();
            if (isBoolean)
            {
                // Any rest containing "False", "!= True" or "!=True" selects False; everything
                // else, including an empty rest, selects True.
                _selectedOperator = rest.Contains("False") || rest.Contains("!= True") || rest.Contains("!=True") ? "False" : "True";
            }
            else
            {
                // Two-character operators are tried before their one-character prefixes, so ">= 5"
                // is read as ">=" and "5". "==" is mapped to "=" to match the list. If nothing
                // matches, the operator stays null and the value stays "0".
                foreach (string comparison in new[] { ">=", "<=", "==", ">", "<", "=" })
                {
                    if (!rest.StartsWith(comparison)) continue;
                    _selectedOperator = comparison == "==" ? "=" : comparison;
                    _numericValue = rest.Substring(comparison.Length).Trim();
                    break;
                }
            }

            if (_selectedProperty.HasPredefinedValues)
            {
                PredefinedValuesList = _selectedProperty.PredefinedValues.ToList();
                // The value is selected in the combo only when it parses as an integer, and the
                // parsed operator is kept as it is rather than forced to "=".
                if (int.TryParse(_numericValue, out int numeric)) _selectedPredefinedValue = numeric;
                UpdateControlVisibility(showPredefinedCombo: true, hideOperator: true);
            }
            else
            {
                UpdateControlVisibility(showPredefinedCombo: false);
            }

            // These are announced only after every field is set, and the fields were assigned
            // directly, so no setter calls UpdateExpressionBinding while the binding is loading.
            OnPropertyChanged(nameof(SelectedProperty));
            OnPropertyChanged(nameof(SelectedOperator));
            OnPropertyChanged(nameof(NumericValue));
            OnPropertyChanged(nameof(SelectedPredefinedValue));
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
